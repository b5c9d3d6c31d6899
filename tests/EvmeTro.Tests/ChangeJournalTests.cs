using System.Text;
using EvmeTro.Core;
using EvmeTro.Windows;
using Microsoft.Win32;

namespace EvmeTro.Tests;

public sealed class ChangeJournalTests : IDisposable
{
    /// <summary>
    /// CRLF line endings and no BOM; the restore test compares raw UTF-8 bytes against this text,
    /// so both must come back exactly.
    /// </summary>
    const string Original = "[/Script/FortniteGame.FortGameUserSettings]\r\nbUseVSync=True\r\nbMotionBlur=True\r\nFrameRateLimit=60.000000\r\n";
    readonly string _folder = Directory.CreateTempSubdirectory("evmetro-journal-").FullName;
    readonly string _ini;
    readonly FortniteFile _file;
    readonly FortniteSchemaStore _schema;

    public ChangeJournalTests()
    {
        _ini = Path.Combine(_folder, "GameUserSettings.ini");
        File.WriteAllText(_ini, Original);
        // Backups go into the temp folder so the test can count them and Dispose removes them.
        _file = new FortniteFile(_ini, () => false, Path.Combine(_folder, "backups"));
        // The store reports version "33.00"; a version string it cannot use leaves every setting
        // read-only, as the last plan test shows.
        _schema = new FortniteSchemaStore(Path.Combine(_folder, "schema.json"), () => "33.00");
    }

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// Without entitlements apply goes ahead here; passing LicenseSession.Current makes it refused.
    /// </summary>
    ChangeEngine Engine(IEntitlements? entitlements = null) =>
        new(Path.Combine(_folder, "journal.json"), FortniteCatalog.Create(_file, _schema), entitlements);

    /// <summary>
    /// Plans and applies one change as temporary, with a new Guid on every call.
    /// </summary>
    static async Task<IReadOnlyList<string>> Apply(ChangeEngine engine, string id) =>
        await engine.ApplyAsync(await engine.PlanAsync([id]), temporary: true, Guid.NewGuid());

    [Fact]
    public async Task AppliedSettingIsVerifiedAndRestoresTheOriginalBytes()
    {
        var engine = Engine();
        var results = await Apply(engine, "fortnite.vsync-off");
        Assert.Equal("V-Sync off: applied and verified for this session.", Assert.Single(results));
        Assert.Contains("bUseVSync=False\r\n", File.ReadAllText(_ini));
        var entry = Assert.Single(engine.Entries());
        Assert.True(entry is { Status: EntryStatus.Applied, Temporary: true, Open: true });
        // The first apply leaves exactly one backup file.
        Assert.Single(Directory.GetFiles(Path.Combine(_folder, "backups")));
        // Applying the same change again keeps the first recorded original.
        Assert.Equal("V-Sync off: already applied; original backup retained.", Assert.Single(await Apply(engine, "fortnite.vsync-off")));

        var restored = await engine.RestoreAsync(temporaryOnly: true);
        Assert.Equal(EntryStatus.Restored, Assert.Single(restored).Status);
        // Bytes are compared, not text, so any change to encoding, BOM or line endings fails here.
        Assert.Equal(Encoding.UTF8.GetBytes(Original), File.ReadAllBytes(_ini));
    }

    [Fact]
    public async Task LaterEditIsAConflictThatKeepOrRestoreResolves()
    {
        var engine = Engine();
        await Apply(engine, "fortnite.vsync-off");
        await Apply(engine, "fortnite.motion-blur-off");
        // Both values are edited outside the engine, so both entries see a later edit.
        File.WriteAllText(_ini, File.ReadAllText(_ini).Replace("bUseVSync=False", "bUseVSync=Maybe").Replace("bMotionBlur=False", "bMotionBlur=Maybe"));

        var entries = await engine.RestoreAsync();
        Assert.All(entries, e => Assert.Equal(EntryStatus.Conflict, e.Status));
        Assert.Contains("bUseVSync=Maybe", File.ReadAllText(_ini));
        Assert.True(engine.RestoreNeedsAdministrator());

        // The file check below expects bUseVSync kept and bMotionBlur put back, so entries[0] must
        // be the V-Sync entry, the first one applied.
        var kept = await engine.ResolveAsync(entries[0].Id, keepCurrent: true);
        Assert.Equal(EntryStatus.KeptCurrent, kept.Status);
        Assert.False(kept.Open);
        var restored = await engine.ResolveAsync(entries[1].Id, keepCurrent: false);
        Assert.Equal(EntryStatus.Restored, restored.Status);
        Assert.Equal(Original.Replace("bUseVSync=True", "bUseVSync=Maybe"), File.ReadAllText(_ini));
        Assert.DoesNotContain(engine.Entries(), e => e.Open);
    }

    [Fact]
    public async Task ApplyIsRefusedWithoutALicenceAndNothingIsWritten()
    {
        var engine = Engine(LicenseSession.Current);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Apply(engine, "fortnite.vsync-off"));
        // The licence refusal arrives as the inner exception of an InvalidOperationException.
        Assert.IsType<UnauthorizedAccessException>(error.InnerException);
        Assert.Equal(Original, File.ReadAllText(_ini));
        Assert.Empty(engine.Entries());
    }

    [Fact]
    public async Task SettingAbsentFromTheFileIsReadOnlyUnlessInsertable()
    {
        // Original holds no bShowGrass line, so grass-off is unsupported; rendering-dx12 stays
        // actionable although its key is also absent.
        var plans = await Engine().PlanAsync(["fortnite.grass-off", "fortnite.rendering-dx12"]);
        Assert.Equal(Support.Unsupported, plans[0].Support);
        Assert.Contains("bShowGrass", plans[0].Reason);
        Assert.True(plans[1].Actionable);
        // An unknown game version leaves every setting read-only.
        var unknown = new ChangeEngine(Path.Combine(_folder, "other.json"),
            FortniteCatalog.Create(_file, new FortniteSchemaStore(Path.Combine(_folder, "unknown.json"), () => "Unknown / not detected")));
        Assert.False(Assert.Single(await unknown.PlanAsync(["fortnite.vsync-off"])).Actionable);
    }

    [Fact]
    public void CatalogIdsAreUniqueAndProfilesNest()
    {
        var catalog = TweakCatalog.Create();
        Assert.Equal(catalog.Count, catalog.Select(c => c.Descriptor.Id).Distinct().Count());
        var windows = catalog.Where(c => c.Descriptor.Category != "Fortnite").Select(c => c.Descriptor).ToArray();
        // Performance's items are in all three profiles, Competitive's in two, Extreme's in one.
        var allowed = new[] { ProfileSet.None, ProfileSet.All, ProfileSet.Competitive | ProfileSet.Extreme, ProfileSet.Extreme };
        Assert.All(windows, d => Assert.Contains(d.Profiles, allowed));
        // Each allowed set must be used by at least one Windows setting, not only permitted.
        Assert.All(allowed, set => Assert.Contains(windows, d => d.Profiles == set));
        Assert.All(windows, d => Assert.True(d.SessionCapable));
        // The exact sorted set of ids the helper serves; a new privileged setting has to be added
        // here.
        Assert.Equal(["windows.game-priority", "windows.power-plan", "windows.priority-separation", "windows.search-paused", "windows.spooler-paused", "windows.sysmain-paused", "windows.telemetry-paused"],
            HelperHost.Privileged(catalog).Keys.Order());
    }

    /// <summary>
    /// A failing item throws before it changes Value.
    /// </summary>
    sealed class MemoryItem(string key, string value, bool fails = false) : SettingItem
    {
        public string Value = value;
        public override string Key => key;
        public override StatePart Read() => new(key, true, "Test", Value);
        /// <summary>
        /// Every state maps to the data "new".
        /// </summary>
        public override StatePart Desired(StatePart current) => current with { Data = "new" };
        public override void Write(StatePart current, StatePart next) { if (fails) throw new IOException("refused"); Value = next.Data; }
    }

    [Fact]
    public async Task ItemTweakRollsBackWrittenItemsWhenALaterItemFails()
    {
        var first = new MemoryItem("a", "old");
        var second = new MemoryItem("b", "old", fails: true);
        var descriptor = new ChangeDescriptor("test.items", "Items", "", "", "", true, false, Risk.Low, false, "Game", ProfileSet.None, "");
        var tweak = new ItemTweak(descriptor, [first, second]);
        var expected = await tweak.ReadAsync(default);
        var desired = await tweak.DesiredAsync(default);
        // The second item fails after the first has been written, and the first must be back to
        // "old".
        await Assert.ThrowsAsync<IOException>(() => tweak.WriteLocalAsync(expected, desired, default));
        Assert.Equal("old", first.Value);
        // A state read before another change is refused with nothing written.
        first.Value = "other";
        // first.Value no longer matches the state in expected, so the write is refused.
        Assert.Contains("changed after preview", (await Assert.ThrowsAsync<IOException>(() => tweak.WriteLocalAsync(expected, desired, default))).Message);
        Assert.Equal("other", first.Value);
    }

    [Fact]
    public void RegistryFormulasKeepUnrelatedPairsAndFlags()
    {
        StatePart Value(string data) => new("k", true, "String", data);
        var gpu = RegistryItem.DirectXSetting(@"C:\Game\game.exe", "GPUPreference", "2");
        // The pair "gpupreference=0" is matched regardless of case and dropped, the fragment
        // "broken" without '=' is dropped, other pairs keep their order, and the new pair goes
        // last with a trailing ';'.
        Assert.Equal("A=1;SwapEffectUpgradeEnable=0;GPUPreference=2;", gpu.Desired(Value("A=1;gpupreference=0;SwapEffectUpgradeEnable=0;broken")).Data);
        // A missing value becomes a String that holds only the new pair.
        Assert.Equal(new StatePart("k", true, "String", "GPUPreference=2;"), gpu.Desired(new("k", false, "", "")));
        var flag = RegistryItem.CompatibilityFlag(@"C:\Game\game.exe", "DISABLEDXMAXIMIZEDWINDOWEDMODE");
        Assert.Equal("~ RUNASADMIN HIGHDPIAWARE DISABLEDXMAXIMIZEDWINDOWEDMODE", flag.Desired(Value("~ RUNASADMIN HIGHDPIAWARE")).Data);
        // A flag that is already present in another case leaves the data unchanged.
        Assert.Equal("~ disabledxmaximizedwindowedmode", flag.Desired(Value("~ disabledxmaximizedwindowedmode")).Data);
        // A next state of kind "Link" is refused, not written.
        Assert.Throws<InvalidDataException>(() => RegistryItem.DWord(RegistryHive.CurrentUser, "k", "v", 1).Write(Value("1"), Value("1") with { Kind = "Link" }));
    }
}
