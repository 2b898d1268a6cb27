/*
 * Main hands the first command-line argument, or an empty string, to Run, which builds and runs
 * the App.
 */
using System;
using System.Windows;

namespace ModelViewer
{
    class EntryPoint
    {
        [STAThread]
        static void Main(string[] args)
        {
            Run(args.Length > 0 ? args[0] : "");
        }

        public static void Run(string modelName)
        {
            App app = new App(modelName);
            app.Run();
        }
    }
}
