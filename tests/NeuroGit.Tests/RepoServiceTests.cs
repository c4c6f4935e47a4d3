/*
 * Each test builds a throwaway repository with TempRepo through the git command line, commits
 * known files and runs one service on it. Most services take the GitService opened on the
 * repository; hooks take its path. Results are compared with what those commits imply. Commits are
 * authored as "Test User" unless a test changes the config, and each repository is deleted when
 * its using scope ends.
 */
using NeuroGit.Models;
using NeuroGit.Services;

namespace NeuroGit.Tests;

/// <summary>The services that read a repository through GitService.RunGitCmd, as the window calls them.</summary>
public class RepoServiceTests
{
    [Fact]
    public void StatisticsCountContributorsLanguagesBranchesAndTags()
    {
        using var r = new TempRepo();
        r.Commit("one", ("src/a.cs", "class A {}"), ("web/x.js", "1"), ("README.md", "# r"));
        // Later commits are authored by Bob. That makes two for Bob and one for Test User, listed
        // highest count first.
        r.Sh("config", "user.name", "Bob");
        r.Commit("two", ("src/b.cs", "class B {}"));
        r.Commit("three", ("src/c.cs", "class C {}"));
        r.Sh("tag", "v1");
        r.Sh("branch", "dev");

        var s = RepoStatsService.Analyze(r.Git);
        Assert.Equal(3, s.TotalCommits);
        Assert.Equal(new[] { ("Bob", 2), ("Test User", 1) }, s.TopContributors);
        // Two branches are main and dev; the one tag is v1.
        Assert.Equal((2, 1), (s.TotalBranches, s.TotalTags));
        // Three .cs files give C# a count of 3, and the one .js file gives JavaScript 1.
        Assert.Equal(3, s.LanguageBreakdown["C#"]);
        Assert.Equal(1, s.LanguageBreakdown["JavaScript"]);
        // Only the total is checked, so the month the commits fall in does not matter.
        Assert.Equal(3, s.CommitsPerMonth.Values.Sum());
        Assert.True(s.RepoSizeBytes > 0);
    }

    [Fact]
    public void HealthDeductsForMissingFilesAndUncommittedChanges()
    {
        using var r = new TempRepo();
        r.Commit("init", ("README.md", "# r"), (".gitignore", "bin/"));
        // Writes a file without committing it, leaving one uncommitted change.
        r.Put("dirty.txt", "x");
        var h = RepoHealthService.Analyze(r.Git);
        // With README and .gitignore present, no licence and one dirty file, the expected score is
        // 90, graded A.
        Assert.Equal((90, "A"), (h.Score, h.Grade));
        Assert.False(h.HasLicense);
        Assert.Equal(1, h.UncommittedDays);
        Assert.Contains(h.Recommendations, t => t.Contains("1 uncommitted"));
        // A GitService that was never opened is expected to give the grade "?".
        Assert.Equal("?", RepoHealthService.Analyze(new GitService()).Grade);
    }

    [Fact]
    public void ExportWritesCsvAndMarkdownOfTheLog()
    {
        using var r = new TempRepo();
        // The quotes in the message check escaping: CSV doubles them inside a quoted field, and
        // Markdown keeps them as written.
        var sha = r.Commit("say \"hi\"", ("a", "1"));
        // Dropping empty entries keeps a trailing newline from producing an empty row.
        var csv = ExportService.ExportCsv(r.Git).Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal("SHA,Date,Author,Email,Message", csv[0]);
        Assert.StartsWith($"\"{sha}\",", csv[1]);
        Assert.EndsWith("\"Test User\",\"test@example.com\",\"say \"\"hi\"\"\"", csv[1]);
        var md = ExportService.ExportMarkdown(r.Git);
        // Markdown shows the first seven characters of the SHA in backticks.
        Assert.Contains($"| `{sha[..7]}` |", md);
        Assert.Contains("| Test User | say \"hi\" |", md);
    }

    [Fact]
    public void NotesAreAddedReadAndRemoved()
    {
        using var r = new TempRepo();
        var sha = r.Commit("c");
        // A commit with no note is expected to give an empty string.
        Assert.Equal("", GitNotesService.GetNote(r.Git, sha));
        GitNotesService.AddNote(r.Git, sha, "reviewed by \"Ann\"");
        Assert.Equal("reviewed by \"Ann\"", GitNotesService.GetNote(r.Git, sha));
        GitNotesService.RemoveNote(r.Git, sha);
        Assert.Equal("", GitNotesService.GetNote(r.Git, sha));
    }

    [Fact]
    public void HooksAreSavedListedDisabledAndDeleted()
    {
        using var r = new TempRepo();
        GitHooksService.SaveHook(r.Path, "pre-commit", "#!/bin/sh\nexit 0\n", true);
        var hooks = GitHooksService.GetHooks(r.Path);
        // Eight entries appear after saving one hook, so the list covers a fixed set of hook
        // names, not only the files on disk.
        Assert.Equal(8, hooks.Count);
        var pre = hooks.Single(h => h.Name == "pre-commit");
        Assert.True(pre.Enabled);
        Assert.Equal("#!/bin/sh\nexit 0\n", pre.Content);
        // Saving with enabled false is expected to leave no active hook under that name.
        GitHooksService.SaveHook(r.Path, "pre-commit", "x", false);
        Assert.False(GitHooksService.GetHooks(r.Path).Single(h => h.Name == "pre-commit").Exists);
        GitHooksService.SaveHook(r.Path, "commit-msg", "#!/bin/sh\n", true);
        GitHooksService.DeleteHook(r.Path, "commit-msg");
        Assert.False(File.Exists(Path.Combine(r.Path, ".git", "hooks", "commit-msg")));
    }

    [Fact]
    public void ConflictPredictorWarnsOnSameLinesAndCallsOtherFilesSafe()
    {
        using var r = new TempRepo();
        r.Commit("base", ("same.txt", "1\n2\n3\n4\n5\n6\n7\n8\n9\n10\n"), ("apart.txt", "1\n2\n3\n4\n5\n6\n7\n8\n9\n10\n11\n12\n"));
        r.Sh("checkout", "-q", "-b", "topic");
        r.Commit("topic", ("same.txt", "1\n2\nTOPIC\n4\n5\n6\n7\n8\n9\n10\n"), ("apart.txt", "TOP\n2\n3\n4\n5\n6\n7\n8\n9\n10\n11\n12\n"));
        r.Sh("checkout", "-q", "main");
        r.Commit("main", ("same.txt", "1\n2\nMAIN\n4\n5\n6\n7\n8\n9\n10\n"), ("apart.txt", "1\n2\n3\n4\n5\n6\n7\n8\n9\n10\n11\nBOTTOM\n"));

        var w = ConflictPredictorService.PredictConflicts(r.Git, "topic", "main");
        Assert.Contains("⚠ same.txt — same lines modified in both branches", w);
        Assert.Contains("ℹ apart.txt — different sections modified (likely safe)", w);
        // A branch argument that starts with "--" is expected to give no warnings.
        Assert.Empty(ConflictPredictorService.PredictConflicts(r.Git, "--all", "main"));
    }

    [Fact]
    public void HeatmapCountsTodaysCommitsInTheLastColumn()
    {
        using var r = new TempRepo();
        r.Commit("a"); r.Commit("b");
        var heat = GamificationService.GetCommitHeatmap(r.Git);
        // The grid is indexed by day of week, then by week column. Today's two commits are
        // expected in column 51, and the sum on the next line shows nothing landed anywhere else.
        Assert.Equal(2, heat[(int)DateTime.Now.DayOfWeek, 51]);
        Assert.Equal(2, heat.Cast<int>().Sum());
    }
}
