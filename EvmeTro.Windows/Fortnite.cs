/*
 * Builds the list of setting changes that write fixed or computed values into sections and keys of
 * the game's GameUserSettings.ini. Create defines two local helpers: Scal, which produces
 * scalability targets, and Make, which wraps a descriptor, its targets, an optional verification
 * delegate and the optional file and schema objects into a FortniteSettingChange. It then adds the
 * entries in a fixed order. Entries that share a group string write the same keys with different
 * values. Each verification delegate returns null when the launch report lacks the value, true
 * when the value matches and false otherwise.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json;
using EvmeTro.Core;

namespace EvmeTro.Windows;

/// <summary>
/// Canonical Fortnite tuning catalog. Every entry maps to GameUserSettings.ini
/// sections and keys.
/// </summary>
[SupportedOSPlatform("windows")]
public static class FortniteCatalog
{
    /// <summary>
    /// Every descriptor built by Make uses this constant as its Source.
    /// </summary>
    private const string Evidence = "https://dev.epicgames.com/documentation/en-us/unreal-engine/"
        + "scalability-reference-for-unreal-engine";
    /// <summary>
    /// Section for the boolean toggles, the frame-rate limit and the fullscreen keys.
    /// </summary>
    public const string Game = "/Script/FortniteGame.FortGameUserSettings";
    /// <summary>
    /// Section holding the sg.*Quality keys that Scal writes.
    /// </summary>
    public const string Scalability = "ScalabilityGroups";
    /// <summary>
    /// Section holding the renderer and feature-level preference that the rendering group writes.
    /// </summary>
    public const string Rhi = "D3DRHIPreference";
    /// <summary>
    /// Section holding MeshQuality, which only the meshes entry writes.
    /// </summary>
    public const string PerformanceMode = "PerformanceMode";

    // Build-catalog profile tags.
    private const ProfileSet P = ProfileSet.Performance;
    private const ProfileSet C = ProfileSet.Competitive;
    private const ProfileSet E = ProfileSet.Extreme;
    /// <summary>
    /// Entries tagged Custom carry ProfileSet.None, so no build profile includes them.
    /// </summary>
    private const ProfileSet Custom = ProfileSet.None;

    /// <summary>
    /// The file and schema arguments may be null and are passed unchanged to every change. Each
    /// call returns a new list, and the refresh-rate value is read from the display again whenever
    /// its delegate runs.
    /// </summary>
    public static IReadOnlyList<IChange> Create(FortniteFile? file = null, FortniteSchemaStore? schema = null)
    {
        var changes = new List<IChange>();

        // For example, Scal("Shadow", 0) targets key sg.ShadowQuality with value "0" in
        // ScalabilityGroups. The invariant culture keeps the digits unlocalized.
        IniTarget Scal(string group, int level) => IniTarget.Fixed(
            Scalability, "sg." + group + "Quality", level.ToString(CultureInfo.InvariantCulture));

        // Use the display's declared refresh rate; fall back to the conventional
        // 60 Hz ceiling when the adapter declares nothing. This is the refresh-
        // rate cap: exactly the refresh rate, with no arithmetic inflation.
        const string GroupFrameCap = "fortnite.frame-cap";
        const string GroupRenderScale = "fortnite.render-scale";
        const string Rendering = "fortnite.rendering";

        // Technical is built by calling each target's Value() immediately, so a null value appears
        // as "(removed)" and the refresh target queries the display here. Every descriptor is
        // fixed as not reversible, not starting a process, requiring administrator rights and in
        // category Fortnite.
        FortniteSettingChange Make(
            string id, string title, string what, string tradeoff,
            ProfileSet profiles, IniTarget[] targets,
            Func<FortniteLaunchReport, bool?>? verify, string group = "",
            Risk risk = Risk.Low)
            => new(
                new ChangeDescriptor(
                    Id: id, Title: title, Description: what, Source: Evidence, Tradeoff: tradeoff,
                    Reversible: false, StartsProcess: false, Risk: risk, Administrator: true,
                    Category: "Fortnite", Profiles: profiles,
                    Technical: "GameUserSettings.ini " + string.Join("; ", targets.Select(
                        t => $"[{t.Section}] {t.Key}={t.Value() ?? "(removed)"}")),
                    false, group),
                targets, verify, file, schema);

        // Falls back to 60 when there is no primary display. Otherwise it takes the primary
        // display's highest refresh, drops any fraction through the uint cast and formats six
        // decimals, for example 144 becomes "144.000000".
        var refresh = new Func<string>(() =>
        {
            var primary = DisplayModes.Primary();
            var hz = primary is null ? 60 : DisplayModes.HighestRefresh(primary);
            return ((uint)hz).ToString("0.000000", CultureInfo.InvariantCulture);
        });

        // PreferredRHI gets a null value, shown as "(removed)" in Technical. Unlike the
        // Game-section targets, both targets are marked insertable. Verification accepts the
        // feature level "ES3_1" in any letter case.
        changes.Add(Make("fortnite.rendering-performance", "Rendering mode: Performance",
            "Fortnite's Performance renderer (feature level ES3.1): the biggest FPS lever on most PCs.",
            "Much simpler lighting and materials; Nanite, Lumen and ray tracing are unavailable. "
            + "Takes effect at the next game launch.", C | E,
            [IniTarget.Fixed(Rhi, "PreferredRHI", null, insertable: true),
             IniTarget.Fixed(Rhi, "PreferredFeatureLevel", "es31", insertable: true)],
            r => r.FeatureLevel is null ? null
                : r.FeatureLevel.Equals("ES3_1", StringComparison.OrdinalIgnoreCase), group: Rendering,
            risk: Risk.Low));
        // Returns null only when Rhi is missing. If Rhi is present but FeatureLevel is null, the
        // result is false. Both comparisons are exact and case-sensitive.
        changes.Add(Make("fortnite.rendering-dx11", "Rendering mode: DirectX 11",
            "Full-quality renderer on DirectX 11.",
            "Lower FPS than Performance mode on most PCs; benchmark against it.", Custom,
            [IniTarget.Fixed(Rhi, "PreferredRHI", "dx11", insertable: true),
             IniTarget.Fixed(Rhi, "PreferredFeatureLevel", "sm5", insertable: true)],
            r => r.Rhi is null ? null : r.Rhi == "D3D11" && r.FeatureLevel == "SM5", group: Rendering,
            risk: Risk.High));
        // Same checks as DirectX 11, but against D3D12 and SM6.
        changes.Add(Make("fortnite.rendering-dx12", "Rendering mode: DirectX 12",
            "Full-quality renderer on DirectX 12, spreading work across CPU cores.",
            "Shader compilation stutter for the first matches after switching; benchmark after warmup.", Custom,
            [IniTarget.Fixed(Rhi, "PreferredRHI", "dx12", insertable: true),
             IniTarget.Fixed(Rhi, "PreferredFeatureLevel", "sm6", insertable: true)],
            r => r.Rhi is null ? null : r.Rhi == "D3D12" && r.FeatureLevel == "SM6", group: Rendering,
            risk: Risk.High));
        // The report's VSync flag is inverted, so a report of VSync false verifies as true.
        changes.Add(Make("fortnite.vsync-off", "V-Sync off",
            "Stops Fortnite from waiting for the display refresh, removing the FPS ceiling and its input delay.",
            "Possible screen tearing, most visible below the refresh rate.",
            ProfileSet.Performance | ProfileSet.Competitive | ProfileSet.Extreme,
            [IniTarget.Fixed(Game, "bUseVSync", "False")],
            r => r.VSync.HasValue ? !r.VSync.Value : null, risk: Risk.Low));
        // A limit of zero means no cap, and verification requires exactly zero.
        changes.Add(Make("fortnite.frame-cap-unlimited", "Frame rate limit: unlimited",
            "Lets Fortnite render as fast as the PC can.",
            "More heat and power; frame times can be less even than with a cap.",
            ProfileSet.Competitive | ProfileSet.Extreme,
            [IniTarget.Fixed(Game, "FrameRateLimit", "0.000000")],
            r => r.FrameLimit.HasValue ? r.FrameLimit.Value == 0 : null, group: GroupFrameCap,
            risk: Risk.Low));
        // Verification calls refresh() again, so it compares against the display at check time,
        // within 0.5. For example, a target of "144.000000" accepts 144.0 but rejects 143.4, which
        // is 0.6 away.
        changes.Add(Make("fortnite.frame-cap-refresh", "Frame rate limit: display refresh rate",
            "Caps Fortnite at the main display's highest refresh rate for steadier frame times.",
            "No frames above the refresh rate; benchmarks compare this with unlimited.", P,
            [new IniTarget(Game, "FrameRateLimit", refresh)],
            r => r.FrameLimit.HasValue
                ? Math.Abs(r.FrameLimit.Value - double.Parse(refresh(), CultureInfo.InvariantCulture)) < 0.5
                : null, group: GroupFrameCap, risk: Risk.Low));
        changes.Add(Make("fortnite.motion-blur-off", "Motion blur off", "Turns off motion blur.",
            "None for competitive play.", ProfileSet.Performance | ProfileSet.Competitive | ProfileSet.Extreme,
            [IniTarget.Fixed(Game, "bMotionBlur", "False")],
            r => r.MotionBlur.HasValue ? !r.MotionBlur.Value : null, risk: Risk.Low));
        // The verification list repeats the seven groups and levels written by the targets. Both
        // lists must change together, or verification will check different keys than were written.
        changes.Add(Make("fortnite.low-effects", "Shadows, lighting and effects lowest",
            "Shadows, global illumination, reflections, post processing, effects, foliage and anti-aliasing at their lowest level.",
            "Flatter lighting and no shadows; some effects are harder to read.", C | E,
            [Scal("Shadow", 0), Scal("GlobalIllumination", 0), Scal("Reflection", 0),
             Scal("PostProcess", 0), Scal("Effects", 0), Scal("Foliage", 0), Scal("AntiAliasing", 0)],
            r => ScalabilityMatches(r,
                ("Shadow", 0), ("GlobalIllumination", 0), ("Reflection", 0), ("PostProcess", 0),
                ("Effects", 0), ("Foliage", 0), ("AntiAliasing", 0)), risk: Risk.Low));
        // Level 1 rather than 0, Extreme profile only, and the only scalability entry marked High
        // risk.
        changes.Add(Make("fortnite.view-distance-medium", "View distance: medium",
            "Draws distant objects in less detail.",
            "Distant players and builds can appear later; a competitive tradeoff.", E,
            [Scal("ViewDistance", 1)], r => ScalabilityMatches(r, ("ViewDistance", 1)), risk: Risk.High));
        // No risk argument is given, so it takes Make's default of Low.
        changes.Add(Make("fortnite.textures-low", "Textures: low",
            "Lowest texture quality, freeing video memory.",
            "Blurry surfaces. Usually little FPS gain on GPUs with 8 GB or more.", E,
            [Scal("Texture", 0)], r => ScalabilityMatches(r, ("Texture", 0))));
        // No verification delegate, so the launch report cannot confirm this entry. The same holds
        // for the grass, Nanite and ray-tracing entries below.
        changes.Add(Make("fortnite.meshes-low", "Meshes: low (Performance mode)",
            "Lowest mesh detail in Performance mode.",
            "Simpler shapes at a distance. Only used in Performance mode.", C | E,
            [IniTarget.Fixed(PerformanceMode, "MeshQuality", "0")],
            null, risk: Risk.Low));
        changes.Add(Make("fortnite.grass-off", "Grass off", "Hides grass.",
            "None for competitive play.", ProfileSet.Competitive | ProfileSet.Extreme,
            [IniTarget.Fixed(Game, "bShowGrass", "False")],
            null, risk: Risk.Low));
        changes.Add(Make("fortnite.nanite-off", "Nanite off",
            "Turns off Nanite virtualized geometry (DirectX 12 modes).",
            "Lower geometric detail in DirectX 12 modes.", ProfileSet.Competitive | ProfileSet.Extreme,
            [IniTarget.Fixed(Game, "bUseNanite", "False")],
            null, risk: Risk.Low));
        changes.Add(Make("fortnite.ray-tracing-off", "Ray tracing off",
            "Turns off hardware ray tracing (DirectX 12 modes).",
            "No ray-traced reflections or lighting.", ProfileSet.Competitive | ProfileSet.Extreme,
            [IniTarget.Fixed(Game, "bRayTracing", "False")],
            null, risk: Risk.Low));
        // Both the preferred and the last-confirmed mode are set to "0". Verification expects the
        // report's FullscreenMode text "Fullscreen".
        changes.Add(Make("fortnite.fullscreen-exclusive", "Window mode: fullscreen",
            "Exclusive fullscreen instead of windowed fullscreen.",
            "Slower Alt-Tab; may change the display mode when the game starts. Benchmark against windowed fullscreen.", Custom,
            [IniTarget.Fixed(Game, "PreferredFullscreenMode", "0"),
             IniTarget.Fixed(Game, "LastConfirmedFullscreenMode", "0")],
            r => r.FullscreenMode is null ? null : r.FullscreenMode == "Fullscreen", risk: Risk.High));

        // Render-scale mode: reduce only the 3D work (the HUD renders at output
        // resolution). Mutually exclusive group.
        foreach (var percent in new[] { 100, 75, 67, 50 })
        {
            // Each foreach iteration has its own percent variable, so every delegate compares
            // against its own value. For example, render-scale-67 writes sg.ResolutionQuality=67
            // and accepts a reported percentage from 66.5 to 67.5. Only the 67 entry is tagged
            // Extreme.
            changes.Add(Make(
                $"fortnite.render-scale-{percent}", $"3D resolution: {percent}%",
                $"Renders the 3D scene at {percent}% of the output resolution; the HUD stays sharp.",
                percent == 100 ? "Sharpest image; lowest FPS of the options."
                               : "Softer image, especially far away. Large FPS gain when the GPU is the limit.",
                percent == 67 ? ProfileSet.Extreme : Custom,
                [Scal("Resolution", percent)],
                r => r.ScreenPercentage is { } percentage
                    ? Math.Abs(percentage - percent) < 0.5 : null, group: GroupRenderScale));
        }
        // List order follows the Add calls, with the four render-scale entries last.
        return changes;
    }

    /// <summary>
    /// Returns null if any expected group is absent from the report. Otherwise it returns true only
    /// when every level matches. For example, expecting Shadow 0 and Foliage 0 gives null with only
    /// Shadow reported, and false if Foliage is reported as 1.
    /// </summary>
    internal static bool? ScalabilityMatches(FortniteLaunchReport report, params (string Group, int Level)[] expected)
        => expected.All(e => report.Scalability.ContainsKey(e.Group))
            ? expected.All(e => report.Scalability[e.Group] == e.Level) : null;
}

/// <summary>
/// One Fortnite setting mapped to its file location.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed record IniTarget(
    string Section,
    string Key,
    Func<string?> Value,
    bool Insertable = false)
{
    /// <summary>
    /// Captures the constant in a closure so fixed and computed targets share one shape. A null
    /// value passes straight through.
    /// </summary>
    public static IniTarget Fixed(string section, string key, string? value,
                                  bool insertable = false) =>
        new(section, key, () => value, insertable);

    /// <summary>
    /// For example, "ScalabilityGroups|sg.TextureQuality". The Id ignores the value, so entries in
    /// one group that write the same key share an Id.
    /// </summary>
    public string Id => Section + "|" + Key;
}
