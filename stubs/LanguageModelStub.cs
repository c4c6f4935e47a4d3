/*
 * STAND-IN, not part of NeuroGit: a language-model API for the tests, since Anthropic and OpenAI
 * cannot be reached here. It listens on 127.0.0.1 and answers both request shapes NeuroGit sends
 * (/v1/messages with x-api-key, /v1/chat/completions with a Bearer key) when the key is the one
 * it was given, and 401 otherwise. The reply is computed from the prompt: for an inline review a
 * JSON array with one annotation per "file:line: text" line it was sent (at most ten); for any
 * other prompt a line naming the first changed file and the added and removed line counts.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace NeuroGit.Stubs;

public sealed class LanguageModelStub : StubServer
{
    private readonly string _key;

    /// <summary>The prompts received, in order.</summary>
    public List<string> Prompts { get; } = new();

    public LanguageModelStub(string apiKey) => _key = apiKey;

    public string Base => BaseUrl.TrimEnd('/');

    protected override void Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var anthropic = req.Url!.AbsolutePath == "/v1/messages";
        var key = anthropic ? req.Headers["x-api-key"] : req.Headers["Authorization"]?.Replace("Bearer ", "");
        if (key != _key) { Reply(ctx, 401, new { error = new { type = "authentication_error", message = "invalid x-api-key" } }); return; }
        using var body = JsonDocument.Parse(Body(req));
        var prompt = body.RootElement.GetProperty("messages")[0].GetProperty("content").GetString() ?? "";
        lock (Prompts) Prompts.Add(prompt);
        var text = Answer(prompt);
        if (anthropic) Reply(ctx, 200, new { type = "message", role = "assistant", content = new[] { new { type = "text", text } } });
        else Reply(ctx, 200, new { choices = new[] { new { index = 0, message = new { role = "assistant", content = text } } } });
    }

    private static string Answer(string prompt)
    {
        var lines = prompt.Split('\n');
        if (prompt.Contains("JSON array of annotations"))
            return JsonSerializer.Serialize(lines.Select(l => Regex.Match(l, @"^(\S+?):(\d+): (.*)$")).Where(m => m.Success).Take(10).Select(m => new
            {
                file = m.Groups[1].Value, line = int.Parse(m.Groups[2].Value),
                severity = Regex.IsMatch(m.Groups[3].Value, "TODO|password|catch *\\{ *\\}", RegexOptions.IgnoreCase) ? "warning" : "info",
                message = ("Check: " + m.Groups[3].Value.Trim()) is var msg && msg.Length > 80 ? msg[..80] : msg,
            }));
        var file = lines.Select(l => Regex.Match(l, @"^(?:--- |\+\+\+ b/|diff --git a/)(\S+)")).FirstOrDefault(m => m.Success)?.Groups[1].Value ?? "no file";
        int adds = lines.Count(l => l.StartsWith('+') && !l.StartsWith("+++")), dels = lines.Count(l => l.StartsWith('-') && !l.StartsWith("---"));
        return $"{file}: +{adds} -{dels} — {lines[0].Split('.')[0]}";
    }
}
