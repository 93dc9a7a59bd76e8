/*
 * Splash window with a status line and a progress bar. It starts transparent so that FadeInAsync,
 * called after it is shown, makes it appear, and FadeOutAsync can run before it closes. Each fade
 * returns a task that completes when the opacity animation's Completed event fires.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;

namespace EasyDiskDiag.Views
{
    public partial class SplashWindow : Window
    {
        public SplashWindow()
        {
            InitializeComponent();
            // Without this the window would flash fully opaque before FadeInAsync runs.
            Opacity = 0; // ← フェード用
        }

        public void SetStatus(string message)
        {
            this.txtStatus.Text = message;
        }

        public void SetProgress(double value)
        {
            this.progressBar.Value = value;
        }

        // フェードイン
        public Task FadeInAsync(int milliseconds = 300)
        {
            return AnimateOpacityAsync(0, 1, milliseconds);
        }

        // フェードアウト
        public Task FadeOutAsync(int milliseconds = 250)
        {
            return AnimateOpacityAsync(1, 0, milliseconds);
        }

        private Task AnimateOpacityAsync(double from, double to, int milliseconds)
        {
            // The task is completed only by the animation's Completed event.
            var tcs = new TaskCompletionSource<bool>();

            DoubleAnimation anim = new DoubleAnimation()
            {
                From = from,
                To = to,
                Duration = TimeSpan.FromMilliseconds(milliseconds)
            };

            anim.Completed += (s, e) =>
            {
                tcs.TrySetResult(true);
            };

            // From is fixed, so a fade-out jumps to opacity 1 first even if the fade-in is still
            // running.
            this.BeginAnimation(Window.OpacityProperty, anim);

            return tcs.Task;
        }
    }
}
