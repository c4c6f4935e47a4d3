/*
 * Downloads an update file to the temp folder on a background task while a small WPF dialog shows
 * progress. DoDownload runs on a thread-pool thread and writes only the volatile status fields,
 * and OnTimerTick on the UI thread copies them into the controls every 100 ms, so the download
 * never touches a control directly. Once _downloadDone is set, the tick stops the timer and shows
 * either the error or success. On success it offers to run NgUpdater.exe and exit, or else reveals
 * the file in Explorer. Closing the window sets _cancelled, which the read loop checks before each
 * chunk.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using NeuroGit.Views.Controls;
using WpfColor = System.Windows.Media.Color;

namespace NeuroGit.Services;

public class UpdateDownloadWindow : Window
{
    private readonly string _url;
    private readonly string _version;
    private string _tempFile = "";
    private volatile bool _cancelled;
    private volatile bool _downloadDone;
    private volatile string _downloadError = "";
    private volatile string _statusText = "Connecting...";
    private volatile string _speedText = "";
    private volatile int _pct;
    private readonly ProgressBar _progressBar;
    private readonly TextBlock _lblTitle, _lblStatus, _lblSpeed, _lblPercent;
    private readonly Button _btnCancel;
    private readonly DispatcherTimer _timer;

    public UpdateDownloadWindow(string downloadUrl, string version)
    {
        _url = downloadUrl;
        _version = version;
        // The name keeps the URL's extension and is the same on every run, so a new download
        // overwrites the last one; a URL ending ".zip" gives NeuroGit_Update.zip in the temp
        // folder.
        _tempFile = Path.Combine(Path.GetTempPath(), "NeuroGit_Update" + Path.GetExtension(_url));

        Title = "Downloading Update...";
        Width = 480; Height = 210;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        WindowStyle = WindowStyle.ToolWindow;
        Background = new SolidColorBrush(WpfColor.FromRgb(0x0B, 0x0F, 0x19));
        Topmost = true;

        var grid = new Grid { Margin = new Thickness(20) };
        // Five auto-height rows: title, progress bar, status-and-percent row, speed line and
        // button.
        for (int i = 0; i < 5; i++) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        _lblTitle = new TextBlock { Text = "Downloading NeuroGit v" + _version + "...", FontSize = 14, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(WpfColor.FromRgb(0x63, 0x66, 0xF1)), Margin = new Thickness(0, 0, 0, 10) };
        Grid.SetRow(_lblTitle, 0); grid.Children.Add(_lblTitle);

        _progressBar = new ProgressBar { Height = 24, Minimum = 0, Maximum = 100, Margin = new Thickness(0, 0, 0, 6), Foreground = new SolidColorBrush(WpfColor.FromRgb(0x63, 0x66, 0xF1)) };
        Grid.SetRow(_progressBar, 1); grid.Children.Add(_progressBar);

        var pctRow = new DockPanel { Margin = new Thickness(0, 0, 0, 2) };
        _lblPercent = new TextBlock { Text = "0%", FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(WpfColor.FromRgb(0xE2, 0xE8, 0xF0)), HorizontalAlignment = HorizontalAlignment.Right };
        // The percent label is docked right before the status is added, so the status, as the last
        // child, fills the remaining width.
        DockPanel.SetDock(_lblPercent, Dock.Right);
        pctRow.Children.Add(_lblPercent);
        _lblStatus = new TextBlock { Text = "Connecting...", Foreground = new SolidColorBrush(WpfColor.FromRgb(0x94, 0xA3, 0xB8)) };
        pctRow.Children.Add(_lblStatus);
        Grid.SetRow(pctRow, 2); grid.Children.Add(pctRow);

        _lblSpeed = new TextBlock { Text = "", FontFamily = new FontFamily("Consolas"), FontSize = 11, Foreground = new SolidColorBrush(WpfColor.FromRgb(0x94, 0xA3, 0xB8)), Margin = new Thickness(0, 0, 0, 8) };
        Grid.SetRow(_lblSpeed, 3); grid.Children.Add(_lblSpeed);

        _btnCancel = new Button { Content = "Cancel", Width = 90, Height = 28, HorizontalAlignment = HorizontalAlignment.Right, Background = new SolidColorBrush(WpfColor.FromRgb(0x1A, 0x20, 0x32)), Foreground = new SolidColorBrush(WpfColor.FromRgb(0x94, 0xA3, 0xB8)), BorderBrush = new SolidColorBrush(WpfColor.FromRgb(0x28, 0x30, 0x48)), Cursor = Cursors.Hand };
        // After completion the button reads "Close" and only closes; before that it also flags the
        // download to stop.
        _btnCancel.Click += (s, e) => { if (_downloadDone) { Close(); return; } _cancelled = true; Close(); };
        Grid.SetRow(_btnCancel, 4); grid.Children.Add(_btnCancel);

        Content = grid;

        // Start timer BEFORE download to keep UI alive
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        _timer.Tick += OnTimerTick;
        _timer.Start();
        // Closing the window by any route, Cancel or the title bar, cancels the download and stops the timer.
        Closed += (s, e) => { _cancelled = true; _timer.Stop(); };

        // The download starts only once the window is loaded and runs off the UI thread; the task
        // is discarded because DoDownload catches its own exceptions.
        Loaded += (s, e) => { _ = Task.Run(DoDownload); };
    }

    private void OnTimerTick(object? sender, EventArgs e)
    {
        // Clamped because the bar's Maximum is 100, while _pct could pass 100 if more bytes arrive
        // than Content-Length announced.
        _progressBar.Value = Math.Min(_pct, 100);
        _lblPercent.Text = _pct + "%";
        _lblStatus.Text = _statusText;
        _lblSpeed.Text = _speedText;

        if (!_downloadDone) return;

        // Stopped first so the completion branch below runs only once.
        _timer.Stop();

        if (!string.IsNullOrEmpty(_downloadError))
        {
            _lblStatus.Text = "Download failed: " + _downloadError;
            _lblStatus.Foreground = new SolidColorBrush(WpfColor.FromRgb(0xEF, 0x44, 0x44));
            _lblTitle.Text = "Download failed";
            _lblTitle.Foreground = new SolidColorBrush(WpfColor.FromRgb(0xEF, 0x44, 0x44));
            _btnCancel.Content = "Close";
            LogService.Error("Update download failed: " + _downloadError, "Update");
            return;
        }

        _progressBar.Value = 100;
        _lblPercent.Text = "100%";
        _lblStatus.Text = "Download complete!";
        _lblStatus.Foreground = new SolidColorBrush(WpfColor.FromRgb(0x10, 0xB9, 0x81));
        _lblTitle.Text = "Update downloaded!";
        _lblTitle.Foreground = new SolidColorBrush(WpfColor.FromRgb(0x10, 0xB9, 0x81));
        _btnCancel.Content = "Close";

        string appDir = AppDomain.CurrentDomain.BaseDirectory;
        // BaseDirectory normally ends with a separator; it is trimmed below because a backslash
        // before the closing quote would escape that quote on the Windows command line.
        string updater = Path.Combine(appDir, "NgUpdater.exe");

        if (File.Exists(updater))
        {
            if (ThemedDialog.Confirm("Update downloaded!\n\nNeuroGit will close, update its files, and relaunch automatically.\n\nInstall now?", "Install Update", "info", null))
            {
                // The updater gets three quoted arguments: the downloaded file, the application
                // folder and the executable name.
                var psi = new ProcessStartInfo(updater,
                    $"\"{_tempFile}\" \"{appDir.TrimEnd(Path.DirectorySeparatorChar)}\" \"NeuroGit.exe\"")
                { UseShellExecute = true };
                Process.Start(psi);
                // Exits the process at once rather than closing windows in the usual way.
                Environment.Exit(0);
            }
            else
            {
                // Declined: Explorer opens the temp folder with the downloaded file selected.
                var psi = new ProcessStartInfo("explorer.exe", "/select," + _tempFile) { UseShellExecute = true };
                Process.Start(psi);
                Close();
            }
        }
        else
        {
            ThemedDialog.Alert("Download complete!\n\nNgUpdater.exe not found.\nPlease extract manually:\n" + _tempFile, "Update Downloaded", "info", null);
            var psi = new ProcessStartInfo("explorer.exe", "/select," + _tempFile) { UseShellExecute = true };
            Process.Start(psi);
            Close();
        }
    }

    private async Task DoDownload()
    {
        try
        {
            // ResponseHeadersRead returns as soon as headers arrive, so the body is streamed in 64
            // KB chunks instead of being buffered whole in memory.
            using var client = new HttpClient();
            client.Timeout = TimeSpan.FromMinutes(10);

            using var response = await client.GetAsync(_url, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();

            // ContentLength is null when the server sends no length; then totalMB is 0 and the
            // percent stays 0 until the end sets it to 100.
            long? totalBytes = response.Content.Headers.ContentLength;
            double totalMB = totalBytes.HasValue ? totalBytes.Value / (1024.0 * 1024.0) : 0;

            using var contentStream = await response.Content.ReadAsStreamAsync();
            using var fileStream = new FileStream(_tempFile, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true);

            byte[] buffer = new byte[65536];
            long totalRead = 0;
            var lastUpdate = DateTime.Now;
            long lastBytes = 0;

            while (true)
            {
                // The file stream is disposed before the delete because it was opened with
                // FileShare.None; _downloadDone is never set here since the window is already
                // closing.
                if (_cancelled) { fileStream.Dispose(); try { File.Delete(_tempFile); } catch { } return; }

                int bytesRead = await contentStream.ReadAsync(buffer);
                if (bytesRead == 0) break;

                await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead));
                totalRead += bytesRead;

                var now = DateTime.Now;
                double msSinceUpdate = (now - lastUpdate).TotalMilliseconds;
                // Status is refreshed at most about every 150 ms, and speed is measured over that
                // interval only. Example: 3,145,728 bytes in 0.2 s gives 15,728,640 B/s, shown as
                // "15.0 MB/s"; 52,428,800 of 104,857,600 bytes gives 50%, the long product
                // avoiding overflow before the division.
                if (msSinceUpdate > 150)
                {
                    double secs = (now - lastUpdate).TotalSeconds;
                    double speedBps = secs > 0 ? (totalRead - lastBytes) / secs : 0;
                    _pct = totalBytes.HasValue && totalBytes.Value > 0 ? (int)(totalRead * 100 / totalBytes.Value) : 0;
                    _statusText = $"{totalRead / (1024.0 * 1024.0):F1} MB / {totalMB:F1} MB";
                    _speedText = FormatSpeed(speedBps);
                    lastUpdate = now;
                    lastBytes = totalRead;
                }
            }

            _pct = 100;
            // Written last, so the tick that sees the flag also sees the final percent.
            _downloadDone = true;
        }
        catch (Exception ex) { if (!_cancelled) { _downloadError = ex.Message; _downloadDone = true; } }
    }

    /// <summary>
    /// Picks the largest unit the rate reaches: 2,048 B/s gives "2 KB/s", 1,572,864 B/s gives "1.5
    /// MB/s", and 900 gives "900 B/s".
    /// </summary>
    private static string FormatSpeed(double bytesPerSec)
    {
        if (bytesPerSec >= 1024.0 * 1024.0)
            return $"{(bytesPerSec / (1024.0 * 1024.0)):F1} MB/s";
        if (bytesPerSec >= 1024)
            return $"{(bytesPerSec / 1024.0):F0} KB/s";
        return $"{bytesPerSec:F0} B/s";
    }
}
