/*
 * Turns mouse drags on an element into camera moves: left drag orbits, right drag zooms and middle
 * drag pans. Assigning EventSource hooks its mouse events. A press captures the mouse and records
 * the point. Each move while captured hands the delta since the last point to Rotate, Zoom or Pan,
 * and release frees the capture. Rotate and Pan use GetViewMatrix to go between world and view
 * space, and with no camera set, moves change nothing.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Controls;
using System.Reflection;
using System.IO;


namespace ModelViewer
{
    public class CameraTracker
    {
        private FrameworkElement m_eventSource;
        private ProjectionCamera m_camera;

        /// <summary>
        /// Holds the mouse position at the press or at the previous move; each move works from the
        /// difference to it and then overwrites it.
        /// </summary>
        private Point m_previousPosition2D;

        public CameraTracker()
        {
        }

        public ProjectionCamera Camera
        {
            get { return m_camera; }
            set { m_camera = value; }
        }

        public FrameworkElement EventSource 
        {
            get { return m_eventSource; }
            // The old element is unhooked before the new one is hooked, so no element keeps
            // handlers from an earlier assignment, and assigning null just detaches.
            set 
            {
                if (m_eventSource != null)
                {
                    m_eventSource.MouseDown -= this.OnMouseDown;
                    m_eventSource.MouseUp -= this.OnMouseUp;
                    m_eventSource.MouseMove -= this.OnMouseMove;
                }

                m_eventSource = value;

                if (m_eventSource != null)
                {
                    m_eventSource.MouseDown += this.OnMouseDown;
                    m_eventSource.MouseUp += this.OnMouseUp;
                    m_eventSource.MouseMove += this.OnMouseMove;
                }
            }
        }

        /// <summary>
        /// Builds the world-to-view matrix from an orthonormal basis: w along the look direction, u
        /// = up × w, v = w × u. These form the columns, and the last row shifts the camera position
        /// to the origin, so view-space Z is depth along the look direction.
        /// </summary>
        private static Matrix3D GetViewMatrix(ProjectionCamera camera)
        {
            Vector3D lookVector = camera.LookDirection;
            Vector3D upVector = camera.UpDirection;

            Vector3D position = new Vector3D(camera.Position.X, camera.Position.Y, camera.Position.Z);
            Vector3D w = lookVector;
            w.Normalize();
            Vector3D u = Vector3D.CrossProduct(upVector, w);
            u.Normalize();
            Vector3D v = Vector3D.CrossProduct(w, u);
            Matrix3D viewMatrix = new Matrix3D(u.X, v.X, w.X, 0, u.Y, v.Y, w.Y, 0, u.Z, v.Z, w.Z, 0, -Vector3D.DotProduct(u, position),
                                               -Vector3D.DotProduct(v, position), -Vector3D.DotProduct(w, position), 1);

            return viewMatrix;
        }

        private void OnMouseDown(object sender, MouseEventArgs e)
        {
            // Capture keeps moves and the release coming here when the pointer leaves the element;
            // OnMouseMove and OnMouseUp act only while it holds.
            Mouse.Capture(m_eventSource, CaptureMode.Element);
            m_previousPosition2D = e.GetPosition(this.EventSource);

            // A left press keeps the current cursor.
            if (e.RightButton == MouseButtonState.Pressed)
            {
                SetCursor("scale.cur");
            }
            else if (e.MiddleButton == MouseButtonState.Pressed)
            {
                SetCursor("pan.cur");
            }
        }

        private void OnMouseUp(object sender, MouseEventArgs e)
        {
            if (Mouse.Captured == m_eventSource)
            {
                Mouse.Capture(m_eventSource, CaptureMode.None);
                SetCursor(Cursors.Arrow);
            }
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (Mouse.Captured == m_eventSource)
            {
                Point currentPosition2D = e.GetPosition(this.EventSource);

                // When several buttons are held, left wins over right and right over middle.
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    Rotate(currentPosition2D);
                }
                else if (e.RightButton == MouseButtonState.Pressed)
                {
                    Zoom(currentPosition2D);
                }
                else if (e.MiddleButton == MouseButtonState.Pressed)
                {
                    // Pan
                    Pan(currentPosition2D);
                }

                m_previousPosition2D = currentPosition2D;
            }
        }

        private void SetCursor(string resourceName)
        {
            try
            {
                // Cursors are embedded in the entry assembly under the ModelViewerLoader prefix;
                // any exception while reading or building one falls back to the arrow.
                using (Stream resourceStream = Assembly.GetEntryAssembly().GetManifestResourceStream("ModelViewerLoader." + resourceName))
                {
                    m_eventSource.Cursor = new Cursor(resourceStream);
                }
            }
            catch
            {
                SetCursor(Cursors.Arrow);
            }
        }

        private void SetCursor(Cursor cursor)
        {
            m_eventSource.Cursor = cursor;
        }

        private void Rotate(Point currentPosition2D)
        {
            if (m_camera != null)
            {
                Vector vectorFrom2DPreviousTo2DCurrent = currentPosition2D - m_previousPosition2D;

                // Invert the x coordinate of the vector so the movements feels natural to the user
                vectorFrom2DPreviousTo2DCurrent.X = -vectorFrom2DPreviousTo2DCurrent.X;

                // Get the angle of the vector so we can apply this rotation to the position of the camera
                double angleToRotate = Math.Atan2(vectorFrom2DPreviousTo2DCurrent.Y, vectorFrom2DPreviousTo2DCurrent.X);

                Matrix3D viewMatrix = GetViewMatrix(m_camera);
                Matrix3D inverseViewMatrix = viewMatrix;
                inverseViewMatrix.Invert();

                // Position the pivot at the center of the rotation 
                Point3D centerOfRotation = m_camera.Position + m_camera.LookDirection;
                // The look-at point is taken into view space, offset by 100 along (sin, cos) of
                // the angle and mapped back. A drag straight down gives angle π/2 and an offset
                // along view X, so the camera pitches; a drag right gives angle π and an offset
                // along −view Y, so it yaws.
                Point3D viewSpacePivot = viewMatrix.Transform(m_camera.Position + m_camera.LookDirection);
                viewSpacePivot.X += 100 * Math.Sin(angleToRotate);
                viewSpacePivot.Y += 100 * Math.Cos(angleToRotate);
                viewSpacePivot = inverseViewMatrix.Transform(viewSpacePivot);

                // The angle is reset to drag length / 200 radians: a 100-pixel drag turns 0.5 rad,
                // about 28.6 degrees.
                angleToRotate = Math.Sqrt(vectorFrom2DPreviousTo2DCurrent.X * vectorFrom2DPreviousTo2DCurrent.X +
                    vectorFrom2DPreviousTo2DCurrent.Y * vectorFrom2DPreviousTo2DCurrent.Y) /
                    200;

                // Create the arbitrary axis
                Vector3D arbitraryRotationAxis = viewSpacePivot - centerOfRotation;

                // Create the transform we will apply to the camera
                Matrix3D rotationMatrix = new Matrix3D();
                rotationMatrix.SetIdentity();
                // RotateAt pivots on the look-at point, and Transform of a vector ignores
                // translation, so the camera orbits while Position + LookDirection stays fixed.
                rotationMatrix.RotateAt(new Quaternion(arbitraryRotationAxis, RadToDeg(angleToRotate)), centerOfRotation);

                m_camera.Position = rotationMatrix.Transform(m_camera.Position);
                m_camera.LookDirection = rotationMatrix.Transform(m_camera.LookDirection);
                m_camera.UpDirection = rotationMatrix.Transform(m_camera.UpDirection);
            }
        }

        private void Zoom(Point currentPosition2D)
        {
            if (m_camera != null)
            {
                double vectorFrom2DPreviousTo2DCurrentY = currentPosition2D.Y - m_previousPosition2D.Y;

                // The factor is symmetric: 30 px down gives 1 + 30/150 = 1.2, 30 px up gives 1/(1
                // + 30/150) ≈ 0.833, so dragging back undoes a zoom; no movement gives 1.
                double scaleFactor = vectorFrom2DPreviousTo2DCurrentY > 0 ? 1 + vectorFrom2DPreviousTo2DCurrentY / 150 : 1 / (1 - vectorFrom2DPreviousTo2DCurrentY / 150);

                if (m_camera is OrthographicCamera)
                {
                    (m_camera as OrthographicCamera).Width *= scaleFactor;
                }
                else if (m_camera is PerspectiveCamera)
                {

                    if (m_camera.LookDirection.Length > 0)
                    {
                        // Moving by LookDirection·(1 − s) and scaling LookDirection by s keeps the
                        // look-at point in place; with s = 1.2 the camera backs off by 0.2 of the
                        // look vector.
                        m_camera.Position += m_camera.LookDirection * (1 - scaleFactor);
                        m_camera.LookDirection *= scaleFactor;
                    }
                }
            }
        }

        private void Pan(Point currentPosition2D)
        {
            if (m_camera != null)
            {
                Vector vectorFrom2DPreviousTo2DCurrent = currentPosition2D - m_previousPosition2D;

                Matrix3D viewMatrix = GetViewMatrix(m_camera);
                Matrix3D inverseViewMatrix = viewMatrix;
                inverseViewMatrix.Invert();

                if (m_camera is OrthographicCamera)
                {
                    OrthographicCamera camera = m_camera as OrthographicCamera;

                    // Camera width to viewport width ratio
                    double viewportRatio = Math.Min(m_eventSource.ActualWidth, m_eventSource.ActualHeight) / camera.Width / 2;

                    Point3D viewSpaceCameraPostion = viewMatrix.Transform(m_camera.Position);
                    viewSpaceCameraPostion.X += vectorFrom2DPreviousTo2DCurrent.X / viewportRatio;
                    viewSpaceCameraPostion.Y += vectorFrom2DPreviousTo2DCurrent.Y / viewportRatio;

                    m_camera.Position = inverseViewMatrix.Transform(viewSpaceCameraPostion);
                }
                else if (m_camera is PerspectiveCamera)
                {
                    PerspectiveCamera camera = m_camera as PerspectiveCamera;

                    // Viewport-with-screen-height-to-distance-from-camera-to-look-at-point ratio
                    double viewportRatio = Math.Min(m_eventSource.ActualWidth, m_eventSource.ActualHeight) / 2 / Math.Tan(DegToRad(camera.FieldOfView) / 2);
                    double distanceToPoint = m_camera.LookDirection.Length;

                    // Reflect the fact that Y axis of the plane and the viewport are inversed
                    Vector3D vector = new Vector3D(vectorFrom2DPreviousTo2DCurrent.X / viewportRatio * distanceToPoint,
                        vectorFrom2DPreviousTo2DCurrent.Y / viewportRatio * distanceToPoint,
                        0);

                    // Only the view rotation is undone, which turns the offset into a world-space
                    // direction; LookDirection is unchanged, so the look-at point moves with the
                    // camera.
                    vector = inverseViewMatrix.Transform(vector);

                    m_camera.Position += vector;
                }
            }
        }

        /// <summary>
        /// Used for the field of view, which the camera holds in degrees.
        /// </summary>
        private static double DegToRad(double deg)
        {
            return (deg / 180.0) * Math.PI;
        }

        /// <summary>
        /// Quaternion takes its angle in degrees, while Rotate works in radians.
        /// </summary>
        private static double RadToDeg(double rad)
        {
            return (rad / Math.PI) * 180;
        }
    }
}
