/*
 * Checks GitService's read methods against real repositories that TempRepo builds with the git
 * command line, each test creating and disposing its own. The tests cover the commit graph and
 * tags, working-tree status and its diffs, one commit's changes and diff, blame, per-file history,
 * the reflog, branches with tracking and the other sidebar lists, commit search, the rebase list,
 * and how an unopened or wrongly opened service answers. Expected SHAs come from git itself, so
 * each assertion compares GitService's reading with git's own record.
 */
using NeuroGit.Models;
using NeuroGit.Services;

namespace NeuroGit.Tests;

/// <summary>The window's read jobs, through GitService on real temporary repositories.</summary>
public class GitReadTests
{
    [Fact]
    public void HistoryListsAllBranchesNewestFirstWithChipsAndParentOrder()
    {
        using var r = new TempRepo();
        // c1 is tagged v1, feature adds c2, main adds c3 and merges feature with --no-ff, and side
        // adds c4 on c1, so main's history never holds c4.
        var c1 = r.Commit("first", ("a.txt", "1\n"));
        r.Sh("tag", "-a", "v1", "-m", "release one");
        r.Sh("checkout", "-q", "-b", "feature");
        var c2 = r.Commit("feature work", ("b.txt", "b\n"));
        r.Sh("checkout", "-q", "main");
        var c3 = r.Commit("main work", ("a.txt", "2\n"));
        r.Sh("merge", "-q", "--no-ff", "-m", "merge feature", "feature");
        r.Sh("checkout", "-q", "-b", "side", c1);
        var c4 = r.Commit("side only", ("c.txt", "c\n"));
        r.Sh("checkout", "-q", "main");

        // GetCommits covers every branch, not only HEAD: the five are c1, c2, c3, the merge and
        // c4, which only side reaches.
        var commits = r.Git.GetCommits(300);
        var shas = commits.Select(c => c.Sha).ToList();
        Assert.Equal(5, commits.Count);
        Assert.Contains(c4, shas);
        // Every parent must appear after each of its children in the list.
        foreach (var c in commits) foreach (var p in c.ParentShas) Assert.True(shas.IndexOf(p) > shas.IndexOf(c.Sha), "a parent is listed after its child");
        var merge = commits.Single(c => c.IsMergeCommit);
        // The merge's first parent is c3, where main stood, and the merged tip c2 comes second.
        Assert.Equal(new[] { c3, c2 }, merge.ParentShas);
        Assert.Equal(2, merge.ParentCount);
        Assert.Contains("main", merge.Branches);
        Assert.Equal("merge feature", merge.MessageShort);
        Assert.Contains("feature", commits.Single(c => c.Sha == c2).Branches);
        // The annotated tag is shown on c1 itself, and GetTags also reports c1 rather than the tag
        // object's own SHA.
        Assert.Equal(new[] { "v1" }, commits.Single(c => c.Sha == c1).Tags);
        Assert.Equal(c1[..7], commits.Single(c => c.Sha == c1).ShortSha);
        // The count argument caps the list, so 2 returns two of the five commits.
        Assert.Equal(2, r.Git.GetCommits(2).Count);

        var tag = Assert.Single(r.Git.GetTags());
        Assert.Equal(("v1", c1), (tag.Name, tag.Sha));
        Assert.Equal("main", r.Git.GetCurrentBranch());
    }

    [Fact]
    public void StagingListsAFileChangedInBothPlacesTwiceAndAnUntrackedFileAsAllAdded()
    {
        using var r = new TempRepo();
        // both.txt gets "three" staged and then "zero" only in the work tree, .gitignore hides
        // debug.log, and gone.txt is removed from disk only.
        r.Commit("base", ("both.txt", "one\ntwo\n"), ("gone.txt", "x\n"));
        r.Put(".gitignore", "*.log\n");
        r.Put("both.txt", "one\ntwo\nthree\n");
        r.Sh("add", "both.txt");
        r.Put("both.txt", "zero\none\ntwo\nthree\n");
        r.Put("new/file.txt", "alpha\nbeta\n");
        r.Put("debug.log", "ignored");
        File.Delete(r.FullPath("gone.txt"));

        var status = r.Git.GetStatus();
        // The one path yields two entries, one staged and one not, both Modified.
        Assert.Contains(status, f => f.FilePath == "both.txt" && f.IsStaged && f.ChangeType == FileChangeType.Modified);
        Assert.Contains(status, f => f.FilePath == "both.txt" && !f.IsStaged && f.ChangeType == FileChangeType.Modified);
        // A file in an untracked folder is listed by its own path rather than the folder, and
        // FileName is the last path segment.
        Assert.Contains(status, f => f.FilePath == "new/file.txt" && !f.IsStaged && f.ChangeType == FileChangeType.Untracked && f.FileName == "file.txt");
        Assert.Contains(status, f => f.FilePath == "gone.txt" && f.ChangeType == FileChangeType.Deleted);
        Assert.DoesNotContain(status, f => f.FilePath == "debug.log");

        var staged = r.Git.GetDiff("both.txt", staged: true);
        // The staged diff compares the index with HEAD, so only "three" is new: 1 addition, 0
        // deletions.
        Assert.Equal((1, 0), (staged.Additions, staged.Deletions));
        Assert.Equal("three", staged.Hunks.Single().Lines.Single(l => l.Type == DiffLineType.Add).Content);
        var unstaged = r.Git.GetDiff("both.txt");
        var added = unstaged.Hunks.Single().Lines.Single(l => l.Type == DiffLineType.Add);
        Assert.Equal(("zero", 1), (added.Content, added.NewLineNumber));

        // An untracked file has no base, so every line of it is an addition in a single hunk.
        var untracked = r.Git.GetDiff("new/file.txt");
        Assert.Equal("new/file.txt", untracked.FilePath);
        Assert.Equal(new[] { "alpha", "beta" }, untracked.Hunks.Single().Lines.Select(l => l.Content));
        Assert.All(untracked.Hunks.Single().Lines, l => Assert.Equal(DiffLineType.Add, l.Type));
    }

    [Fact]
    public void BeforeTheFirstCommitAStagedFileDiffsAgainstTheEmptyTree()
    {
        // With no commit yet HEAD has no tree, so the staged file is Added and diffs against the
        // empty tree, while the branch name still comes from git init -b main.
        using var r = new TempRepo();
        r.Put("first.txt", "hello\n");
        r.Git.Stage("first.txt");
        Assert.Equal(FileChangeType.Added, Assert.Single(r.Git.GetStatus()).ChangeType);
        var d = r.Git.GetDiff("first.txt", staged: true);
        Assert.Equal(("hello", DiffLineType.Add), (d.Hunks.Single().Lines.Single().Content, d.Hunks[0].Lines[0].Type));
        Assert.Equal("main", r.Git.GetCurrentBranch());
    }

    [Fact]
    public void CommitDetailListsChangedFilesAgainstTheFirstParentAndOneFilesDiff()
    {
        using var r = new TempRepo();
        var root = r.Commit("root", ("a.txt", "a\n"), ("b.txt", "b\n"));
        // The deletion is staged by git add -A inside Commit, so the second commit modifies a.txt,
        // deletes b.txt and adds c.txt.
        File.Delete(r.FullPath("b.txt"));
        var c = r.Commit("change", ("a.txt", "a\nmore\n"), ("c.txt", "c\n"));

        var files = r.Git.GetCommitChangedFiles(c).OrderBy(f => f.FilePath).ToList();
        Assert.Equal(new[] { ("a.txt", FileChangeType.Modified), ("b.txt", FileChangeType.Deleted), ("c.txt", FileChangeType.Added) },
            files.Select(f => (f.FilePath, f.ChangeType)));
        // A root commit has no parent, so both of its files count as changed.
        Assert.Equal(2, r.Git.GetCommitChangedFiles(root).Count);

        var d = r.Git.GetCommitFileDiff(c, "a.txt");
        Assert.Equal("@@ -1 +1,2 @@", d.Hunks.Single().Header);
        Assert.Equal((1, 0), (d.Additions, d.Deletions));
        Assert.Equal(2, d.Hunks[0].Lines.Single(l => l.Type == DiffLineType.Add).NewLineNumber);
        // An unknown SHA is not caught: LibGit2Sharp's NotFoundException reaches the caller.
        Assert.Throws<LibGit2Sharp.NotFoundException>(() => r.Git.GetCommitChangedFiles("0123456789abcdef0123456789abcdef01234567"));
    }

    [Fact]
    public void BlameNamesTheCommitOfEveryLine()
    {
        using var r = new TempRepo();
        var c1 = r.Commit("one", ("f.txt", "a\nb\n"));
        // Changing user.name between commits lets the author show which commit each line came
        // from.
        r.Sh("config", "user.name", "Second Author");
        var c2 = r.Commit("two", ("f.txt", "a\nB\nc\n"));

        var blame = r.Git.GetBlame("f.txt");
        // "a" is untouched and stays with c1, while "b" became "B" and "c" was added, so both
        // belong to c2.
        Assert.Equal(new[] { (c1, "Test User", "a"), (c2, "Second Author", "B"), (c2, "Second Author", "c") },
            blame.Select(b => (b.Hash, b.Author, b.Content)));
    }

    [Fact]
    public void FileHistoryListsOnlyTheCommitsThatTouchedTheFile()
    {
        using var r = new TempRepo();
        var a1 = r.Commit("a1", ("a.txt", "1"));
        r.Commit("b1", ("b.txt", "1"));
        var a2 = r.Commit("a2", ("a.txt", "2"));
        // b1 never touched a.txt and is skipped; the list is newest first, and the second argument
        // caps it at one.
        Assert.Equal(new[] { a2, a1 }, r.Git.GetFileHistory("a.txt").Select(c => c.Sha));
        Assert.Single(r.Git.GetFileHistory("a.txt", 1));

        r.Sh("rm", "-q", "a.txt");
        r.Sh("commit", "-q", "-m", "drop a");
        // The commit that deletes a.txt also counts as touching it and is listed first.
        Assert.Equal(new[] { r.Head, a2, a1 }, r.Git.GetFileHistory("a.txt").Select(c => c.Sha));
    }

    [Fact]
    public void ReflogListsHeadMovesNewestFirst()
    {
        using var r = new TempRepo();
        var c1 = r.Commit("one");
        var c2 = r.Commit("two");
        // Detaching HEAD at c1 adds a third reflog entry after the two commits.
        r.Sh("checkout", "-q", c1);
        var log = r.Git.GetReflog(40);
        Assert.Equal(3, log.Count);
        // Index 0 is the newest move, the checkout, and Sha holds the 7-character abbreviation.
        Assert.Equal((0, c1[..7]), (log[0].Index, log[0].Sha));
        Assert.StartsWith("checkout:", log[0].Message);
        Assert.Equal(c2[..7], log[1].Sha);
        Assert.Single(r.Git.GetReflog(1));
    }

    [Fact]
    public void SidebarListsBranchesWithTrackingStashesSubmodulesWorktreesAndRemotes()
    {
        // lib only serves as the submodule's source, so no GitService is opened on it.
        using var lib = new TempRepo(open: false);
        var libSha = lib.Commit("lib", ("lib.txt", "lib"));
        using var r = new TempRepo();
        r.Commit("base", ("a.txt", "a\n"));
        var bare = TempRepo.NewDir();
        TempRepo.GitIn(bare, "init", "-q", "--bare");
        r.Sh("remote", "add", "origin", bare);
        r.Sh("push", "-q", "-u", "origin", "main");
        // This commit and the submodule commit land after the push, leaving main 2 ahead of
        // origin/main and 0 behind.
        r.Commit("ahead", ("a.txt", "b\n"));
        r.Sh("submodule", "add", "-q", lib.Path, "libs/core");
        r.Sh("commit", "-q", "-m", "add submodule");
        r.Put("a.txt", "stash me\n");
        r.Sh("stash", "push", "-q", "-m", "wip");
        // The folder only reserves a unique name and is removed, so git worktree add creates it.
        var wt = TempRepo.NewDir();
        Directory.Delete(wt);
        r.Sh("worktree", "add", "-q", "-b", "wt-branch", wt);

        var branches = r.Git.GetBranches();
        var main = branches.Single(b => b.Name == "main");
        Assert.True(main.IsCurrent);
        Assert.Equal((2, 0, "origin/main"), (main.AheadBy, main.BehindBy, main.TrackingBranch));
        Assert.Contains(branches, b => b.Name == "origin/main" && b.IsRemote && b.FriendlyName == "origin/main");
        // Entries whose name ends in /HEAD are left out of the list.
        Assert.DoesNotContain(branches, b => b.Name.EndsWith("/HEAD"));

        var stash = Assert.Single(r.Git.GetStashes());
        Assert.Equal(0, stash.Index);
        Assert.Contains("wip", stash.Message);
        var sub = Assert.Single(r.Git.GetSubmodules());
        // Sha is the commit the superproject pins, lib's only commit.
        Assert.Equal(("libs/core", libSha), (sub.Path, sub.Sha));
        var wts = r.Git.GetWorktrees();
        Assert.Equal(2, wts.Count);
        // The main working tree comes first and is current; the added one is on wt-branch at the
        // same HEAD commit.
        Assert.True(wts[0].IsCurrent);
        Assert.Equal("main", wts[0].Branch);
        Assert.Equal(("wt-branch", false), (wts[1].Branch, wts[1].IsCurrent));
        Assert.Equal(r.Head, wts[1].HeadSha);
        var remote = Assert.Single(r.Git.GetRemotes());
        Assert.Equal(("origin", bare), (remote.Name, remote.Url));
        Assert.Equal(("Test User", "test@example.com"), r.Git.GetUserConfig());
        // A local-path origin is not GitHub, so the result is null; an extra remote "gh" does not
        // change it, and once origin has a GitHub SSH URL its owner and name come back.
        Assert.Null(r.Git.GetGitHubOrigin());
        r.Sh("remote", "add", "gh", "x");
        r.Sh("remote", "set-url", "origin", "git@github.com:octo/hello.git");
        Assert.Equal(("octo", "hello"), r.Git.GetGitHubOrigin());
    }

    [Fact]
    public void CommitSearchMatchesMessageAuthorAndShaAndTheAuthorFilterNarrows()
    {
        using var r = new TempRepo();
        var fix = r.Commit("Fix the parser", ("p.cs", "1"));
        r.Sh("config", "user.name", "Ada Lovelace");
        var ada = r.Commit("add engine", ("engine.cs", "1"));
        var ada2 = r.Commit("tune parser", ("p.cs", "2"));

        // Message search ignores case and returns newest first, so "PARSER" finds "tune parser"
        // before "Fix the parser".
        Assert.Equal(new[] { ada2, fix }, r.Git.SearchCommits("PARSER", 10).Select(c => c.Sha));
        // An eight-character SHA prefix matches only that commit.
        Assert.Equal(new[] { ada }, r.Git.SearchCommits(ada[..8]).Select(c => c.Sha));
        // Author names are searched too, and "lovelace" matches both commits made after the name
        // change.
        Assert.Equal(2, r.Git.SearchCommits("lovelace").Count);
        // Criteria combine: "ada" with "parser" leaves ada2, and "ada" with "p.cs" as the fifth
        // argument drops fix because Test User wrote it.
        Assert.Equal(new[] { ada2 }, r.Git.SearchCommitsAdvanced("ada", "parser", null, null, null, 50).Select(c => c.Sha));
        Assert.Equal(new[] { ada2 }, r.Git.SearchCommitsAdvanced("ada", null, null, null, "p.cs", 50).Select(c => c.Sha));
        Assert.Equal(new[] { ada }, r.Git.SearchCommitsAdvanced(null, null, null, null, "ENGINE", 50).Select(c => c.Sha));
        // Filtering by author "Ada" gives both of that author's commits, newest first; an unknown
        // author gives none.
        Assert.Equal(new[] { ada2, ada }, r.Git.FilterCommits("Ada", null, null, null, 300).Select(c => c.Sha));
        Assert.Empty(r.Git.FilterCommits("nobody", null, null, null, 300));
    }

    [Fact]
    public void RebaseListHoldsTheCommitsAboveOntoOldestFirstAsPick()
    {
        using var r = new TempRepo();
        r.Commit("base");
        // onto stays at base, so only A and B lie above it, listed oldest first with action "pick"
        // and 7-character SHAs.
        r.Sh("branch", "onto");
        var a = r.Commit("A");
        var b = r.Commit("B");
        var items = r.Git.GetRebaseItems("onto", 20);
        Assert.Equal(new[] { (a[..7], "A", "pick"), (b[..7], "B", "pick") }, items.Select(i => (i.ShortSha, i.Message, i.Action)));
        Assert.Equal("Test User", items[0].Author);
    }

    [Fact]
    public void OpenOnAPlainFolderThrowsAndAnUnopenedServiceAnswersEmpty()
    {
        var dir = TempRepo.NewDir();
        var git = new GitService();
        // A plain folder is not a repository: Open throws and the service stays unopened.
        Assert.ThrowsAny<Exception>(() => git.Open(dir));
        Assert.False(git.IsOpen);
        Assert.Null(git.RepoPath);
        // Reads on an unopened service return an empty result or null, but RunGitCmd throws
        // InvalidOperationException.
        Assert.Empty(git.GetCommits());
        Assert.Empty(git.GetStatus());
        Assert.Empty(git.GetBranches());
        Assert.Empty(git.GetStashes());
        Assert.Empty(git.SearchCommits("x"));
        Assert.Empty(git.GetDiff("a.txt").Hunks);
        Assert.Null(git.OpenRepo());
        Assert.Throws<InvalidOperationException>(() => git.RunGitCmd("status"));
        // Calling Dispose twice must not throw.
        git.Dispose();
        git.Dispose();

        using var r = new TempRepo();
        var sub = Path.Combine(r.Path, "sub");
        Directory.CreateDirectory(sub);
        // Open does not search upward, so a subfolder of a repository throws too.
        Assert.ThrowsAny<Exception>(() => new GitService().Open(sub));
        Assert.Equal(r.Path, r.Git.RepoPath);
        // HEAD has no commit yet, so the history is empty.
        Assert.Empty(r.Git.GetCommits());
        // RunGitCmd runs in the repository root, where the git dir is ".git".
        Assert.Equal(".git", r.Git.RunGitCmd("rev-parse --git-dir").Trim());
        // A failing git command surfaces as InvalidOperationException with a non-empty message.
        var ex = Assert.Throws<InvalidOperationException>(() => r.Git.RunGitCmd("notes show HEAD"));
        Assert.NotEmpty(ex.Message);
    }
}
