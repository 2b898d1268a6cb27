using System.Windows;

namespace ModelViewer
{
    class EntryPoint
    {
        public static void Run(string modelName)
        {
            App app = new App();
            app.Run();
        }
    }
}
