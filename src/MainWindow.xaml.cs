/*
 * Opens a model file read-only by path and passes its stream to m_modelViewer.LoadModel for
 * display in this window.
 */
using System.IO;
using System.Windows;

namespace ModelViewer
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        public void Load(string modelName)
        {
            // FileMode.Open throws if the file is missing, and the stream closes when LoadModel
            // returns.
            using (FileStream fileStream = new FileStream(modelName, FileMode.Open, FileAccess.Read))
            {
                m_modelViewer.LoadModel(fileStream);
            }
        }
    }
}
