/*
 * STAND-IN, not part of NeuroGit: the Slack, Discord and Teams incoming-webhook endpoints for the
 * tests. It listens on 127.0.0.1, records each JSON body posted to it with the path it came to,
 * and answers 200.
 */
using System.Net;
using System.Text.Json;

namespace NeuroGit.Stubs;

public sealed class WebhookReceiverStub : StubServer
{
    /// <summary>(path, JSON body) of every post, in arrival order.</summary>
    public List<(string Path, JsonElement Body)> Received { get; } = new();

    protected override void Handle(HttpListenerContext ctx)
    {
        var body = JsonDocument.Parse(Body(ctx.Request)).RootElement.Clone();
        lock (Received) Received.Add((ctx.Request.Url!.AbsolutePath, body));
        Reply(ctx, 200, "ok", "text/plain");
    }
}
