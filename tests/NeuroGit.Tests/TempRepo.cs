using System.Diagnostics;
using NeuroGit.Services;

namespace NeuroGit.Tests;

/// <summary>
/// A real git repository in a temporary folder, built with the git command line (so the tests do
/// not lean on the code under test to set it up), and a GitService opened on it.
/// </summary>
sealed class TempRepo : IDisposable
{
    public readonly string Path;
    public readonly GitService Git = new();

    public TempRepo(bool open = true, string? path = null)
    {
        Path = path ?? NewDir();
        Sh("init", "-q", "-b", "main");
        Sh("config", "user.name", "Test User");
        Sh("config", "user.email", "test@example.com");
        Sh("config", "commit.gpgsign", "false");
        if (open) Git.Open(Path);
    }

    public static string NewDir()
    {
        var d = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ngt-" + Guid.NewGuid().ToString("N")[..10]);
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>Runs git in dir (the repository by default) and returns its trimmed output.</summary>
    public static string GitIn(string dir, params string[] args)
    {
        var psi = new ProcessStartInfo("git", args) { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.Environment["GIT_TERMINAL_PROMPT"] = "0";
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new Exception($"git {string.Join(' ', args)}: {err.Result}");
        return output.TrimEnd();
    }

    public string Sh(params string[] args) => GitIn(Path, args);

    public string FullPath(string rel) => System.IO.Path.Combine(Path, rel);

    public void Put(string rel, string content)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FullPath(rel))!);
        File.WriteAllText(FullPath(rel), content);
    }

    public string Read(string rel) => File.ReadAllText(FullPath(rel));

    /// <summary>Writes the files, commits everything and returns the new commit's SHA.</summary>
    public string Commit(string message, params (string Path, string Content)[] files)
    {
        foreach (var (p, c) in files) Put(p, c);
        Sh("add", "-A");
        Sh("commit", "-q", "--allow-empty", "-m", message);
        return Sh("rev-parse", "HEAD");
    }

    public string Head => Sh("rev-parse", "HEAD");

    public void Dispose()
    {
        Git.Dispose();
        try
        {
            foreach (var f in Directory.EnumerateFiles(Path, "*", SearchOption.AllDirectories)) File.SetAttributes(f, FileAttributes.Normal);
            Directory.Delete(Path, true);
        }
        catch { }
    }
}
