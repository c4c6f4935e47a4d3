/*
 * Every write the window's actions call: staging whole files and single hunks, commits, branches,
 * tags, merges, rebases, resets, stashes, conflict resolution, undo and redo, remotes, worktrees,
 * submodules, LFS, GPG signing, GitFlow and bisect. Each does the git operation for real and
 * throws with git's own message when it fails; only the bisect steps return their outcome.
 * Commits go through the git command line so hooks run and commit.gpgsign is honoured; so do
 * hunk patches (git apply), rebase, cherry-pick, revert, resets and bisect.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using LibGit2Sharp;
using NeuroGit.Models;

namespace NeuroGit.Services;

public partial class GitService
{
    // ── Working tree ─────────────────────────────────────────────────────

    public void Stage(string filePath) => Write(repo => Commands.Stage(repo, filePath));

    /// <summary>Resets the file's index entry to HEAD (removes it before the first commit).</summary>
    public void Unstage(string filePath) => Write(repo => Commands.Unstage(repo, filePath));

    public void StageAll() => Git("add", "-A");

    /// <summary>Applies one hunk of the unstaged diff to the index.</summary>
    public void StageHunk(string filePath, DiffHunkModel hunk) => GitIn(HunkPatch(filePath, hunk), new[] { "apply", "--cached", "-" });

    /// <summary>Takes one hunk of the staged diff back out of the index.</summary>
    public void UnstageHunk(string filePath, DiffHunkModel hunk) => GitIn(HunkPatch(filePath, hunk), new[] { "apply", "--cached", "-R", "-" });

    /// <summary>Takes one hunk of the unstaged diff back out of the working file.</summary>
    public void DiscardHunk(string filePath, DiffHunkModel hunk) => GitIn(HunkPatch(filePath, hunk), new[] { "apply", "-R", "-" });

    /// <summary>
    /// A patch that holds only this hunk of the file, as git apply reads it. A hunk with no old
    /// lines at line 0 creates the file, one with no new lines at line 0 deletes it.
    /// </summary>
    private static string HunkPatch(string filePath, DiffHunkModel hunk)
    {
        var p = filePath.Replace('\\', '/');
        var head = hunk.OldStart == 0 && hunk.OldCount == 0 ? $"new file mode 100644\n--- /dev/null\n+++ b/{p}\n"
            : hunk.NewStart == 0 && hunk.NewCount == 0 ? $"deleted file mode 100644\n--- a/{p}\n+++ /dev/null\n"
            : $"--- a/{p}\n+++ b/{p}\n";
        return $"diff --git a/{p} b/{p}\n{head}{hunk.Patch}";
    }

    /// <summary>Restores one file to HEAD in the index and working tree; a file HEAD lacks is removed.</summary>
    public void DiscardChanges(string filePath) => Write(repo =>
    {
        if (repo.Head.Tip?[filePath.Replace('\\', '/')] != null) { Git("checkout", "HEAD", "--", filePath); return; }
        Git("rm", "--cached", "-q", "--ignore-unmatch", "--", filePath);
        var full = Path.Combine(_path!, filePath);
        if (File.Exists(full)) File.Delete(full);
    });

    /// <summary>reset --hard HEAD; untracked files stay for CleanUntracked.</summary>
    public void DiscardAll() => Git("reset", "--hard", "HEAD");

    public void CleanUntracked() => Git("clean", "-fd");

    /// <summary>
    /// Commits the index through git itself, so hooks run, a pending merge becomes a merge commit
    /// and commit.gpgsign signs it. Lines starting with '#' stay in the message.
    /// </summary>
    public void Commit(string message, bool amend = false)
    {
        var args = new List<string> { "commit", "--cleanup=whitespace", "-F", "-" };
        if (amend) args.Add("--amend");
        GitIn(message, args.ToArray(), IdentityEnv());
        Log?.Invoke((amend ? "Amended " : "Committed ") + Read(repo => repo.Head.Tip.Sha[..7], ""));
    }

    // ── Branches and history ─────────────────────────────────────────────

    /// <summary>Creates the branch at startPoint (HEAD when null) without checking it out.</summary>
    public void CreateBranch(string name, string? startPoint = null) => Write(repo => { repo.CreateBranch(name, LookupCommit(repo, startPoint ?? "HEAD")); });

    public void CreateBranchFromCommit(string name, string sha) => CreateBranch(name, sha);

    /// <summary>Force-deletes a local branch; the current one cannot be deleted.</summary>
    public void DeleteBranch(string name) => Write(repo =>
    {
        var b = repo.Branches[name];
        if (b == null || b.IsRemote) throw new NotFoundException($"No local branch '{name}'");
        if (b.IsCurrentRepositoryHead) throw new InvalidOperationException($"Cannot delete '{name}': it is the current branch");
        repo.Branches.Remove(b);
    });

    public void RenameBranch(string oldName, string newName) => Write(repo => { repo.Branches.Rename(oldName, newName); });

    /// <summary>
    /// Checks out a local branch. A remote branch such as origin/x checks out the local branch
    /// that tracks it, made first when there is none; any other name is tried as a commit.
    /// </summary>
    public void Checkout(string branchName)
    {
        Write(repo =>
        {
            var b = repo.Branches[branchName];
            if (b is { IsRemote: true })
            {
                var shortName = b.FriendlyName[(b.RemoteName.Length + 1)..];
                var local = repo.Branches.FirstOrDefault(l => !l.IsRemote && l.TrackedBranch?.CanonicalName == b.CanonicalName) ?? repo.Branches[shortName];
                if (local == null)
                {
                    local = repo.CreateBranch(shortName, b.Tip);
                    local = repo.Branches.Update(local, u => u.TrackedBranch = b.CanonicalName);
                }
                b = local;
            }
            if (b != null) Commands.Checkout(repo, b);
            else Commands.Checkout(repo, branchName);
        });
        Log?.Invoke("Checked out " + branchName);
    }

    public void CheckoutCommit(string sha) => Write(repo => { Commands.Checkout(repo, LookupCommit(repo, sha)); });

    /// <summary>
    /// Merges a branch (or any commit) into the current branch. Conflicts stay in the index and
    /// the working files for the conflict view; they are a result, not an error.
    /// </summary>
    public MergeResult Merge(string branchName) => Write(repo =>
    {
        var opts = new MergeOptions { FailOnConflict = false, CommitOnSuccess = true };
        var b = repo.Branches[branchName];
        var r = b != null ? repo.Merge(b, Sig(repo), opts) : repo.Merge(LookupCommit(repo, branchName), Sig(repo), opts);
        Log?.Invoke($"Merge {branchName}: {r.Status}");
        return r;
    });

    /// <summary>Rebases the current branch onto a branch or commit; on a conflict it is aborted and the error thrown.</summary>
    public void Rebase(string onto) => GitOrAbort("rebase", new[] { "rebase", Sha(onto) });

    public void CherryPick(string sha) => GitOrAbort("cherry-pick", MergeParent(sha, "cherry-pick"));

    public void RevertCommit(string sha) => GitOrAbort("revert", MergeParent(sha, "revert", "--no-edit"));

    /// <summary>A merge commit is picked or reverted against its first parent.</summary>
    private string[] MergeParent(string sha, params string[] cmd) => Write(repo =>
    {
        var c = LookupCommit(repo, sha);
        return cmd.Concat(c.Parents.Count() > 1 ? new[] { "-m", "1", c.Sha } : new[] { c.Sha }).ToArray();
    });

    private void GitOrAbort(string op, string[] argv)
    {
        var env = IdentityEnv();
        env["GIT_EDITOR"] = "true";
        try { GitIn(null, argv, env); }
        catch
        {
            Exec(_path, new[] { op, "--abort" });
            throw;
        }
    }

    /// <summary>The full SHA of a commit-ish, which also keeps names like "-x" from reading as options.</summary>
    private string Sha(string commitish) => Write(repo => LookupCommit(repo, commitish).Sha);

    public void ResetSoft(string commitish) => Git("reset", "--soft", Sha(commitish), "--");
    public void ResetMixed(string commitish) => Git("reset", "--mixed", Sha(commitish), "--");
    /// <summary>Also ends a merge in progress: ResetHard("HEAD") is the conflict view's Abort.</summary>
    public void ResetHard(string commitish) => Git("reset", "--hard", Sha(commitish), "--");
    public void ResetToReflog(string sha) => ResetHard(sha);

    /// <summary>Folds the last count commits into one with the given message.</summary>
    public void SquashCommits(int count, string message)
    {
        if (count < 1) throw new ArgumentOutOfRangeException(nameof(count), "Squash needs at least one commit");
        ResetSoft($"HEAD~{count}");
        Commit(message);
    }

    /// <summary>A lightweight tag at sha, or at HEAD.</summary>
    public void CreateTag(string name, string? sha = null) => Write(repo => { repo.Tags.Add(name, LookupCommit(repo, sha ?? "HEAD")); });

    public void DeleteTag(string name) => Write(repo =>
    {
        if (repo.Tags[name] == null) throw new NotFoundException($"No tag '{name}'");
        repo.Tags.Remove(name);
    });

    // ── Stash ────────────────────────────────────────────────────────────

    public void StashSave(string message) => Write(repo =>
    {
        if (repo.Stashes.Add(Sig(repo), message, StashModifiers.Default) == null) throw new InvalidOperationException("No local changes to stash");
    });

    public void StashPop(int index = 0) => Write(repo => StashResult(repo.Stashes.Pop(index), index));
    public void StashApply(int index) => Write(repo => StashResult(repo.Stashes.Apply(index), index));
    public void StashDrop(int index) => Write(repo =>
    {
        if (index < 0 || index >= repo.Stashes.Count()) throw new NotFoundException($"No stash@{{{index}}}");
        repo.Stashes.Remove(index);
    });

    private static void StashResult(StashApplyStatus status, int index)
    {
        if (status == StashApplyStatus.NotFound) throw new NotFoundException($"No stash@{{{index}}}");
        if (status != StashApplyStatus.Applied) throw new InvalidOperationException($"stash@{{{index}}} was not applied: {status}");
    }

    // ── Conflicts ────────────────────────────────────────────────────────

    public bool HasConflicts => Read(repo => !repo.Index.IsFullyMerged, false);

    public List<ConflictInfo> GetConflicts() => Read(repo => repo.Index.Conflicts
        .Select(c => new ConflictInfo { Path = (c.Ours ?? c.Theirs ?? c.Ancestor).Path }).ToList(), new List<ConflictInfo>());

    /// <summary>Our, their and the base version of a conflicted file; a missing side is "".</summary>
    public (string Ours, string Theirs, string Base) GetConflictContent(string filePath) => Write(repo =>
    {
        var c = repo.Index.Conflicts[filePath.Replace('\\', '/')] ?? throw new NotFoundException($"'{filePath}' is not in conflict");
        string Text(IndexEntry? e) => e == null ? "" : repo.Lookup<Blob>(e.Id).GetContentText();
        return (Text(c.Ours), Text(c.Theirs), Text(c.Ancestor));
    });

    /// <summary>Writes the resolved text to the file and stages it, which ends its conflict.</summary>
    public void ResolveConflict(string filePath, string resolvedContent) => Write(repo =>
    {
        File.WriteAllText(Path.Combine(_path!, filePath), resolvedContent, new UTF8Encoding(false));
        Commands.Stage(repo, filePath);
    });

    // ── Undo / redo ──────────────────────────────────────────────────────

    private readonly List<(string Sha, string? Branch, string Description)> _undo = new(), _redo = new();

    public bool CanUndo { get { lock (_undo) return _undo.Count > 0; } }
    public bool CanRedo { get { lock (_undo) return _redo.Count > 0; } }

    /// <summary>Remembers HEAD (commit and branch) before an action, and forgets what could be redone.</summary>
    public void RecordUndo(string description)
    {
        var snap = Snapshot(description);
        if (snap == null) return;
        lock (_undo) { _undo.Add(snap.Value); _redo.Clear(); }
    }

    public string? Undo() => Step(_undo, _redo);
    public string? Redo() => Step(_redo, _undo);

    private (string Sha, string? Branch, string Description)? Snapshot(string description) => Read(repo => repo.Head.Tip == null ? null
        : ((string, string?, string)?)(repo.Head.Tip.Sha, repo.Info.IsHeadDetached ? null : repo.Head.FriendlyName, description), null);

    /// <summary>
    /// Returns HEAD to the snapshot on top of one stack (reset --keep, which refuses to overwrite
    /// local changes) and keeps where HEAD was on the other, with the same description.
    /// </summary>
    private string? Step(List<(string Sha, string? Branch, string Description)> from, List<(string Sha, string? Branch, string Description)> to)
    {
        (string Sha, string? Branch, string Description) e;
        lock (_undo) { if (from.Count == 0) return null; e = from[^1]; }
        var now = Snapshot(e.Description);
        if (e.Branch == null) Git("checkout", "--detach", e.Sha);
        else
        {
            if (GetCurrentBranch() != e.Branch) Git("checkout", e.Branch);
            // --keep refuses after a mixed reset (the working files differ from the index); --mixed
            // then brings HEAD and index back, and the working files already hold that content.
            try { Git("reset", "--keep", e.Sha); } catch (InvalidOperationException) { Git("reset", "--mixed", e.Sha, "--"); }
        }
        lock (_undo) { from.RemoveAt(from.Count - 1); if (now != null) to.Add(now.Value); }
        return e.Description;
    }

    // ── Remotes, worktrees, submodules ───────────────────────────────────

    public void AddRemote(string name, string url) => Write(repo => { repo.Network.Remotes.Add(name, url); });
    public void RemoveRemote(string name) => Write(repo => repo.Network.Remotes.Remove(name));

    /// <summary>A worktree at path on branch, which is made from HEAD when it does not exist.</summary>
    public void AddWorktree(string path, string branch)
    {
        if (Read(repo => repo.Branches[branch] != null, false)) Git("worktree", "add", path, branch);
        else Git("worktree", "add", "-b", branch, path);
    }

    public void SubmoduleUpdate() => Git("submodule", "update", "--init", "--recursive");

    // ── LFS ──────────────────────────────────────────────────────────────

    public bool IsLfsInstalled()
    {
        try { return Exec(_path, new[] { "lfs", "version" }).Success; }
        catch { return false; }
    }

    public string LfsStatus() => Git("lfs", "status");

    /// <summary>The patterns git lfs track lists, such as "*.psd".</summary>
    public List<string> LfsTrackedPatterns() => Git("lfs", "track").Split('\n')
        .Where(l => l.StartsWith("    ")).Select(l => Regex.Replace(l.Trim(), @"\s+\(.*\)$", "")).ToList();

    public void LfsTrack(string pattern) => Git("lfs", "track", pattern);
    public void LfsUntrack(string pattern) => Git("lfs", "untrack", pattern);

    // ── GPG ──────────────────────────────────────────────────────────────

    public bool IsGpgSigningEnabled() => Read(repo => repo.Config.Get<bool>("commit.gpgsign")?.Value ?? false, false);
    public string? GetGpgKeyId() => Read(repo => repo.Config.Get<string>("user.signingkey")?.Value, null);

    public void EnableGpgSigning(string keyId) => Write(repo =>
    {
        repo.Config.Set("user.signingkey", keyId, ConfigurationLevel.Local);
        repo.Config.Set("commit.gpgsign", true, ConfigurationLevel.Local);
    });

    public void DisableGpgSigning() => Write(repo => repo.Config.Set("commit.gpgsign", false, ConfigurationLevel.Local));

    // ── GitFlow ──────────────────────────────────────────────────────────

    public void GitFlowStartFeature(string name) => FlowStart("feature/" + name, "develop");
    public void GitFlowFinishFeature(string name) { var b = "feature/" + name; Checkout("develop"); FlowMerge(b); DeleteBranch(b); }
    public void GitFlowStartRelease(string name) => FlowStart("release/" + name, "develop");
    public void GitFlowFinishRelease(string name) => FlowFinish("release/" + name, "v" + name);
    public void GitFlowStartHotfix(string name) => FlowStart("hotfix/" + name, "main");
    public void GitFlowFinishHotfix(string name) => FlowFinish("hotfix/" + name, "v" + name);

    private void FlowStart(string branch, string from) { CreateBranch(branch, from); Checkout(branch); }

    /// <summary>Merges into main and tags it, then merges into develop and deletes the branch.</summary>
    private void FlowFinish(string branch, string tag)
    {
        Checkout("main"); FlowMerge(branch); CreateTag(tag);
        Checkout("develop"); FlowMerge(branch); DeleteBranch(branch);
    }

    /// <summary>A conflict stops the finish before the branch is deleted.</summary>
    private void FlowMerge(string branch)
    {
        if (Merge(branch).Status == MergeStatus.Conflicts)
            throw new InvalidOperationException($"Merging '{branch}' into '{GetCurrentBranch()}' conflicts; resolve it, then finish again");
    }

    // ── Bisect ───────────────────────────────────────────────────────────

    /// <summary>Starts a bisect between a bad (first) and a good commit and checks out the first to test.</summary>
    public (bool Success, string Message) BisectStart(string badSha, string goodSha) => Bisect("start", badSha, goodSha, "--");
    public (bool Success, string Message) BisectGood() => Bisect("good");
    public (bool Success, string Message) BisectBad() => Bisect("bad");

    /// <summary>
    /// While the search goes on the message says "Testing" and the commit checked out; once git
    /// names the first bad commit, the bisect is reset and that commit is named.
    /// </summary>
    private (bool Success, string Message) Bisect(params string[] args)
    {
        if (!IsOpen) return (false, "No repository is open");
        var r = Exec(_path, new[] { "bisect" }.Concat(args).ToArray());
        if (!r.Success) return (false, (r.Error + r.Output).Trim());
        var found = Regex.Match(r.Output, @"^([0-9a-f]{40}) is the first bad commit", RegexOptions.Multiline);
        if (found.Success)
        {
            Exec(_path, new[] { "bisect", "reset" });
            var sha = found.Groups[1].Value;
            return (true, $"First bad commit: {sha[..7]} {Read(repo => repo.Lookup<Commit>(sha)?.MessageShort, "")}");
        }
        var step = Regex.Match(r.Output, @"Bisecting: (.*?)\r?\n\[([0-9a-f]+)\] (.*)");
        return step.Success ? (true, $"Testing {step.Groups[2].Value[..7]} {step.Groups[3].Value.Trim()} — {step.Groups[1].Value}") : (true, r.Output.Trim());
    }
}
