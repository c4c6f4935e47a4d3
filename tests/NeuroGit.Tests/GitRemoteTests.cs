/*
 * Runs GitService's clone, fetch, pull and push, plain and Smart, against an HTTP git host built
 * for each test instance over a bare repository, and once against that repository's plain path
 * with no credentials. The constructor creates proj.git under a fresh root. It seeds proj.git by
 * pushing one commit holding f.txt from a scratch repository, then builds the clone URL from the
 * host's base URL, and Dispose shuts the host. Each test clones through CloneOf, commits and moves
 * history between clones, then checks refs in the bare repository, ahead and behind counts or
 * merge statuses.
 */
using LibGit2Sharp;
using NeuroGit.Services;
using NeuroGit.Stubs;

namespace NeuroGit.Tests;

/// <summary>Clone, fetch, pull and push against the stand-in git host and a plain bare repository.</summary>
public sealed class GitRemoteTests : IDisposable
{
    /// <summary>
    /// The credentials the host is built with; calls passing any other token are expected to fail
    /// authentication.
    /// </summary>
    const string User = "octo", Token = "ghp_right_token";
    /// <summary>
    /// A fresh directory for each test instance, since xUnit constructs the class once per test; it
    /// holds proj.git and is the root the host is given.
    /// </summary>
    readonly string _root = TempRepo.NewDir();
    readonly GitHttpHost _host;
    readonly string _url;

    public GitRemoteTests()
    {
        _host = new GitHttpHost(_root, User, Token);
        var bare = Path.Combine(_root, "proj.git");
        Directory.CreateDirectory(bare);
        // The bare repository starts on main, so the seed push and later origin/main lookups name
        // the same branch.
        TempRepo.GitIn(bare, "init", "-q", "--bare", "-b", "main");
        // A scratch repository used only to write the seed commit; the using declaration disposes
        // it when the constructor ends.
        using var seed = new TempRepo(open: false);
        // Three lines give the conflict test a middle line that both clones can change.
        seed.Commit("seed", ("f.txt", "a\nb\nc\n"));
        seed.Sh("push", "-q", bare, "main");
        // proj.git lies directly under the root the host was given, so its URL is the base URL
        // plus that name.
        _url = _host.BaseUrl + "proj.git";
    }

    public void Dispose() => _host.Dispose();

    /// <summary>Clones through GitService, as the Clone window does, and opens the clone.</summary>
    static TempRepo CloneOf(string url, string? user = User, string? token = Token)
    {
        // Each clone gets its own new directory, so several clones in one test never collide.
        var dir = Path.Combine(TempRepo.NewDir(), "clone");
        new GitService().Clone(url, dir, user, token);
        return new TempRepo(path: dir);
    }

    [Fact]
    public void CloneWithTheRightTokenChecksOutTheRepository()
    {
        using var c = CloneOf(_url);
        Assert.Equal("a\nb\nc\n", c.Read("f.txt"));
        Assert.Equal(_url, Assert.Single(c.Git.GetRemotes()).Url);
        // The clone's main tracks origin/main, which the AheadBy and BehindBy counts in later
        // tests depend on.
        Assert.Equal("origin/main", c.Git.GetBranches().Single(b => b.Name == "main").TrackingBranch);
    }

    [Fact]
    public void ShallowCloneOfDepthOneHoldsOneCommit()
    {
        // A second commit is pushed first, so full history would count two commits and depth 1
        // must cut that to one while still checking out g.txt from the tip.
        using (var c = CloneOf(_url)) { c.Commit("second", ("g.txt", "g")); c.Git.Push(User, Token); }
        var dir = Path.Combine(TempRepo.NewDir(), "shallow");
        new GitService().Clone(_url, dir, User, Token, depth: 1);
        Assert.Equal(("1", "g"), (TempRepo.GitIn(dir, "rev-list", "--count", "HEAD"), File.ReadAllText(Path.Combine(dir, "g.txt"))));
    }

    [Fact]
    public void PushedCommitArrivesInTheHostsBareRepository()
    {
        using var c = CloneOf(_url);
        var sha = c.Commit("pushed", ("g.txt", "g"));
        c.Git.Push(User, Token);
        Assert.Equal(sha, TempRepo.GitIn(Path.Combine(_root, "proj.git"), "rev-parse", "main"));
        // After the push, local main and origin/main point at the same commit, so nothing is
        // ahead.
        Assert.Equal(0, c.Git.GetBranches().Single(b => b.Name == "main").AheadBy);
    }

    [Fact]
    public void FetchAndPullBringAPushedCommitIntoASecondClone()
    {
        using var a = CloneOf(_url);
        using var b = CloneOf(_url);
        var sha = a.Commit("from a", ("g.txt", "g"));
        a.Git.SmartPush(User, Token);

        b.Git.SmartFetch(User, Token);
        // b's origin/main moved with the fetch while its HEAD did not, giving a count of 1 behind.
        Assert.Equal(1, b.Git.GetBranches().Single(x => x.Name == "main").BehindBy);
        var r = b.Git.SmartPull(User, Token);
        Assert.Equal(MergeStatus.FastForward, r!.Status);
        Assert.Equal((sha, "g"), (b.Head, b.Read("g.txt")));
        // A second fetch brings nothing new, so a plain Pull reports UpToDate instead of another
        // fast-forward.
        b.Git.Fetch(User, Token);
        Assert.Equal(MergeStatus.UpToDate, b.Git.Pull(User, Token)!.Status);
    }

    [Fact]
    public void PullThatConflictsReturnsConflictsAndLeavesThem()
    {
        using var a = CloneOf(_url);
        using var b = CloneOf(_url);
        // Both clones change the same middle line of the seed file, and b has not fetched, so
        // SmartPull must fetch a's commit and then return Conflicts, leaving them in the index
        // instead of throwing.
        a.Commit("a", ("f.txt", "a\nA\nc\n"));
        a.Git.Push(User, Token);
        b.Commit("b", ("f.txt", "a\nB\nc\n"));

        var r = b.Git.SmartPull(User, Token);
        Assert.Equal(MergeStatus.Conflicts, r!.Status);
        Assert.True(b.Git.HasConflicts);
        Assert.Equal("f.txt", Assert.Single(b.Git.GetConflicts()).Path);
    }

    [Fact]
    public void SmartPushOfANewBranchSetsItsUpstream()
    {
        using var c = CloneOf(_url);
        // topic has no upstream yet; SmartPush must create it on the remote and record
        // origin/topic as its upstream.
        c.Sh("checkout", "-q", "-b", "topic");
        var sha = c.Commit("topic", ("t.txt", "t"));
        c.Git.SmartPush(User, Token);
        Assert.Equal(sha, TempRepo.GitIn(Path.Combine(_root, "proj.git"), "rev-parse", "topic"));
        Assert.Equal("origin/topic", c.Sh("rev-parse", "--abbrev-ref", "topic@{upstream}"));
    }

    [Fact]
    public void TheSameWorksAgainstAPlainBareRepositoryPath()
    {
        var bare = Path.Combine(_root, "proj.git");
        // A bare repository path needs no credentials, so null user and token are passed to every
        // call in this test.
        using var a = CloneOf(bare, null, null);
        using var b = CloneOf(bare, null, null);
        a.Sh("checkout", "-q", "-b", "local-topic");
        var sha = a.Commit("local", ("l.txt", "l"));
        a.Git.SmartPush(null, null);
        Assert.Equal("origin/local-topic", a.Sh("rev-parse", "--abbrev-ref", "local-topic@{upstream}"));
        a.Sh("checkout", "-q", "main");
        a.Commit("main", ("m.txt", "m"));
        // main already tracks origin/main from the clone, so a plain Push is enough here, unlike
        // the new local-topic.
        a.Git.Push(null, null);

        b.Git.SmartFetch(null, null);
        Assert.Equal(sha, b.Sh("rev-parse", "origin/local-topic"));
        Assert.Equal(MergeStatus.FastForward, b.Git.SmartPull(null, null)!.Status);
        Assert.Equal("m", b.Read("m.txt"));
    }

    [Fact]
    public void AWrongTokenFailsWithWordsFriendlyGitErrorRecognises()
    {
        // Accepts a message containing any of the listed words, and passes the message as the
        // assertion text so a failure shows what the error said.
        static void Recognised(Exception ex) => Assert.True(new[] { "401", "authentication", "too many redirects" }.Any(ex.Message.Contains), ex.Message);
        var dir = Path.Combine(TempRepo.NewDir(), "clone");
        Recognised(Assert.ThrowsAny<Exception>(() => new GitService().Clone(_url, dir, User, "wrong")));
        using var c = CloneOf(_url);
        Recognised(Assert.ThrowsAny<Exception>(() => c.Git.SmartFetch(User, "wrong")));
        // A local commit gives Push something to send, so the push reaches the host with the wrong
        // token.
        c.Commit("x");
        Recognised(Assert.ThrowsAny<Exception>(() => c.Git.Push(User, "wrong")));
        // The right token with an unknown repository name must fail with a not-found status
        // instead.
        var missing = Assert.ThrowsAny<Exception>(() => new GitService().Clone(_host.BaseUrl + "nope.git", Path.Combine(TempRepo.NewDir(), "x"), User, Token));
        Assert.Contains("404", missing.Message);
    }
}
