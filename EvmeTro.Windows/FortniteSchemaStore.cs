using System.Text.Json;
using System.Text.Json.Serialization;
using EvmeTro.Core;

namespace EvmeTro.Windows;

/// <summary>
/// What the verifier has learned, per Fortnite version. Local data. Losing it is never a
/// correctness event: the worst that happens is that an inserted setting is treated as unknown
/// again until the next launch teaches the verifier again.
/// </summary>
public sealed class FortniteSchemaRecord
{
    public string GameVersion { get; set; } = "";
    public DateTimeOffset FirstSeen { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>Keys this version's settings file had when it was first checked.
    /// The evidence behind "this key arrived with the update": it is not a guess made of whatever
    /// the game later wrote into the same file.</summary>
    public Dictionary<string, bool> KeysPresent { get; set; } = new();
    public Dictionary<string, string> Verified { get; set; } = new();
    public Dictionary<string, string> Rejected { get; set; } = new();
    /// <summary>When each setting was last written by this installation.</summary>
    public Dictionary<string, DateTimeOffset> Written { get; set; } = new();
    public List<string> Learned { get; set; } = new();
}

public sealed class FortniteSchemaDocument
{
    public List<FortniteSchemaRecord> Versions { get; set; } = [];
}

public sealed class FortniteSchemaStore(string path, Func<string> version)
{
    public static FortniteSchemaStore Installed => new(
        Path.Combine(AppPaths.Data, "fortnite-schema.json"),
        () => FortniteProvider.Inspect().Version);

    readonly object _gate = new();

    public FortniteSchemaDocument Load()
    {
        try
        {
            // An unreadable or null document starts over as empty, which only costs what the
            // verifier had learned.
            return File.Exists(path)
                ? JsonSerializer.Deserialize<FortniteSchemaDocument>(File.ReadAllText(path), LocalJson.Options) ?? new()
                : new();
        }
        catch (JsonException) { return new(); }
    }

    void Save(FortniteSchemaDocument doc) => LocalJson.WriteAtomic(path, doc);

    public FortniteSchemaRecord Current(FortniteSchemaDocument doc)
    {
        var gameVersion = version();
        // A version seen for the first time gets a new record, added to the document so the
        // following Save keeps it.
        var record = doc.Versions.FirstOrDefault(r => r.GameVersion == gameVersion);
        if (record is null)
        {
            record = new FortniteSchemaRecord { GameVersion = gameVersion };
            doc.Versions.Add(record);
        }
        return record;
    }

    public (Support, string) Check(string id, IReadOnlyList<IniTarget> targets, IniDocument file)
    {
        var gameVersion = version();
        // An undetected version would file records under a placeholder, so editing is refused
        // instead.
        if (gameVersion.StartsWith("Unknown", StringComparison.OrdinalIgnoreCase))
            return (Support.Unsupported, "Fortnite version not detected; settings are left read-only.");
        lock (_gate)
        {
            var doc = Load();
            var record = Current(doc);
            // The most recently first-seen other version is the baseline for spotting keys an
            // update removed.
            var previous = doc.Versions.Where(r => r.GameVersion != gameVersion).OrderByDescending(r => r.FirstSeen).FirstOrDefault();
            // TryAdd keeps the first observation per version, so later writes by this tool cannot
            // make a key look as if the update brought it.
            foreach (var t in targets) record.KeysPresent.TryAdd(t.Id, file.Get(t.Section, t.Key) is not null);
            // Saved before any return so the key snapshot is stored even when the setting is
            // refused.
            Save(doc);
            if (record.Rejected.TryGetValue(id, out var why)) return (Support.Unsupported, $"Fortnite {gameVersion} did not apply this setting at launch ({why}). Left read-only for this version.");
            // A key counts as gone only if the previous version had it and this version did not
            // when first checked; with no previous version nothing is gone.
            var gone = targets.Where(t => previous?.KeysPresent.GetValueOrDefault(t.Id) == true && !record.KeysPresent.GetValueOrDefault(t.Id)).Select(t => t.Key).ToArray();
            if (gone.Length > 0) return (Support.Unsupported, "After the Fortnite update the settings file no longer has " + string.Join(", ", gone) + ". Left read-only until the game writes it again.");
            return (Support.Supported, record.Verified.TryGetValue(id, out var ok)
                ? "Verified on Fortnite " + gameVersion + ": " + ok
                : "Keys found in your settings file for Fortnite " + gameVersion + ". Checked against the game log after the next launch.");
        }
    }

    public void RecordWrite(string id, IReadOnlyList<IniTarget> targets, IReadOnlyList<StatePart> values)
    {
        lock (_gate)
        {
            var doc = Load();
            Current(doc).Written[id] = DateTimeOffset.UtcNow;
            Save(doc);
        }
    }

    public void RecordVerification(string id, bool applied, string evidence)
    {
        lock (_gate)
        {
            var doc = Load();
            var record = Current(doc);
            // Verified and rejected are kept exclusive, so the latest launch result always wins.
            if (applied) { record.Verified[id] = evidence; record.Rejected.Remove(id); }
            else { record.Rejected[id] = evidence; record.Verified.Remove(id); }
            Save(doc);
        }
    }

    public void RecordLearned(IEnumerable<string> lines)
    {
        lock (_gate)
        {
            var doc = Load();
            // Lines are appended without removing duplicates, so repeated runs add repeated lines.
            Current(doc).Learned.AddRange(lines);
            Save(doc);
        }
    }

    /// <summary>The cached verification result for a setting must not survive a repair of its
    /// bytes, so both the verified and the rejected entry are dropped.</summary>
    public void Forget(string id)
    {
        lock (_gate)
        {
            var doc = Load();
            var record = Current(doc);
            record.Rejected.Remove(id);
            record.Verified.Remove(id);
            Save(doc);
        }
    }
}
