/*
 * Checks the release feed for a newer NeuroGit. The feed is a JSON object with the newest
 * "version" and the "url" of its installer; its address is one settable property. When the
 * feed's version is newer than this build, the user is asked and the existing
 * UpdateDownloadWindow downloads and starts it. A silent check (at startup) shows nothing when
 * the build is current and swallows errors; a check from the menu reports both.
 */
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using NeuroGit.Views.Controls;

namespace NeuroGit.Services;

public static class UpdateService
{
    public static string FeedUrl { get; set; } = "";

    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>This build's version, from the assembly (major.minor.build).</summary>
    public static string CurrentVersion => (Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0)).ToString(3);

    public static async Task CheckForUpdates(bool silent)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(FeedUrl)) throw new InvalidOperationException("No release feed is configured.");
            using var doc = JsonDocument.Parse(await _http.GetStringAsync(FeedUrl));
            var latest = doc.RootElement.GetProperty("version").GetString() ?? "";
            var url = doc.RootElement.GetProperty("url").GetString() ?? "";
            if (Version.TryParse(latest.TrimStart('v'), out var v) && v > Version.Parse(CurrentVersion))
            {
                LogService.Info($"Update {latest} available", "Update");
                if (ThemedDialog.Confirm($"NeuroGit {latest} is available (you have {CurrentVersion}).\n\nDownload and install it now?", "Update Available", "question"))
                    new UpdateDownloadWindow(url, latest) { Owner = Application.Current.MainWindow }.ShowDialog();
            }
            else if (!silent) ThemedDialog.Alert($"NeuroGit {CurrentVersion} is the latest version.", "Check for Updates", "success");
        }
        catch (Exception ex)
        {
            LogService.Error(ex, "Update");
            if (!silent) ThemedDialog.Alert("Could not check for updates:\n" + ex.Message, "Check for Updates", "danger");
        }
    }
}
