using System;
using System.Windows;

namespace TorleRel
{
    // Entry point: runs the WPF application with the wizard window.
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            var app = new Application();
            app.Run(new MainWindow());
        }
    }
}
