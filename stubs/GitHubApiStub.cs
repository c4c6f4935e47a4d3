/*
 * STAND-IN, not part of NeuroGit: the few GitHub REST endpoints the app calls, since GitHub
 * cannot be reached here. It listens on 127.0.0.1, keeps everything in memory and computes every
 * answer from what it was sent: the user for the token it was given, pull requests and issues
 * created through it, commit statuses posted to it, and Actions runs handed to AddRun. A request
 * without that token ("token x" or "Bearer x") gets 401, a repository it was not told about 404.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace NeuroGit.Stubs;

public sealed class GitHubApiStub : StubServer
{
    private readonly string _login, _token;
    private readonly HashSet<string> _repos = new();
    private readonly object _lock = new();
    private readonly Dictionary<string, List<Dictionary<string, object?>>> _pulls = new(), _issues = new(), _runs = new();
    private readonly Dictionary<string, List<Dictionary<string, object?>>> _statuses = new();
    private int _nextNumber = 1, _nextGist = 1;

    public GitHubApiStub(string login, string token) { _login = login; _token = token; }

    /// <summary>The API base to give CiCdService.ApiBase and OAuthService.GitHubApiBase.</summary>
    public string ApiBase => BaseUrl.TrimEnd('/');

    public void AddRepo(string owner, string repo) { lock (_lock) _repos.Add($"{owner}/{repo}"); }

    /// <summary>Records a GitHub Actions run for a commit, as a workflow would.</summary>
    public void AddRun(string owner, string repo, string sha, string name, string status, string? conclusion)
    {
        lock (_lock) List(_runs, $"{owner}/{repo}").Insert(0, new()
        {
            ["id"] = _nextNumber++, ["name"] = name, ["head_sha"] = sha, ["status"] = status, ["conclusion"] = conclusion,
            ["html_url"] = $"{ApiBase}/{owner}/{repo}/actions/runs/{_nextNumber}",
        });
    }

    private static List<Dictionary<string, object?>> List(Dictionary<string, List<Dictionary<string, object?>>> d, string key)
        => d.TryGetValue(key, out var l) ? l : d[key] = new();

    protected override void Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var auth = req.Headers["Authorization"] ?? "";
        if (auth != "token " + _token && auth != "Bearer " + _token) { Reply(ctx, 401, new { message = "Bad credentials" }); return; }
        var path = req.Url!.AbsolutePath.TrimEnd('/');
        var query = System.Web.HttpUtility.ParseQueryString(req.Url.Query);
        var now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
        var body = req.HttpMethod == "POST" ? JsonDocument.Parse(Body(req)).RootElement : default;
        string Str(string name) => body.TryGetProperty(name, out var v) ? v.GetString() ?? "" : "";

        if (path == "/user" && req.HttpMethod == "GET") { Reply(ctx, 200, new { login = _login, id = 1 }); return; }
        if (path == "/gists" && req.HttpMethod == "POST")
        {
            var files = body.GetProperty("files").EnumerateObject().Select(f => f.Name).ToList();
            if (files.Count == 0) { Reply(ctx, 422, new { message = "files is required" }); return; }
            int id; lock (_lock) id = _nextGist++;
            Reply(ctx, 201, new { id = id.ToString(), html_url = $"{ApiBase}/gist/{_login}/{id}", description = Str("description"), @public = body.GetProperty("public").GetBoolean(), files });
            return;
        }

        var m = Regex.Match(path, @"^/repos/([^/]+)/([^/]+)/(pulls|issues|commits/([0-9a-f]+)/status|statuses/([0-9a-f]+)|actions/runs)$");
        if (!m.Success) { Reply(ctx, 404, new { message = "Not Found" }); return; }
        var (owner, repo) = (m.Groups[1].Value, m.Groups[2].Value);
        var key = $"{owner}/{repo}";
        lock (_lock)
        {
            if (!_repos.Contains(key)) { Reply(ctx, 404, new { message = "Not Found" }); return; }
            var kind = m.Groups[3].Value;
            var user = new Dictionary<string, object?> { ["login"] = _login };
            if (kind is "pulls" or "issues" && req.HttpMethod == "POST")
            {
                if (Str("title").Length == 0) { Reply(ctx, 422, new { message = "Validation Failed: title" }); return; }
                var number = _nextNumber++;
                var item = new Dictionary<string, object?>
                {
                    ["number"] = number, ["title"] = Str("title"), ["body"] = Str("body"), ["state"] = "open", ["user"] = user,
                    ["html_url"] = $"{ApiBase}/{key}/{kind[..^1]}/{number}", ["created_at"] = now, ["updated_at"] = now, ["comments"] = 0,
                };
                if (kind == "pulls") { item["head"] = new { @ref = Str("head") }; item["base"] = new { @ref = Str("base") }; }
                List(kind == "pulls" ? _pulls : _issues, key).Insert(0, item);
                Reply(ctx, 201, item);
            }
            else if (kind is "pulls" or "issues")
            {
                var state = query["state"] ?? "open";
                var items = List(kind == "pulls" ? _pulls : _issues, key).Where(p => state == "all" || (string?)p["state"] == state);
                Reply(ctx, 200, items.Take(int.TryParse(query["per_page"], out var n) ? n : 30).ToList());
            }
            else if (m.Groups[5].Success && req.HttpMethod == "POST")
            {
                var status = new Dictionary<string, object?> { ["state"] = Str("state"), ["target_url"] = Str("target_url"), ["description"] = Str("description"), ["context"] = Str("context") is { Length: > 0 } c ? c : "default", ["updated_at"] = now };
                List(_statuses, $"{key}@{m.Groups[5].Value}").Insert(0, status);
                Reply(ctx, 201, status);
            }
            else if (m.Groups[4].Success)
            {
                // The newest status of each context, and a combined state: any failure or error
                // fails it, any pending (or none at all) leaves it pending, else success.
                var latest = List(_statuses, $"{key}@{m.Groups[4].Value}").GroupBy(s => s["context"]).Select(g => g.First()).ToList();
                var states = latest.Select(s => (string?)s["state"]).ToList();
                var combined = states.Any(s => s is "failure" or "error") ? "failure" : states.Count == 0 || states.Contains("pending") ? "pending" : "success";
                Reply(ctx, 200, new { state = combined, sha = m.Groups[4].Value, total_count = latest.Count, statuses = latest });
            }
            else if (kind == "actions/runs")
            {
                var runs = List(_runs, key).Where(r => query["head_sha"] == null || (string?)r["head_sha"] == query["head_sha"]).ToList();
                Reply(ctx, 200, new { total_count = runs.Count, workflow_runs = runs.Take(int.TryParse(query["per_page"], out var n) ? n : 30) });
            }
            else Reply(ctx, 404, new { message = "Not Found" });
        }
    }
}
