/*
 * A unified diff of one file, split into hunks of lines. A line's Content has no +, - or space
 * marker and no line ending. A hunk keeps its exact "@@ ... @@" header, the ranges in it and its
 * text exactly as git wrote it (carriage returns and "\ No newline at end of file" included), so
 * GitService can write the hunk back out as a patch for staging, unstaging or discarding it alone.
 */
namespace NeuroGit.Models;

public enum DiffLineType { Context, Add, Delete }

public class DiffLineModel
{
    public DiffLineType Type { get; set; }
    public string Content { get; set; } = "";
    public int? OldLineNumber { get; set; }
    public int? NewLineNumber { get; set; }
}

public class DiffHunkModel
{
    public string Header { get; set; } = "";
    public int OldStart { get; set; }
    public int OldCount { get; set; }
    public int NewStart { get; set; }
    public int NewCount { get; set; }
    /// <summary>The hunk's lines as git wrote them, header included, each ending in "\n".</summary>
    public string Patch { get; set; } = "";
    public List<DiffLineModel> Lines { get; set; } = new();
}

public class DiffModel
{
    public string FilePath { get; set; } = "";
    public List<DiffHunkModel> Hunks { get; set; } = new();
    public int Additions { get; set; }
    public int Deletions { get; set; }
}
