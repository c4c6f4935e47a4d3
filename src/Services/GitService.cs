/*
 * The window's one door to a repository. Open remembers the path it was given; every call then
 * opens a fresh LibGit2Sharp Repository on it and disposes it again, so calls from the UI thread
 * and from pool threads (status refresh, fetch, pull, push) never share a handle. What
 * LibGit2Sharp cannot do (hunk apply, signed commits, rebase, bisect, LFS, worktrees, SSH) runs
 * through the git command line, started with no shell, UTF-8 output and no terminal prompt.
 * Queries on a service with nothing open return empty results; writes throw, and the window's Do
 * wrapper shows the message. This file holds the lifetime, the command line and the read queries;
 * GitService.Writes.cs and GitService.Remote.cs hold the rest.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using LibGit2Sharp;
using NeuroGit.Models;

namespace NeuroGit.Services;

public partial class GitService : IDisposable
{
    private string? _path;

    public bool IsOpen => _path != null;
    /// <summary>Exactly the string passed to Open, so tabs and recent entries match by equality.</summary>
    public string? RepoPath => _path;
    /// <summary>Status-bar text; may fire on any thread.</summary>
    public event Action<string>? Log;

    // ── Lifetime ─────────────────────────────────────────────────────────

    public void Open(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Repository.IsValid(path))
            throw new RepositoryNotFoundException($"'{path}' is not a git repository");
        _path = path;
        Log?.Invoke("Opened " + path);
    }

    public void Init(string path)
    {
        Directory.CreateDirectory(path);
        Repository.Init(path);
        Log?.Invoke("Initialized " + path);
    }

    /// <summary>A new handle on each call, which the caller disposes; null when nothing is open.</summary>
    public Repository? OpenRepo() => IsOpen ? new Repository(_path) : null;

    public void Dispose()
    {
        _path = null;
        lock (_undo) { _undo.Clear(); _redo.Clear(); }
        GC.SuppressFinalize(this);
    }

    private T Read<T>(Func<Repository, T> query, T empty)
    {
        if (!IsOpen) return empty;
        using var repo = new Repository(_path);
        return query(repo);
    }

    private T Write<T>(Func<Repository, T> action)
    {
        if (!IsOpen) throw new InvalidOperationException("No repository is open");
        using var repo = new Repository(_path);
        return action(repo);
    }

    private void Write(Action<Repository> action) => Write(repo => { action(repo); return 0; });

    /// <summary>
    /// The name and e-mail given in Settings or onboarding; commits use them only when git has no
    /// identity of its own.
    /// </summary>
    public static Func<(string? Name, string? Email)>? Identity { get; set; }

    /// <summary>Committer and author for commits, merges and stashes, from git config, else from Identity.</summary>
    private static Signature Sig(Repository repo) => repo.Config.BuildSignature(DateTimeOffset.Now)
        ?? (GivenIdentity() is { } id ? new Signature(id.Name, id.Email, DateTimeOffset.Now) : null)
        ?? throw new InvalidOperationException("Set user.name and user.email (Settings or git config) first");

    /// <summary>Identity when both its name and e-mail are given.</summary>
    private static (string Name, string Email)? GivenIdentity() => Identity?.Invoke() is { Name: { Length: > 0 } n, Email: { Length: > 0 } m } ? (n, m) : null;

    /// <summary>Identity as git's author and committer variables when git has no identity of its own, else empty.</summary>
    private Dictionary<string, string> IdentityEnv() => GivenIdentity() is { } id && !Exec(_path, "var GIT_COMMITTER_IDENT").Success
        ? new() { ["GIT_AUTHOR_NAME"] = id.Name, ["GIT_AUTHOR_EMAIL"] = id.Email, ["GIT_COMMITTER_NAME"] = id.Name, ["GIT_COMMITTER_EMAIL"] = id.Email }
        : new();

    // ── Command line ─────────────────────────────────────────────────────

    /// <summary>
    /// Runs git in workDir with no shell: either an argument string (quoted arguments are kept
    /// together, as ProcessStartInfo splits them) or a list of arguments. GIT_TERMINAL_PROMPT=0
    /// keeps git from waiting for a password, and LC_ALL=C gives the English messages that
    /// FriendlyGitError and bisect read.
    /// </summary>
    private static GitCommandResult Exec(string? workDir, string args, string? stdin = null, IDictionary<string, string>? env = null)
        => Exec(new ProcessStartInfo("git", args), workDir, stdin, env);

    private static GitCommandResult Exec(string? workDir, string[] argv, string? stdin = null, IDictionary<string, string>? env = null)
        => Exec(new ProcessStartInfo("git", argv), workDir, stdin, env);

    private static GitCommandResult Exec(ProcessStartInfo psi, string? workDir, string? stdin, IDictionary<string, string>? env)
    {
        psi.WorkingDirectory = workDir ?? Environment.CurrentDirectory;
        psi.UseShellExecute = false; psi.CreateNoWindow = true;
        psi.RedirectStandardInput = psi.RedirectStandardOutput = psi.RedirectStandardError = true;
        psi.StandardOutputEncoding = psi.StandardErrorEncoding = Encoding.UTF8;
        psi.Environment["GIT_TERMINAL_PROMPT"] = "0";
        psi.Environment["LC_ALL"] = "C";
        if (env != null) foreach (var (k, v) in env) psi.Environment[k] = v;
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEndAsync();
        var error = p.StandardError.ReadToEndAsync();
        if (stdin != null) p.StandardInput.BaseStream.Write(new UTF8Encoding(false).GetBytes(stdin));
        p.StandardInput.Close();
        p.WaitForExit();
        return new GitCommandResult { ExitCode = p.ExitCode, Output = output.Result, Error = error.Result };
    }

    private static string Check(GitCommandResult r, string args)
    {
        if (r.Success) return r.Output;
        var msg = (r.Error.Trim() + "\n" + r.Output.Trim()).Trim();
        throw new InvalidOperationException(msg.Length > 0 ? msg : $"git {args} failed with exit code {r.ExitCode}");
    }

    /// <summary>stdout of git args in the repository; throws with git's message on a non-zero exit.</summary>
    public string RunGitCmd(string args) => Run(args).Output;

    /// <summary>stdout of git with these arguments, each passed as it stands; throws like RunGitCmd.</summary>
    public string RunGitCmd(params string[] argv) => Git(argv);

    /// <summary>The whole result of git args in the repository; throws with git's message on a non-zero exit.</summary>
    public GitCommandResult Run(string args)
    {
        if (!IsOpen) throw new InvalidOperationException("No repository is open");
        var r = Exec(_path, args);
        Check(r, args);
        return r;
    }

    /// <summary>git with the given arguments in the repository; throws with git's message on failure.</summary>
    private string Git(params string[] argv) => GitIn(null, argv);

    private string GitIn(string? stdin, string[] argv, IDictionary<string, string>? env = null)
    {
        if (!IsOpen) throw new InvalidOperationException("No repository is open");
        return Check(Exec(_path, argv, stdin, env), string.Join(' ', argv));
    }

    private static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".ico", ".webp", ".tif", ".tiff" };
    public static bool IsImageFile(string path) => ImageExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    // ── Read queries ─────────────────────────────────────────────────────

    /// <summary>
    /// Newest first in topological order (children before parents) over every branch, tag and
    /// HEAD, with each commit's branch and tag names.
    /// </summary>
    public ObservableCollection<CommitModel> GetCommits(int max = 300) => Read(repo =>
    {
        var refs = RefNames(repo);
        return new ObservableCollection<CommitModel>(Walk(repo).Take(max).Select(c => ToModel(c, refs)));
    }, new ObservableCollection<CommitModel>());

    private static IEnumerable<Commit> Walk(Repository repo)
    {
        var tips = repo.Refs.Where(r => r.IsLocalBranch || r.IsRemoteTrackingBranch || r.IsTag)
            .Select(r => r.ResolveToDirectReference()?.Target).Append(repo.Head.Tip)
            .Select(t => t is TagAnnotation a ? a.Target : t).OfType<Commit>().Distinct().ToList();
        if (tips.Count == 0) return Enumerable.Empty<Commit>();
        return repo.Commits.QueryBy(new CommitFilter { IncludeReachableFrom = tips, SortBy = CommitSortStrategies.Topological | CommitSortStrategies.Time });
    }

    /// <summary>Branch and tag names by the commit SHA they point at.</summary>
    private static (ILookup<string, string> Branches, ILookup<string, string> Tags) RefNames(Repository repo) => (
        repo.Branches.Where(b => b.Tip != null && !b.FriendlyName.EndsWith("/HEAD")).ToLookup(b => b.Tip.Sha, b => b.FriendlyName),
        repo.Tags.Where(t => t.PeeledTarget is Commit).ToLookup(t => t.PeeledTarget.Sha, t => t.FriendlyName));

    private static CommitModel ToModel(Commit c, (ILookup<string, string> Branches, ILookup<string, string> Tags)? refs = null) => new()
    {
        Sha = c.Sha, ShortSha = c.Sha[..7],
        Message = c.Message.TrimEnd(), MessageShort = c.MessageShort,
        AuthorName = c.Author.Name, AuthorEmail = c.Author.Email, AuthorDate = c.Author.When.LocalDateTime,
        CommitterName = c.Committer.Name, CommitDate = c.Committer.When.LocalDateTime,
        ParentShas = c.Parents.Select(p => p.Sha).ToList(), ParentCount = c.Parents.Count(), IsMergeCommit = c.Parents.Count() > 1,
        Branches = new ObservableCollection<string>(refs?.Branches[c.Sha] ?? Enumerable.Empty<string>()),
        Tags = new ObservableCollection<string>(refs?.Tags[c.Sha] ?? Enumerable.Empty<string>()),
    };

    /// <summary>Local and remote branches (no origin/HEAD); Name is the short name.</summary>
    public List<BranchModel> GetBranches() => Read(repo => repo.Branches
        .Where(b => !(b.IsRemote && b.FriendlyName.EndsWith("/HEAD")))
        .Select(b => new BranchModel
        {
            Name = b.FriendlyName, FriendlyName = b.FriendlyName, IsRemote = b.IsRemote,
            IsCurrent = b.IsCurrentRepositoryHead, IsHead = b.IsCurrentRepositoryHead,
            TrackingBranch = b.TrackedBranch?.FriendlyName ?? "",
            AheadBy = b.TrackingDetails.AheadBy ?? 0, BehindBy = b.TrackingDetails.BehindBy ?? 0,
            TipSha = b.Tip?.Sha ?? "", LastCommitMessage = b.Tip?.MessageShort ?? "",
            LastCommitDate = b.Tip?.Author.When.LocalDateTime ?? default,
        }).ToList(), new List<BranchModel>());

    public string GetCurrentBranch() => Read(repo => repo.Head.FriendlyName, "");

    public List<TagModel> GetTags() => Read(repo => repo.Tags
        .Select(t => new TagModel { Name = t.FriendlyName, Sha = t.PeeledTarget.Sha }).ToList(), new List<TagModel>());

    /// <summary>
    /// Untracked files included, ignored ones left out. A file changed in both the index and the
    /// working tree gives a staged and an unstaged entry.
    /// </summary>
    public List<FileStatusModel> GetStatus() => Read(repo =>
    {
        var list = new List<FileStatusModel>();
        var opts = new StatusOptions { IncludeUntracked = true, RecurseUntrackedDirs = true, IncludeIgnored = false, DetectRenamesInIndex = false, DetectRenamesInWorkDir = false };
        foreach (var e in repo.RetrieveStatus(opts))
        {
            var s = e.State;
            if (s.HasFlag(FileStatus.Ignored) || s == FileStatus.Unaltered) continue;
            if (s.HasFlag(FileStatus.Conflicted)) { list.Add(new FileStatusModel { FilePath = e.FilePath, ChangeType = FileChangeType.Conflicted }); continue; }
            FileChangeType? staged = s.HasFlag(FileStatus.NewInIndex) ? FileChangeType.Added : s.HasFlag(FileStatus.ModifiedInIndex) ? FileChangeType.Modified
                : s.HasFlag(FileStatus.DeletedFromIndex) ? FileChangeType.Deleted : s.HasFlag(FileStatus.RenamedInIndex) ? FileChangeType.Renamed
                : s.HasFlag(FileStatus.TypeChangeInIndex) ? FileChangeType.TypeChanged : null;
            FileChangeType? unstaged = s.HasFlag(FileStatus.NewInWorkdir) ? FileChangeType.Untracked : s.HasFlag(FileStatus.ModifiedInWorkdir) ? FileChangeType.Modified
                : s.HasFlag(FileStatus.DeletedFromWorkdir) ? FileChangeType.Deleted : s.HasFlag(FileStatus.RenamedInWorkdir) ? FileChangeType.Renamed
                : s.HasFlag(FileStatus.TypeChangeInWorkdir) ? FileChangeType.TypeChanged : null;
            if (staged != null) list.Add(new FileStatusModel { FilePath = e.FilePath, ChangeType = staged.Value, IsStaged = true });
            if (unstaged != null) list.Add(new FileStatusModel { FilePath = e.FilePath, ChangeType = unstaged.Value });
        }
        return list;
    }, new List<FileStatusModel>());

    /// <summary>
    /// staged: the index against HEAD (an empty tree before the first commit); otherwise the
    /// working tree against the index, where an untracked file comes back all added.
    /// </summary>
    public DiffModel GetDiff(string filePath, bool staged = false) => Read(repo =>
    {
        var paths = new[] { filePath };
        using var patch = staged
            ? repo.Diff.Compare<Patch>(repo.Head.Tip?.Tree, DiffTargets.Index, paths)
            : repo.Diff.Compare<Patch>(paths, includeUntracked: true);
        return ParseDiff(filePath, patch);
    }, new DiffModel { FilePath = filePath });

    /// <summary>The files a commit changed against its first parent (the empty tree for a root).</summary>
    public List<FileStatusModel> GetCommitChangedFiles(string sha) => Read(repo =>
    {
        var c = LookupCommit(repo, sha);
        using var changes = repo.Diff.Compare<TreeChanges>(c.Parents.FirstOrDefault()?.Tree, c.Tree);
        return changes.Select(e => new FileStatusModel
        {
            FilePath = e.Path,
            ChangeType = e.Status switch
            {
                ChangeKind.Added or ChangeKind.Copied => FileChangeType.Added, ChangeKind.Deleted => FileChangeType.Deleted,
                ChangeKind.Renamed => FileChangeType.Renamed, ChangeKind.TypeChanged => FileChangeType.TypeChanged, _ => FileChangeType.Modified,
            },
        }).ToList();
    }, new List<FileStatusModel>());

    public DiffModel GetCommitFileDiff(string sha, string filePath) => Read(repo =>
    {
        var c = LookupCommit(repo, sha);
        using var patch = repo.Diff.Compare<Patch>(c.Parents.FirstOrDefault()?.Tree, c.Tree, new[] { filePath });
        return ParseDiff(filePath, patch);
    }, new DiffModel { FilePath = filePath });

    private static Commit LookupCommit(Repository repo, string committish)
        => repo.Lookup<Commit>(committish) ?? throw new NotFoundException($"No commit '{committish}'");

    private static DiffModel ParseDiff(string filePath, Patch patch)
    {
        var entry = patch.FirstOrDefault();
        if (entry == null || entry.IsBinaryComparison) return new DiffModel { FilePath = filePath };
        return ParseDiff(filePath, entry.Patch);
    }

    /// <summary>Reads the hunks of one file's unified diff; file headers before the first @@ are skipped.</summary>
    internal static DiffModel ParseDiff(string filePath, string patch)
    {
        var d = new DiffModel { FilePath = filePath };
        DiffHunkModel? h = null;
        var text = new StringBuilder();
        int oldNo = 0, newNo = 0;
        foreach (var raw in patch.Split('\n'))
        {
            // Content drops a carriage return, but the hunk's Patch keeps the line as it was.
            var line = raw.TrimEnd('\r');
            var m = Regex.Match(line, @"^@@ -(\d+)(?:,(\d+))? \+(\d+)(?:,(\d+))? @@");
            if (m.Success)
            {
                if (h != null) h.Patch = text.ToString();
                text.Clear();
                h = new DiffHunkModel
                {
                    Header = line,
                    OldStart = int.Parse(m.Groups[1].Value), OldCount = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 1,
                    NewStart = int.Parse(m.Groups[3].Value), NewCount = m.Groups[4].Success ? int.Parse(m.Groups[4].Value) : 1,
                };
                (oldNo, newNo) = (h.OldStart, h.NewStart);
                d.Hunks.Add(h);
            }
            else if (h == null || line.Length == 0) continue;
            else if (line[0] == '+') { h.Lines.Add(new DiffLineModel { Type = DiffLineType.Add, Content = line[1..], NewLineNumber = newNo++ }); d.Additions++; }
            else if (line[0] == '-') { h.Lines.Add(new DiffLineModel { Type = DiffLineType.Delete, Content = line[1..], OldLineNumber = oldNo++ }); d.Deletions++; }
            else if (line[0] == ' ') h.Lines.Add(new DiffLineModel { Type = DiffLineType.Context, Content = line[1..], OldLineNumber = oldNo++, NewLineNumber = newNo++ });
            else if (line[0] != '\\') continue;
            text.Append(raw).Append('\n');
        }
        if (h != null) h.Patch = text.ToString();
        return d;
    }

    /// <summary>One (hash, author, date, text) per line of the file at HEAD.</summary>
    public List<(string Hash, string Author, DateTime Date, string Content)> GetBlame(string filePath) => Read(repo =>
    {
        var path = filePath.Replace('\\', '/');
        var blob = repo.Head.Tip?[path]?.Target as Blob ?? throw new NotFoundException($"'{filePath}' is not in HEAD");
        var lines = blob.GetContentText().Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
        var result = new List<(string, string, DateTime, string)>();
        foreach (var hunk in repo.Blame(path))
            for (int i = 0; i < hunk.LineCount; i++)
            {
                var n = hunk.FinalStartLineNumber + i;
                if (n < lines.Length) result.Add((hunk.FinalCommit.Sha, hunk.FinalSignature.Name, hunk.FinalSignature.When.LocalDateTime, lines[n]));
            }
        return result;
    }, new List<(string, string, DateTime, string)>());

    /// <summary>
    /// HEAD's commits that touched the file, newest first, following renames; git log lists them,
    /// so a path that HEAD no longer holds keeps its history.
    /// </summary>
    public List<CommitModel> GetFileHistory(string filePath, int max = 100) => Read(repo => repo.Head.Tip == null ? new List<CommitModel>()
        : Git("log", "--follow", "-n", max.ToString(), "--format=%H", "--", filePath.Replace('\\', '/'))
            .Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(sha => ToModel(repo.Lookup<Commit>(sha))).ToList(), new List<CommitModel>());

    /// <summary>Whether a path that the commit changed against its first parent contains the text, ignoring case.</summary>
    private static bool Touches(Repository repo, Commit c, string text)
    {
        using var changes = repo.Diff.Compare<TreeChanges>(c.Parents.FirstOrDefault()?.Tree, c.Tree);
        return changes.Any(e => e.Path.Contains(text, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>HEAD's reflog, newest first; the SHA is short.</summary>
    public List<(int Index, string Message, string Sha, DateTime When)> GetReflog(int max = 50) => Read(repo => repo.Refs.Log("HEAD")
        .Take(max).Select((e, i) => (i, e.Message ?? "", e.To.Sha[..7], e.Committer.When.LocalDateTime)).ToList(),
        new List<(int, string, string, DateTime)>());

    public ObservableCollection<StashModel> GetStashes() => Read(repo =>
        new ObservableCollection<StashModel>(repo.Stashes.Select((s, i) => new StashModel { Index = i, Message = s.Message })), new ObservableCollection<StashModel>());

    public ObservableCollection<SubmoduleModel> GetSubmodules() => Read(repo => new ObservableCollection<SubmoduleModel>(repo.Submodules
        .Select(s => new SubmoduleModel { Name = s.Name, Path = s.Path, Sha = (s.WorkDirCommitId ?? s.IndexCommitId ?? s.HeadCommitId)?.Sha ?? "" })),
        new ObservableCollection<SubmoduleModel>());

    /// <summary>From git worktree list --porcelain; the main worktree comes first.</summary>
    public List<WorktreeInfo> GetWorktrees()
    {
        var list = new List<WorktreeInfo>();
        if (!IsOpen) return list;
        var here = Path.GetFullPath(_path!).TrimEnd('/', '\\');
        WorktreeInfo? cur = null;
        foreach (var line in RunGitCmd("worktree list --porcelain").Split('\n'))
        {
            if (line.StartsWith("worktree "))
            {
                cur = new WorktreeInfo { Path = line[9..].Trim() };
                cur.IsCurrent = string.Equals(Path.GetFullPath(cur.Path).TrimEnd('/', '\\'), here, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
                list.Add(cur);
            }
            else if (cur != null && line.StartsWith("HEAD ")) cur.HeadSha = line[5..].Trim();
            else if (cur != null && line.StartsWith("branch ")) cur.Branch = line[7..].Trim().Replace("refs/heads/", "");
        }
        return list;
    }

    public List<RemoteModel> GetRemotes() => Read(repo => repo.Network.Remotes
        .Select(r => new RemoteModel { Name = r.Name, Url = r.Url }).ToList(), new List<RemoteModel>());

    public (string Name, string Email) GetUserConfig() => Read(repo =>
        (repo.Config.Get<string>("user.name")?.Value ?? "", repo.Config.Get<string>("user.email")?.Value ?? ""), ("", ""));

    /// <summary>Owner and repository of the origin remote, when it is on GitHub.</summary>
    public (string Owner, string Repo)? GetGitHubOrigin() => Read(repo => CiCdService.ParseRemote(repo.Network.Remotes["origin"]?.Url ?? ""), null);

    /// <summary>Commits whose message or author contains the query, or whose SHA starts with it.</summary>
    public List<CommitModel> SearchCommits(string query, int max = 50) => Read(repo => Walk(repo)
        .Where(c => c.Message.Contains(query, StringComparison.OrdinalIgnoreCase) || c.Author.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
            || c.Author.Email.Contains(query, StringComparison.OrdinalIgnoreCase) || c.Sha.StartsWith(query, StringComparison.OrdinalIgnoreCase))
        .Take(max).Select(c => ToModel(c)).ToList(), new List<CommitModel>());

    /// <summary>Every given filter must match; a null or empty one matches all.</summary>
    public List<CommitModel> SearchCommitsAdvanced(string? author, string? message, DateTime? since, DateTime? until, string? filePath, int max = 100) => Read(repo =>
    {
        var path = filePath?.Replace('\\', '/');
        return Walk(repo).Where(c =>
                (string.IsNullOrEmpty(author) || c.Author.Name.Contains(author, StringComparison.OrdinalIgnoreCase) || c.Author.Email.Contains(author, StringComparison.OrdinalIgnoreCase))
                && (string.IsNullOrEmpty(message) || c.Message.Contains(message, StringComparison.OrdinalIgnoreCase))
                && (since == null || c.Author.When.LocalDateTime >= since) && (until == null || c.Author.When.LocalDateTime <= until)
                && (string.IsNullOrEmpty(path) || Touches(repo, c, path)))
            .Take(max).Select(c => ToModel(c)).ToList();
    }, new List<CommitModel>());

    public List<CommitModel> FilterCommits(string? author, string? message, DateTime? since, DateTime? until, int max = 300)
        => SearchCommitsAdvanced(author, message, since, until, null, max);

    /// <summary>The commits onto..HEAD, oldest first, each suggested as "pick".</summary>
    public List<RebaseItem> GetRebaseItems(string onto, int max = 20) => Read(repo => repo.Commits
        .QueryBy(new CommitFilter { IncludeReachableFrom = repo.Head, ExcludeReachableFrom = LookupCommit(repo, onto), SortBy = CommitSortStrategies.Topological | CommitSortStrategies.Reverse })
        .Take(max).Select(c => new RebaseItem { Sha = c.Sha, ShortSha = c.Sha[..7], Message = c.MessageShort, Author = c.Author.Name }).ToList(), new List<RebaseItem>());
}
