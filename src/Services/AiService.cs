/*
 * Sends git-derived text to a hosted language model and returns the model's reply as plain text.
 * Each public method builds a task-specific prompt, clips long input to a fixed character budget,
 * and switches on the provider string to CallClaude or CallOpenAI. Those post one user message
 * over a shared HttpClient and pull the first text out of the JSON reply. An empty API key or an
 * unknown provider returns at once with no request: "" for most methods and "[]" for InlineReview,
 * whose reply is meant to be a JSON array.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace NeuroGit.Services;

public static class AiService
{
    /// <summary>
    /// One client is reused for every request; its 30-second timeout applies to both providers, and
    /// a request that exceeds it makes SendAsync throw TaskCanceledException.
    /// </summary>
    static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Base addresses of the two providers' APIs; CallClaude and CallOpenAI read them per request.
    /// </summary>
    public static string AnthropicBase { get; set; } = "https://api.anthropic.com";
    public static string OpenAIBase { get; set; } = "https://api.openai.com";

    /// <summary>
    /// Diffs longer than 8000 characters are cut to their first 8000 and followed by a truncated
    /// marker line; e.g. a 10000-character diff sends 8000 characters plus the marker. Provider
    /// names are matched exactly, so "Anthropic" falls to the empty default.
    /// </summary>
    public static async Task<string> GenerateCommitMessage(string diff, string apiKey, string provider = "anthropic")
    {
        if (string.IsNullOrEmpty(apiKey)) return "";
        LogService.Info("Generating AI commit message", "AI");
        var prompt = $"Analyze this git diff and generate a concise, conventional commit message (feat/fix/refactor/docs/chore prefix). Just return the commit message, nothing else.\n\n{(diff.Length > 8000 ? diff[..8000] + "\n... (truncated)" : diff)}";
        return provider switch
        {
            "anthropic" => await CallClaude(prompt, apiKey),
            "openai" => await CallOpenAI(prompt, apiKey),
            _ => ""
        };
    }

    /// <summary>
    /// Clips the diff at 12000 characters rather than 8000, as GeneratePrDescription and
    /// InlineReview also do.
    /// </summary>
    public static async Task<string> ReviewChanges(string diff, string apiKey, string provider = "anthropic")
    {
        if (string.IsNullOrEmpty(apiKey)) return "";
        LogService.Info("AI reviewing changes", "AI");
        var prompt = $"Review this git diff. Identify:\n1. Potential bugs\n2. Security issues\n3. Performance concerns\n4. Code quality suggestions\nBe concise and actionable.\n\n{(diff.Length > 12000 ? diff[..12000] + "\n... (truncated)" : diff)}";
        return provider switch
        {
            "anthropic" => await CallClaude(prompt, apiKey),
            "openai" => await CallOpenAI(prompt, apiKey),
            _ => ""
        };
    }

    /// <summary>
    /// The only public method here that logs nothing before calling out; the commit message goes
    /// into the prompt whole and only the diff is clipped.
    /// </summary>
    public static async Task<string> ExplainCommit(string diff, string message, string apiKey, string provider = "anthropic")
    {
        if (string.IsNullOrEmpty(apiKey)) return "";
        var prompt = $"Explain what this commit does in plain language. Commit message: {message}\n\nDiff:\n{(diff.Length > 8000 ? diff[..8000] + "\n... (truncated)" : diff)}";
        return provider switch
        {
            "anthropic" => await CallClaude(prompt, apiKey),
            "openai" => await CallOpenAI(prompt, apiKey),
            _ => ""
        };
    }

    /// <summary>
    /// Only the diff is clipped; recentCommits is inserted whole, so its size is left to the
    /// caller. The prompt asks for Markdown under Summary, Changes, Testing and Notes headings.
    /// </summary>
    public static async Task<string> GeneratePrDescription(string diff, string branch, string baseBranch, string recentCommits, string apiKey, string provider = "anthropic")
    {
        if (string.IsNullOrEmpty(apiKey)) return "";
        LogService.Info("AI generating PR description", "AI");
        var prompt = $"Generate a professional Pull Request description for merging '{branch}' into '{baseBranch}'.\n\nRecent commits:\n{recentCommits}\n\nDiff:\n{(diff.Length > 12000 ? diff[..12000] + "\n... (truncated)" : diff)}\n\nFormat the output as:\n## Summary\n(2-3 sentence overview)\n\n## Changes\n- (bullet list of key changes)\n\n## Testing\n- (suggested testing steps)\n\n## Notes\n(any important notes for reviewers)";
        return provider switch
        {
            "anthropic" => await CallClaude(prompt, apiKey),
            "openai" => await CallOpenAI(prompt, apiKey),
            _ => ""
        };
    }

    /// <summary>
    /// The prompt asks for a bare JSON array of objects with file, line, severity and message, at
    /// most 10 of them, but the reply is returned unparsed. A caller that deserialises it has to
    /// allow for text that is not such an array.
    /// </summary>
    public static async Task<string> InlineReview(string diff, string apiKey, string provider = "anthropic")
    {
        if (string.IsNullOrEmpty(apiKey)) return "[]";
        LogService.Info("AI inline code review", "AI");
        var prompt = $"Review this git diff and return ONLY a JSON array of annotations. Each annotation must have:\n- \"file\": the file path\n- \"line\": the approximate line number in the new file\n- \"severity\": \"error\" or \"warning\" or \"info\"  \n- \"message\": short actionable feedback (max 80 chars)\n\nFocus on: bugs, security issues, performance problems, code smells.\nIf the code is clean, return fewer annotations. Max 10 annotations.\nReturn ONLY valid JSON array, no markdown, no explanation.\n\n{(diff.Length > 12000 ? diff[..12000] + "\n... (truncated)" : diff)}";
        return provider switch
        {
            "anthropic" => await CallClaude(prompt, apiKey),
            "openai" => await CallOpenAI(prompt, apiKey),
            _ => "[]"
        };
    }

    /// <summary>
    /// Only the README is clipped, to its first 3000 characters and with no truncation marker; the
    /// file tree and commit list are sent as given.
    /// </summary>
    public static async Task<string> ExplainRepo(string fileTree, string readmeContent, string recentCommits, string apiKey, string provider = "anthropic")
    {
        if (string.IsNullOrEmpty(apiKey)) return "";
        LogService.Info("AI explaining repo", "AI");
        var prompt = $"You are onboarding a developer to a new codebase. Based on the file tree, README, and recent commits, provide a clear overview:\n\n## File tree (top-level):\n{fileTree}\n\n## README excerpt:\n{(readmeContent.Length > 3000 ? readmeContent[..3000] : readmeContent)}\n\n## Recent commits:\n{recentCommits}\n\nProvide:\n1. **What this project is** (1-2 sentences)\n2. **Tech stack** (languages, frameworks, tools)\n3. **Architecture** (how the code is organized, key directories)\n4. **Key files to start with** (where to look first)\n5. **Recent activity** (what the team is working on based on commits)\n\nBe concise and practical.";
        return provider switch
        {
            "anthropic" => await CallClaude(prompt, apiKey),
            "openai" => await CallOpenAI(prompt, apiKey),
            _ => ""
        };
    }

    /// <summary>
    /// Posts to the messages endpoint with the key in the x-api-key header and a fixed API version
    /// header, caps the reply at 1024 tokens, and returns the text of the first content block.
    /// </summary>
    static async Task<string> CallClaude(string prompt, string apiKey)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, $"{AnthropicBase}/v1/messages");
        req.Headers.Add("x-api-key", apiKey);
        req.Headers.Add("anthropic-version", "2023-06-01");
        var body = new { model = "claude-sonnet-4-20250514", max_tokens = 1024, messages = new[] { new { role = "user", content = prompt } } };
        req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        var resp = await _http.SendAsync(req);
        using var json = JsonDocument.Parse(await ReplyText(resp));
        return json.RootElement.GetProperty("content")[0].GetProperty("text").GetString() ?? "";
    }

    /// <summary>
    /// Same shape for the chat completions endpoint: bearer-token Authorization, a 1024-token cap,
    /// and the reply read from choices[0].message.content.
    /// </summary>
    static async Task<string> CallOpenAI(string prompt, string apiKey)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, $"{OpenAIBase}/v1/chat/completions");
        req.Headers.Add("Authorization", $"Bearer {apiKey}");
        var body = new { model = "gpt-4o-mini", messages = new[] { new { role = "user", content = prompt } }, max_tokens = 1024 };
        req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        var resp = await _http.SendAsync(req);
        using var json = JsonDocument.Parse(await ReplyText(resp));
        return json.RootElement.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString() ?? "";
    }

    /// <summary>
    /// The reply body of either provider; an error status, such as a refused key or a rate limit,
    /// throws with the status and the body, which names the provider's reason.
    /// </summary>
    static async Task<string> ReplyText(HttpResponseMessage resp)
    {
        var text = await resp.Content.ReadAsStringAsync();
        return resp.IsSuccessStatusCode ? text : throw new HttpRequestException($"{(int)resp.StatusCode} {resp.ReasonPhrase}: {text}", null, resp.StatusCode);
    }
}
