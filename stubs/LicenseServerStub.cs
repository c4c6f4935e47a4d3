/*
 * STAND-IN, not part of NeuroGit: the licence server, which cannot be had here. It listens on
 * 127.0.0.1 and refuses every activation and deactivation (403, "ok": false), naming the key and
 * machine it was sent. It never grants a licence.
 */
using System.Net;
using System.Text.Json;

namespace NeuroGit.Stubs;

public sealed class LicenseServerStub : StubServer
{
    protected override void Handle(HttpListenerContext ctx)
    {
        using var doc = JsonDocument.Parse(Body(ctx.Request) is { Length: > 0 } b ? b : "{}");
        string Field(string name) => doc.RootElement.TryGetProperty(name, out var v) ? v.GetString() ?? "" : "";
        var message = ctx.Request.Url!.AbsolutePath.TrimEnd('/') switch
        {
            "/activate" => $"Licence key '{Field("key")}' is not valid for machine {Field("machineId")}.",
            "/deactivate" => $"Licence key '{Field("key")}' is not active on machine {Field("machineId")}.",
            var other => $"Unknown licence request {other}.",
        };
        Reply(ctx, 403, new { ok = false, message });
    }
}
