/*
 * Checks LicenseService's tiers and trial against a license.json state file under the test AppData
 * folder. Each test writes or deletes that file, calls Init to load it, then checks Current and
 * HasFeature for the three gated features. The service's state is static, so every test rebuilds
 * it through Init. The activation test points ServerUrl at a local server that refuses the key,
 * and resets it afterwards.
 */
using System.Text.Json;
using NeuroGit.Services;
using NeuroGit.Stubs;

namespace NeuroGit.Tests;

/// <summary>The licence gates, as MainWindow and the licence window call LicenseService.</summary>
public class LicenseTests
{
    /// <summary>
    /// The path is built here so a test can write the state before Init reads it.
    /// </summary>
    static readonly string StateFile = Path.Combine(TestEnv.AppData, "NeuroGit", "license.json");
    static readonly string[] Gated = { "ai", "pr", "cicd" };

    /// <summary>Starts the service as the app does, from the state file (or none).</summary>
    static void StartWith(object? state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StateFile)!);
        // null means no state file, the first-run case.
        if (state == null) File.Delete(StateFile);
        else File.WriteAllText(StateFile, JsonSerializer.Serialize(state));
        LicenseService.Init();
    }

    [Fact]
    public void FreeWithoutTrialLocksEveryGatedFeature()
    {
        StartWith(null);
        Assert.Equal((LicenseTier.Free, "Free", false), (LicenseService.Current.Tier, LicenseService.Current.DisplayTier, LicenseService.Current.IsTrialActive));
        Assert.All(Gated, f => Assert.False(LicenseService.HasFeature(f)));
    }

    [Fact]
    public void TrialUnlocksEveryGatedFeatureAndCountsDownFromFourteenDays()
    {
        StartWith(null);
        LicenseService.StartTrial();
        Assert.All(Gated, f => Assert.True(LicenseService.HasFeature(f)));
        // A trial started just now reports all 14 days left.
        Assert.Equal(14, LicenseService.Current.TrialDaysLeft);

        // Started 10 days and an hour ago, 3.96 days remain, and the service reports 4.
        StartWith(new { TrialStarted = DateTime.Now.AddDays(-10).AddHours(-1) });
        Assert.True(LicenseService.Current.IsTrialActive);
        Assert.Equal(4, LicenseService.Current.TrialDaysLeft);
        Assert.Equal("Pro Trial", LicenseService.Current.DisplayTier);
    }

    [Fact]
    public void AnExpiredTrialStaysLockedAndIsNotRestarted()
    {
        // Fifteen days ago is past the 14-day trial.
        var started = DateTime.Now.AddDays(-15);
        StartWith(new { TrialStarted = started });
        Assert.False(LicenseService.Current.IsTrialActive);
        Assert.Equal(0, LicenseService.Current.TrialDaysLeft);
        // StartTrial must not restart an expired trial; after a reload, TrialStarted is still the
        // old time.
        LicenseService.StartTrial();
        LicenseService.Init();
        Assert.Equal(started, LicenseService.Current.TrialStarted);
        Assert.All(Gated, f => Assert.False(LicenseService.HasFeature(f)));
    }

    [Fact]
    public async Task ActivationIsRefusedByTheServerAndTheTierStaysFree()
    {
        StartWith(null);
        using var server = new LicenseServerStub();
        LicenseService.ServerUrl = server.BaseUrl;
        try
        {
            // The server refuses this key, and the message must name it.
            var (ok, msg) = await LicenseService.ActivateAsync("NG-1234-5678", "Ann", "ann@example.com");
            Assert.False(ok);
            Assert.Contains("NG-1234-5678", msg);
            Assert.Equal(LicenseTier.Free, LicenseService.Current.Tier);
            Assert.False(LicenseService.HasFeature("ai"));
            // Reloading from disk shows the refused activation saved neither a key nor a tier.
            LicenseService.Init();
            Assert.Equal(("", LicenseTier.Free), (LicenseService.Current.Key, LicenseService.Current.Tier));
            Assert.False((await LicenseService.DeactivateAsync()).ok);
        }
        finally { LicenseService.ServerUrl = ""; }
        // With ServerUrl empty again, activation fails without a server.
        Assert.False((await LicenseService.ActivateAsync("k", "n", "e")).ok);
    }
}
