/*
 * Talks to the GitHub REST API with a caller-supplied token to read commit status and Actions
 * runs, and to list and create pull requests. Scores a repository's health from git command output
 * and the working tree. Keeps commit, push and merge counters on AppSettings to drive streaks,
 * achievements and a day-by-week heatmap. Predicts merge conflicts by comparing diff hunk ranges.
 * The GitHub calls share one static HttpClient and a SHA-keyed status cache. The repository-based
 * methods need an open GitService and return empty results otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using NeuroGit.Models;

namespace NeuroGit.Services
{
    // ═══ CI/CD STATUS ═══
    public static class CiCdService
    {
        /// <summary>
        /// Every GitHub call here shares this client, and each request waits at most 15 seconds
        /// before the send throws and the caller's catch turns that into null or an empty list.
        /// </summary>
        private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };
        /// <summary>
        /// The GitHub REST API's base address; every GitHub request in the app is built on it.
        /// </summary>
        public static string ApiBase { get; set; } = "https://api.github.com";
        /// <summary>
        /// Holds the last status per SHA from GetCommitStatus. It is keyed by SHA alone, so owner
        /// and repo play no part in the lookup. Entries stay until ClearCache runs.
        /// </summary>
        private static readonly Dictionary<string, CiCdStatus> _cache = new();

        /// <summary>Parse GitHub owner/repo from remote URL.</summary>
        public static (string Owner, string Repo)? ParseRemote(string url)
        {
            // A null or empty URL gives null. Dots stay in the name; only a trailing ".git" and
            // slash are dropped.
            if (string.IsNullOrEmpty(url)) return null;
            var m = System.Text.RegularExpressions.Regex.Match(url,
                @"github\.com[:/]([^/]+)/([^/]+?)(?:\.git)?(?:/|$)");
            if (!m.Success) return null;
            return (m.Groups[1].Value, m.Groups[2].Value);
        }

        /// <summary>Get CI/CD status for a commit via GitHub Status API.</summary>
        public static async Task<CiCdStatus?> GetCommitStatus(string owner, string repo, string sha, string token)
        {
            // A cached status younger than two minutes is returned with no request. One three
            // minutes old is fetched again and its cache entry replaced.
            if (_cache.TryGetValue(sha, out var cached) && (DateTime.Now - cached.UpdatedAt).TotalMinutes < 2)
                return cached;

            try
            {
                var req = new HttpRequestMessage(HttpMethod.Get,
                    $"{ApiBase}/repos/{owner}/{repo}/commits/{sha}/status");
                // Headers are set on each request because the shared client carries none.
                req.Headers.Add("Authorization", "token " + token);
                req.Headers.Add("User-Agent", "NeuroGit");
                var resp = await _http.SendAsync(req);
                // The body is parsed whatever the HTTP status code. An error body without "state"
                // makes GetProperty throw into the catch, which returns null and caches nothing.
                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
                var state = doc.RootElement.GetProperty("state").GetString() ?? "unknown";
                var status = new CiCdStatus { Sha = sha, State = state, UpdatedAt = DateTime.Now };

                // Only the first entry in "statuses" fills Description, TargetUrl and Context. If
                // the array is empty those fields keep their defaults, while State still holds the
                // combined state.
                if (doc.RootElement.TryGetProperty("statuses", out var statuses) && statuses.GetArrayLength() > 0)
                {
                    var first = statuses[0];
                    status.Description = first.GetProperty("description").GetString() ?? "";
                    status.TargetUrl = first.GetProperty("target_url").GetString() ?? "";
                    status.Context = first.GetProperty("context").GetString() ?? "";
                }

                // Only successful parses are cached, so a failed fetch is tried again on the next
                // call.
                _cache[sha] = status;
                return status;
            }
            catch (Exception ex) { LogService.Debug("CI/CD status failed: " + ex.Message, "CI/CD"); return null; }
        }

        /// <summary>Get GitHub Actions workflow runs for a commit.</summary>
        public static async Task<CiCdStatus?> GetActionsStatus(string owner, string repo, string sha, string token)
        {
            try
            {
                // per_page=1 limits the response to one workflow run for the SHA, so only that run
                // is reported.
                var req = new HttpRequestMessage(HttpMethod.Get,
                    $"{ApiBase}/repos/{owner}/{repo}/actions/runs?head_sha={sha}&per_page=1");
                req.Headers.Add("Authorization", "token " + token);
                req.Headers.Add("User-Agent", "NeuroGit");
                var resp = await _http.SendAsync(req);
                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
                var runs = doc.RootElement.GetProperty("workflow_runs");
                // A SHA with no runs gives null, the same value as a failure.
                if (runs.GetArrayLength() == 0) return null;
                var run = runs[0];
                var conclusion = run.GetProperty("conclusion").GetString();
                var statusStr = run.GetProperty("status").GetString();
                // State prefers the run's conclusion, which is null while the run is still going.
                // It falls back to the run's status, and to "pending" if both are null. Unlike
                // GetCommitStatus, this result is never cached.
                return new CiCdStatus
                {
                    Sha = sha,
                    State = conclusion ?? statusStr ?? "pending",
                    Context = run.GetProperty("name").GetString() ?? "GitHub Actions",
                    TargetUrl = run.GetProperty("html_url").GetString() ?? "",
                    UpdatedAt = DateTime.Now,
                };
            }
            catch { return null; }
        }

        /// <summary>Get pull requests for a repo.</summary>
        public static async Task<List<PullRequestInfo>> GetPullRequests(string owner, string repo, string token, string state = "open")
        {
            // The list is returned even on failure. It is empty if the request or parse fails, or
            // holds the pull requests added before a later element threw.
            var prs = new List<PullRequestInfo>();
            try
            {
                // At most 30 pull requests in the given state are requested, and no further pages
                // are fetched.
                var req = new HttpRequestMessage(HttpMethod.Get,
                    $"{ApiBase}/repos/{owner}/{repo}/pulls?state={state}&per_page=30");
                req.Headers.Add("Authorization", "token " + token);
                req.Headers.Add("User-Agent", "NeuroGit");
                var resp = await _http.SendAsync(req);
                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
                // The root must be an array. An error object makes EnumerateArray throw into the
                // catch.
                foreach (var pr in doc.RootElement.EnumerateArray())
                {
                    // Additions and Deletions are read only if present and default to 0. Every
                    // other property is required, and a missing one ends the loop through the
                    // catch.
                    prs.Add(new PullRequestInfo
                    {
                        Number = pr.GetProperty("number").GetInt32(),
                        Title = pr.GetProperty("title").GetString() ?? "",
                        State = pr.GetProperty("state").GetString() ?? "",
                        Author = pr.GetProperty("user").GetProperty("login").GetString() ?? "",
                        Branch = pr.GetProperty("head").GetProperty("ref").GetString() ?? "",
                        BaseBranch = pr.GetProperty("base").GetProperty("ref").GetString() ?? "",
                        Url = pr.GetProperty("html_url").GetString() ?? "",
                        CreatedAt = pr.GetProperty("created_at").GetDateTime(),
                        UpdatedAt = pr.GetProperty("updated_at").GetDateTime(),
                        Comments = pr.GetProperty("comments").GetInt32(),
                        Additions = pr.TryGetProperty("additions", out var a) ? a.GetInt32() : 0,
                        Deletions = pr.TryGetProperty("deletions", out var d) ? d.GetInt32() : 0,
                    });
                }
            }
            catch (Exception ex) { LogService.Error("PR fetch failed: " + ex.Message, "PR"); }
            return prs;
        }

        /// <summary>Create a pull request.</summary>
        public static async Task<PullRequestInfo?> CreatePullRequest(string owner, string repo,
            string token, string title, string head, string baseBranch, string body = "")
        {
            try
            {
                var req = new HttpRequestMessage(HttpMethod.Post,
                    $"{ApiBase}/repos/{owner}/{repo}/pulls");
                req.Headers.Add("Authorization", "token " + token);
                req.Headers.Add("User-Agent", "NeuroGit");
                // The @ prefix lets the keyword base be used as a member name, so the JSON carries
                // a "base" field holding the target branch.
                var payload = JsonSerializer.Serialize(new { title, head, @base = baseBranch, body });
                req.Content = new StringContent(payload, Encoding.UTF8, "application/json");
                var resp = await _http.SendAsync(req);
                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
                var r = doc.RootElement;
                // Only Number, Title, Url and the two branch names are filled. An error response
                // without "number" throws into the catch and returns null.
                return new PullRequestInfo { Number = r.GetProperty("number").GetInt32(),
                    Title = r.GetProperty("title").GetString() ?? "",
                    Url = r.GetProperty("html_url").GetString() ?? "",
                    Branch = head, BaseBranch = baseBranch };
            }
            catch (Exception ex) { LogService.Error("PR create failed: " + ex.Message, "PR"); return null; }
        }

        /// <summary>
        /// Empties the status cache, so the next GetCommitStatus for any SHA goes to the network.
        /// </summary>
        public static void ClearCache() => _cache.Clear();
    }

    // ═══ REPO HEALTH ═══
    public class RepoHealthReport
    {
        /// <summary>
        /// Analyze clamps this to the range 0 to 100.
        /// </summary>
        public int Score { get; set; }
        public int StaleBranches { get; set; }
        public int LargeFiles { get; set; }
        /// <summary>
        /// Counts whole megabytes of 1,000,000 bytes, rounded down by integer division: a
        /// 15,500,000-byte file records 15.
        /// </summary>
        public long LargestFileMB { get; set; }
        /// <summary>
        /// Analyze sets this only to 0 or 1, depending on whether any working-tree change exists.
        /// </summary>
        public int UncommittedDays { get; set; }
        public bool HasGitignore { get; set; }
        public bool HasReadme { get; set; }
        public bool HasLicense { get; set; }
        /// <summary>
        /// Counts only among the 20 most recent commits.
        /// </summary>
        public int UnsignedCommits { get; set; }
        public int TotalBranches { get; set; }
        public int OrphanedRemoteBranches { get; set; }
        public List<string> Recommendations { get; set; } = new();
        /// <summary>
        /// "?" and its color remain when Analyze returns early for a closed repository.
        /// </summary>
        public string Grade { get; set; } = "?";
        public string GradeColor { get; set; } = "#888";
    }

    public static class RepoHealthService
    {
        /// <summary>
        /// Starts from 100 and subtracts a fixed amount for each failed check, adding one
        /// recommendation per deduction. Each git-based check has its own try, so a failure skips
        /// only that check. Example: no LICENSE plus uncommitted changes gives 100 − 5 − 5 = 90,
        /// grade A.
        /// </summary>
        public static RepoHealthReport Analyze(GitService git)
        {
            var report = new RepoHealthReport();
            // A closed repository returns the defaults: score 0 and grade "?".
            if (!git.IsOpen) return report;
            var repo = git.RepoPath;
            int score = 100;

            // Branch hygiene
            try
            {
                // The branch list only feeds TotalBranches. Staleness comes from the for-each-ref
                // output below, which gives one "name|unixtime" line per local branch, dated by
                // its tip commit.
                var branches = git.GetBranches();
                report.TotalBranches = branches.Count;
                // Check for ancient branches (no commits in 90+ days)
                var lines = git.RunGitCmd(@"for-each-ref --sort=committerdate --format=%(refname:short)|%(committerdate:unix) refs/heads/").Split('\n', StringSplitOptions.RemoveEmptyEntries);
                foreach (var line in lines)
                {
                    var parts = line.Split('|');
                    // Lines that don't split into exactly two parts, such as a branch name
                    // containing '|', are skipped rather than counted.
                    if (parts.Length == 2 && long.TryParse(parts[1], out var ts))
                    {
                        var age = DateTimeOffset.Now - DateTimeOffset.FromUnixTimeSeconds(ts);
                        if (age.TotalDays > 90) report.StaleBranches++;
                    }
                }
                // Up to three stale branches cost nothing. Four or more cost 10 points once,
                // however many there are.
                if (report.StaleBranches > 3) { score -= 10; report.Recommendations.Add($"🧹 Delete {report.StaleBranches} stale branches (90+ days old)"); }
            }
            catch { }

            // Large files
            try
            {
                // Walks every file under the working tree except paths containing a ".git"
                // directory segment. An unreadable directory throws and abandons this check.
                foreach (var file in Directory.GetFiles(repo, "*", SearchOption.AllDirectories).Where(f => !f.Contains($".git{Path.DirectorySeparatorChar}")))
                {
                    var info = new FileInfo(file);
                    // The threshold is 10,000,000 bytes, so a file of exactly that size is not
                    // counted.
                    if (info.Length > 10_000_000) { report.LargeFiles++; report.LargestFileMB = Math.Max(report.LargestFileMB, info.Length / 1_000_000); }
                }
                if (report.LargeFiles > 0) { score -= 10; report.Recommendations.Add($"📦 {report.LargeFiles} large files (>10MB) — consider Git LFS"); }
            }
            catch { }

            // .gitignore
            report.HasGitignore = File.Exists(Path.Combine(repo, ".gitignore"));
            // A missing .gitignore is the largest single deduction.
            if (!report.HasGitignore) { score -= 15; report.Recommendations.Add("📝 Add a .gitignore file"); }

            // README
            report.HasReadme = Directory.GetFiles(repo, "README*").Length > 0;
            // README and LICENSE are matched by name prefix in the repository root only, not in
            // subdirectories.
            if (!report.HasReadme) { score -= 5; report.Recommendations.Add("📖 Add a README file"); }

            // LICENSE
            report.HasLicense = Directory.GetFiles(repo, "LICENSE*").Length > 0;
            if (!report.HasLicense) { score -= 5; report.Recommendations.Add("⚖ Add a LICENSE file"); }

            // Uncommitted changes
            try
            {
                var status = git.GetStatus();
                // Any number of changed entries costs the same 5 points; the count appears only in
                // the text.
                if (status.Count > 0)
                {
                    report.UncommittedDays = 1;
                    score -= 5;
                    report.Recommendations.Add($"⚡ {status.Count} uncommitted changes — commit or stash them");
                }
            }
            catch { }

            // GPG signing
            try
            {
                var signed = git.RunGitCmd("log --format=%H|%G? -20").Split('\n', StringSplitOptions.RemoveEmptyEntries);
                foreach (var s in signed)
                {
                    var p = s.Split('|');
                    // %G? prints a one-letter signature status per commit. Only "N", meaning no
                    // signature, is counted, so bad or unverifiable signatures are not counted
                    // here.
                    if (p.Length == 2 && p[1].Trim() == "N") report.UnsignedCommits++;
                }
                // More than 15 of the last 20 must be unsigned, so a history of fewer than 16
                // commits never triggers this.
                if (report.UnsignedCommits > 15) { score -= 5; report.Recommendations.Add("🔐 Most recent commits are unsigned — enable GPG signing"); }
            }
            catch { }

            // The praise line is added only when no check deducted points.
            if (report.Recommendations.Count == 0) report.Recommendations.Add("✨ Your repository is in excellent shape!");

            // With every check failing the score is 45 (grade F). The clamp still bounds it to
            // 0–100.
            report.Score = Math.Max(0, Math.Min(100, score));
            // Bands are ten points wide from 90 down: 75 gives C, and anything below 60 gives F.
            report.Grade = report.Score switch
            {
                >= 90 => "A", >= 80 => "B", >= 70 => "C", >= 60 => "D", _ => "F"
            };
            report.GradeColor = report.Grade switch
            {
                "A" => "#2ea043", "B" => "#58a6ff", "C" => "#d29922", "D" => "#f85149", _ => "#da3633"
            };

            return report;
        }
    }

    // ═══ GAMIFICATION ═══
    public static class GamificationService
    {
        /// <summary>
        /// Order matters: CheckNewAchievement walks this list front to back and reports only the
        /// first newly met entry. Each Check reads counters kept by the Record methods.
        /// </summary>
        private static readonly List<(string Id, string Icon, string Name, string Desc, Func<AppSettings, bool> Check)> AllAchievements = new()
        {
            ("first_commit", "🎯", "First Commit", "Made your first commit", s => s.TotalCommits >= 1),
            ("commit_10", "🔥", "On Fire", "10 commits", s => s.TotalCommits >= 10),
            ("commit_50", "⚡", "Lightning Hands", "50 commits", s => s.TotalCommits >= 50),
            ("commit_100", "💯", "Century Club", "100 commits", s => s.TotalCommits >= 100),
            ("commit_500", "🏆", "Git Master", "500 commits", s => s.TotalCommits >= 500),
            ("commit_1000", "👑", "Legendary", "1000 commits", s => s.TotalCommits >= 1000),
            ("push_10", "🚀", "Pusher", "10 pushes", s => s.TotalPushes >= 10),
            ("push_100", "🛸", "Mission Control", "100 pushes", s => s.TotalPushes >= 100),
            ("merge_1", "🔀", "Merger", "First merge", s => s.TotalMerges >= 1),
            ("merge_25", "🧬", "DNA Splicer", "25 merges", s => s.TotalMerges >= 25),
            ("conflict_1", "⚔", "Conflict Resolver", "Resolved first conflict", s => s.ConflictsResolved >= 1),
            ("conflict_10", "🛡", "Peacekeeper", "10 conflicts resolved", s => s.ConflictsResolved >= 10),
            ("streak_3", "📅", "Consistent", "3-day commit streak", s => s.LongestStreak >= 3),
            ("streak_7", "🗓", "Weekly Warrior", "7-day streak", s => s.LongestStreak >= 7),
            ("streak_30", "🌟", "Monthly Machine", "30-day streak", s => s.LongestStreak >= 30),
        };

        /// <summary>
        /// Counts a commit and updates the daily streak using local-date strings. Example: a last
        /// commit yesterday with a streak of 4 gives 5. A second commit today leaves it at 5. A gap
        /// of two days or more, or no previous date, resets it to 1.
        /// </summary>
        public static void RecordCommit(AppSettings settings)
        {
            settings.TotalCommits++;
            var today = DateTime.Now.ToString("yyyy-MM-dd");
            var yesterday = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd");
            // Later commits on the same day skip the streak update, so the streak counts days, not
            // commits.
            if (settings.LastCommitDate != today)
            {
                settings.CurrentStreak = settings.LastCommitDate == yesterday ? settings.CurrentStreak + 1 : 1;
            }
            settings.LastCommitDate = today;
            // LongestStreak never decreases, so streak achievements stay met after a streak
            // breaks.
            if (settings.CurrentStreak > settings.LongestStreak) settings.LongestStreak = settings.CurrentStreak;
            settings.Save();
        }

        public static void RecordPush(AppSettings s) { s.TotalPushes++; s.Save(); }
        public static void RecordMerge(AppSettings s) { s.TotalMerges++; s.Save(); }
        public static void RecordConflictResolved(AppSettings s) { s.ConflictsResolved++; s.Save(); }

        /// <summary>
        /// Unlocked comes from the current counters, not from the stored Achievements list.
        /// </summary>
        public static List<(string Icon, string Name, string Desc, bool Unlocked)> GetAchievements(AppSettings s)
            => AllAchievements.Select(a => (a.Icon, a.Name, a.Desc, a.Check(s))).ToList();

        /// <summary>
        /// Returns at most one message per call. If several achievements are met at once, later
        /// ones surface on later calls. Each unlock is stored by Id and saved so it is announced
        /// only once. Null means nothing new.
        /// </summary>
        public static string? CheckNewAchievement(AppSettings s)
        {
            foreach (var a in AllAchievements)
            {
                if (a.Check(s) && !s.Achievements.Contains(a.Id))
                {
                    s.Achievements.Add(a.Id);
                    s.Save();
                    return $"{a.Icon} Achievement Unlocked: {a.Name}!";
                }
            }
            return null;
        }

        /// <summary>Get commit heatmap data (last 52 weeks by default).</summary>
        public static int[,] GetCommitHeatmap(GitService git, int weeks = 52)
        {
            // Rows are days of the week (0 = Sunday, per DayOfWeek). Columns are weeks, with the
            // oldest at 0 and the latest at weeks − 1. A closed repository gets all zeros.
            var heat = new int[7, weeks];
            if (!git.IsOpen) return heat;
            try
            {
                // Asks git for author dates from weeks × 7 days back, which is 364 days by
                // default.
                var since = DateTime.Now.AddDays(-weeks * 7).ToString("yyyy-MM-dd");
                var dates = git.RunGitCmd($"log --format=%ai --since={since}");
                var now = DateTime.Now.Date;
                foreach (var line in dates.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                {
                    // Lines that DateTime.TryParse cannot read are skipped.
                    if (!DateTime.TryParse(line.Trim(), out var d)) continue;
                    int dayDiff = (now - d.Date).Days;
                    // Future dates and dates outside the window are dropped.
                    if (dayDiff < 0 || dayDiff >= weeks * 7) continue;
                    // Columns count back from today in 7-day steps. With weeks = 52, a commit
                    // today lands in column 51, and one from 10 days ago (10 / 7 = 1) lands in
                    // column 50.
                    int week = weeks - 1 - (dayDiff / 7);
                    int dow = (int)d.DayOfWeek;
                    if (week >= 0 && week < weeks) heat[dow, week]++;
                }
            }
            catch { }
            return heat;
        }
    }

    // ═══ CONFLICT PREDICTOR ═══
    public static class ConflictPredictorService
    {
        /// <summary>
        /// Returns one message per file changed on both sides since the merge base. "⚠" means the
        /// changed line ranges overlap, "ℹ" means they don't, and "?" means that file's diff
        /// failed. An empty list covers a closed repository, rejected names, unrelated histories
        /// and any failure before the per-file loop.
        /// </summary>
        public static List<string> PredictConflicts(GitService git, string sourceBranch, string targetBranch)
        {
            var warnings = new List<string>();
            if (!git.IsOpen) return warnings;
            // Branch names are pasted into git command strings. Names that are empty, start with
            // '-' (which git would read as an option), or contain whitespace or quotes are refused
            // before any command runs.
            if (!IsSafeRef(sourceBranch) || !IsSafeRef(targetBranch)) return warnings;

            try
            {
                // Modified in both branches (potential true conflicts)
                var mergeBase = git.RunGitCmd($"merge-base {sourceBranch} {targetBranch}").Trim();
                // Branches with no common ancestor give an empty merge base, and nothing is
                // reported.
                if (string.IsNullOrEmpty(mergeBase)) return warnings;

                // Each diff runs from the merge base to a branch tip and lists only the paths
                // changed on that side.
                var diffSource = git.RunGitCmd($"diff --name-only {mergeBase}..{sourceBranch}").Split('\n', StringSplitOptions.RemoveEmptyEntries);
                var diffTarget = git.RunGitCmd($"diff --name-only {mergeBase}..{targetBranch}").Split('\n', StringSplitOptions.RemoveEmptyEntries);

                // Intersect compares exact path strings and drops duplicates, so a file renamed on
                // one side appears under two paths and is not matched.
                var overlapping = diffSource.Intersect(diffTarget).ToList();
                foreach (var file in overlapping)
                {
                    // Check if the same lines were modified in both
                    try
                    {
                        var sourceHunks = git.RunGitCmd($"diff {mergeBase}..{sourceBranch} -- \"{file}\"");
                        var targetHunks = git.RunGitCmd($"diff {mergeBase}..{targetBranch} -- \"{file}\"");

                        // Line sets come from hunk headers only, using each branch's new-side line
                        // numbers. Two files count as overlapping when their number ranges share
                        // any line.
                        var sourceLines = ParseHunkLines(sourceHunks);
                        var targetLines = ParseHunkLines(targetHunks);

                        if (sourceLines.Intersect(targetLines).Any())
                            warnings.Add($"⚠ {file} — same lines modified in both branches");
                        else
                            warnings.Add($"ℹ {file} — different sections modified (likely safe)");
                    }
                    catch { warnings.Add($"? {file} — could not analyze"); }
                }
            }
            catch { }
            return warnings;
        }

        /// <summary>
        /// "feature/x" passes, while "-x", "my branch" and a name containing a quote fail.
        /// </summary>
        internal static bool IsSafeRef(string name)
            => !string.IsNullOrEmpty(name) && !name.StartsWith("-") && !name.Any(ch => char.IsWhiteSpace(ch) || ch == '"' || ch == '\'');

        /// <summary>
        /// Reads the "+start,count" part of each hunk header and adds every line in that range.
        /// Example: "@@ -10,3 +12,4 @@" gives 12, 13, 14 and 15. "+7" with no count gives {7}.
        /// "+5,0", a pure deletion, adds nothing.
        /// </summary>
        private static HashSet<int> ParseHunkLines(string diff)
        {
            var lines = new HashSet<int>();
            foreach (var line in diff.Split('\n'))
            {
                if (line.StartsWith("@@"))
                {
                    // @@ -start,count +start,count @@
                    var parts = line.Split('+');
                    // Splitting on '+' relies on the header format putting the new-side range
                    // after the first '+'.
                    if (parts.Length >= 2)
                    {
                        var range = parts[1].Split(' ')[0].Split(',');
                        if (int.TryParse(range[0], out int start))
                        {
                            // A count that fails to parse also falls back to 1.
                            int count = range.Length > 1 && int.TryParse(range[1], out int c) ? c : 1;
                            for (int i = start; i < start + count; i++) lines.Add(i);
                        }
                    }
                }
            }
            return lines;
        }
    }
}
