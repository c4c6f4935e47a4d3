/*
 * Holds one branch's state for display, each field becoming a generated property that raises
 * change notifications, and sorts the branch into a category by its name.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace NeuroGit.Models;

public partial class BranchModel : ObservableObject
{
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _friendlyName = "";
    [ObservableProperty] private bool _isRemote;
    [ObservableProperty] private bool _isCurrent;
    [ObservableProperty] private bool _isHead;
    [ObservableProperty] private string _trackingBranch = "";
    [ObservableProperty] private int _aheadBy;
    [ObservableProperty] private int _behindBy;
    [ObservableProperty] private string _tipSha = "";
    [ObservableProperty] private string _lastCommitMessage = "";
    [ObservableProperty] private DateTime _lastCommitDate;

    public string BranchType
    {
        get
        {
            var name = Name;
            // Prefix checks are case-sensitive, so "bugfix/login" gives "fix" but "Feature/x"
            // falls through to "other".
            if (name.StartsWith("feature/")) return "feature";
            if (name.StartsWith("fix/") || name.StartsWith("bugfix/")) return "fix";
            if (name.StartsWith("hotfix/")) return "hotfix";
            if (name.StartsWith("release/")) return "release";
            // Only exact names match here, so a remote name such as "origin/main" gives "other".
            if (name is "main" or "master" or "develop") return "main";
            return "other";
        }
    }
}
