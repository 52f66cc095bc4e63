/*
 * Starts the WPF application on an STA thread and opens MainWindow.xaml as its first window.
 */
using System;
using System.Windows;

namespace CaldaDor
{
    public class App : Application
    {
        [STAThread]
        public static void Main()
        {
            var app = new App();
            app.InitializeComponent();
            app.Run();
        }

        public void InitializeComponent()
        {
            StartupUri = new Uri("MainWindow.xaml", UriKind.Relative);
        }
    }
}
