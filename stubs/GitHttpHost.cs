/*
 * STAND-IN, not part of NeuroGit: a small git host for the tests, since none can be reached here.
 * It serves the bare repositories under a folder over HTTP on 127.0.0.1 (a free port), through
 * git's own smart-HTTP CGI program, `git http-backend`, so clone, fetch and push speak the real
 * protocol. Every request must carry the HTTP Basic user and token it was given; any other gets
 * 401 with a Basic challenge, as a real host answers a wrong personal access token.
 */
using System.Diagnostics;
using System.Net;
using System.Text;

namespace NeuroGit.Stubs;

/// <summary>A repository root/x.git is served at BaseUrl + "x.git".</summary>
public sealed class GitHttpHost : StubServer
{
    private readonly string _root, _expectedAuth;

    public GitHttpHost(string root, string user, string token)
    {
        _root = root;
        _expectedAuth = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{user}:{token}"));
    }

    protected override void Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var res = ctx.Response;
        if (req.Headers["Authorization"] != _expectedAuth)
        {
            res.StatusCode = 401;
            res.AddHeader("WWW-Authenticate", "Basic realm=\"git\"");
            res.Close();
            return;
        }

        // The whole body is read first, so the CGI gets a CONTENT_LENGTH even for chunked uploads.
        var body = new MemoryStream();
        req.InputStream.CopyTo(body);
        var psi = new ProcessStartInfo("git", "http-backend")
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        var env = psi.Environment;
        env["GIT_PROJECT_ROOT"] = _root;
        env["GIT_HTTP_EXPORT_ALL"] = "1";
        env["GATEWAY_INTERFACE"] = "CGI/1.1";
        env["SERVER_PROTOCOL"] = "HTTP/1.1";
        env["REQUEST_METHOD"] = req.HttpMethod;
        env["PATH_INFO"] = Uri.UnescapeDataString(req.Url!.AbsolutePath);
        env["QUERY_STRING"] = req.Url.Query.TrimStart('?');
        env["CONTENT_TYPE"] = req.ContentType ?? "";
        env["CONTENT_LENGTH"] = body.Length.ToString();
        env["REMOTE_USER"] = "user";
        env["REMOTE_ADDR"] = "127.0.0.1";
        if (req.Headers["Content-Encoding"] is { } enc) env["HTTP_CONTENT_ENCODING"] = enc;
        if (req.Headers["Git-Protocol"] is { } proto) env["HTTP_GIT_PROTOCOL"] = proto;

        using var p = Process.Start(psi)!;
        var error = p.StandardError.ReadToEndAsync();
        var output = new MemoryStream();
        var copy = p.StandardOutput.BaseStream.CopyToAsync(output);
        p.StandardInput.BaseStream.Write(body.ToArray());
        p.StandardInput.Close();
        copy.Wait();
        p.WaitForExit();
        _ = error.Result;

        // CGI output: header lines, a blank line, then the body.
        var bytes = output.ToArray();
        int split = IndexOf(bytes, "\r\n\r\n"u8), skip = 4;
        if (split < 0) { split = IndexOf(bytes, "\n\n"u8); skip = 2; }
        if (split < 0) { res.StatusCode = 502; res.Close(); return; }
        foreach (var line in Encoding.ASCII.GetString(bytes, 0, split).Split('\n'))
        {
            var i = line.IndexOf(':');
            if (i < 0) continue;
            var (name, value) = (line[..i].Trim(), line[(i + 1)..].Trim());
            if (name.Equals("Status", StringComparison.OrdinalIgnoreCase)) res.StatusCode = int.Parse(value.Split(' ')[0]);
            else if (name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) res.ContentType = value;
            else if (!name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)) res.AddHeader(name, value);
        }
        res.ContentLength64 = bytes.Length - split - skip;
        res.OutputStream.Write(bytes, split + skip, bytes.Length - split - skip);
        res.Close();
    }

    private static int IndexOf(byte[] data, ReadOnlySpan<byte> pattern) => data.AsSpan().IndexOf(pattern);
}
