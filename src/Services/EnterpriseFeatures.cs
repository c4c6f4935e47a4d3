/*
 * Collects side features that a Git desktop app calls on demand. It fetches avatar images keyed by
 * a hash of the author email, and reads and writes scripts in the repository's .git/hooks folder.
 * It runs git notes and statistics queries through GitService.RunGitCmd, posts JSON messages to
 * chat webhooks and builds CSV or Markdown text from GitService.GetCommits. It also looks up UI
 * strings by key, registers and parses a per-user URI scheme, and calls the GitHub API through
 * Octokit. Most helpers catch exceptions and return empty, null or default results, so callers see
 * failure only as missing data. The avatar cache, the HttpClient instances and the UI language are
 * static and shared across the process, while GitHubService only does work after Authenticate
 * succeeds.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NeuroGit.Models;

namespace NeuroGit.Services;

/// <summary>Gravatar integration for author avatars.</summary>
public static class GravatarService
{
    /// <summary>
    /// Keyed by the trimmed, lowercased email; a failed lookup stores null, and since entries are
    /// never evicted that email is not fetched again for the life of the process.
    /// </summary>
    private static readonly Dictionary<string, byte[]?> _cache = new();
    /// <summary>
    /// A request that exceeds five seconds throws, lands in GetAvatarAsync's catch and is cached as
    /// null.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(5) };

    /// <summary>
    /// Returns the image bytes, or null for an empty email or any failure; a cache hit skips the
    /// network entirely.
    /// </summary>
    public static async Task<byte[]?> GetAvatarAsync(string email, int size = 40)
    {
        if (string.IsNullOrEmpty(email)) return null;
        var key = email.Trim().ToLower();
        if (_cache.TryGetValue(key, out var cached)) return cached;

        try
        {
            // Convert.ToHexString emits uppercase hex, so ToLower turns the 16-byte MD5 digest
            // into the 32 lowercase hex characters used in the URL path.
            var hash = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(key))).ToLower();
            // With d=404 the service answers 404 when no avatar exists; GetByteArrayAsync throws
            // on a non-success status, so the catch caches null instead of a placeholder image.
            var url = $"https://www.gravatar.com/avatar/{hash}?s={size}&d=404";
            var data = await _http.GetByteArrayAsync(url);
            _cache[key] = data;
            return data;
        }
        catch { _cache[key] = null; return null; }
    }

    /// <summary>
    /// Builds the URL without any network call; unlike GetAvatarAsync it asks for a generated
    /// identicon when no avatar exists, and email must not be null because Trim is called on it
    /// directly.
    /// </summary>
    public static string? GetGravatarUrl(string email, int size = 40)
    {
        var hash = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(email.Trim().ToLower()))).ToLower();
        return $"https://www.gravatar.com/avatar/{hash}?s={size}&d=identicon";
    }
}

/// <summary>Git Hooks manager — read/write hook scripts.</summary>
public static class GitHooksService
{
    /// <summary>
    /// Only these names are reported by GetHooks; other files in the hooks folder are ignored.
    /// </summary>
    private static readonly string[] HookNames = { "pre-commit", "prepare-commit-msg", "commit-msg", "post-commit", "pre-push", "pre-rebase", "post-merge", "post-checkout" };

    /// <summary>
    /// Exists and Enabled are always equal here, because enabling a hook means that its file is
    /// present.
    /// </summary>
    public static List<(string Name, bool Exists, bool Enabled, string Content)> GetHooks(string repoPath)
    {
        var hooksDir = Path.Combine(repoPath, ".git", "hooks");
        var result = new List<(string, bool, bool, string)>();

        foreach (var name in HookNames)
        {
            var path = Path.Combine(hooksDir, name);
            var sample = path + ".sample";
            var exists = File.Exists(path);
            var enabled = exists;
            // Content falls back to the matching .sample file and then to a minimal sh stub; for
            // example, with only pre-push.sample present, Exists is false but the editor receives
            // the sample text.
            var content = exists ? File.ReadAllText(path) : (File.Exists(sample) ? File.ReadAllText(sample) : $"#!/bin/sh\n# {name} hook\n\n");
            result.Add((name, exists, enabled, content));
        }
        return result;
    }

    /// <summary>
    /// Enabling writes the file, while disabling or saving blank content deletes it, so the file's
    /// presence is the only enabled flag that GetHooks reads back.
    /// </summary>
    public static void SaveHook(string repoPath, string hookName, string content, bool enabled)
    {
        var hooksDir = Path.Combine(repoPath, ".git", "hooks");
        // Creating the folder lets a repository without a hooks directory still get its first
        // hook.
        if (!Directory.Exists(hooksDir)) Directory.CreateDirectory(hooksDir);
        var path = Path.Combine(hooksDir, hookName);

        if (enabled && !string.IsNullOrWhiteSpace(content))
        {
            File.WriteAllText(path, content);
        }
        else if (File.Exists(path))
        {
            File.Delete(path); // Disable by removing
        }
    }

    /// <summary>
    /// Does nothing when the hook file is absent.
    /// </summary>
    public static void DeleteHook(string repoPath, string hookName)
    {
        var path = Path.Combine(repoPath, ".git", "hooks", hookName);
        if (File.Exists(path)) File.Delete(path);
    }
}

/// <summary>Git Notes — annotations on commits.</summary>
public static class GitNotesService
{
    /// <summary>
    /// Returns an empty string when the command throws, which covers a commit without a note as
    /// well as any other error.
    /// </summary>
    public static string GetNote(GitService git, string sha)
    {
        try { return git.RunGitCmd($"notes show {sha}").Trim(); }
        catch { return ""; }
    }

    public static void AddNote(GitService git, string sha, string note)
    {
        // -f replaces an existing note rather than failing; the text goes to -m as one argument,
        // quotes and backslashes as they stand.
        git.RunGitCmd("notes", "add", "-f", "-m", note, sha);
    }

    public static void RemoveNote(GitService git, string sha)
    {
        // Any error from the command is ignored, so removing a note that does not exist has no
        // visible effect.
        try { git.RunGitCmd($"notes remove {sha}"); } catch { }
    }
}

/// <summary>Webhook notifications — Slack, Discord, Teams.</summary>
public static class WebhookService
{
    /// <summary>
    /// One shared instance with the default timeout serves all three senders.
    /// </summary>
    private static readonly HttpClient _http = new();

    /// <summary>
    /// The response status is never checked; only exceptions are swallowed, so a rejected post
    /// looks the same as a successful one.
    /// </summary>
    public static async Task SendSlack(string url, string text)
    {
        if (string.IsNullOrEmpty(url)) return;
        try
        {
            var payload = JsonSerializer.Serialize(new { text });
            await _http.PostAsync(url, new StringContent(payload, Encoding.UTF8, "application/json"));
        }
        catch { }
    }

    public static async Task SendDiscord(string url, string text)
    {
        if (string.IsNullOrEmpty(url)) return;
        try
        {
            // This payload uses a "content" property, while the Slack and Teams payloads put the
            // message under "text".
            var payload = JsonSerializer.Serialize(new { content = text });
            await _http.PostAsync(url, new StringContent(payload, Encoding.UTF8, "application/json"));
        }
        catch { }
    }

    public static async Task SendTeams(string url, string text)
    {
        if (string.IsNullOrEmpty(url)) return;
        try
        {
            var payload = JsonSerializer.Serialize(new { text });
            await _http.PostAsync(url, new StringContent(payload, Encoding.UTF8, "application/json"));
        }
        catch { }
    }

    /// <summary>
    /// Posts only to the URLs that are set, all at once; each sender catches its own exceptions, so
    /// WhenAll does not throw for network failures.
    /// </summary>
    public static async Task NotifyAll(AppSettings settings, string message)
    {
        var tasks = new List<Task>();
        if (!string.IsNullOrEmpty(settings.SlackWebhookUrl)) tasks.Add(SendSlack(settings.SlackWebhookUrl, message));
        if (!string.IsNullOrEmpty(settings.DiscordWebhookUrl)) tasks.Add(SendDiscord(settings.DiscordWebhookUrl, message));
        if (!string.IsNullOrEmpty(settings.TeamsWebhookUrl)) tasks.Add(SendTeams(settings.TeamsWebhookUrl, message));
        if (tasks.Count > 0) await Task.WhenAll(tasks);
    }
}

/// <summary>Repository Statistics — contributors, language breakdown, size.</summary>
public class RepoStatistics
{
    public int TotalCommits { get; set; }
    public int TotalBranches { get; set; }
    public int TotalTags { get; set; }
    public int TotalContributors { get; set; }
    public long RepoSizeBytes { get; set; }
    public int TotalFiles { get; set; }
    /// <summary>
    /// Kept in the order shortlog -sn prints, which is by descending commit count.
    /// </summary>
    public List<(string Name, int Commits)> TopContributors { get; set; } = new();
    public Dictionary<string, int> LanguageBreakdown { get; set; } = new();
    public Dictionary<string, int> CommitsPerMonth { get; set; } = new();
    public DateTime FirstCommitDate { get; set; }
    public DateTime LastCommitDate { get; set; }
}

public static class RepoStatsService
{
    /// <summary>
    /// Never throws: an exception at any step stops the later steps and leaves their fields at
    /// defaults, while earlier fields keep their values; a closed repository returns all defaults.
    /// </summary>
    public static RepoStatistics Analyze(GitService git)
    {
        var stats = new RepoStatistics();
        if (!git.IsOpen) return stats;

        try
        {
            // Contributors
            var contribOutput = git.RunGitCmd("shortlog -sn --all");
            // A line such as "   42\tJane Doe" is trimmed and split on the first tab into ("42",
            // "Jane Doe"); lines without a tab or a numeric count are skipped.
            foreach (var line in contribOutput.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = line.Trim().Split('\t', 2);
                if (parts.Length == 2 && int.TryParse(parts[0].Trim(), out var count))
                {
                    stats.TopContributors.Add((parts[1].Trim(), count));
                    // TotalCommits is the sum of the shortlog counts across all refs, not a
                    // separate rev count.
                    stats.TotalCommits += count;
                    stats.TotalContributors++;
                }
            }

            // Branches & Tags
            stats.TotalBranches = git.GetBranches().Count;
            stats.TotalTags = git.GetTags().Count;

            // Commits per month
            var logOutput = git.RunGitCmd("log --format=%ai --all");
            // Each %ai line is an author timestamp with a UTC offset; lines that DateTime.TryParse
            // rejects are skipped.
            foreach (var line in logOutput.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                if (DateTime.TryParse(line.Trim(), out var dt))
                {
                    // The "yyyy-MM" key groups every commit of the same month into one counter.
                    var month = dt.ToString("yyyy-MM");
                    stats.CommitsPerMonth[month] = stats.CommitsPerMonth.GetValueOrDefault(month) + 1;
                    // The default check is needed because an unset DateTime is the minimum value
                    // and would otherwise always win the comparison.
                    if (stats.FirstCommitDate == default || dt < stats.FirstCommitDate) stats.FirstCommitDate = dt;
                    if (dt > stats.LastCommitDate) stats.LastCommitDate = dt;
                }
            }

            // File types / language breakdown
            var files = Directory.GetFiles(git.RepoPath, "*", SearchOption.AllDirectories)
                .Where(f => !f.Contains($".git{Path.DirectorySeparatorChar}"));
            // The filter drops every path that contains ".git" followed by a separator, so
            // repository internals are not counted as source files.
            foreach (var file in files)
            {
                var ext = Path.GetExtension(file).ToLower();
                // Files without an extension and build binaries are skipped; extensions the switch
                // does not know map to null and are not counted either.
                if (string.IsNullOrEmpty(ext) || ext == ".exe" || ext == ".dll" || ext == ".pdb") continue;
                var lang = ext switch
                {
                    ".cs" => "C#", ".js" => "JavaScript", ".ts" => "TypeScript", ".py" => "Python",
                    ".java" => "Java", ".rb" => "Ruby", ".go" => "Go", ".rs" => "Rust",
                    ".cpp" or ".cc" or ".cxx" => "C++", ".c" or ".h" => "C",
                    ".html" or ".htm" => "HTML", ".css" or ".scss" or ".less" => "CSS",
                    ".json" => "JSON", ".xml" or ".xaml" => "XML", ".md" => "Markdown",
                    ".yml" or ".yaml" => "YAML", ".sql" => "SQL", ".sh" or ".bash" => "Shell",
                    ".php" => "PHP", ".swift" => "Swift", ".kt" => "Kotlin",
                    _ => null
                };
                // TotalFiles counts only recognized source files, so it can be far below the real
                // number of files in the working tree.
                if (lang != null)
                {
                    stats.LanguageBreakdown[lang] = stats.LanguageBreakdown.GetValueOrDefault(lang) + 1;
                    stats.TotalFiles++;
                }
            }

            // Repo size
            try
            {
                var dirInfo = new DirectoryInfo(git.RepoPath);
                // Sums every file under the repository path, including the .git folder; a failure
                // here is caught separately and leaves the size at zero.
                stats.RepoSizeBytes = dirInfo.EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
            }
            catch { }
        }
        catch { }

        return stats;
    }
}

/// <summary>Export commit log to CSV/Markdown.</summary>
public static class ExportService
{
    /// <summary>
    /// Returns only the header when no repository is open; every field is quoted, and quotes in the
    /// short message are doubled following the CSV convention.
    /// </summary>
    public static string ExportCsv(GitService git, int max = 500)
    {
        var sb = new StringBuilder("SHA,Date,Author,Email,Message\n");
        if (!git.IsOpen) return sb.ToString();
        var commits = git.GetCommits(max);
        foreach (var c in commits)
            sb.AppendLine($"\"{c.Sha}\",\"{c.AuthorDate:yyyy-MM-dd HH:mm}\",\"{c.AuthorName}\",\"{c.AuthorEmail}\",\"{c.MessageShort.Replace("\"", "\"\"")}\"");
        return sb.ToString();
    }

    /// <summary>
    /// Returns only the heading when no repository is open; the Date column shows month and day
    /// only, for example "Mar 07". A pipe in a message is escaped so the row keeps its columns.
    /// </summary>
    public static string ExportMarkdown(GitService git, int max = 200)
    {
        var sb = new StringBuilder("# Commit Log\n\n");
        if (!git.IsOpen) return sb.ToString();
        var commits = git.GetCommits(max);
        sb.AppendLine($"Generated: {DateTime.Now:yyyy-MM-dd HH:mm}\n");
        sb.AppendLine("| SHA | Date | Author | Message |");
        sb.AppendLine("|-----|------|--------|---------|");
        foreach (var c in commits)
            sb.AppendLine($"| `{c.ShortSha}` | {c.AuthorDate:MMM dd} | {c.AuthorName} | {c.MessageShort.Replace("|", "\\|")} |");
        return sb.ToString();
    }
}

/// <summary>L10n — Multi-language support.</summary>
public static class L10n
{
    /// <summary>
    /// Any value other than "fr" selects the English table.
    /// </summary>
    private static string _lang = "en";

    private static readonly Dictionary<string, string> En = new()
    {
        ["file"] = "File", ["edit"] = "Edit", ["view"] = "View", ["repository"] = "Repository", ["help"] = "Help",
        ["open"] = "Open", ["clone"] = "Clone", ["init"] = "Init", ["settings"] = "Settings",
        ["commit"] = "Commit", ["push"] = "Push", ["pull"] = "Pull", ["fetch"] = "Fetch",
        ["branch"] = "Branch", ["merge"] = "Merge", ["stash"] = "Stash", ["pop"] = "Pop",
        ["undo"] = "Undo", ["redo"] = "Redo", ["refresh"] = "Refresh",
        ["staged"] = "Staged", ["unstaged"] = "Unstaged", ["stage_all"] = "Stage All", ["unstage_all"] = "Unstage All",
        ["ready"] = "Ready", ["loading"] = "Loading...", ["processing"] = "Processing...",
        ["health_score"] = "Repo Health Score", ["achievements"] = "Achievements",
        ["statistics"] = "Repository Statistics", ["hooks_manager"] = "Git Hooks Manager",
        ["export_log"] = "Export Commit Log", ["focus_mode"] = "Focus Mode", ["sign_out"] = "Sign Out",
        ["keyboard_shortcuts"] = "Keyboard Shortcuts", ["confirm_delete"] = "Are you sure you want to delete this?",
    };

    private static readonly Dictionary<string, string> Fr = new()
    {
        ["file"] = "Fichier", ["edit"] = "Édition", ["view"] = "Affichage", ["repository"] = "Dépôt", ["help"] = "Aide",
        ["open"] = "Ouvrir", ["clone"] = "Cloner", ["init"] = "Initialiser", ["settings"] = "Paramètres",
        ["commit"] = "Valider", ["push"] = "Pousser", ["pull"] = "Tirer", ["fetch"] = "Récupérer",
        ["branch"] = "Branche", ["merge"] = "Fusionner", ["stash"] = "Remiser", ["pop"] = "Dépiler",
        ["undo"] = "Annuler", ["redo"] = "Refaire", ["refresh"] = "Actualiser",
        ["staged"] = "Indexé", ["unstaged"] = "Non indexé", ["stage_all"] = "Tout indexer", ["unstage_all"] = "Tout désindexer",
        ["ready"] = "Prêt", ["loading"] = "Chargement...", ["processing"] = "Traitement...",
        ["health_score"] = "Score de santé du dépôt", ["achievements"] = "Réalisations",
        ["statistics"] = "Statistiques du dépôt", ["hooks_manager"] = "Gestionnaire de hooks Git",
        ["export_log"] = "Exporter le journal", ["focus_mode"] = "Mode concentration", ["sign_out"] = "Déconnexion",
        ["keyboard_shortcuts"] = "Raccourcis clavier", ["confirm_delete"] = "Êtes-vous sûr de vouloir supprimer ceci ?",
    };

    /// <summary>
    /// The code is stored without checks; unknown codes behave like "en".
    /// </summary>
    public static void SetLanguage(string lang) => _lang = lang;

    /// <summary>
    /// Falls back from the current table to English and then to the key itself, so Get("missing")
    /// returns "missing".
    /// </summary>
    public static string Get(string key)
    {
        var dict = _lang == "fr" ? Fr : En;
        return dict.TryGetValue(key, out var val) ? val : (En.TryGetValue(key, out var eng) ? eng : key);
    }
}

/// <summary>Protocol Handler — neurogit:// URI scheme support.</summary>
public static class ProtocolHandlerService
{
    /// <summary>
    /// Writes under HKCU\Software\Classes, so no elevation is needed; the empty "URL Protocol"
    /// value marks the key as a URL scheme, and the shell passes the clicked URI as the quoted %1
    /// argument; any failure is ignored.
    /// </summary>
    public static void Register()
    {
        try
        {
            // ProcessPath is preferred; the assembly location is only a fallback when it is null.
            var exePath = Environment.ProcessPath ?? System.Reflection.Assembly.GetExecutingAssembly().Location;
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes\neurogit");
            key.SetValue("", "URL:NeuroGit Protocol");
            key.SetValue("URL Protocol", "");
            using var icon = key.CreateSubKey("DefaultIcon");
            icon.SetValue("", $"\"{exePath}\",0");
            using var cmd = key.CreateSubKey(@"shell\open\command");
            cmd.SetValue("", $"\"{exePath}\" \"%1\"");
        }
        catch { }
    }

    /// <summary>Parse neurogit://clone?repo=URL&branch=main format.</summary>
    public static (string? RepoUrl, string? Branch, string? Sha) ParseUri(string uri)
    {
        try
        {
            var u = new Uri(uri);
            var query = u.Query.TrimStart('?');
            // Pairs without "=" are dropped, and only values are unescaped; a repeated key makes
            // ToDictionary throw, so the whole result becomes three nulls.
            var pairs = query.Split('&').Select(p => p.Split('=', 2)).Where(p => p.Length == 2).ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1]));
            return (pairs.GetValueOrDefault("repo"), pairs.GetValueOrDefault("branch"), pairs.GetValueOrDefault("sha"));
        }
        catch { return (null, null, null); }
    }
}

/// <summary>GitHub Integration Service — Pull Requests, Issues via Octokit.</summary>
public class GitHubService
{
    /// <summary>
    /// Stays null until Authenticate succeeds; a failed attempt also resets it to null, which drops
    /// any earlier working client.
    /// </summary>
    private Octokit.GitHubClient? _client;
    public bool IsAuthenticated => _client != null;
    public event Action<string>? Log;

    public async Task<bool> Authenticate(string token)
    {
        try
        {
            // The token is checked by fetching the current user; if that call throws, the method
            // returns false and the client is discarded.
            _client = new Octokit.GitHubClient(new Octokit.ProductHeaderValue("NeuroGit"));
            _client.Credentials = new Octokit.Credentials(token);
            var user = await _client.User.Current();
            Log?.Invoke($"GitHub: Authenticated as {user.Login}");
            return true;
        }
        catch { _client = null; return false; }
    }

    /// <summary>
    /// Like the other API methods, returns an empty result when unauthenticated, but lets API
    /// exceptions reach the caller; a null description becomes an empty string.
    /// </summary>
    public async Task<List<(string Name, string CloneUrl, string Description, bool Private)>> GetRepos()
    {
        if (_client == null) return new();
        var repos = await _client.Repository.GetAllForCurrent(new Octokit.RepositoryRequest { Sort = Octokit.RepositorySort.Updated });
        return repos.Select(r => (r.Name, r.CloneUrl, r.Description ?? "", r.Private)).ToList();
    }

    public async Task<List<(int Number, string Title, string Author, string State, DateTime Created)>> GetPullRequests(string owner, string repo)
    {
        if (_client == null) return new();
        var prs = await _client.PullRequest.GetAllForRepository(owner, repo);
        return prs.Select(p => (p.Number, p.Title, p.User.Login, p.State.StringValue, p.CreatedAt.DateTime)).ToList();
    }

    public async Task<int> CreatePullRequest(string owner, string repo, string title, string head, string baseBranch, string body = "")
    {
        if (_client == null) return 0;
        // head and baseBranch are branch names; the method returns the new pull request's number,
        // or 0 when unauthenticated.
        var pr = await _client.PullRequest.Create(owner, repo, new Octokit.NewPullRequest(title, head, baseBranch) { Body = body });
        Log?.Invoke($"PR #{pr.Number} created: {title}");
        return pr.Number;
    }

    public async Task<List<(int Number, string Title, string State, string[] Labels)>> GetIssues(string owner, string repo)
    {
        if (_client == null) return new();
        var issues = await _client.Issue.GetAllForRepository(owner, repo);
        // Each issue's labels are reduced to their names.
        return issues.Select(i => (i.Number, i.Title, i.State.StringValue, i.Labels.Select(l => l.Name).ToArray())).ToList();
    }
}
