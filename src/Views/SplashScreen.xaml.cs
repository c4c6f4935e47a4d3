/*
 * Shows a borderless splash whose progress bar fills on a 30 ms timer while the app starts,
 * switching through fixed status lines as it passes thresholds. On load it starts the XAML
 * storyboard for the fade-in and looping logo, ring and particle animations, and it plays an
 * embedded sound. Outside code can push status text and progress through SetStatus and
 * SetProgress, which run on the UI thread. FadeOut ends the splash: it stops the timer, shows
 * Ready at 100%, fades the window, then stops the sound and closes.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace NeuroGit.Views
{
    public partial class SplashScreen : Window
    {
        private readonly System.Windows.Threading.DispatcherTimer _progressTimer;
        private double _progress = 0;
        private int _msgIndex = 0;
        private readonly string[] _statusMessages = {
            "Initializing core...",
            "Loading themes...",
            "Starting services...",
            "Preparing workspace...",
            "Loading repositories...",
            "Almost ready..."
        };

        public SplashScreen()
        {
            InitializeComponent();

            Loaded += (_, _) =>
            {
                // Start fade in
                ((Storyboard)FindResource("MainAnimation")).Begin(this);

                // Play startup sound
                PlayStartupSound();
            };

            // Cosmetic progress until MainWindow loads
            _progressTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(30)
            };
            _progressTimer.Tick += ProgressTick;
            _progressTimer.Start();
        }

        private void ProgressTick(object? sender, EventArgs e)
        {
            // At 0.8 per 30 ms tick the bar reaches 100 after 125 ticks, about 3.75 seconds, and
            // then holds there.
            _progress += 0.8;
            if (_progress > 100) _progress = 100;
            
            // Before layout ActualWidth is 0, so the 440 width declared in XAML is used instead.
            double fullWidth = pnlProgress.ActualWidth > 0 ? pnlProgress.ActualWidth : 440;
            progressFill.Width = fullWidth * (_progress / 100.0);
            
            // Update status messages
            int newIdx = (int)(_progress / 18.0);
            // Each 18 points advances one message. For example, 40 gives index 2, and 100 gives 5,
            // the last entry.
            if (newIdx != _msgIndex && newIdx < _statusMessages.Length)
            {
                _msgIndex = newIdx;
                txtLoadStatus.Text = _statusMessages[_msgIndex];
            }
        }

        public void SetStatus(string status)
        {
            // Dispatcher.Invoke lets startup code on another thread update the text; it blocks
            // until the UI thread has run it.
            Dispatcher.Invoke(() => txtLoadStatus.Text = status);
        }

        public void SetProgress(double pct)
        {
            Dispatcher.Invoke(() =>
            {
                // The timer keeps adding to this value for as long as it runs.
                _progress = pct;
                double fullWidth = pnlProgress.ActualWidth > 0 ? pnlProgress.ActualWidth : 440;
                progressFill.Width = fullWidth * (_progress / 100.0);
            });
        }

        public async Task FadeOut()
        {
            // Stopped first so the timer cannot move the bar or the status after Ready is shown.
            _progressTimer.Stop();
            // Completed once the fade has ended and the window has closed, so a caller's await
            // waits for all of it, and not only for the dispatcher to start the work.
            var closed = new TaskCompletionSource();
            
            await await Dispatcher.InvokeAsync(async () =>
            {
                SetStatus("Ready!");
                SetProgress(100);
                await Task.Delay(300);
                
                var fadeOut = new System.Windows.Media.Animation.DoubleAnimation(1, 0,
                    TimeSpan.FromMilliseconds(400))
                {
                    EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn }
                };
                fadeOut.Completed += (_, _) => 
                {
                    try {
                        // Errors while stopping the sound are ignored so that Close still runs.
                        _player?.Stop();
                        _player?.Close();
                    } catch { }
                    Close();
                    closed.TrySetResult();
                };
                BeginAnimation(OpacityProperty, fadeOut);
            });
            await closed.Task;
        }

        /// <summary>
        /// Kept so FadeOut can stop and release the sound; it stays null when the resource is
        /// missing or playback setup fails.
        /// </summary>
        private System.Windows.Media.MediaPlayer? _player;

        private void PlayStartupSound()
        {
            try
            {
                var resource = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Resources/neuro.mp3"));
                if (resource != null)
                {
                    // Written to a fixed name in the temp folder, replacing any earlier copy, and
                    // played from that file.
                    string tempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "neurogit-startup.mp3");
                    using (var fileStream = System.IO.File.Create(tempPath))
                    {
                        resource.Stream.CopyTo(fileStream);
                    }

                    _player = new System.Windows.Media.MediaPlayer();
                    _player.Open(new Uri(tempPath, UriKind.Absolute));
                    // MediaPlayer volume runs from 0 to 1.
                    _player.Volume = 0.3; // Subtle welcome volume
                    _player.Play();
                }
            }
            catch
            {
                // Ignore if MP3 playback fails
            }
        }
    }
}
