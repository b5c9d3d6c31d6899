/*
 * Locates the game's installation from launcher manifest files and the per-user
 * GameUserSettings.ini path, detects running game processes by name prefix, and supplies
 * capability and per-profile guidance text. Inspect feeds ShippingExecutable and InspectAsync and
 * rereads the manifests on every call; no instance state is kept. IsRunning and GameProcesses
 * share SessionPrefixes. GameProcesses leaves the matching Process objects open, so the caller
 * owns and must dispose them.
 */
using System.Text.Json;
using System.Text;
using System.Runtime.Versioning;
using System.Diagnostics;
using EvmeTro.Core;

namespace EvmeTro.Windows;

/// <summary>
/// ConfigPath is always set. Location is null when no manifest supplied one, and SchemaStatus is
/// display text.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed record GameInstallation(
    string? Version,
    string? Location,
    string ConfigPath,
    string SchemaStatus);

[SupportedOSPlatform("windows")]
public sealed class FortniteProvider : IGameProvider
{
    /// <summary>
    /// Passed as the reference for the rendering capability in InspectAsync.
    /// </summary>
    public const string RenderingGuide =
        "https://www.epicgames.com/help/c-34254770/c-38015632/"
        + "my-rendering-mode-option-in-fortnite-was-not-saved-a22616652";

    /// <summary>The game session itself: the launcher, the bootstrapper, or the
    /// built game. Anything with one of these names qualifies.</summary>
    private static readonly string[] SessionPrefixes =
        ["FortniteClient", "FortniteLauncher", "FortniteBootstrapper"];

    /// <summary>
    /// Starts with the first entry of SessionPrefixes, so GameProcesses already matches it.
    /// </summary>
    public const string ShippingProcess = "FortniteClient-Win64-Shipping";

    public string Id => "fortnite";
    public string Name => "Fortnite";

    /// <summary>A live Fortnite session means settings written now are ignored
    /// at best and rewritten on exit at worst.</summary>
    public static bool IsRunning()
    {
        // Only the count is needed, so every returned process is disposed before returning.
        var processes = GameProcesses();
        var running = processes.Length > 0;
        foreach (var p in processes) p.Dispose();
        return running;
    }

    /// <summary>
    /// Matching is case-insensitive by name prefix. Non-matching processes are disposed inside the
    /// filter, while matching ones stay open for the caller.
    /// </summary>
    public static Process[] GameProcesses() =>
        [.. Process.GetProcesses().Where(p =>
        {
            try
            {
                // ProcessName can throw InvalidOperationException for a process that has exited.
                // That case falls through and is treated as a non-match.
                if (SessionPrefixes.Any(prefix =>
                    p.ProcessName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
                    return true;
            }
            catch (InvalidOperationException) { }
            p.Dispose();
            return false;
        })];

    /// <summary>Full path of the shipping binary when the installation exists.</summary>
    public static string? ShippingExecutable()
    {
        // Returns null when no manifest gives a location or when the binary is not at the expected
        // relative path.
        var location = Inspect().Location;
        if (location is null) return null;
        var exe = Path.Combine(location, @"FortniteGame\Binaries\Win64",
                               "FortniteClient-Win64-Shipping.exe");
        return File.Exists(exe) ? exe : null;
    }

    /// <summary>The installation the launcher manifests describe, located at the
    /// user's own profile and the launcher's documented machine manifest path.
    /// Only the manifest files are read; no process, driver or game file is
    /// touched.</summary>
    public static GameInstallation Inspect()
    {
        // Built from local application data whether or not a manifest is found.
        var configPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            @"FortniteGame\Saved\Config\WindowsClient\GameUserSettings.ini");
        var manifests = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            @"Epic\EpicGamesLauncher\Data\Manifests");
        if (Directory.Exists(manifests))
        {
            // Returns on the first matching manifest. Enumeration order is not sorted, so with
            // several matches the file system order decides which one wins.
            foreach (var item in Directory.EnumerateFiles(manifests, "*.item"))
            {
                try
                {
                    // Unreadable or malformed files are skipped through the exception filter.
                    // Other exception types propagate to the caller.
                    using var document = JsonDocument.Parse(File.ReadAllText(item));
                    var root = document.RootElement;
                    if (root.TryGetProperty("AppName", out var name) && name.GetString() == "Fortnite")
                    {
                        // A missing or null version becomes "Unknown"; a missing location stays
                        // null.
                        return new GameInstallation(
                            root.TryGetProperty("AppVersionString", out var version)
                                ? version.GetString() ?? "Unknown" : "Unknown",
                            root.TryGetProperty("InstallLocation", out var location)
                                ? location.GetString() : null,
                            configPath,
                            "Unvalidated schema — automated graphics edits disabled. Use in-game settings "
                            + "and compare Performance versus DirectX 12.");
                    }
                }
                catch (Exception ex) when (ex is IOException
                                          or JsonException or UnauthorizedAccessException) { }
            }
        }
        // Reached when the manifest folder is absent or no manifest has a matching AppName.
        return new GameInstallation("Unknown / not detected", null, configPath,
            "No validated installed game version detected. Automated graphics edits unavailable.");
    }

    /// <summary>
    /// The work runs synchronously and is wrapped in a completed task. The first entry's status
    /// text comes from Inspect.
    /// </summary>
    public Task<IReadOnlyList<Capability>> InspectAsync(CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<Capability>>(
        [
            new("Fortnite", "Rendering, resolution, quality, FPS cap, sync and latency",
                Support.ManualSetup, Inspect().SchemaStatus,
                RenderingGuide),
            new("Fortnite", "Anti-cheat compatibility", Support.Untested,
                "External ETW and supported settings only. No injection or protected-file writes. "
                + "Compatibility is not guaranteed.",
                "https://github.com/GameTechDev/PresentMon"),
        ]);

    /// <summary>
    /// Profile names are matched exactly and case-sensitively. Any other string, including null,
    /// gets the default advice.
    /// </summary>
    public static string Guidance(string profile) => profile switch
    {
        "Extreme Session" => "Guided experiment: Performance rendering; lowest available shadows, effects "
            + "and post processing; compare 50–67% 3D resolution or a lower output resolution. "
            + "Choose a sustainable FPS cap from baseline results. Validate visibility and 1% lows.",
        "Competitive" => "Guided experiment: compare Performance rendering with DirectX 12 after shader warmup; "
            + "reduce shadows/effects, test render scale, and compare a sustainable cap against uncapped. "
            + "Use the game's supported low-latency option where available.",
        _ => "Start with the game's current settings. Change one graphics option at a time, "
            + "then compare warmed, repeated runs. Rendering-mode changes require a game restart.",
    };
}
