/*
 * Starts the viewer. On startup it shows the main window, then takes the model file name from the
 * constructor or, if that is empty, from the command line. It passes the name to the window's
 * Load; an empty name shows an error box and exits with code -1.
 */
using System;
using System.Windows;
using System.IO;

namespace ModelViewer
{
    public class App : Application
    {
        private string m_modelName;

        public App(string modelName)
        {
            m_modelName = modelName;
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            MainWindow mainWindow = new MainWindow();
            mainWindow.Show();

            string modelName = string.IsNullOrEmpty(m_modelName) ? GetModelName() : m_modelName;

            if (modelName.Length > 0)
            {
                mainWindow.Load(modelName);
            }
            else
            {
                MessageBox.Show("Failed to obtain model name.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                this.Shutdown(-1);
            }
        }

        private string GetModelName()
        {
            string modelName = "";
            string[] args = System.Environment.GetCommandLineArgs();

            if (args.Length > 1)
            {
                modelName = args[1];
            }
            else
            {
                FileInfo info = new FileInfo(args[0]);
                // With no argument, the model sits beside the executable: dir\Viewer.exe gives
                // dir\Viewer.xaml.
                modelName = info.DirectoryName + "\\" + (info.Extension.Length > 0 ? info.Name.Substring(0, info.Name.Length - info.Extension.Length) : info.Name);
                modelName += ".xaml";
            }

            return modelName;
        }
    }
}
