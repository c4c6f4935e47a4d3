using NeuroGit.Services;
using NeuroGit.Stubs;

namespace NeuroGit.Tests;

/// <summary>
/// The four browser sign-ins, through OAuthService as the settings, onboarding and sign-in
/// dialogs call them, against the provider stand-in, with stubs/browser/xdg-open as the browser.
/// They share OAuthService's statics and its fixed callback port, so they run one at a time.
/// </summary>
[Collection("OAuthService")]
public sealed class OAuthTests : IDisposable
{
    readonly OAuthProviderStub _provider = new("client-1", "secret-1", "octocat", "octo@example.com");

    static OAuthTests()
    {
        // Walks up from the build output folder until it finds one that contains stubs/browser.
        var dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs", "browser"))) dir = Path.GetDirectoryName(dir)!;
        var browser = Path.Combine(dir, "stubs", "browser");
        // The binary literal is mode 0755, which makes the script executable so a PATH lookup can
        // run it.
        File.SetUnixFileMode(Path.Combine(browser, "xdg-open"), (UnixFileMode)0b111_101_101);
        // Prepending puts this folder ahead of any real xdg-open on the machine.
        Environment.SetEnvironmentVariable("PATH", browser + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    public OAuthTests()
    {
        var b = _provider.Base;
        OAuthService.GitHubBase = OAuthService.GitHubApiBase = OAuthService.GoogleAuthBase = OAuthService.GoogleTokenBase = OAuthService.GoogleApiBase
            = OAuthService.GitLabBase = OAuthService.BitbucketBase = OAuthService.BitbucketApiBase = b;
        OAuthService.GitHubClientId = OAuthService.GoogleClientId = OAuthService.GitLabClientId = OAuthService.BitbucketClientId = "client-1";
        OAuthService.GitHubClientSecret = OAuthService.GoogleClientSecret = OAuthService.GitLabClientSecret = OAuthService.BitbucketClientSecret = "secret-1";
    }

    public void Dispose() => _provider.Dispose();

    /// <summary>
    /// The default arm serves "bitbucket".
    /// </summary>
    static Task<(string?, string?)> Login(string provider) => provider switch
    {
        "github" => OAuthService.LoginGitHub(),
        "google" => OAuthService.LoginGoogle(),
        "gitlab" => OAuthService.LoginGitLab(),
        _ => OAuthService.LoginBitbucket(),
    };

    [Theory]
    [InlineData("github", "octocat")]
    [InlineData("google", "octo@example.com")]
    [InlineData("gitlab", "octocat")]
    [InlineData("bitbucket", "octocat")]
    public async Task LoginReturnsTheProvidersUserAndAToken(string provider, string user)
    {
        var (name, token) = await Login(provider);
        Assert.Equal(user, name);
        Assert.StartsWith("tok_", token);
        // Exactly one authorize request shows the browser step ran once.
        Assert.Equal(1, _provider.AuthorizeRequests);
    }

    [Fact]
    public async Task ARedirectWithAnotherStateYieldsNothing()
    {
        _provider.TamperState = true;
        Assert.Equal((null, null), await OAuthService.LoginGitHub());
        Assert.Equal(1, _provider.AuthorizeRequests);
    }

    [Fact]
    public async Task AWrongClientSecretYieldsNoToken()
    {
        // Only the token exchange can fail here, yet the user name is expected to be null as well.
        OAuthService.GitLabClientSecret = "not-the-secret";
        Assert.Equal((null, null), await OAuthService.LoginGitLab());
    }

    [Fact]
    public async Task AnEmptyClientIdReturnsNothingWithoutOpeningTheBrowser()
    {
        OAuthService.GoogleClientId = "";
        Assert.Equal((null, null), await OAuthService.LoginGoogle());
        // Zero requests shows the empty id is rejected before any browser launch.
        Assert.Equal(0, _provider.AuthorizeRequests);
    }
}
