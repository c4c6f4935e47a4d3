/*
 * Holds one repository's name, path, current branch, ahead/behind counts, remote URL and loaded
 * flag; the toolkit generates a change-notifying public property for each field.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace NeuroGit.Models;

public partial class RepoModel : ObservableObject
{
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _path = "";
    [ObservableProperty] private string _currentBranch = "";
    [ObservableProperty] private int _ahead;
    [ObservableProperty] private int _behind;
    [ObservableProperty] private string _remoteUrl = "";
    [ObservableProperty] private bool _isLoaded;
}
