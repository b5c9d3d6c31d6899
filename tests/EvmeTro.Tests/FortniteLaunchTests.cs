/*
 * Tests reading the game's launch log into a report and checking applied settings against that
 * report. A helper writes the given lines to a log file in a temporary folder. The tests read that
 * file back and compare one-line summaries across launches. The last test runs the change engine
 * against a settings file, then checks which changes the launch confirmed or ignored and how later
 * plans treat them.
 */
using EvmeTro.Core;
using EvmeTro.Windows;

namespace EvmeTro.Tests;

public sealed class FortniteLaunchTests : IDisposable
{
    readonly string _folder = Directory.CreateTempSubdirectory("evmetro-launch-").FullName;
    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// Every call writes to the same file path, replacing any earlier log.
    /// </summary>
    string Log(params string[] lines)
    {
        var path = Path.Combine(_folder, "FortniteGame.log");
        File.WriteAllLines(path, lines);
        return path;
    }

    /// <summary>
    /// One finished launch: an open line, the build, the rendering interface and feature level,
    /// settings in the double-bracket form, one line in another form that must not count, and the
    /// load-finished line.
    /// </summary>
    static readonly string[] Launch =
    [
        "Log file open, 03/14/25 18:22:01",
        "[2025.03.14-18.22.01:100][  0]LogInit: Build: ++Fortnite+Release-33.00-CL-38324471",
        "[2025.03.14-18.22.02:000][  0]LogRHI: Using Default RHI: D3D12",
        "[2025.03.14-18.22.02:010][  0]LogRHI: Using Highest Feature Level of D3D12: SM6",
        "[2025.03.14-18.22.03:000][  0]LogConfig: Set CVar [[sg.ShadowQuality:0]]",
        "[2025.03.14-18.22.03:001][  0]LogConfig: Set CVar [[sg.ViewDistanceQuality:1]]",
        "[2025.03.14-18.22.03:002][  0]LogConfig: Set CVar [[r.VSync:0]]",
        "[2025.03.14-18.22.03:003][  0]LogConfig: Set CVar [[t.MaxFPS:144.000000]]",
        "[2025.03.14-18.22.03:004][  0]LogConfig: Set CVar [[r.MotionBlurQuality:0]]",
        "[2025.03.14-18.22.03:005][  0]LogConfig: Set CVar [[r.ScreenPercentage:67]]",
        "[2025.03.14-18.22.03:006][  0]LogConfig: Set CVar [[r.FullScreenMode:0]]",
        "[2025.03.14-18.22.03:007][  0]LogTemp: Set CVar r.VSync to 1 (ignored form)",
        "[2025.03.14-18.22.09:500][  0]LogLoad: (Engine Initialization) Total time: 8.40 seconds",
    ];

    [Fact]
    public void LogInTheAcceptedFormsGivesEveryField()
    {
        var report = FortniteLog.Read(Log(Launch))!;
        Assert.Equal("++Fortnite+Release-33.00-CL-38324471", report.Build);
        Assert.Equal(("D3D12", "SM6"), (report.Rhi, report.FeatureLevel));
        // V-Sync stays off because only the bracketed form counts; the later line setting it to 1
        // is ignored.
        Assert.Equal(false, report.VSync);
        // The limit 144.000000 is read as the whole number 144.
        Assert.Equal(144, report.FrameLimit);
        Assert.Equal(false, report.MotionBlur);
        Assert.Equal(67, report.ScreenPercentage);
        // A full-screen mode of 0 is reported as Fullscreen.
        Assert.Equal("Fullscreen", report.FullscreenMode);
        // Only the sg. settings land here, named without the prefix and without the Quality
        // suffix.
        Assert.Equal(new Dictionary<string, int> { ["Shadow"] = 0, ["ViewDistance"] = 1 }, report.Scalability);
        // The load time comes from the load-finished line's timestamp, taken as UTC.
        Assert.Equal(new DateTimeOffset(2025, 3, 14, 18, 22, 9, 500, TimeSpan.Zero), report.LoadedAt);
        Assert.Equal("D3D12 SM6 · V-Sync off · limit 144 FPS · 3D resolution 67% · Fullscreen · motion blur off · Shadow 0, ViewDistance 1", FortniteVerifier.Summary(report));
        // The same settings in another launch give the same summary; another setting does not.
        var later = FortniteLog.Read(Log([.. Launch.Select(l => l.Replace("2025.03.14-18", "2025.03.15-09"))]))!;
        Assert.Equal(FortniteVerifier.Summary(report), FortniteVerifier.Summary(later));
        Assert.NotEqual(FortniteVerifier.Summary(report), FortniteVerifier.Summary(report with { VSync = true }));
    }

    [Fact]
    public void LogWithoutAFinishedLaunchGivesNull()
    {
        // A missing file gives null rather than an error.
        Assert.Null(FortniteLog.Read(Path.Combine(_folder, "missing.log")));
        // Without its load-finished line, the launch counts as unfinished.
        Assert.Null(FortniteLog.Read(Log(Launch[..^1])));
        // A launch still loading after a finished one: the finished one is reported, within the line bound.
        var both = Log([.. Launch, "Log file open, 03/15/25 10:00:00", "[2025.03.15-10.00.01:000][  0]LogRHI: Using Default RHI: D3D11"]);
        Assert.Equal("D3D12", FortniteLog.Read(both)!.Rhi);
        // With the bound set to ten lines, the finished launch is out of reach, so the result is
        // null.
        Assert.Null(FortniteLog.Read(both, limit: 10));
    }

    [Fact]
    public async Task CheckRecordsUsedAndIgnoredSettingsAndAnIgnoredOneBecomesReadOnly()
    {
        var ini = Path.Combine(_folder, "GameUserSettings.ini");
        // V-Sync, motion blur and grass are all on here, so each of the three planned changes
        // writes.
        File.WriteAllText(ini, "[/Script/FortniteGame.FortGameUserSettings]\nbUseVSync=True\nbMotionBlur=True\nbShowGrass=True\n");
        // The schema store is given 33.00 as the installed version, and that version later appears
        // in the verified reason.
        var schema = new FortniteSchemaStore(Path.Combine(_folder, "schema.json"), () => "33.00");
        var engine = new ChangeEngine(Path.Combine(_folder, "journal.json"),
            FortniteCatalog.Create(new FortniteFile(ini, () => false, Path.Combine(_folder, "backups")), schema));
        await engine.ApplyAsync(await engine.PlanAsync(["fortnite.vsync-off", "fortnite.motion-blur-off", "fortnite.grass-off"]), false, Guid.NewGuid());

        // The launch reports V-Sync off, as written, but motion blur still on; it says nothing
        // about grass.
        var launch = new FortniteLaunchReport { VSync = false, MotionBlur = true, LoadedAt = DateTimeOffset.UtcNow.AddMinutes(1) };
        // Settings written after the launch loaded are not judged by it.
        Assert.Empty(FortniteVerifier.Check(engine, launch with { LoadedAt = DateTimeOffset.UtcNow.AddMinutes(-1) }));
        // Only the two settings the launch reports get a decision: V-Sync applied, motion blur
        // not.
        var decided = FortniteVerifier.Check(engine, launch);
        Assert.Equal([("fortnite.motion-blur-off", false), ("fortnite.vsync-off", true)], decided.Select(d => (d.Id, d.Applied)).Order());

        var checks = await engine.PlanAsync(["fortnite.vsync-off", "fortnite.motion-blur-off"]);
        // A new plan uses those decisions. V-Sync is supported with a reason that names the
        // verified version, and motion blur is unsupported because the game did not apply it.
        Assert.Equal(Support.Supported, checks[0].Support);
        Assert.StartsWith("Verified on Fortnite 33.00", checks[0].Reason);
        Assert.Equal(Support.Unsupported, checks[1].Support);
        Assert.Contains("did not apply this setting", checks[1].Reason);
    }
}
