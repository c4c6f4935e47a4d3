/*
 * Provides a small console inside the panel. On construction it builds a PATH from the process,
 * machine and user variables plus Git install folders, and it locates git.exe once. Pressing Enter
 * in the input box records the line in history and passes it to RunCommand. RunCommand answers a
 * few built-in words itself; otherwise it starts git.exe directly, or cmd.exe /c, in the tracked
 * working directory and captures both output streams. All output goes through AppendLine, which
 * adds coloured runs on the UI thread. Until SetWorkingDirectory is called, the working directory
 * is an empty string.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace NeuroGit.Views;

public partial class TerminalPanel : System.Windows.Controls.UserControl
{
    public event Action? OnDetachRequested;

    /// <summary>
    /// Entered commands, newest first. _historyIndex is the entry that Up/Down currently shows, and
    /// -1 means the fresh empty line.
    /// </summary>
    private readonly List<string> _history = new();
    private int _historyIndex = -1;
    private Process? _running;
    /// <summary>
    /// Semicolon-joined list of existing folders. Every started process gets it as its PATH, and
    /// the 'path' built-in prints it.
    /// </summary>
    private string _fullPath = "";
    internal string WorkDir = "";
    private string? _resolvedGitPath;

    public TerminalPanel()
    {
        InitializeComponent();
        ResolveEnvironment();
    }

    /// <summary>
    /// Collects candidate folders into a case-insensitive set, so a folder named by several sources
    /// counts once. Failures while reading the machine or user variables or the registry are
    /// swallowed, and the other sources still contribute.
    /// </summary>
    private void ResolveEnvironment()
    {
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Current process PATH
        AddParts(paths, Environment.GetEnvironmentVariable("PATH"));

        // Machine PATH
        try { AddParts(paths, Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.Machine)); } catch { }

        // User PATH
        try { AddParts(paths, Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.User)); } catch { }

        // Git for Windows — check registry for install location
        foreach (var regKey in new[] { @"SOFTWARE\GitForWindows", @"SOFTWARE\WOW6432Node\GitForWindows" })
        {
            try
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(regKey);
                var installPath = key?.GetValue("InstallPath") as string;
                if (!string.IsNullOrEmpty(installPath))
                {
                    // Both registry views are tried, and each install found adds its cmd, bin,
                    // usr\bin and mingw64\bin folders.
                    paths.Add(Path.Combine(installPath, "cmd"));
                    paths.Add(Path.Combine(installPath, "bin"));
                    paths.Add(Path.Combine(installPath, "usr", "bin"));
                    paths.Add(Path.Combine(installPath, "mingw64", "bin"));
                }
            }
            catch { }
        }

        // Common Git paths (fallback if registry missed)
        var commonGitPaths = new[]
        {
            @"C:\Program Files\Git\cmd",
            @"C:\Program Files\Git\bin",
            @"C:\Program Files\Git\usr\bin",
            @"C:\Program Files (x86)\Git\cmd",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Git", "cmd"),
            @"C:\ProgramData\chocolatey\bin",
            @"C:\Users\" + Environment.UserName + @"\scoop\shims",
        };
        // These fixed folders are added even when the registry gave a location; the set drops
        // duplicates and the Directory.Exists filter drops missing ones.
        foreach (var gp in commonGitPaths) paths.Add(gp);

        _fullPath = string.Join(";", paths.Where(Directory.Exists));

        // Pre-resolve git.exe
        foreach (var dir in paths.Where(Directory.Exists))
        {
            var gitExe = Path.Combine(dir, "git.exe");
            if (File.Exists(gitExe)) { _resolvedGitPath = gitExe; break; }
        }
    }

    private static void AddParts(HashSet<string> set, string? pathVar)
    {
        if (string.IsNullOrEmpty(pathVar)) return;
        foreach (var p in pathVar.Split(';', StringSplitOptions.RemoveEmptyEntries))
            set.Add(p.Trim());
    }

    public void SetWorkingDirectory(string path)
    {
        WorkDir = path;
        txtCwd.Text = path;
        AppendLine($"  Working directory: {path}", "#06d6a0");
        if (_resolvedGitPath != null)
            AppendLine($"  Git: {_resolvedGitPath}", "#06d6a0");
        else
            AppendLine("  ⚠ git.exe not found — type 'path' to debug", "#ffbe0b");
        AppendLine("", null);
    }

    private void Input_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            var cmd = txtInput.Text.Trim();
            txtInput.Clear();
            if (string.IsNullOrEmpty(cmd)) return;

            // Repeated commands are kept. Resetting the index makes the next Up show this newest
            // entry.
            _history.Insert(0, cmd);
            _historyIndex = -1;

            AppendLine($"❯ {cmd}", "#ff6b35");
            _ = RunCommand(cmd);
            e.Handled = true;
        }
        else if (e.Key == Key.Up && _history.Count > 0)
        {
            // With history ["c","b","a"], Up from -1 gives index 0 ("c"), then 1 ("b"), and the
            // index stops at 2. Down from 1 gives 0 ("c"), then -1, which empties the box.
            _historyIndex = Math.Min(_historyIndex + 1, _history.Count - 1);
            txtInput.Text = _history[_historyIndex];
            txtInput.CaretIndex = txtInput.Text.Length;
            e.Handled = true;
        }
        else if (e.Key == Key.Down)
        {
            _historyIndex = Math.Max(_historyIndex - 1, -1);
            txtInput.Text = _historyIndex >= 0 ? _history[_historyIndex] : "";
            txtInput.CaretIndex = txtInput.Text.Length;
            e.Handled = true;
        }
        else if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control && _running != null)
        {
            // Kill(true) ends the whole process tree, so programs started under cmd.exe stop too.
            // Errors, such as the process having already exited, are ignored.
            try { _running.Kill(true); } catch { }
            AppendLine("^C", "#ef476f");
            e.Handled = true;
        }
    }

    private async Task RunCommand(string cmd)
    {
        // Handle built-in cd
        if (cmd.StartsWith("cd "))
        {
            // Quotes are stripped and relative targets are resolved against the current folder:
            // from C:\repo, "cd ..\src" becomes C:\repo\..\src and then C:\src. Only the tracked
            // folder changes, and no process starts.
            var target = cmd[3..].Trim().Trim('"');
            var newDir = Path.IsPathRooted(target) ? target : Path.Combine(WorkDir, target);
            if (Directory.Exists(newDir))
            {
                WorkDir = Path.GetFullPath(newDir);
                txtCwd.Text = WorkDir;
                AppendLine($"  → {WorkDir}", "#06d6a0");
            }
            else
            {
                AppendLine($"  Directory not found: {target}", "#ef476f");
            }
            return;
        }
        if (cmd == "clear" || cmd == "cls")
        {
            txtOutput.Inlines.Clear();
            return;
        }
        if (cmd == "path")
        {
            AppendLine(_fullPath.Replace(";", "\n"), "#b8b8ff");
            return;
        }
        if (cmd == "which git" || cmd == "where git")
        {
            AppendLine(_resolvedGitPath ?? "not found", _resolvedGitPath != null ? "#06d6a0" : "#ef476f");
            return;
        }

        // This command's own process: _running may meanwhile name a later command's, which Ctrl+C
        // must still reach, so it is cleared only while it is this one. Disposed when it ends.
        Process? proc = null;
        try
        {
            // Determine executable and args
            string exe;
            string args;

            // "git status -s" runs the resolved git.exe with arguments "status -s", and a bare
            // "git" gets none. Anything else, or any command when git.exe was not found, runs as
            // "cmd.exe /c <command>".
            if ((cmd.StartsWith("git ") || cmd == "git") && _resolvedGitPath != null)
            {
                // Direct execution — no cmd.exe wrapper needed
                exe = _resolvedGitPath;
                args = cmd.StartsWith("git ") ? cmd[4..] : "";
            }
            else
            {
                exe = "cmd.exe";
                args = "/c " + cmd;
            }

            var psi = new ProcessStartInfo
            {
                FileName = exe,
                Arguments = args,
                WorkingDirectory = WorkDir,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };
            psi.Environment["PATH"] = _fullPath;

            _running = proc = Process.Start(psi);
            if (proc == null) { AppendLine("  Failed to start process", "#ef476f"); return; }

            // Both streams are read concurrently before waiting for exit, so a child that fills
            // one pipe is not blocked while the other is drained.
            var stdout = proc.StandardOutput.ReadToEndAsync();
            var stderr = proc.StandardError.ReadToEndAsync();

            await proc.WaitForExitAsync();
            var outText = await stdout;
            var errText = await stderr;
            if (_running == proc) _running = null;

            // Output appears only after the process ends: stdout first, then stderr in the error
            // colour. Whitespace-only text is dropped.
            if (!string.IsNullOrWhiteSpace(outText)) AppendLine(outText.TrimEnd(), null);
            if (!string.IsNullOrWhiteSpace(errText)) AppendLine(errText.TrimEnd(), "#ef476f");
        }
        catch (Exception ex)
        {
            if (_running == proc) _running = null;
            AppendLine($"  Error: {ex.Message}", "#ef476f");
        }
        finally { proc?.Dispose(); }
    }

    /// <summary>
    /// Safe to call from any thread, because the work runs through Dispatcher.Invoke. A colour
    /// string that ColorConverter rejects is ignored, and the line keeps the default foreground.
    /// </summary>
    private void AppendLine(string text, string? color = null)
    {
        Dispatcher.Invoke(() =>
        {
            var run = new Run(text + "\n");
            if (color != null)
                try { run.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)); } catch { }
            txtOutput.Inlines.Add(run);
            scrollOutput.ScrollToEnd();
        });
    }

    internal void Detach_Click(object s, RoutedEventArgs e) => OnDetachRequested?.Invoke();
    private void Clear_Click(object s, RoutedEventArgs e) => txtOutput.Inlines.Clear();
}
