using System.Text.Json;
using NeuroGit.Models;
using NeuroGit.Services;
using NeuroGit.Stubs;

namespace NeuroGit.Tests;

/// <summary>Every AiService call, as the window makes it, against the language-model stand-in.</summary>
public sealed class AiServiceTests : IDisposable
{
    const string Key = "sk-test-key";
    // The shape MainWindow.CommitAndSync.cs builds for the commit message and review: a file header, then lines.
    const string Diff = "--- src/app.cs ---\n+var a = 1;\n+var b = 2;\n-var c = 3;\n return a;\n";
    readonly LanguageModelStub _llm = new(Key);

    public AiServiceTests() => AiService.AnthropicBase = AiService.OpenAIBase = _llm.Base;

    public void Dispose() => _llm.Dispose();

    [Fact]
    public async Task CommitMessageComesBackFromTheAnthropicShape()
    {
        Assert.Equal("src/app.cs: +2 -1 — Analyze this git diff and generate a concise, conventional commit message (feat/fix/refactor/docs/chore prefix)",
            await AiService.GenerateCommitMessage(Diff, Key));
    }

    [Fact]
    public async Task ReviewComesBackFromTheOpenAIShape()
        => Assert.StartsWith("src/app.cs: +2 -1 — Review this git diff", await AiService.ReviewChanges(Diff, Key, "openai"));

    [Fact]
    public async Task CommitExplanationSendsTheMessageWithTheDiff()
    {
        Assert.StartsWith("src/app.cs: +2 -1 — Explain what this commit does", await AiService.ExplainCommit(Diff, "Add the counters", Key));
        Assert.Contains("Commit message: Add the counters", Assert.Single(_llm.Prompts));
    }

    [Fact]
    public async Task PullRequestDescriptionNamesBothBranches()
    {
        var reply = await AiService.GeneratePrDescription("--- src/app.cs (+12/-3)\n", "feature/x", "main", "- Add x", Key, "openai");
        Assert.StartsWith("src/app.cs:", reply);
        Assert.Contains("merging 'feature/x' into 'main'", Assert.Single(_llm.Prompts));
    }

    [Fact]
    public async Task InlineReviewParsesAsTheArrayTheWindowReads()
    {
        var diff = "src/a.cs:42: var password = \"hunter2\";\nsrc/a.cs:43: return x;\n";
        using var doc = JsonDocument.Parse(await AiService.InlineReview(diff, Key));
        var items = doc.RootElement.EnumerateArray().Select(i => (i.GetProperty("file").GetString(), i.GetProperty("line").GetInt32(), i.GetProperty("severity").GetString(), i.GetProperty("message").GetString())).ToList();
        Assert.Equal(new[] { ("src/a.cs", 42, "warning", "Check: var password = \"hunter2\";"), ("src/a.cs", 43, "info", "Check: return x;") }, items);
    }

    [Fact]
    public async Task RepositoryExplanationSendsTreeReadmeAndCommits()
    {
        var reply = await AiService.ExplainRepo("📁 src/\n  README.md\n", "# Demo\nA demo.", "- first (Ann, Jan 01)", Key, "openai");
        Assert.Contains("— You are onboarding a developer to a new codebase", reply);
        Assert.Contains("# Demo", Assert.Single(_llm.Prompts));
    }

    [Fact]
    public async Task NoKeyOrAnUnknownProviderReturnsEmptyWithoutARequest()
    {
        Assert.Equal("", await AiService.GenerateCommitMessage(Diff, ""));
        Assert.Equal("[]", await AiService.InlineReview(Diff, ""));
        Assert.Equal("", await AiService.ExplainCommit(Diff, "m", Key, "Anthropic"));
        Assert.Equal("[]", await AiService.InlineReview(Diff, Key, "gemini"));
        Assert.Empty(_llm.Prompts);
    }

    [Fact]
    public async Task AKeyTheProviderRefusesMakesTheCallThrowWithTheProvidersError()
    {
        foreach (var provider in new[] { "anthropic", "openai" })
        {
            var ex = await Assert.ThrowsAnyAsync<Exception>(() => AiService.ReviewChanges(Diff, "sk-wrong", provider));
            Assert.Contains("401", ex.Message);
            Assert.Contains("invalid x-api-key", ex.Message);
        }
    }
}

/// <summary>WebhookService as the commit action calls it, against the webhook receiver.</summary>
public sealed class WebhookTests
{
    [Fact]
    public async Task NotifyAllPostsOneMessageToEachConfiguredUrlInItsShape()
    {
        using var hooks = new WebhookReceiverStub();
        var s = new AppSettings { SlackWebhookUrl = hooks.BaseUrl + "slack", DiscordWebhookUrl = hooks.BaseUrl + "discord", TeamsWebhookUrl = "" };
        await WebhookService.NotifyAll(s, "Committed: fix the parser");
        var got = hooks.Received.OrderBy(r => r.Path).Select(r => (r.Path, r.Body.GetRawText())).ToList();
        Assert.Equal(new[] { ("/discord", "{\"content\":\"Committed: fix the parser\"}"), ("/slack", "{\"text\":\"Committed: fix the parser\"}") }, got);

        s.TeamsWebhookUrl = hooks.BaseUrl + "teams";
        s.SlackWebhookUrl = s.DiscordWebhookUrl = null;
        await WebhookService.NotifyAll(s, "pushed");
        Assert.Equal(("/teams", "{\"text\":\"pushed\"}"), (hooks.Received[2].Path, hooks.Received[2].Body.GetRawText()));
        Assert.Equal(3, hooks.Received.Count);
    }
}
