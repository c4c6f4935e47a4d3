/*
 * STAND-IN, not part of NeuroGit: an OAuth sign-in provider for the tests, since GitHub, Google,
 * GitLab and Bitbucket cannot be reached here. One server answers the paths of all four on
 * 127.0.0.1. Authorize redirects to the redirect_uri it was sent, with a fresh code and the same
 * state (unless TamperState is set); token trades a code it issued, for the client id and secret
 * it was given, for a fresh access token; the user endpoints answer with the user it was given
 * for that token. A browser is stood in for by stubs/browser/xdg-open.
 */
using System.Net;
using System.Text;

namespace NeuroGit.Stubs;

public sealed class OAuthProviderStub : StubServer
{
    private readonly string _clientId, _clientSecret, _login, _email;
    private readonly HashSet<string> _codes = new(), _tokens = new();
    private readonly object _lock = new();

    public OAuthProviderStub(string clientId, string clientSecret, string login, string email)
    {
        (_clientId, _clientSecret, _login, _email) = (clientId, clientSecret, login, email);
    }

    /// <summary>Answers authorize with a state other than the one sent, as a forged redirect would.</summary>
    public bool TamperState { get; set; }

    /// <summary>How many authorize pages were asked for.</summary>
    public int AuthorizeRequests;

    public string Base => BaseUrl.TrimEnd('/');

    protected override void Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var path = req.Url!.AbsolutePath;
        var query = System.Web.HttpUtility.ParseQueryString(req.Url.Query);
        switch (path)
        {
            case "/login/oauth/authorize" or "/o/oauth2/v2/auth" or "/oauth/authorize" or "/site/oauth2/authorize":
            {
                Interlocked.Increment(ref AuthorizeRequests);
                if (query["client_id"] != _clientId || query["redirect_uri"] is not { } redirect) { Reply(ctx, 400, new { error = "invalid_client" }); return; }
                var code = Guid.NewGuid().ToString("N");
                lock (_lock) _codes.Add(code);
                var state = TamperState ? "forged" + query["state"] : query["state"];
                ctx.Response.Redirect($"{redirect}?code={code}&state={Uri.EscapeDataString(state ?? "")}");
                ctx.Response.Close();
                return;
            }
            case "/login/oauth/access_token" or "/token" or "/oauth/token" or "/site/oauth2/access_token":
            {
                var form = System.Web.HttpUtility.ParseQueryString(Body(req));
                var (id, secret) = (form["client_id"], form["client_secret"]);
                // Bitbucket sends the client credentials as HTTP Basic instead of form fields.
                if (req.Headers["Authorization"] is { } basic && basic.StartsWith("Basic "))
                {
                    var pair = Encoding.UTF8.GetString(Convert.FromBase64String(basic[6..])).Split(':', 2);
                    (id, secret) = (pair[0], pair.Length > 1 ? pair[1] : "");
                }
                string token;
                lock (_lock)
                {
                    if (id != _clientId || secret != _clientSecret || form["code"] is not { } code || !_codes.Remove(code))
                    { Reply(ctx, 400, new { error = "bad_verification_code" }); return; }
                    _tokens.Add(token = "tok_" + Guid.NewGuid().ToString("N"));
                }
                Reply(ctx, 200, new { access_token = token, token_type = "bearer", scope = form["scope"] ?? "" });
                return;
            }
            case "/user" or "/oauth2/v2/userinfo" or "/api/v4/user" or "/2.0/user":
            {
                var auth = req.Headers["Authorization"] ?? "";
                bool known;
                lock (_lock) known = auth.StartsWith("Bearer ") && _tokens.Contains(auth[7..]);
                if (!known) { Reply(ctx, 401, new { message = "Bad credentials" }); return; }
                Reply(ctx, 200, new { login = _login, username = _login, email = _email });
                return;
            }
            default:
                Reply(ctx, 404, new { message = "Not Found" });
                return;
        }
    }
}
