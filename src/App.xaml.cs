/*
 * Runs startup behind a splash window: it fades in, shows progress 0, 50 and 100 while the main
 * window is built and shown, then fades out and closes. On exit, debug file logging is shut down.
 */
using System.Windows;
using EasyDiskDiag.Views;

namespace EasyDiskDiag
{
    public partial class App : Application
    {
        /// <summary>
        /// The splash fades in while MainWindow is built, then fades out once MainWindow is shown.
        /// </summary>
        private async void Application_Startup(object sender, StartupEventArgs e)
        {
            var splash = new SplashWindow();
            splash.SetStatus("起動しています...");
            splash.SetProgress(0);
            splash.Show();
            await splash.FadeInAsync();

            splash.SetStatus("画面を準備しています...");
            splash.SetProgress(50);

            var mainWindow = new MainWindow();
            // WPF takes the first window created as MainWindow, and that was the splash, so this
            // assigns the real one.
            MainWindow = mainWindow;
            mainWindow.Show();

            splash.SetProgress(100);
            await splash.FadeOutAsync();
            splash.Close();
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            DebugLogFileInitializer.Shutdown();
        }
    }
}
