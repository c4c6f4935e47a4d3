/*
 * STAND-IN, not part of NeuroGit: the release feed UpdateService reads, which cannot be had
 * here. It listens on 127.0.0.1 and serves, at BaseUrl + "release.json", the release JSON file
 * it was given ({"version": "x.y.z", "url": "..."}), read afresh on every request; point
 * UpdateService.FeedUrl at it.
 */
using System.Net;

namespace NeuroGit.Stubs;

public sealed class ReleaseFeedStub : StubServer
{
    private readonly string _file;

    public ReleaseFeedStub(string releaseJsonFile) => _file = releaseJsonFile;

    public string FeedUrl => BaseUrl + "release.json";

    protected override void Handle(HttpListenerContext ctx)
    {
        if (ctx.Request.Url!.AbsolutePath == "/release.json" && File.Exists(_file)) Reply(ctx, 200, File.ReadAllText(_file), "application/json");
        else Reply(ctx, 404, new { message = "Not Found" });
    }
}
