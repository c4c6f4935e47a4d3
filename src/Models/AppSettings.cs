using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using NeuroGit.Services;

namespace NeuroGit.Models;

public class AppSettings
{
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NeuroGit", "settings.json");
    // WindowLeft/WindowTop stay NaN until a position is stored, and JSON has no NaN by default.
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals };

    // Tokens, client secrets and API keys are written through SecretConverter, encrypted for the user.
    public string? GitUser { get; set; }
    [JsonConverter(typeof(SecretConverter))] public string? GitToken { get; set; }
    public string? GitEmail { get; set; }
    public string? SshKeyPath { get; set; }
    public string Theme { get; set; } = "MidnightEmber";
    public string? GoogleEmail { get; set; }
    [JsonConverter(typeof(SecretConverter))] public string? GoogleAccessToken { get; set; }
    public string? GitHubUser { get; set; }
    [JsonConverter(typeof(SecretConverter))] public string? GitHubToken { get; set; }
    public string? GitHubClientId { get; set; }
    [JsonConverter(typeof(SecretConverter))] public string? GitHubClientSecret { get; set; }
    public string? GoogleClientId { get; set; }
    [JsonConverter(typeof(SecretConverter))] public string? GoogleClientSecret { get; set; }
    public string? ActiveWorkspaceId { get; set; }
    public string? ActiveTabPath { get; set; }

    public bool WindowMaximized { get; set; }
    public bool AutoFetch { get; set; }
    public bool OnboardingDone { get; set; }
    public bool AutoStageBeforeCommit { get; set; }
    public int TotalCommits { get; set; }
    public int TotalPushes { get; set; }
    public int TotalMerges { get; set; }
    public int ConflictsResolved { get; set; }
    public int CurrentStreak { get; set; }
    public int LongestStreak { get; set; }
    public bool ShallowCloneDefault { get; set; }
    public string? JiraBaseUrl { get; set; }
    [JsonConverter(typeof(SecretConverter))] public string? JiraApiToken { get; set; }
    public string? SlackWebhookUrl { get; set; }
    public string? DiscordWebhookUrl { get; set; }
    public string? TeamsWebhookUrl { get; set; }
    public bool FocusMode { get; set; }

    public string AuthMethod { get; set; } = "none";
    public bool RememberCredentials { get; set; } = true;
    public List<string> RecentRepos { get; set; } = new();
    public List<Workspace> Workspaces { get; set; } = new();
    public List<string> OpenTabs { get; set; } = new();
    public double WindowLeft { get; set; } = double.NaN;
    public double WindowTop { get; set; } = double.NaN;
    public double WindowWidth { get; set; } = 1200;
    public double WindowHeight { get; set; } = 750;
    public int AutoFetchMinutes { get; set; } = 5;
    public int MaxCommits { get; set; } = 300;
    public double SidebarWidth { get; set; } = 200;
    public double DetailWidth { get; set; } = 340;
    public bool AutoPush { get; set; } = true;
    public string ExternalDiffTool { get; set; } = "";
    public string AiProvider { get; set; } = "anthropic";
    [JsonConverter(typeof(SecretConverter))] public string AiApiKey { get; set; } = "";
    public string ExternalEditor { get; set; } = "code";
    public List<string> CommitTemplates { get; set; } = new() { "feat: ", "fix: ", "docs: ", "refactor: ", "test: ", "chore: " };
    public string DefaultBranch { get; set; } = "main";
    public bool ShowRemoteBranches { get; set; } = true;
    public bool SoundEffects { get; set; } = true;
    public string Language { get; set; } = "en";
    public List<string> Achievements { get; set; } = new();
    public string LastCommitDate { get; set; } = "";
    public bool AutoRefreshOnFileChange { get; set; } = true;
    public int ShallowCloneDepth { get; set; } = 1;
    public bool SpellCheckCommitMsg { get; set; } = true;
    public List<string> SavedSnippets { get; set; } = new() {
        "git log --oneline -20", "git status -sb", "git diff --stat", "git remote -v"
    };
    public List<string> BookmarkedCommits { get; set; } = new();
    public Dictionary<string, string> CustomBranchColors { get; set; } = new();
    public List<string> PinnedTabs { get; set; } = new();

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath), JsonOptions) ?? new AppSettings();
        }
        catch (Exception ex)
        {
            // A file that cannot be read or parsed is kept as settings.json.bak, so the next Save,
            // which writes these defaults, does not lose the stored repos, workspaces and credentials.
            LogService.Error(ex, "Settings");
            try { File.Copy(SettingsPath, SettingsPath + ".bak", true); } catch { }
        }
        return new AppSettings();
    }

    public void Save()
    {
        try
        {
            var dir = Path.GetDirectoryName(SettingsPath)!;
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this, JsonOptions));
        }
        catch { }
    }

    /// <summary>
    /// Signs out: clears every stored username and token, including GitLab and Bitbucket logins,
    /// which live only in GitUser and GitToken (GitEmail and SshKeyPath are kept), and saves.
    /// </summary>
    public void ClearCredentials()
    {
        GitUser = GitToken = GitHubUser = GitHubToken = GoogleEmail = GoogleAccessToken = null;
        AuthMethod = "none";
        Save();
    }

    public void AddRecentRepo(string path)
    {
        RecentRepos.Remove(path);
        RecentRepos.Insert(0, path);
        if (RecentRepos.Count > 10) RecentRepos.RemoveRange(10, RecentRepos.Count - 10);
        Save();
    }
}

/// <summary>
/// Stores a secret in the settings file encrypted for the current Windows user (DPAPI), as
/// "dpapi:" and Base64. A value without that prefix, as files written before hold, is read as it
/// stands. Off Windows, where there is no DPAPI, values are written as they stand.
/// </summary>
sealed class SecretConverter : JsonConverter<string>
{
    private const string Prefix = "dpapi:";

    public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var s = reader.GetString();
        return s != null && s.StartsWith(Prefix) && OperatingSystem.IsWindows()
            ? Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(s[Prefix.Length..]), null, DataProtectionScope.CurrentUser))
            : s;
    }

    public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.Length > 0 && OperatingSystem.IsWindows()
            ? Prefix + Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser))
            : value);
}
