/*
 * The small records GitService hands out for the sidebar, the dialogs and the command line:
 * stashes, submodules, worktrees, conflicts, rebase rows, tags, remotes and a git command's
 * result. They carry no behaviour.
 */
namespace NeuroGit.Models;

public class StashModel
{
    /// <summary>N of stash@{N}, as git stash apply N takes it.</summary>
    public int Index { get; set; }
    public string Message { get; set; } = "";
}

public class SubmoduleModel
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public string Sha { get; set; } = "";
}

public class WorktreeInfo
{
    public string Path { get; set; } = "";
    /// <summary>Short branch name, "" when the worktree's HEAD is detached.</summary>
    public string Branch { get; set; } = "";
    public string HeadSha { get; set; } = "";
    public bool IsCurrent { get; set; }
}

public class ConflictInfo
{
    public string Path { get; set; } = "";
}

public class RebaseItem
{
    public string Action { get; set; } = "pick";
    public string Sha { get; set; } = "";
    public string ShortSha { get; set; } = "";
    public string Message { get; set; } = "";
    public string Author { get; set; } = "";
}

public class TagModel
{
    public string Name { get; set; } = "";
    /// <summary>The commit the tag points at, peeled through an annotated tag.</summary>
    public string Sha { get; set; } = "";
}

public class RemoteModel
{
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
}

public class GitCommandResult
{
    public int ExitCode { get; set; }
    public string Output { get; set; } = "";
    public string Error { get; set; } = "";
    public string[] OutputLines => Output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    public bool Success => ExitCode == 0;
}
