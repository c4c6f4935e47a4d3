/*
 * The two helpers behind the sidebar's GITFLOW rows. MainWindow creates one of each with a
 * function that returns the active tab's GitService, so they always act on the repository the
 * user is looking at. GitFlowService sets up develop and squashes a branch; BranchToolsService
 * saves a backup branch and merges one branch into another (run on a worker thread).
 */
using LibGit2Sharp;

namespace NeuroGit.Services;

public class GitFlowService
{
    private readonly Func<GitService> _git;
    private readonly Func<string> _defaultBranch;

    public GitFlowService(Func<GitService> git, Func<string> defaultBranch) { _git = git; _defaultBranch = defaultBranch; }

    /// <summary>Creates develop from the default branch when it does not exist yet.</summary>
    public void Init()
    {
        var git = _git();
        if (!git.GetBranches().Any(b => !b.IsRemote && b.Name == "develop")) git.CreateBranch("develop", _defaultBranch());
    }

    /// <summary>
    /// Squashes the current branch's commits since it left develop (or the default branch) into
    /// one commit that lists their subjects.
    /// </summary>
    public void SquashCurrentBranch()
    {
        var git = _git();
        var current = git.GetCurrentBranch();
        var hasDevelop = git.GetBranches().Any(b => !b.IsRemote && b.Name == "develop");
        var baseBranch = hasDevelop && current != "develop" ? "develop" : _defaultBranch();
        if (current == baseBranch) throw new InvalidOperationException($"'{current}' is the base branch; there is nothing to squash");
        var fork = git.RunGitCmd($"merge-base HEAD {baseBranch}").Trim();
        var subjects = git.RunGitCmd($"log --reverse --format=%s {fork}..HEAD").Split('\n', StringSplitOptions.RemoveEmptyEntries);
        if (subjects.Length < 2) throw new InvalidOperationException($"'{current}' has {subjects.Length} commit(s) since {baseBranch}; nothing to squash");
        git.SquashCommits(subjects.Length, $"{current}: {subjects.Length} commits squashed\n\n" + string.Join("\n", subjects.Select(s => "- " + s)));
    }
}

public class BranchToolsService
{
    private readonly Func<GitService> _git;

    public BranchToolsService(Func<GitService> git) => _git = git;

    /// <summary>Creates backup/&lt;current&gt;-&lt;yyyyMMdd-HHmmss&gt; at HEAD and returns its name.</summary>
    public string CreateBackupBranch()
    {
        var git = _git();
        var name = $"backup/{git.GetCurrentBranch()}-{DateTime.Now:yyyyMMdd-HHmmss}";
        git.CreateBranch(name);
        return name;
    }

    /// <summary>Checks out target, merges source into it and returns how the merge went.</summary>
    public MergeStatus MergeLinkParo(string source, string target)
    {
        var git = _git();
        git.Checkout(target);
        return git.Merge(source).Status;
    }
}
