/*
 * Hosts a 3D scene loaded from a XAML stream. A bare Model3D goes into the control's own viewport
 * with a camera framed on its bounds, while a loaded Viewport3D replaces that viewport and keeps
 * its own camera. Either way the camera goes to the CameraTracker, which OnLoaded wires to the
 * capture border. For a viewport, an animation found in its triggers is kept in m_storyboard and
 * driven by the button handlers. m_animationStarted separates a fresh start from pause and resume.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.IO;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;

namespace ModelViewer
{
    /// <summary>
    /// Interaction logic for ModelViewerControl.xaml
    /// </summary>
    public partial class ModelViewerControl : UserControl
    {
        private CameraTracker m_tracker = new CameraTracker();
        private ProjectionCamera m_camera;
        private Storyboard m_storyboard;
        private bool m_animationStarted;

        public ModelViewerControl()
        {
            InitializeComponent();
        }

        public void LoadModel(FileStream fileStream)
        {
            ParserContext context = new ParserContext();
            // With BaseUri at the file's folder, relative references inside the XAML resolve
            // against that folder; a root that is neither Model3D nor Viewport3D is ignored.
            context.BaseUri = new Uri("file://" + System.IO.Path.GetDirectoryName(fileStream.Name) + "/");

            object model = System.Windows.Markup.XamlReader.Load(fileStream, context);

            if (model is Model3D)
            {
                SetupScene(model as Model3D);
            }
            else if (model is Viewport3D)
            {
                SetupScene(model as Viewport3D);
            }
        }

        private void SetupScene(Model3D model)
        {
            m_model.Content = model;
            SetupCamera();
        }

        private void SetupCamera()
        {
            // For bounds at the origin of size 2×2×2: center (1,1,1), size (2,2,−2), camera at
            // (−5,−5,7) looking along (6,6,−6), so it looks down at the center with Z as up.
            Rect3D rect = m_model.Content.Bounds;
            Point3D center = rect.Location + new Vector3D(rect.SizeX / 2, rect.SizeY / 2, rect.SizeZ / 2);
            Vector3D size = new Vector3D(rect.SizeX, rect.SizeY, -rect.SizeZ);

            Point3D cameraPosition = center - size * 3;

            // The camera from the control's markup is reused and reconfigured on each call.
            m_camera = m_defaultCamera;
            m_camera.Position = cameraPosition;
            m_camera.LookDirection = size * 3;
            m_camera.UpDirection = new Vector3D(0, 0, 1);

            m_tracker.Camera = m_camera;
        }

        private void SetupScene(Viewport3D viewport)
        {
            if ((viewport.Triggers != null) && (viewport.Triggers.Count > 0))
            {
                // Walking backwards keeps RemoveAt from shifting triggers not yet visited. Every
                // trigger is removed, so none fires by itself. The storyboard comes from the first
                // qualifying trigger met while m_storyboard is still null: its first action must
                // be a BeginStoryboard with children.
                for (int index = viewport.Triggers.Count - 1; index >= 0; index--)
                {
                    EventTrigger eventTrigger = viewport.Triggers[index] as EventTrigger;

                    if (m_storyboard == null
                        && eventTrigger != null
                        && eventTrigger.Actions != null
                        && eventTrigger.Actions.Count > 0)
                    {

                        BeginStoryboard beginStoryboard = eventTrigger.Actions[0] as BeginStoryboard;

                        if (beginStoryboard != null
                            && beginStoryboard.Storyboard.Children != null
                            && beginStoryboard.Storyboard.Children.Count > 0)
                        {
                            m_storyboard = beginStoryboard.Storyboard;
                        }
                    }

                    viewport.Triggers.RemoveAt(index);
                }

                if (m_storyboard != null)
                {
                    // Storyboard will be activated since there is an animation trigger
                    m_buttonPanel.Visibility = Visibility.Visible;
                }
            }

            m_viewport = viewport;
            m_viewportContainer.Child = m_viewport;

            // A camera that is not a ProjectionCamera leaves m_camera null, and drags then change
            // nothing.
            m_camera = m_viewport.Camera as ProjectionCamera;
            m_tracker.Camera = m_camera;

            if (m_camera is OrthographicCamera)
            {
                // Avalon's viewport3D doesn't render an ortho camera well unless
                // near clipping plane is set very far away
                m_camera.NearPlaneDistance = System.Double.NegativeInfinity;
            }

            m_viewport.MaxHeight = m_viewport.MaxWidth = System.Double.PositiveInfinity;
            m_viewport.ClipToBounds = true;

            // HACK WARNING: there's a bug in avalon framework that animations don't work when applied to Viewport3D
            // http://wpf.netfx3.com/files/folders/media_and_animation/entry16698.aspx
            // Pausing the animation and seeking to the beginning to workaround it

            if (m_storyboard != null)
            {
                m_storyboard.Completed += OnAnimationCompleted;
                // Beginning as controllable allows the later Pause, Resume, Seek and Stop calls on
                // this viewport.
                m_storyboard.Begin(m_viewport, true);
                m_storyboard.Stop(m_viewport);
            }
        }
        
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The tracker listens to the capture border only once the control has loaded.
            m_tracker.EventSource = m_captureBorder;
        }

        private void OnStartAnimation(object sender, RoutedEventArgs e)
        {
            // Not started: rewind and resume. Started and running: pause. Started and paused:
            // resume. The image and tooltip name the next action, and the status shows only while
            // paused.
            if (m_storyboard != null)
            {
                if (m_animationStarted)
                {
                    if (m_storyboard.GetIsPaused(m_viewport))
                    {
                        SetImage(m_startImage, "pause.gif");
                        SetToolTip(m_startAnimation, "Pause animation");
                        m_storyboard.Resume(m_viewport);
                        ShowStatus(false);
                    }
                    else
                    {
                        SetImage(m_startImage, "play.gif");
                        SetToolTip(m_startAnimation, "Resume animation");
                        m_storyboard.Pause(m_viewport);
                        ShowStatus(true);
                    }
                }
                else
                {
                    m_animationStarted = true;
                    SetImage(m_startImage, "pause.gif");
                    SetToolTip(m_startAnimation, "Pause animation");
                    m_storyboard.Seek(m_viewport, TimeSpan.Zero, TimeSeekOrigin.BeginTime);
                    m_storyboard.Resume(m_viewport);
                    ShowStatus(false);
                }
            }
        }

        private void OnStopAnimation(object sender, RoutedEventArgs e)
        {
            if (m_storyboard != null)
            {
                m_storyboard.Stop(m_viewport);
                SetImage(m_startImage, "play.gif");
                SetToolTip(m_startAnimation, "Play animation");
                ShowStatus(false);
                m_animationStarted = false;
            }
        }

        private void OnRewindBackwardAnimation(object sender, RoutedEventArgs e)
        {
            if (m_storyboard != null)
            {
                m_storyboard.Seek(m_viewport, TimeSpan.Zero, TimeSeekOrigin.BeginTime);
                if (m_storyboard.GetCurrentState(m_viewport) == ClockState.Stopped)
                {
                    m_storyboard.Stop(m_viewport);
                    ShowStatus(false);
                }
            }
        }

        private void OnRewindForwardAnimation(object sender, RoutedEventArgs e)
        {
            if (m_storyboard != null)
            {
                // Offset zero from Duration jumps to the end of the animation.
                m_storyboard.Seek(m_viewport, TimeSpan.Zero, TimeSeekOrigin.Duration);
                if (m_storyboard.GetCurrentState(m_viewport) == ClockState.Stopped)
                {
                    m_storyboard.Stop(m_viewport);
                    ShowStatus(false);
                }
            }
        }

        private void OnAnimationCompleted(object sender, EventArgs e)
        {
            if (m_storyboard != null)
            {
                // Pausing holds the final frame, and clearing m_animationStarted makes the next
                // start press rewind and replay rather than resume.
                m_storyboard.Pause(m_viewport);
                SetImage(m_startImage, "play.gif");
                SetToolTip(m_startAnimation, "Play animation");
                m_animationStarted = false;
            }
        }

        private void SetImage(Image image, string resourceName)
        {
            BitmapImage bi = new BitmapImage();
            bi.BeginInit();
            // from a local resource
            bi.UriSource = new Uri(@"Resources\" + resourceName, UriKind.RelativeOrAbsolute);
            bi.EndInit();

            image.Source = bi;
        }

        private void SetToolTip(Button control, string text)
        {
            // Any exception is swallowed, leaving the previous tooltip.
            try
            {
                ToolTip toolTip = new ToolTip();
                toolTip.Content = text;
                control.ToolTip = toolTip;
            }
            catch
            {
            }
        }

        private void ShowStatus(bool isActive)
        {
            // Hidden, unlike Collapsed, keeps the indicator's layout space.
            m_animationStatus.Visibility = isActive ? Visibility.Visible : Visibility.Hidden;
        }
    }
}
