/*
 * Holds one commit's data for display as generated observable properties, with tag and branch
 * names in collections the view can watch, and derives a short age label from the author date.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;

namespace NeuroGit.Models;

public partial class CommitModel : ObservableObject
{
    [ObservableProperty] private string _sha = "";
    [ObservableProperty] private string _shortSha = "";
    [ObservableProperty] private string _message = "";
    [ObservableProperty] private string _messageShort = "";
    [ObservableProperty] private string _authorName = "";
    [ObservableProperty] private string _authorEmail = "";
    [ObservableProperty] private DateTime _authorDate;
    [ObservableProperty] private string _committerName = "";
    [ObservableProperty] private DateTime _commitDate;
    [ObservableProperty] private int _parentCount;
    [ObservableProperty] private List<string> _parentShas = new();
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private bool _isMergeCommit;
    [ObservableProperty] private int _graphColumn;
    [ObservableProperty] private ObservableCollection<string> _tags = new();
    [ObservableProperty] private ObservableCollection<string> _branches = new();
    [ObservableProperty] private int _additions;
    [ObservableProperty] private int _deletions;
    [ObservableProperty] private int _filesChanged;

    public string RelativeDate => FormatRelative(AuthorDate);
    /// <summary>
    /// Worked out from ParentCount on each read, apart from the stored IsMergeCommit field.
    /// </summary>
    public bool IsMerge => ParentCount > 1;

    private static string FormatRelative(DateTime dt)
    {
        // Compares against local now: 90 minutes gives 1.5 hours, shown as "1h ago"; 10 days gives
        // 10 / 7 ≈ 1.4, shown as "1w ago"; a future date gives a negative span and "just now".
        var now = DateTime.Now;
        var diff = now - dt;
        if (diff.TotalMinutes < 1) return "just now";
        if (diff.TotalMinutes < 60) return $"{(int)diff.TotalMinutes}m ago";
        if (diff.TotalHours < 24) return $"{(int)diff.TotalHours}h ago";
        if (diff.TotalDays < 7) return $"{(int)diff.TotalDays}d ago";
        if (diff.TotalDays < 30) return $"{(int)(diff.TotalDays / 7)}w ago";
        // Thirty days or more shows the date itself, with the month name from the current culture.
        return dt.ToString("MMM dd, yyyy");
    }
}
