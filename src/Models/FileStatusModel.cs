/*
 * One entry of the working-tree status or of a commit's changed files. A file changed in both the
 * index and the working tree gives two entries, one with IsStaged set, so the staging view can
 * list it under both headings. FilePath is relative to the repository root.
 */
namespace NeuroGit.Models;

public enum FileChangeType { Modified, Added, Deleted, Renamed, Untracked, TypeChanged, Conflicted }

public class FileStatusModel
{
    public string FilePath { get; set; } = "";
    public string FileName => System.IO.Path.GetFileName(FilePath);
    public FileChangeType ChangeType { get; set; }
    public bool IsStaged { get; set; }
}
