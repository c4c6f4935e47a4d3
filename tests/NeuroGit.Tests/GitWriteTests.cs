/*
 * Exercises GitService's write operations on throwaway repositories made by TempRepo. These cover
 * staging, hunks, discards, commits, branches, merges and conflict resolution, resets, rebase,
 * cherry-pick, revert, squash, tags, stashes, undo and redo, worktrees, submodules, LFS, signing
 * config, git-flow and bisect. Each test builds its history with TempRepo's Commit and Put, calls
 * the service through r.Git, and checks much of the outcome with plain git commands through Sh or
 * GitIn, not through the service's own readers. The last test drives GitFlowService and
 * BranchToolsService, which reach the same GitService through a delegate.
 */
using LibGit2Sharp;
using NeuroGit.Models;
using NeuroGit.Services;

namespace NeuroGit.Tests;

/// <summary>The window's write jobs, through GitService on real temporary repositories.</summary>
public class GitWriteTests
{
    [Fact]
    public void StageAndUnstageAFile()
    {
        using var r = new TempRepo();
        r.Commit("base", ("a.txt", "1\n"));
        r.Put("a.txt", "2\n");
        r.Put("new.txt", "n\n");
        r.Git.Stage("a.txt");
        r.Git.Stage("new.txt");
        // The porcelain lines are sorted so the comparison does not depend on git's order; "A "
        // marks a staged new file and "M " a staged change.
        Assert.Equal("A  new.txt\nM  a.txt", string.Join("\n", r.Sh("status", "--porcelain").Split('\n').OrderBy(l => l)));
        r.Git.Unstage("a.txt");
        // The leading space means the change now sits only in the working tree, not in the index.
        Assert.Contains(" M a.txt", r.Sh("status", "--porcelain").Split('\n'));
        File.Delete(r.FullPath("new.txt"));
        // new.txt was staged as added and then deleted from disk, so StageAll must drop it from
        // the index entirely, leaving only a.txt staged.
        r.Git.StageAll();
        Assert.Equal("M  a.txt", r.Sh("status", "--porcelain"));
    }

    [Fact]
    public void StageOneHunkOfTwoThenUnstageItThenDiscardTheOther()
    {
        using var r = new TempRepo();
        var lines = Enumerable.Range(1, 20).Select(i => $"line {i}").ToList();
        r.Commit("base", ("f.txt", string.Join("\n", lines) + "\n"));
        lines[1] = "TOP CHANGE";
        lines[18] = "BOTTOM CHANGE";
        r.Put("f.txt", string.Join("\n", lines) + "\n");

        var hunks = r.Git.GetDiff("f.txt").Hunks;
        Assert.Equal(2, hunks.Count);
        // Only the top hunk goes to the index, so the staged diff holds the top change and the
        // unstaged diff only the bottom one.
        r.Git.StageHunk("f.txt", hunks[0]);
        var staged = r.Git.GetDiff("f.txt", staged: true);
        Assert.Equal("TOP CHANGE", staged.Hunks.Single().Lines.Single(l => l.Type == DiffLineType.Add).Content);
        Assert.Equal("BOTTOM CHANGE", r.Git.GetDiff("f.txt").Hunks.Single().Lines.Single(l => l.Type == DiffLineType.Add).Content);

        // The hunk comes from the staged diff, since unstaging reverses a change between HEAD and
        // the index.
        r.Git.UnstageHunk("f.txt", staged.Hunks[0]);
        Assert.Empty(r.Git.GetDiff("f.txt", staged: true).Hunks);
        Assert.Equal(2, r.Git.GetDiff("f.txt").Hunks.Count);

        r.Git.DiscardHunk("f.txt", r.Git.GetDiff("f.txt").Hunks[1]);
        Assert.Contains("TOP CHANGE", r.Read("f.txt"));
        Assert.DoesNotContain("BOTTOM CHANGE", r.Read("f.txt"));
        Assert.Contains("line 19", r.Read("f.txt"));
    }

    [Fact]
    public void HunksOfNewFilesCrlfFilesAndFilesWithoutAFinalNewlineApply()
    {
        using var r = new TempRepo();
        // end.txt has no final newline and dos.txt uses CRLF endings, two line-ending cases the
        // hunk patch has to carry through unchanged.
        r.Commit("base", ("end.txt", "a\nb"), ("dos.txt", "one\r\ntwo\r\nthree\r\n"));
        r.Put("end.txt", "a\nc");
        r.Git.StageHunk("end.txt", r.Git.GetDiff("end.txt").Hunks.Single());
        // An empty unstaged diff shows the index now matches the file exactly, missing final
        // newline included.
        Assert.Empty(r.Git.GetDiff("end.txt").Hunks);
        r.Put("dos.txt", "one\r\nTWO\r\nthree\r\n");
        var dos = r.Git.GetDiff("dos.txt").Hunks.Single();
        // The diff line content comes without the carriage return.
        Assert.Equal("TWO", dos.Lines.Single(l => l.Type == DiffLineType.Add).Content);
        r.Git.StageHunk("dos.txt", dos);
        // The staged blob must keep CRLF on every line; the last CRLF is appended because the
        // output read through Sh ends at "three".
        Assert.Equal("one\r\nTWO\r\nthree\r\n", r.Sh("show", ":dos.txt") + "\r\n");
        r.Put("brand-new.txt", "x\ny\n");
        // An untracked file's single hunk is all additions, and staging it must add the file as
        // new.
        r.Git.StageHunk("brand-new.txt", r.Git.GetDiff("brand-new.txt").Hunks.Single());
        Assert.Contains("A  brand-new.txt", r.Sh("status", "--porcelain").Split('\n'));
        // Unstaging that hunk must take the file out of the index entirely, back to untracked, not
        // leave an empty added entry.
        r.Git.UnstageHunk("brand-new.txt", r.Git.GetDiff("brand-new.txt", staged: true).Hunks.Single());
        Assert.Contains("?? brand-new.txt", r.Sh("status", "--porcelain").Split('\n'));
    }

    [Fact]
    public void DiscardChangesAllAndCleanUntracked()
    {
        using var r = new TempRepo();
        r.Commit("base", ("a.txt", "1\n"), ("b.txt", "1\n"));
        r.Put("a.txt", "2\n");
        r.Sh("add", "a.txt");
        r.Put("added.txt", "x");
        r.Sh("add", "added.txt");
        // DiscardChanges must handle a staged modification and a staged new file alike; the empty
        // status afterwards shows added.txt is gone from disk as well as the index.
        r.Git.DiscardChanges("a.txt");
        r.Git.DiscardChanges("added.txt");
        Assert.Equal("", r.Sh("status", "--porcelain"));
        r.Put("b.txt", "2\n");
        r.Put("junk/u.txt", "u");
        r.Git.DiscardAll();
        // DiscardAll restores tracked files but keeps untracked ones, reported as the directory
        // junk/; only CleanUntracked removes them.
        Assert.Equal("?? junk/", r.Sh("status", "--porcelain"));
        r.Git.CleanUntracked();
        Assert.Equal("", r.Sh("status", "--porcelain"));
    }

    [Fact]
    public void CommitThenAmendKeepsHashLinesAndReplacesHead()
    {
        using var r = new TempRepo();
        var logged = new List<string>();
        // Collecting the Log messages lets the test check that the commit report names the new
        // short hash.
        r.Git.Log += logged.Add;
        r.Put("a.txt", "1");
        r.Git.StageAll();
        // A message starting with # must survive intact, since git's default message cleanup
        // strips such lines as comments.
        r.Git.Commit("#42 first\n\nbody");
        Assert.Equal("#42 first\n\nbody", r.Sh("log", "-1", "--format=%B"));
        var first = r.Head;
        Assert.StartsWith("Committed " + first[..7], logged.Last());
        r.Put("b.txt", "2");
        r.Git.Stage("b.txt");
        r.Git.Commit("first, amended", amend: true);
        // Amending replaces HEAD instead of adding a commit, so the count stays 1 while the hash
        // changes and the tree gains b.txt.
        Assert.Equal("1", r.Sh("rev-list", "--count", "HEAD"));
        Assert.NotEqual(first, r.Head);
        Assert.Equal("a.txt\nb.txt", r.Sh("ls-tree", "--name-only", "HEAD"));
        // With nothing staged, Commit throws rather than creating an empty commit.
        Assert.ThrowsAny<Exception>(() => r.Git.Commit("nothing staged"));
    }

    [Fact]
    public void WithNoGitIdentityCommitsUseTheGivenNameAndEmailAndGitsOwnIdentityStays()
    {
        // Identity is set on the type, not on one service; the two commits below show it is used
        // only when git's config gives no identity.
        GitService.Identity = () => ("Given Name", "given@example.com");
        using var r = new TempRepo();
        r.Put("a.txt", "1");
        r.Git.StageAll();
        r.Git.Commit("own");
        // The repository's own configured identity wins over the delegate.
        Assert.Equal("Test User <test@example.com>", r.Sh("log", "-1", "--format=%an <%ae>"));
        r.Sh("config", "--unset", "user.name");
        r.Sh("config", "--unset", "user.email");
        // useConfigOnly stops git from guessing an identity, so the name must come from the
        // delegate, for author and committer alike.
        r.Sh("config", "user.useConfigOnly", "true");
        r.Put("a.txt", "2");
        r.Git.StageAll();
        r.Git.Commit("given");
        Assert.Equal("Given Name <given@example.com> / Given Name <given@example.com>", r.Sh("log", "-1", "--format=%an <%ae> / %cn <%ce>"));
    }

    [Fact]
    public void BranchesAreCreatedRenamedCheckedOutAndDeleted()
    {
        using var r = new TempRepo();
        var c1 = r.Commit("one");
        r.Commit("two");
        // CreateBranch branches from HEAD without switching to it; CreateBranchFromCommit starts
        // at the given commit.
        r.Git.CreateBranch("topic");
        r.Git.CreateBranchFromCommit("old", c1);
        Assert.Equal(c1, r.Sh("rev-parse", "old"));
        Assert.Equal("main", r.Git.GetCurrentBranch());
        r.Git.Checkout("topic");
        r.Git.RenameBranch("topic", "renamed");
        Assert.Equal("renamed", r.Git.GetCurrentBranch());
        // Deleting the checked-out branch is refused with InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => r.Git.DeleteBranch("renamed"));
        Assert.ThrowsAny<Exception>(() => r.Git.Checkout("no-such-branch"));
        r.Git.Checkout("main");
        r.Git.DeleteBranch("renamed");
        Assert.DoesNotContain(r.Git.GetBranches(), b => b.Name == "renamed");
        // Checking out a commit detaches HEAD, which rev-parse --abbrev-ref reports as the literal
        // HEAD.
        r.Git.CheckoutCommit(c1);
        Assert.Equal("HEAD", r.Sh("rev-parse", "--abbrev-ref", "HEAD"));
        Assert.Equal(c1, r.Head);
    }

    [Fact]
    public void CheckoutOfARemoteBranchMakesATrackingBranch()
    {
        // origin holds main and x; cloning it gives the clone origin/x but no local x.
        using var origin = new TempRepo(open: false);
        origin.Commit("base");
        origin.Sh("checkout", "-q", "-b", "x");
        var x = origin.Commit("on x");
        var dir = TempRepo.NewDir();
        TempRepo.GitIn(dir, "clone", "-q", origin.Path, ".");
        using var git = new GitService();
        git.Open(dir);
        // Checking out origin/x creates a local x tracking it and switches to x.
        git.Checkout("origin/x");
        Assert.Equal("x", git.GetCurrentBranch());
        Assert.Equal("origin/x", TempRepo.GitIn(dir, "rev-parse", "--abbrev-ref", "x@{upstream}"));
        Assert.Equal(x, TempRepo.GitIn(dir, "rev-parse", "HEAD"));
        git.Checkout("main");
        // Once x exists, checking out origin/x again switches to that branch without throwing.
        git.Checkout("origin/x");
        Assert.Equal("x", git.GetCurrentBranch());
    }

    [Fact]
    public void MergeWithoutConflictsCommitsAndWithConflictsLeavesThemForTheConflictView()
    {
        using var r = new TempRepo();
        r.Commit("base", ("f.txt", "a\nb\nc\n"));
        r.Sh("checkout", "-q", "-b", "clean");
        r.Commit("clean", ("other.txt", "x\n"));
        r.Sh("checkout", "-q", "-b", "clash", "main");
        r.Commit("theirs", ("f.txt", "a\nTHEIRS\nc\n"));
        r.Sh("checkout", "-q", "main");
        r.Commit("ours", ("f.txt", "a\nOURS\nc\n"));

        // main has moved past the fork, so merging clean cannot fast-forward and creates a commit
        // with two parents.
        Assert.Equal(MergeStatus.NonFastForward, r.Git.Merge("clean").Status);
        Assert.Equal(2, r.Sh("log", "-1", "--format=%P").Split(' ').Length);

        var result = r.Git.Merge("clash");
        Assert.Equal(MergeStatus.Conflicts, result.Status);
        Assert.True(r.Git.HasConflicts);
        Assert.Equal("f.txt", Assert.Single(r.Git.GetConflicts()).Path);
        // The three versions of the conflicted file: main's, clash's, and the common base from the
        // first commit.
        var (ours, theirs, @base) = r.Git.GetConflictContent("f.txt");
        Assert.Equal(("a\nOURS\nc\n", "a\nTHEIRS\nc\n", "a\nb\nc\n"), (ours, theirs, @base));

        // Resolving writes the given text and stages it, which clears the conflict; the following
        // Commit still gets two parents because the merge is still in progress.
        r.Git.ResolveConflict("f.txt", "a\nBOTH\nc\n");
        Assert.False(r.Git.HasConflicts);
        r.Git.Commit("merge clash");
        Assert.Equal(2, r.Sh("log", "-1", "--format=%P").Split(' ').Length);
        Assert.Equal("a\nBOTH\nc\n", r.Sh("show", "HEAD:f.txt") + "\n");
        // With no conflict entries left, asking for conflict content throws NotFoundException.
        Assert.Throws<NotFoundException>(() => r.Git.GetConflictContent("f.txt"));
    }

    [Fact]
    public void ResetHardOfHeadAbortsAMerge()
    {
        using var r = new TempRepo();
        r.Commit("base", ("f.txt", "a\n"));
        r.Sh("checkout", "-q", "-b", "b");
        r.Commit("b", ("f.txt", "b\n"));
        r.Sh("checkout", "-q", "main");
        var head = r.Commit("main", ("f.txt", "m\n"));
        Assert.Equal(MergeStatus.Conflicts, r.Git.Merge("b").Status);
        // A hard reset to HEAD during a conflicted merge clears the conflict and removes
        // MERGE_HEAD, so no merge remains in progress.
        r.Git.ResetHard("HEAD");
        Assert.False(r.Git.HasConflicts);
        Assert.False(File.Exists(Path.Combine(r.Path, ".git", "MERGE_HEAD")));
        Assert.Equal((head, "m\n"), (r.Head, r.Read("f.txt")));
    }

    [Fact]
    public void RebaseCherryPickAndRevertRewriteHistory()
    {
        using var r = new TempRepo();
        r.Commit("base", ("f.txt", "1\n"));
        r.Sh("checkout", "-q", "-b", "topic");
        var pick = r.Commit("topic work", ("t.txt", "t\n"));
        r.Sh("checkout", "-q", "main");
        var mainTip = r.Commit("main work", ("m.txt", "m\n"));

        r.Sh("checkout", "-q", "topic");
        // Rebasing topic onto main puts topic's single commit on top of mainTip with its subject
        // kept.
        r.Git.Rebase("main");
        Assert.Equal(mainTip, r.Sh("rev-parse", "HEAD~1"));
        Assert.Equal("topic work", r.Sh("log", "-1", "--format=%s"));

        r.Sh("checkout", "-q", "main");
        // pick still names the topic commit from before the rebase; applying it brings t.txt onto
        // main.
        r.Git.CherryPick(pick);
        Assert.Equal("t\n", r.Read("t.txt"));
        Assert.Equal("topic work", r.Sh("log", "-1", "--format=%s"));
        // Reverting HEAD undoes the cherry-pick, deleting t.txt, under git's usual Revert subject.
        r.Git.RevertCommit(r.Head);
        Assert.False(File.Exists(r.FullPath("t.txt")));
        Assert.StartsWith("Revert \"topic work\"", r.Sh("log", "-1", "--format=%s"));

        // clash and main now change f.txt from the same base in different ways, so the cherry-pick
        // conflicts; it must throw and leave HEAD and a clean status as though it never started.
        r.Sh("checkout", "-q", "-b", "clash", mainTip);
        r.Commit("clash", ("f.txt", "clash\n"));
        r.Sh("checkout", "-q", "main");
        r.Commit("main f", ("f.txt", "main\n"));
        var before = r.Head;
        Assert.ThrowsAny<Exception>(() => r.Git.CherryPick("clash"));
        Assert.Equal((before, ""), (r.Head, r.Sh("status", "--porcelain")));
    }

    [Fact]
    public void SoftMixedAndHardResetsMoveHeadAndKeepWhatTheyShould()
    {
        using var r = new TempRepo();
        var c1 = r.Commit("one", ("f.txt", "1\n"));
        r.Commit("two", ("f.txt", "2\n"));
        // A soft reset moves HEAD back to c1 but keeps two's content in the index, shown as a
        // staged change.
        r.Git.ResetSoft(c1);
        Assert.Equal((c1, "M  f.txt"), (r.Head, r.Sh("status", "--porcelain")));
        // A mixed reset to HEAD moves the index back to c1's content while the working file keeps
        // 2.
        r.Git.ResetMixed("HEAD");
        Assert.Equal(" M f.txt", r.Sh("status", "--porcelain"));
        r.Git.ResetHard("HEAD");
        Assert.Equal(("", "1\n"), (r.Sh("status", "--porcelain"), r.Read("f.txt")));
        // A target that resolves to no commit makes ResetHard throw.
        Assert.ThrowsAny<Exception>(() => r.Git.ResetHard("--no-such"));
    }

    [Fact]
    public void ResetToAReflogEntryComesBackToIt()
    {
        using var r = new TempRepo();
        r.Commit("one", ("f.txt", "1\n"));
        var c2 = r.Commit("two", ("f.txt", "2\n"));
        r.Sh("reset", "-q", "--hard", "HEAD~1");
        // Reflog entries carry seven-character hashes, so c2 is found by its prefix, and
        // ResetToReflog accepts that short form.
        var entry = r.Git.GetReflog(40).First(e => e.Sha == c2[..7]);
        r.Git.ResetToReflog(entry.Sha);
        Assert.Equal((c2, "2\n"), (r.Head, r.Read("f.txt")));
    }

    [Fact]
    public void SquashFoldsTheLastCommitsIntoOne()
    {
        using var r = new TempRepo();
        var c1 = r.Commit("one", ("a", "1"));
        r.Commit("two", ("b", "2"));
        r.Commit("three", ("c", "3"));
        // Squashing the last 2 commits folds two and three into one commit on top of c1, keeping
        // the combined tree of a, b and c.
        r.Git.SquashCommits(2, "two and three");
        Assert.Equal(c1, r.Sh("rev-parse", "HEAD~1"));
        Assert.Equal("two and three", r.Sh("log", "-1", "--format=%s"));
        Assert.Equal("a\nb\nc", r.Sh("ls-tree", "--name-only", "HEAD"));
    }

    [Fact]
    public void TagsAreCreatedAtHeadOrACommitAndDeleted()
    {
        using var r = new TempRepo();
        var c1 = r.Commit("one");
        var c2 = r.Commit("two");
        // Without a commit the tag goes on HEAD, which is c2 here.
        r.Git.CreateTag("at-head");
        r.Git.CreateTag("at-one", c1);
        Assert.Equal(new[] { ("at-head", c2), ("at-one", c1) }, r.Git.GetTags().OrderBy(t => t.Name).Select(t => (t.Name, t.Sha)));
        r.Git.DeleteTag("at-one");
        Assert.Equal("at-head", r.Sh("tag"));
        // Creating a tag whose name already exists throws.
        Assert.ThrowsAny<Exception>(() => r.Git.CreateTag("at-head"));
    }

    [Fact]
    public void StashIsSavedAppliedPoppedAndDropped()
    {
        using var r = new TempRepo();
        r.Commit("base", ("f.txt", "1\n"));
        r.Put("f.txt", "first\n");
        r.Git.StashSave("one");
        r.Put("f.txt", "second\n");
        // After two saves, stash 0 is "two" and stash 1 is "one", and the file is back at the
        // committed 1.
        r.Git.StashSave("two");
        Assert.Equal("1\n", r.Read("f.txt"));
        Assert.Equal(2, r.Git.GetStashes().Count);

        // Applying index 1 brings back the older "first" content and keeps that stash in the list.
        r.Git.StashApply(1);
        Assert.Equal("first\n", r.Read("f.txt"));
        // The file is restored so the next pop applies onto a clean tree.
        r.Sh("checkout", "--", "f.txt");
        // Pop without an index takes the newest stash, "two", and removes it, leaving only "one".
        r.Git.StashPop();
        Assert.Equal("second\n", r.Read("f.txt"));
        Assert.Contains("one", Assert.Single(r.Git.GetStashes()).Message);
        // Saving "three" makes it index 0 and moves "one" to index 1.
        r.Git.StashSave("three");
        r.Git.StashPop(1);   // the sidebar's Pop on an older row pops that row's stash
        Assert.Equal("first\n", r.Read("f.txt"));
        Assert.Contains("three", Assert.Single(r.Git.GetStashes()).Message);
        r.Git.StashDrop(0);
        Assert.Empty(r.Git.GetStashes());
        // Popping an empty stash list throws NotFoundException, and saving with no changes throws
        // as well.
        Assert.Throws<NotFoundException>(() => r.Git.StashPop());
        r.Sh("checkout", "--", "f.txt");
        Assert.ThrowsAny<Exception>(() => r.Git.StashSave("nothing"));
    }

    [Fact]
    public void RunThrowsWithGitsMessageWhenGitRefusesAndReturnsTheOutputOtherwise()
    {
        using var r = new TempRepo();
        r.Commit("base", ("f.txt", "1\n"));
        r.Put("f.txt", "2\n");
        r.Sh("stash", "-q");
        r.Put("f.txt", "3\n");
        // The stashed edit touches f.txt, which has its own local change, so git refuses the apply
        // and Run raises git's message in an InvalidOperationException.
        var ex = Assert.Throws<InvalidOperationException>(() => r.Git.Run("stash apply 0"));
        Assert.Contains("would be overwritten", ex.Message);
        r.Sh("remote", "add", "origin", "x");
        // Run takes the command line without the leading git and returns the output split into
        // lines.
        Assert.Equal(new[] { "origin" }, r.Git.Run("remote").OutputLines);
    }

    [Fact]
    public void UndoAndRedoOfACommit()
    {
        using var r = new TempRepo();
        var c1 = r.Commit("one", ("f.txt", "1\n"));
        // A fresh service has nothing to undo; steps are added only by RecordUndo, called before
        // the action it names.
        Assert.False(r.Git.CanUndo);
        r.Put("f.txt", "2\n");
        r.Git.StageAll();
        r.Git.RecordUndo("Commit two");
        r.Git.Commit("two");
        var c2 = r.Head;

        // Undo returns the recorded label and restores the earlier HEAD, working file and branch,
        // making the step redoable.
        Assert.Equal("Commit two", r.Git.Undo());
        Assert.Equal((c1, "1\n", "main"), (r.Head, r.Read("f.txt"), r.Git.GetCurrentBranch()));
        Assert.True(r.Git.CanRedo);
        Assert.Equal("Commit two", r.Git.Redo());
        Assert.Equal((c2, "2\n"), (r.Head, r.Read("f.txt")));
        // Redo uses up the redo step, and the commit becomes undoable again.
        Assert.False(r.Git.CanRedo);
        Assert.True(r.Git.CanUndo);

        r.Git.RecordUndo("Checkout one");
        r.Git.CheckoutCommit(c1);
        // Undoing the detached checkout returns to the main branch at c2, not to the same commit
        // detached.
        r.Git.Undo();
        Assert.Equal(("main", c2), (r.Git.GetCurrentBranch(), r.Head));

        // After a mixed reset the working file differs from the index, which --keep refuses.
        r.Git.RecordUndo("Reset mixed");
        r.Git.ResetMixed(c1);
        Assert.Equal("Reset mixed", r.Git.Undo());
        // Undo still gets back to c2 with a clean tree.
        Assert.Equal((c2, "2\n", ""), (r.Head, r.Read("f.txt"), r.Sh("status", "--porcelain")));
    }

    [Fact]
    public void WorktreeAddAndSubmoduleUpdate()
    {
        using var r = new TempRepo();
        r.Commit("base", ("a.txt", "a"));
        var wt = Path.Combine(TempRepo.NewDir(), "wt");
        // AddWorktree creates wt-branch and checks it out in the new directory.
        r.Git.AddWorktree(wt, "wt-branch");
        Assert.Contains(r.Git.GetWorktrees(), w => w.Branch == "wt-branch");
        Assert.Equal("a", File.ReadAllText(Path.Combine(wt, "a.txt")));

        using var lib = new TempRepo(open: false);
        var libSha = lib.Commit("lib", ("lib.txt", "lib"));
        // The submodule points at lib by local path; a fresh clone of r has the submodule entry,
        // and its files appear only after SubmoduleUpdate.
        r.Sh("submodule", "add", "-q", lib.Path, "libs/core");
        r.Sh("commit", "-q", "-m", "sub");
        var clone = TempRepo.NewDir();
        TempRepo.GitIn(clone, "clone", "-q", r.Path, ".");
        using var git = new GitService();
        git.Open(clone);
        git.SubmoduleUpdate();
        Assert.Equal("lib", File.ReadAllText(Path.Combine(clone, "libs", "core", "lib.txt")));
        // The recorded submodule commit is lib's only commit.
        Assert.Equal(libSha, Assert.Single(git.GetSubmodules()).Sha);
    }

    [Fact]
    public void LfsPatternsAreTrackedAndUntracked()
    {
        using var r = new TempRepo();
        // The LFS checks need git-lfs installed where the tests run.
        Assert.True(r.Git.IsLfsInstalled());
        r.Sh("lfs", "install", "--local");
        r.Git.LfsTrack("*.psd");
        r.Git.LfsTrack("assets/*.bin");
        // Patterns come back in the order they were tracked.
        Assert.Equal(new[] { "*.psd", "assets/*.bin" }, r.Git.LfsTrackedPatterns());
        Assert.Contains("*.psd filter=lfs", r.Read(".gitattributes"));
        r.Git.LfsUntrack("*.psd");
        Assert.Equal(new[] { "assets/*.bin" }, r.Git.LfsTrackedPatterns());
        // LfsStatus is only checked to return a value.
        Assert.NotNull(r.Git.LfsStatus());
    }

    [Fact]
    public void GpgSigningIsSwitchedInTheRepositoryConfig()
    {
        using var r = new TempRepo();
        Assert.False(r.Git.IsGpgSigningEnabled());
        // The key id is stored and the switch is written to the repository's local config, which
        // is why it is read back with --local.
        r.Git.EnableGpgSigning("ABCDEF0123456789");
        Assert.True(r.Git.IsGpgSigningEnabled());
        Assert.Equal("ABCDEF0123456789", r.Git.GetGpgKeyId());
        Assert.Equal("true", r.Sh("config", "--local", "commit.gpgsign"));
        r.Git.DisableGpgSigning();
        Assert.False(r.Git.IsGpgSigningEnabled());
        // Disabling writes false rather than removing the setting.
        Assert.Equal("false", r.Sh("config", "--local", "commit.gpgsign"));
    }

    [Fact]
    public void GitFlowFeatureAndReleaseStartAndFinish()
    {
        using var r = new TempRepo();
        r.Commit("base", ("a.txt", "a"));
        // The git-flow calls need develop beside main, so it is created at the base commit.
        r.Sh("branch", "develop");

        r.Git.GitFlowStartFeature("login");
        Assert.Equal("feature/login", r.Git.GetCurrentBranch());
        r.Commit("login", ("login.txt", "l"));
        // Finishing a feature merges it into develop, checks develop out and deletes
        // feature/login.
        r.Git.GitFlowFinishFeature("login");
        Assert.Equal("develop", r.Git.GetCurrentBranch());
        Assert.True(File.Exists(r.FullPath("login.txt")));
        Assert.DoesNotContain(r.Git.GetBranches(), b => b.Name == "feature/login");

        r.Git.GitFlowStartRelease("1.0");
        Assert.Equal("release/1.0", r.Git.GetCurrentBranch());
        r.Commit("bump", ("VERSION", "1.0"));
        // Finishing a release merges it into main and develop, tags it v1.0, deletes the branch
        // and ends on develop.
        r.Git.GitFlowFinishRelease("1.0");
        Assert.Equal("develop", r.Git.GetCurrentBranch());
        Assert.Equal("1.0", r.Sh("show", "v1.0:VERSION"));
        Assert.Equal("1.0", r.Sh("show", "main:VERSION"));
        Assert.Equal("1.0", r.Read("VERSION"));
        Assert.DoesNotContain(r.Git.GetBranches(), b => b.Name == "release/1.0");

        r.Git.GitFlowStartHotfix("1.0.1");
        // A hotfix starts from main's tip.
        Assert.Equal(r.Sh("rev-parse", "main"), r.Head);
    }

    [Fact]
    public void BisectOverFiveCommitsFindsTheFirstBadOne()
    {
        using var r = new TempRepo();
        var shas = new List<string>();
        // c1 to c3 hold good and c4 and c5 hold bad, so c4 is the first bad commit.
        for (int i = 1; i <= 5; i++) shas.Add(r.Commit($"c{i}", ("v.txt", i >= 4 ? "bad" : "good")));

        // The bad revision is passed first, then the good one.
        var start = r.Git.BisectStart(shas[4], shas[0]);
        Assert.True(start.Success);
        Assert.Contains("Testing", start.Message);
        (bool Success, string Message) step = start;
        // Each step marks the checked-out commit by its content; the loop ends when the message
        // stops saying Testing, with five rounds as a cap.
        for (int n = 0; n < 5 && step.Message.Contains("Testing"); n++)
            step = r.Read("v.txt") == "bad" ? r.Git.BisectBad() : r.Git.BisectGood();
        Assert.True(step.Success);
        Assert.Equal($"First bad commit: {shas[3][..7]} c4", step.Message);
        // Once the result is found, bisect has ended and HEAD is back on main at c5.
        Assert.Equal(("main", shas[4]), (r.Git.GetCurrentBranch(), r.Head));
        // A revision that cannot be resolved reports failure instead of throwing.
        Assert.False(r.Git.BisectStart("nonsense", shas[0]).Success);
    }

    [Fact]
    public void SidebarGitFlowHelpersInitSquashBackupAndMerge()
    {
        using var r = new TempRepo();
        r.Commit("base", ("a.txt", "a\n"));
        // Both services take a delegate for the GitService, and GitFlowService also takes one for
        // the main branch name.
        var flow = new GitFlowService(() => r.Git, () => "main");
        var tools = new BranchToolsService(() => r.Git);

        // Init creates develop at main's head.
        flow.Init();
        Assert.Equal(r.Head, r.Sh("rev-parse", "develop"));
        r.Sh("checkout", "-q", "-b", "feature/x", "develop");
        r.Commit("x1", ("x.txt", "1"));
        r.Commit("x2", ("x.txt", "2"));
        r.Commit("x3", ("y.txt", "3"));
        // The three commits since develop become one, whose message names the branch, the count
        // and each subject in order.
        flow.SquashCurrentBranch();
        Assert.Equal(r.Sh("rev-parse", "develop"), r.Sh("rev-parse", "HEAD~1"));
        Assert.Equal("feature/x: 3 commits squashed\n\n- x1\n- x2\n- x3", r.Sh("log", "-1", "--format=%B"));
        // With only one commit left on the branch, a second squash is refused.
        Assert.Throws<InvalidOperationException>(flow.SquashCurrentBranch);

        var backup = tools.CreateBackupBranch();
        // Backup names are backup/, the branch name and an eight-digit and a six-digit stamp, and
        // the branch points at the current head.
        Assert.Matches(@"^backup/feature/x-\d{8}-\d{6}$", backup);
        Assert.Equal(r.Head, r.Sh("rev-parse", backup));

        // develop is an ancestor of feature/x, so MergeLinkParo fast-forwards it and leaves
        // develop checked out.
        Assert.Equal(MergeStatus.FastForward, tools.MergeLinkParo("feature/x", "develop"));
        Assert.Equal("develop", r.Git.GetCurrentBranch());
        Assert.True(File.Exists(r.FullPath("y.txt")));
    }
}
