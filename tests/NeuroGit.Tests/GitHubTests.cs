/*
 * Drives CiCdService and OAuthService over HTTP against a GitHubApiStub that knows user octocat,
 * one token and the repository octo/hello. The constructor gives each test a new GitHubApiStub and
 * points both services' static ApiBase fields at it, so that test's calls reach that instance, and
 * Dispose shuts it down afterwards. Those fields are shared static state, so the class sits in the
 * "OAuthService" xUnit collection, and tests in one collection do not run in parallel with each
 * other.
 */
using System.Net.Http.Json;
using NeuroGit.Services;
using NeuroGit.Stubs;

namespace NeuroGit.Tests;

/// <summary>Pull requests, CI status and the token check, through CiCdService and OAuthService against the GitHub stand-in.</summary>
[Collection("OAuthService")]
public sealed class GitHubTests : IDisposable
{
    const string Token = "ghp_test_token";
    /// <summary>
    /// Only Token is accepted for octocat, and tests that pass any other token expect null, not an
    /// exception.
    /// </summary>
    readonly GitHubApiStub _api = new("octocat", Token);

    public GitHubTests()
    {
        _api.AddRepo("octo", "hello");
        CiCdService.ApiBase = _api.ApiBase;
        OAuthService.GitHubApiBase = _api.ApiBase;
    }

    public void Dispose() => _api.Dispose();

    [Fact]
    public async Task APullRequestFromABranchIsCreatedAndListedAsOpen()
    {
        var pr = await CiCdService.CreatePullRequest("octo", "hello", Token, "Add login", "feature/login", "main", "Adds the login page");
        Assert.NotNull(pr);
        Assert.Equal(("Add login", "feature/login", "main"), (pr!.Title, pr.Branch, pr.BaseBranch));
        Assert.EndsWith($"/pull/{pr.Number}", pr.Url);

        var open = Assert.Single(await CiCdService.GetPullRequests("octo", "hello", Token));
        Assert.Equal((pr.Number, "open", "octocat", "feature/login", "main"), (open.Number, open.State, open.Author, open.Branch, open.BaseBranch));
        // The optional fourth argument filters by state: "closed" finds nothing while the one pull
        // request is open, and "all" includes it.
        Assert.Empty(await CiCdService.GetPullRequests("octo", "hello", Token, "closed"));
        Assert.Single(await CiCdService.GetPullRequests("octo", "hello", Token, "all"));
        // A rejected token makes CreatePullRequest return null rather than throw.
        Assert.Null(await CiCdService.CreatePullRequest("octo", "hello", "wrong", "t", "h", "main"));
    }

    [Fact]
    public async Task ACommitsCombinedStatusAndItsActionsRun()
    {
        // 32 hex digits of a fresh GUID plus eight more give a 40-character SHA that no other
        // test's statuses or runs share.
        var sha = Guid.NewGuid().ToString("N")[..32] + "abcdef01";
        // No run exists for the SHA yet, so there is no Actions status.
        Assert.Null(await CiCdService.GetActionsStatus("octo", "hello", sha, Token));
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Add("Authorization", "token " + Token);
        // Statuses are posted straight to the endpoint with the "token" scheme header, so setting
        // them up does not pass through CiCdService.
        await http.PostAsJsonAsync($"{_api.ApiBase}/repos/octo/hello/statuses/{sha}", new { state = "success", context = "ci/lint", description = "Lint passed", target_url = "http://ci/1" });
        await http.PostAsJsonAsync($"{_api.ApiBase}/repos/octo/hello/statuses/{sha}", new { state = "failure", context = "ci/test", description = "2 tests failed", target_url = "http://ci/2" });

        var status = await CiCdService.GetCommitStatus("octo", "hello", sha, Token);
        // With one success and one failure posted, the combined status reports the failing entry's
        // state, context, description and link.
        Assert.Equal(("failure", "ci/test", "2 tests failed", "http://ci/2"), (status!.State, status.Context, status.Description, status.TargetUrl));

        // A run still in progress has no conclusion, so State is its status "in_progress"; after a
        // completed run for the same SHA and name is added, State becomes that run's conclusion,
        // "success".
        _api.AddRun("octo", "hello", sha, "Build", "in_progress", null);
        var run = await CiCdService.GetActionsStatus("octo", "hello", sha, Token);
        Assert.Equal(("in_progress", "Build"), (run!.State, run.Context));
        _api.AddRun("octo", "hello", sha, "Build", "completed", "success");
        Assert.Equal("success", (await CiCdService.GetActionsStatus("octo", "hello", sha, Token))!.State);
    }

    /// <summary>
    /// HTTPS and SCP-style SSH remotes both parse, a trailing slash and one ".git" suffix are
    /// removed, and dots inside the repository name stay.
    /// </summary>
    [Theory]
    [InlineData("https://github.com/octo/hello.git", "octo", "hello")]
    [InlineData("git@github.com:octo/hello.git", "octo", "hello")]
    [InlineData("https://github.com/octo/my.lib.git/", "octo", "my.lib")]
    public void ParseRemoteReadsOwnerAndRepoFromHttpsAndSshUrls(string url, string owner, string repo)
        => Assert.Equal((owner, repo), CiCdService.ParseRemote(url));

    [Fact]
    public void ParseRemoteRejectsOtherHosts()
    {
        // A non-GitHub host or an empty string gives null, not an exception.
        Assert.Null(CiCdService.ParseRemote("https://gitlab.com/octo/hello.git"));
        Assert.Null(CiCdService.ParseRemote(""));
    }

    [Fact]
    public async Task ValidateGitHubPatReturnsTheLoginOnlyForTheRightToken()
    {
        Assert.Equal("octocat", await OAuthService.ValidateGitHubPAT(Token));
        Assert.Null(await OAuthService.ValidateGitHubPAT("ghp_wrong"));
    }

    /// <summary>
    /// A repository the GitHubApiStub does not know yields an empty list or null from each read
    /// instead of an exception.
    /// </summary>
    [Fact]
    public async Task AMissingRepositoryGivesEmptyResultsNotAThrow()
    {
        Assert.Empty(await CiCdService.GetPullRequests("octo", "nope", Token));
        Assert.Null(await CiCdService.GetCommitStatus("octo", "nope", "0123456789abcdef0123456789abcdef01234567", Token));
        Assert.Null(await CiCdService.GetActionsStatus("octo", "nope", "0123456789abcdef0123456789abcdef01234567", Token));
    }
}
