/*
 * A named group of repository paths with its display colour and icon, its open and active tabs and
 * sort position, kept in AppSettings.Workspaces.
 */
namespace NeuroGit.Models;

public class Workspace
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public string Name { get; set; } = "";
    public string Color { get; set; } = "#8B5CF6";
    public string Icon { get; set; } = "📁";
    public List<string> Repos { get; set; } = new();
    public bool IsExpanded { get; set; } = true;
    public List<string> OpenTabs { get; set; } = new();
    public int SortOrder { get; set; }
    public string? ActiveTabPath { get; set; }
}
