/*
 * Opens a folder in the file manager or a folder or file in the user's editor
 * (AppSettings.ExternalEditor, "code" unless the user chose another).
 */
using System.Diagnostics;
using NeuroGit.Models;

namespace NeuroGit.Services;

public static class ExternalTools
{
    public static void ExploreTo(string path) => Process.Start(new ProcessStartInfo("explorer.exe", $"\"{path}\"") { UseShellExecute = true });

    public static void OpenInIde(string path)
    {
        var editor = AppSettings.Load().ExternalEditor;
        Process.Start(new ProcessStartInfo(string.IsNullOrWhiteSpace(editor) ? "code" : editor, $"\"{path}\"") { UseShellExecute = true });
    }
}
