using NeuroGit.Models;
using NeuroGit.Services;

namespace NeuroGit.Tests;

public class ModelTests
{
    /// <summary>
    /// Only a lower-case prefix before a slash picks a category, and "bugfix" and "fix" share
    /// "fix". "develop" with no slash is expected under "main", while "origin/main" and capitalised
    /// "Feature/x" fall to "other".
    /// </summary>
    [Theory]
    [InlineData("feature/login", "feature")]
    [InlineData("bugfix/crash", "fix")]
    [InlineData("fix/typo", "fix")]
    [InlineData("hotfix/1.0.1", "hotfix")]
    [InlineData("release/2.0", "release")]
    [InlineData("develop", "main")]
    [InlineData("origin/main", "other")]
    [InlineData("Feature/x", "other")]
    public void BranchTypeSortsBranchesIntoSidebarCategories(string name, string type)
        => Assert.Equal(type, new BranchModel { Name = name }.BranchType);

    [Fact]
    public void RelativeDateUsesMinuteHourDayWeekBucketsThenTheDate()
    {
        // The dates are measured against the real clock, so each case sits inside a bucket rather
        // than on an edge. 5.5 minutes gives "5m" and 90 minutes gives "1h", so the expected
        // values are whole, truncated units.
        string Ago(TimeSpan t) => new CommitModel { AuthorDate = DateTime.Now - t }.RelativeDate;
        Assert.Equal("just now", Ago(TimeSpan.FromSeconds(20)));
        Assert.Equal("5m ago", Ago(TimeSpan.FromMinutes(5.5)));
        Assert.Equal("1h ago", Ago(TimeSpan.FromMinutes(90)));
        Assert.Equal("3d ago", Ago(TimeSpan.FromDays(3.2)));
        // Ten days is expected as "1w", which is 10/7 truncated to one week.
        Assert.Equal("1w ago", Ago(TimeSpan.FromDays(10)));
        // The expected text is built with the same format string rather than written out, so the
        // month abbreviation follows whatever culture runs the test.
        var old = new DateTime(2020, 3, 7, 12, 0, 0);
        Assert.Equal(old.ToString("MMM dd, yyyy"), new CommitModel { AuthorDate = old }.RelativeDate);
    }

    [Fact]
    public void RecentReposKeepTenNewestWithoutDuplicatesAndSurviveSaveAndLoad()
    {
        var s = new AppSettings();
        // After the loop the list should hold r11 down to r2. Re-adding r5 moves it to the front
        // without a copy: r5, r11, r10…r6, r4, r3, r2. That is still ten entries, with r1 and r0
        // gone.
        for (int i = 0; i < 12; i++) s.AddRecentRepo($"/repos/r{i}");
        s.AddRecentRepo("/repos/r5");
        Assert.Equal(10, s.RecentRepos.Count);
        Assert.Equal("/repos/r5", s.RecentRepos[0]);
        Assert.Equal("/repos/r11", s.RecentRepos[1]);
        Assert.Single(s.RecentRepos, "/repos/r5");
        Assert.DoesNotContain("/repos/r1", s.RecentRepos);

        s.Theme = "Light";
        s.Save();
        var loaded = AppSettings.Load();
        Assert.Equal(s.RecentRepos, loaded.RecentRepos);
        Assert.Equal("Light", loaded.Theme);
        Assert.True(File.Exists(Path.Combine(TestEnv.AppData, "NeuroGit", "settings.json")));
    }

    [Fact]
    public void LogServiceWritesAnErrorWithItsExceptionUnderTheLogFolder()
    {
        Exception ex;
        try { throw new InvalidOperationException("disk on fire"); } catch (Exception e) { ex = e; }
        LogService.Error(ex, "Test");
        Assert.StartsWith(TestEnv.AppData, LogService.GetLogPath());
        // Every file in the log folder is read and joined, so the test does not depend on how log
        // files are named.
        var text = string.Concat(Directory.GetFiles(LogService.GetLogPath()).Select(File.ReadAllText));
        Assert.Contains("[ERROR] [Test] System.InvalidOperationException: disk on fire", text);
        Assert.Contains(nameof(LogServiceWritesAnErrorWithItsExceptionUnderTheLogFolder), text);
    }

    [Fact]
    public void RecordedMergesAndResolvedConflictsUnlockTheirAchievements()
    {
        var s = new AppSettings();
        bool Unlocked(string name) => GamificationService.GetAchievements(s).Single(a => a.Name == name).Unlocked;
        Assert.False(Unlocked("Merger"));
        Assert.False(Unlocked("Conflict Resolver"));
        GamificationService.RecordMerge(s);
        GamificationService.RecordConflictResolved(s);
        Assert.Equal((1, 1), (s.TotalMerges, s.ConflictsResolved));
        Assert.True(Unlocked("Merger"));
        Assert.True(Unlocked("Conflict Resolver"));
        Assert.False(Unlocked("Peacekeeper"));
        for (int i = 0; i < 9; i++) GamificationService.RecordConflictResolved(s);
        Assert.True(Unlocked("Peacekeeper"));
        Assert.Equal(10, AppSettings.Load().ConflictsResolved);
    }
}
