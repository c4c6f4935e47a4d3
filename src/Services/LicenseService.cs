/*
 * The licence and the 14-day trial that gate the Pro features (AI, pull requests, CI/CD status).
 * State lives in license.json beside settings.json. A trial can be started once; when it has run
 * out it stays run out. A paid tier comes only from the licence server's answer to an activation:
 * no key is made or checked here. The server's address is one settable property. No WPF types,
 * so the tests compile this file.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace NeuroGit.Services;

public enum LicenseTier { Free, Pro }

public class LicenseInfo
{
    public const int TrialDays = 14;

    public LicenseTier Tier { get; set; }
    /// <summary>MinValue means a trial was never started.</summary>
    public DateTime TrialStarted { get; set; } = DateTime.MinValue;
    public DateTime ExpiresAt { get; set; }
    public string Name { get; set; } = "";
    public string Email { get; set; } = "";
    public string Key { get; set; } = "";
    public string MachineId { get; set; } = "";

    public bool IsTrialActive => TrialStarted != DateTime.MinValue && DateTime.Now < TrialStarted.AddDays(TrialDays);
    /// <summary>Whole days left, counting a started day: 14 right after the start, 0 once it ran out.</summary>
    public int TrialDaysLeft => IsTrialActive ? (int)Math.Ceiling((TrialStarted.AddDays(TrialDays) - DateTime.Now).TotalDays) : 0;
    public string DisplayTier => Tier != LicenseTier.Free ? Tier.ToString() : IsTrialActive ? "Pro Trial" : "Free";
}

public static class LicenseService
{
    /// <summary>The licence server; activation and deactivation post to {ServerUrl}/activate and /deactivate.</summary>
    public static string ServerUrl { get; set; } = "";

    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static string StatePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NeuroGit", "license.json");

    public static LicenseInfo Current { get; private set; } = new();

    /// <summary>Loads the stored state; a paid licence past its expiry falls back to Free.</summary>
    public static void Init()
    {
        try { Current = File.Exists(StatePath) ? JsonSerializer.Deserialize<LicenseInfo>(File.ReadAllText(StatePath)) ?? new() : new(); }
        catch (Exception ex) { LogService.Error(ex, "License"); Current = new(); }
        if (Current.Tier != LicenseTier.Free && Current.ExpiresAt < DateTime.Now) Current.Tier = LicenseTier.Free;
        Current.MachineId = MachineId();
    }

    /// <summary>A paid tier or a running trial unlocks every Pro feature.</summary>
    public static bool HasFeature(string feature) => Current.Tier != LicenseTier.Free || Current.IsTrialActive;

    /// <summary>Starts the 14-day trial, once only: a started or ended trial is left as it is.</summary>
    public static void StartTrial()
    {
        if (Current.TrialStarted != DateTime.MinValue) return;
        Current.TrialStarted = DateTime.Now;
        Save();
        LogService.UserAction("Start trial", $"{LicenseInfo.TrialDays} days");
    }

    /// <summary>Asks the licence server to activate the key on this machine; only its yes sets a paid tier.</summary>
    public static async Task<(bool ok, string msg)> ActivateAsync(string key, string name, string email)
    {
        var (ok, msg, answer) = await Post("activate", new { key, name, email, machineId = Current.MachineId });
        if (!ok || answer == null) return (false, msg);
        Current.Tier = Enum.TryParse<LicenseTier>(answer.Value.TryGetProperty("tier", out var t) ? t.GetString() : null, true, out var tier) ? tier : LicenseTier.Pro;
        Current.ExpiresAt = answer.Value.TryGetProperty("expiresAt", out var e) && e.TryGetDateTime(out var exp) ? exp : DateTime.Now.AddYears(1);
        (Current.Key, Current.Name, Current.Email) = (key, name, email);
        Save();
        return (true, msg);
    }

    /// <summary>Frees the key on the licence server; the tier drops to Free only when it agrees.</summary>
    public static async Task<(bool ok, string msg)> DeactivateAsync()
    {
        if (Current.Tier == LicenseTier.Free) return (false, "No licence is active on this machine.");
        var (ok, msg, _) = await Post("deactivate", new { key = Current.Key, machineId = Current.MachineId });
        if (!ok) return (false, msg);
        Current.Tier = LicenseTier.Free;
        Current.Key = "";
        Current.ExpiresAt = default;
        Save();
        return (true, msg);
    }

    /// <summary>Posts to the server; ok only for a success status whose JSON says "ok": true.</summary>
    private static async Task<(bool ok, string msg, JsonElement? answer)> Post(string action, object body)
    {
        if (string.IsNullOrWhiteSpace(ServerUrl)) return (false, "No licence server is configured.", null);
        try
        {
            using var resp = await _http.PostAsJsonAsync(ServerUrl.TrimEnd('/') + "/" + action, body);
            var text = await resp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text);
            var root = doc.RootElement.Clone();
            var msg = root.TryGetProperty("message", out var m) ? m.GetString() ?? "" : $"Licence server answered {(int)resp.StatusCode}";
            var ok = resp.IsSuccessStatusCode && root.TryGetProperty("ok", out var o) && o.ValueKind == JsonValueKind.True;
            LogService.Info($"Licence {action}: {(ok ? "accepted" : "refused")} {msg}", "License");
            return (ok, msg, root);
        }
        catch (Exception ex)
        {
            LogService.Error(ex, "License");
            return (false, "Could not reach the licence server: " + ex.Message, null);
        }
    }

    private static void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
            File.WriteAllText(StatePath, JsonSerializer.Serialize(Current, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) { LogService.Error(ex, "License"); }
    }

    /// <summary>A stable id for this machine and user, sent with activations.</summary>
    private static string MachineId() => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{Environment.MachineName}|{Environment.UserName}")))[..16];
}
