/*
 * Edits the Fortnite INI settings file for one setting that spans one or more INI targets.
 * CheckAsync refuses when the file is missing, read-only, unparseable, the game is running or a
 * non-insertable key is absent, and otherwise defers to the schema store's per-version verdict.
 * ReadAsync and DesiredAsync describe the setting as a composite state with one "fortnite|" part
 * per target. WriteAsync re-reads the file, aborts if it differs from the previewed state, backs
 * up the old bytes, sets each key and records the write. FortniteBackups keeps those backups,
 * pruned to the newest fifty.
 */
using EvmeTro.Core;

namespace EvmeTro.Windows;

/// <summary>
/// Fortnite settings files, edited as what they are: INI settings with game-owned sections. Behind
/// the same setting seam as in place configuration, but the surface is
/// <see cref="ConfigurationFile"/> and <see cref="IniDocument"/>, not a text editor.
/// </summary>
public sealed record FortniteFile(string Path, Func<bool> GameRunning, string? BackupFolder = null)
{
    public static FortniteFile Installed => new(FortniteProvider.Inspect().ConfigPath, FortniteProvider.IsRunning);
}

public sealed class FortniteSettingChange(ChangeDescriptor descriptor, IReadOnlyList<IniTarget> targets, Func<FortniteLaunchReport, bool?>? verify = null, FortniteFile? file = null, FortniteSchemaStore? schema = null) : IChange
{
    /// <summary>
    /// With no file given, the installed location is re-inspected on every access, not cached.
    /// </summary>
    FortniteFile File => file ?? FortniteFile.Installed;
    internal FortniteSchemaStore Schema => schema ?? FortniteSchemaStore.Installed;
    public ChangeDescriptor Descriptor { get; } = descriptor;
    public IReadOnlyList<IniTarget> Targets { get; } = targets;
    public bool? VerifyLaunch(FortniteLaunchReport report) => verify?.Invoke(report);

    /// <summary>
    /// ConfigurationFile returns the contents as Base64, so they are decoded to bytes before
    /// parsing.
    /// </summary>
    IniDocument Document() => IniDocument.Parse(Convert.FromBase64String(ConfigurationFile.Read(File.Path).Data));

    /// <summary>
    /// An absent key becomes a part with Exists false and empty data, so absence is part of the
    /// state and is compared in WriteAsync.
    /// </summary>
    SettingState State(IniDocument doc) => CompositeState.Create(Descriptor.Id, Targets.Select(t => doc.Get(t.Section, t.Key) is { } v
        ? new StatePart("fortnite|" + t.Id, true, "Ini", v)
        : new StatePart("fortnite|" + t.Id, false, "Ini", "")));

    public Task<(Support, string)> CheckAsync(CancellationToken token)
    {
        if (!System.IO.File.Exists(File.Path)) return Task.FromResult<(Support, string)>((Support.Unsupported, "Fortnite settings file not found. Start Fortnite once, then check again."));
        if (new FileInfo(File.Path).IsReadOnly)
            return Task.FromResult<(Support, string)>((Support.Unsupported, "GameUserSettings.ini is marked read-only by you or another tool. EvmeTro does not change file permissions."));
        if (File.GameRunning())
            return Task.FromResult<(Support, string)>((Support.Unsupported, "Close Fortnite first. Settings are only edited while the game is closed."));
        IniDocument doc;
        try { doc = Document(); }
        catch (Exception ex) when (ex is InvalidDataException or IOException)
        { return Task.FromResult<(Support, string)>((Support.Unsupported, ex.Message)); }
        // Only non-insertable targets block when missing; insertable ones fall through to
        // Schema.Check, which records for this version whether each key was present.
        foreach (var t in Targets)
            try
            {
                if (doc.Get(t.Section, t.Key) is null && !t.Insertable)
                    return Task.FromResult<(Support, string)>((Support.Unsupported, $"Your settings file has no [{t.Section}] {t.Key}; Fortnite has not written it on this version. Left read-only."));
            }
            catch (InvalidDataException ex) { return Task.FromResult<(Support, string)>((Support.Unsupported, ex.Message)); }
        return Task.FromResult(Schema.Check(Descriptor.Id, Targets, doc));
    }

    public Task<SettingState> ReadAsync(CancellationToken token) => Task.FromResult(State(Document()));

    public Task<SettingState> DesiredAsync(CancellationToken token)
    {
        _ = Document(); // validates the file still parses, so apply cannot surprise with a parse error
        return Task.FromResult(CompositeState.Create(Descriptor.Id, Targets.Select(t => t.Value() is { } v
            ? new StatePart("fortnite|" + t.Id, true, "Ini", v)
            : new StatePart("fortnite|" + t.Id, false, "Ini", ""))));
    }

    public Task WriteAsync(SettingState expected, SettingState desired, CancellationToken token)
    {
        if (desired.Scope != Descriptor.Id) throw new InvalidDataException("Operation target mismatch.");
        var values = CompositeState.Parse(desired);
        // The loop below pairs parts with targets by position, so the count, order, key and kind
        // must all match the definition or nothing is written.
        if (values.Count != Targets.Count || values.Zip(Targets).Any(p => p.First.Key != "fortnite|" + p.Second.Id || p.First.Kind != "Ini"))
            throw new InvalidDataException("Values do not match the Fortnite setting definition.");
        if (File.GameRunning()) throw new IOException("Close Fortnite before changing its settings.");
        var record = ConfigurationFile.Read(File.Path);
        var freshDoc = IniDocument.Parse(Convert.FromBase64String(record.Data));
        // The file must still read exactly as it did at preview; any key added, removed or changed
        // since then stops the write before a backup is made.
        if (State(freshDoc) != expected) throw new IOException(Descriptor.Title + ": Fortnite settings changed after preview. No change made.");
        // The backup holds the bytes as read, before any Set below.
        FortniteBackups.Save(File.BackupFolder ?? FortniteBackups.Folder, Convert.FromBase64String(record.Data), Descriptor.Id);
        foreach (var (t, part) in Targets.Zip(values))
            freshDoc.Set(t.Section, t.Key, part.Exists ? part.Data : null);
        // The running check goes in as a delegate, not a result, so it can be evaluated again at
        // write time.
        ConfigurationFile.Write(File.Path, record, record with { Data = Convert.ToBase64String(freshDoc.ToBytes()) }, File.GameRunning);
        Schema.RecordWrite(Descriptor.Id, Targets, values);
        return Task.CompletedTask;
    }
}

/// <summary>
/// Every write keeps the bytes it changed away, so a bad setting can be put back without asking
/// whoever sent you this build. Settings are tiny text files, so the cost is negligible; the
/// count is what keeps it bounded.
/// </summary>
public static class FortniteBackups
{
    public static string Folder => Path.Combine(AppPaths.Data, "backups", "fortnite");

    public static string Save(string folder, byte[] bytes, string reason)
    {
        Directory.CreateDirectory(folder);
        // The timestamp is fixed-width down to milliseconds, so ordinal name order follows time
        // order; CreateNew throws rather than overwrite a same-named file.
        var path = Path.Combine(folder, $"GameUserSettings-{DateTime.UtcNow:yyyyMMdd-HHmmssfff}-{reason}.ini");
        using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        { stream.Write(bytes); stream.Flush(true); }
        // Pruning spans every reason in the folder: after sorting names newest first, all but the
        // first fifty backups are deleted.
        foreach (var old in new DirectoryInfo(folder).GetFiles("GameUserSettings-*.ini").OrderByDescending(f => f.Name, StringComparer.Ordinal).Skip(50))
            old.Delete();
        return path;
    }
}
