/*
 * Clone, fetch, pull and push. Over HTTP(S) with a token, LibGit2Sharp does the transfer with the
 * user name and the token as credentials. An SSH remote, or one with no token given, goes through
 * the git command line instead: LibGit2Sharp has no SSH, and git itself can use the system's
 * credential helper; an SSH key path becomes GIT_SSH_COMMAND. Failures throw with the
 * transport's own words ("401", "403", "404", "authentication", "too many redirects"), which the
 * window's FriendlyGitError turns into advice. These calls run on pool threads.
 */
using System.Text.RegularExpressions;
using LibGit2Sharp;
using LibGit2Sharp.Handlers;

namespace NeuroGit.Services;

public partial class GitService
{
    /// <summary>A depth above 0 makes a shallow clone of that many commits; a branch is checked out instead of the remote's default.</summary>
    public void Clone(string url, string dest, string? user = null, string? pass = null, int depth = 0, string? branch = null)
    {
        if (IsSsh(url) || string.IsNullOrEmpty(pass))
            Check(Exec(null, new[] { "clone", url, dest }.Concat(depth > 0 ? new[] { "--depth", depth.ToString() } : []).Concat(branch != null ? new[] { "--branch", branch } : []).ToArray()), "clone");
        else
        {
            var opts = new CloneOptions { BranchName = branch };
            opts.FetchOptions.CredentialsProvider = Creds(user, pass);
            opts.FetchOptions.Depth = depth;
            Repository.Clone(url, dest, opts);
        }
        Log?.Invoke($"Cloned {url}");
    }

    /// <summary>Fetches every remote with the given token (LibGit2Sharp, no SSH).</summary>
    public void Fetch(string? user, string? pass)
    {
        Write(repo =>
        {
            if (!repo.Network.Remotes.Any()) throw new InvalidOperationException("No remote is configured");
            var opts = new FetchOptions { CredentialsProvider = Creds(user, pass) };
            foreach (var remote in repo.Network.Remotes)
                Commands.Fetch(repo, remote.Name, remote.FetchRefSpecs.Select(s => s.Specification), opts, "fetch " + remote.Name);
        });
        Log?.Invoke("Fetched");
    }

    /// <summary>Fetch, then merge the current branch's upstream; conflicts are returned, not thrown.</summary>
    public MergeResult? Pull(string? user, string? pass)
    {
        Fetch(user, pass);
        return MergeUpstream();
    }

    /// <summary>Pushes the current branch to its upstream, or to origin under its own name, which then becomes its upstream.</summary>
    public void Push(string? user, string? pass)
    {
        Write(repo =>
        {
            var (remote, b) = PushTarget(repo);
            var errors = new List<string>();
            var opts = new PushOptions { CredentialsProvider = Creds(user, pass), OnPushStatusError = e => errors.Add($"{e.Reference}: {e.Message}") };
            repo.Network.Push(repo.Network.Remotes[remote], $"{b.CanonicalName}:{b.UpstreamBranchCanonicalName ?? b.CanonicalName}", opts);
            if (errors.Count > 0) throw new LibGit2SharpException("Push rejected: " + string.Join("; ", errors));
            if (b.UpstreamBranchCanonicalName == null) repo.Branches.Update(b, u => u.Remote = remote, u => u.UpstreamBranch = b.CanonicalName);
        });
        Log?.Invoke("Pushed");
    }

    public void SmartFetch(string? user, string? pass, string? sshKeyPath = null)
    {
        if (UseCommandLine(pass)) { GitIn(null, new[] { "fetch", "--all" }, SshEnv(sshKeyPath)); Log?.Invoke("Fetched"); }
        else Fetch(user, pass);
    }

    public MergeResult? SmartPull(string? user, string? pass, string? sshKeyPath = null)
    {
        SmartFetch(user, pass, sshKeyPath);
        return MergeUpstream();
    }

    public void SmartPush(string? user, string? pass, string? sshKeyPath = null)
    {
        if (!UseCommandLine(pass)) { Push(user, pass); return; }
        var (remote, branch, upstream) = Write(repo => { var (r, b) = PushTarget(repo); return (r, b.CanonicalName, b.UpstreamBranchCanonicalName); });
        GitIn(null, upstream == null ? new[] { "push", "--set-upstream", remote, branch } : new[] { "push", remote, $"{branch}:{upstream}" }, SshEnv(sshKeyPath));
        Log?.Invoke("Pushed");
    }

    /// <summary>The remote to push to and the current branch.</summary>
    private static (string Remote, Branch Branch) PushTarget(Repository repo)
    {
        var b = repo.Head;
        if (repo.Info.IsHeadDetached || b.Tip == null) throw new InvalidOperationException("Check out a branch with commits before pushing");
        var remote = b.RemoteName ?? (repo.Network.Remotes["origin"] ?? repo.Network.Remotes.FirstOrDefault())?.Name
            ?? throw new InvalidOperationException("No remote is configured");
        return (remote, b);
    }

    private MergeResult MergeUpstream() => Write(repo =>
    {
        var up = repo.Head.TrackedBranch;
        if (up?.Tip == null) throw new InvalidOperationException($"'{repo.Head.FriendlyName}' has no upstream branch to pull from");
        var r = repo.Merge(up, Sig(repo), new MergeOptions { FailOnConflict = false });
        Log?.Invoke($"Pull: {r.Status}");
        return r;
    });

    /// <summary>SSH remotes and calls without a token go through git itself.</summary>
    private bool UseCommandLine(string? pass) => string.IsNullOrEmpty(pass)
        || Read(repo => repo.Network.Remotes.Any(r => IsSsh(r.Url)), false);

    private static bool IsSsh(string url) => url.StartsWith("ssh://") || url.StartsWith("git+ssh://") || Regex.IsMatch(url, @"^[\w.-]+@[\w.-]+:");

    private static CredentialsHandler? Creds(string? user, string? pass) => string.IsNullOrEmpty(pass) ? null
        : (_, _, _) => new UsernamePasswordCredentials { Username = string.IsNullOrEmpty(user) ? "x-access-token" : user, Password = pass };

    private static Dictionary<string, string>? SshEnv(string? sshKeyPath) => string.IsNullOrEmpty(sshKeyPath) ? null
        : new() { ["GIT_SSH_COMMAND"] = $"ssh -i \"{sshKeyPath.Replace('\\', '/')}\" -o IdentitiesOnly=yes" };
}
