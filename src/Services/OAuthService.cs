/*
 * Runs a browser-based authorization-code sign-in against GitHub, Google, GitLab and Bitbucket,
 * and checks a GitHub personal access token. Each Login method builds an authorize URL with a
 * fresh random state and hands it to ListenForCode. That method opens the system browser and waits
 * on a fixed localhost port for one redirect. The Login method then posts the returned code to the
 * provider's token endpoint, reads the result into OAuthTokenResponse, and calls the provider's
 * user endpoint with the bearer token. Client IDs and secrets are settable static properties that
 * every login call reads.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NeuroGit.Services;

public static class OAuthService
{
    /// <summary>
    /// Each Login method reads these at call time, so assigning them before the call changes the
    /// credentials it sends. An empty client ID makes the matching Login method return (null, null)
    /// without opening the browser.
    /// </summary>
    public static string GitHubClientId { get; set; } = "YOUR_GITHUB_CLIENT_ID";
    public static string GitHubClientSecret { get; set; } = "YOUR_GITHUB_CLIENT_SECRET";
    public static string GoogleClientId { get; set; } = "YOUR_GOOGLE_CLIENT_ID";
    public static string GoogleClientSecret { get; set; } = "YOUR_GOOGLE_CLIENT_SECRET";
    public static string GitLabClientId { get; set; } = "YOUR_GITLAB_CLIENT_ID";
    public static string GitLabClientSecret { get; set; } = "YOUR_GITLAB_CLIENT_SECRET";
    public static string BitbucketClientId { get; set; } = "YOUR_BITBUCKET_CLIENT_ID";
    public static string BitbucketClientSecret { get; set; } = "YOUR_BITBUCKET_CLIENT_SECRET";
    
    /// <summary>
    /// RedirectUri points at Port. The listener binds that port, providers redirect to this
    /// exact URI, and the same string is sent again in every token request.
    /// </summary>
    private static readonly string RedirectUri = $"http://localhost:{Port}/callback";
    private const int Port = 48721;

    /// <summary>
    /// One base address per provider host: sign-in pages and token endpoints, then the user APIs.
    /// Each Login method reads them at call time, like the client IDs.
    /// </summary>
    public static string GitHubBase { get; set; } = "https://github.com";
    public static string GitHubApiBase { get; set; } = "https://api.github.com";
    public static string GoogleAuthBase { get; set; } = "https://accounts.google.com";
    public static string GoogleTokenBase { get; set; } = "https://oauth2.googleapis.com";
    public static string GoogleApiBase { get; set; } = "https://www.googleapis.com";
    public static string GitLabBase { get; set; } = "https://gitlab.com";
    public static string BitbucketBase { get; set; } = "https://bitbucket.org";
    public static string BitbucketApiBase { get; set; } = "https://api.bitbucket.org";

    public static async Task<(string? username, string? token)> LoginGitHub()
    {
        if (string.IsNullOrEmpty(GitHubClientId)) return (null, null);
        // The "N" format gives 32 hex digits with no dashes. ListenForCode drops any callback
        // whose state differs, so a redirect this call did not start yields no code.
        var state = Guid.NewGuid().ToString("N");
        var authUrl = $"{GitHubBase}/login/oauth/authorize?client_id={GitHubClientId}&redirect_uri={Uri.EscapeDataString(RedirectUri)}&scope=repo,user&state={state}";
        
        var code = await ListenForCode(authUrl, state);
        if (code == null) return (null, null);

        using var http = new HttpClient();
        // Without this Accept header, GitHub's token endpoint answers form-encoded, and the JSON
        // deserialization below would find no access_token.
        http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        var res = await http.PostAsync($"{GitHubBase}/login/oauth/access_token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["client_id"] = GitHubClientId, ["client_secret"] = GitHubClientSecret, ["code"] = code, ["redirect_uri"] = RedirectUri
        }));
        var json = await res.Content.ReadAsStringAsync();
        var tokenRes = JsonSerializer.Deserialize<OAuthTokenResponse>(json);
        // An error body or missing field deserializes to a null AccessToken or a null object, and
        // either ends the login with no token.
        if (tokenRes?.AccessToken == null) return (null, null);

        // The same client is reused for the user lookup, so the token becomes the default header
        // for every later request on it.
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", tokenRes.AccessToken);
        // GitHub's API rejects requests that lack a User-Agent header.
        http.DefaultRequestHeaders.UserAgent.ParseAdd("NeuroGit/2.0");
        // GetStringAsync throws on a non-success status, so a rejected token here surfaces as an
        // exception to the caller, not as nulls.
        var userJson = await http.GetStringAsync($"{GitHubApiBase}/user");
        var user = JsonSerializer.Deserialize<GitHubUserResponse>(userJson);
        return (user?.Login, tokenRes.AccessToken);
    }

    public static async Task<(string? email, string? token)> LoginGoogle()
    {
        if (string.IsNullOrEmpty(GoogleClientId)) return (null, null);
        var state = Guid.NewGuid().ToString("N");
        // The scope value is pre-encoded because this string is not escaped. The first element of
        // the result is the account email, not a username.
        var authUrl = $"{GoogleAuthBase}/o/oauth2/v2/auth?client_id={GoogleClientId}&redirect_uri={Uri.EscapeDataString(RedirectUri)}&response_type=code&scope=email%20profile&state={state}";
        
        var code = await ListenForCode(authUrl, state);
        if (code == null) return (null, null);

        using var http = new HttpClient();
        // Google and GitLab require grant_type in the body, unlike the GitHub request above.
        var res = await http.PostAsync($"{GoogleTokenBase}/token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["client_id"] = GoogleClientId, ["client_secret"] = GoogleClientSecret, ["code"] = code, ["redirect_uri"] = RedirectUri, ["grant_type"] = "authorization_code"
        }));
        var json = await res.Content.ReadAsStringAsync();
        var tokenRes = JsonSerializer.Deserialize<OAuthTokenResponse>(json);
        if (tokenRes?.AccessToken == null) return (null, null);

        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", tokenRes.AccessToken);
        var userJson = await http.GetStringAsync($"{GoogleApiBase}/oauth2/v2/userinfo");
        var user = JsonSerializer.Deserialize<GoogleUserResponse>(userJson);
        return (user?.Email, tokenRes.AccessToken);
    }

    public static async Task<(string? username, string? token)> LoginGitLab()
    {
        if (string.IsNullOrEmpty(GitLabClientId)) return (null, null);
        var state = Guid.NewGuid().ToString("N");
        var authUrl = $"{GitLabBase}/oauth/authorize?client_id={GitLabClientId}&redirect_uri={Uri.EscapeDataString(RedirectUri)}&response_type=code&scope=api&state={state}";
        
        var code = await ListenForCode(authUrl, state);
        if (code == null) return (null, null);

        using var http = new HttpClient();
        var res = await http.PostAsync($"{GitLabBase}/oauth/token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["client_id"] = GitLabClientId, ["client_secret"] = GitLabClientSecret, ["code"] = code, ["redirect_uri"] = RedirectUri, ["grant_type"] = "authorization_code"
        }));
        var json = await res.Content.ReadAsStringAsync();
        var tokenRes = JsonSerializer.Deserialize<OAuthTokenResponse>(json);
        if (tokenRes?.AccessToken == null) return (null, null);

        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", tokenRes.AccessToken);
        var userJson = await http.GetStringAsync($"{GitLabBase}/api/v4/user");
        var user = JsonSerializer.Deserialize<GitLabUserResponse>(userJson);
        return (user?.Username, tokenRes.AccessToken);
    }

    public static async Task<(string? username, string? token)> LoginBitbucket()
    {
        if (string.IsNullOrEmpty(BitbucketClientId)) return (null, null);
        var state = Guid.NewGuid().ToString("N");
        var authUrl = $"{BitbucketBase}/site/oauth2/authorize?client_id={BitbucketClientId}&redirect_uri={Uri.EscapeDataString(RedirectUri)}&response_type=code&state={state}";
        
        var code = await ListenForCode(authUrl, state);
        if (code == null) return (null, null);

        using var http = new HttpClient();
        // Bitbucket takes the client credentials as HTTP Basic auth, not as body fields. For
        // example, id "abc" and secret "xyz" become "abc:xyz", which encodes to "YWJjOnh5eg==".
        var basicAuth = Convert.ToBase64String(Encoding.ASCII.GetBytes($"{BitbucketClientId}:{BitbucketClientSecret}"));
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", basicAuth);
        var res = await http.PostAsync($"{BitbucketBase}/site/oauth2/access_token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["code"] = code, ["redirect_uri"] = RedirectUri, ["grant_type"] = "authorization_code"
        }));
        var json = await res.Content.ReadAsStringAsync();
        var tokenRes = JsonSerializer.Deserialize<OAuthTokenResponse>(json);
        if (tokenRes?.AccessToken == null) return (null, null);

        // The Basic header must be replaced here, because the user endpoint expects the access
        // token, not the client credentials.
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", tokenRes.AccessToken);
        var userJson = await http.GetStringAsync($"{BitbucketApiBase}/2.0/user");
        var user = JsonSerializer.Deserialize<BitbucketUserResponse>(userJson);
        // The name falls back to "x-token-auth" when the user lookup yields no username, so a
        // successful Bitbucket login always returns a non-null name.
        return (user?.Username ?? "x-token-auth", tokenRes.AccessToken);
    }

    /// <summary>
    /// Returns the login for a token that the user API accepts, and null on any failure. A rejected
    /// token also gives null, since GetStringAsync throws on a non-success status and the catch
    /// swallows it.
    /// </summary>
    public static async Task<string?> ValidateGitHubPAT(string token)
    {
        try
        {
            using var http = new HttpClient();
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            http.DefaultRequestHeaders.UserAgent.ParseAdd("NeuroGit/2.0");
            var json = await http.GetStringAsync($"{GitHubApiBase}/user");
            var user = JsonSerializer.Deserialize<GitHubUserResponse>(json);
            return user?.Login;
        }
        catch { return null; }
    }

    /// <summary>
    /// The listener starts before the browser opens, so the redirect cannot arrive before anything
    /// is listening. Only one request is handled: if it lacks the expected state or a code, the
    /// method returns null instead of waiting for another request.
    /// </summary>
    private static async Task<string?> ListenForCode(string authUrl, string state)
    {
        string? resultCode = null;
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://localhost:{Port}/");
        try
        {
            listener.Start();
            Process.Start(new ProcessStartInfo(authUrl) { UseShellExecute = true });
            // After two minutes WaitAsync throws, the catch swallows it, and the finally block
            // stops the listener.
            var cts = new CancellationTokenSource(TimeSpan.FromMinutes(2));
            var ctx = await listener.GetContextAsync().WaitAsync(cts.Token);
            var q = ctx.Request.QueryString;
            // An error redirect, such as a denied consent, carries no code and leaves resultCode
            // null.
            if (q["state"] == state && q["code"] != null)
            {
                resultCode = q["code"];
                var html = "<html><head><meta charset='utf-8'></head><body style='background:#111015;color:#E4E2EC;font-family:sans-serif;display:flex;align-items:center;justify-content:center;height:100vh'><div><h2 style='color:#ff6b35'>&#10004; NeuroGit Authenticated</h2><p>You can close this window.</p></div></body></html>";
                var bytes = Encoding.UTF8.GetBytes(html);
                ctx.Response.ContentType = "text/html; charset=utf-8";
                // The length is set before writing so the browser knows where the page body ends.
                ctx.Response.ContentLength64 = bytes.Length;
                await ctx.Response.OutputStream.WriteAsync(bytes);
                ctx.Response.Close();
            }
        }
        catch { }
        finally { try { listener.Stop(); } catch { } }
        // Any exception above leaves resultCode null, for example a port that is already bound or
        // the timeout. In every case the listener has been stopped by this point, and errors from
        // Stop itself are ignored.
        return resultCode;
    }
}

/// <summary>
/// One shape serves all four token responses. The attributes map the snake_case JSON field names
/// onto these properties.
/// </summary>
public class OAuthTokenResponse
{
    [JsonPropertyName("access_token")] public string? AccessToken { get; set; }
    [JsonPropertyName("token_type")] public string? TokenType { get; set; }
    [JsonPropertyName("scope")] public string? Scope { get; set; }
    [JsonPropertyName("refresh_token")] public string? RefreshToken { get; set; }
}

/// <summary>
/// The user endpoints' answers, reduced to the one field each Login method reads. Like
/// OAuthTokenResponse, the attributes map the JSON names, since System.Text.Json matches case.
/// </summary>
public class GitHubUserResponse
{
    [JsonPropertyName("login")] public string? Login { get; set; }
}

public class GoogleUserResponse
{
    [JsonPropertyName("email")] public string? Email { get; set; }
}

public class GitLabUserResponse
{
    [JsonPropertyName("username")] public string? Username { get; set; }
}

public class BitbucketUserResponse
{
    [JsonPropertyName("username")] public string? Username { get; set; }
}
