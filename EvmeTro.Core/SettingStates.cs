/*
 * Encodes setting states as SettingState values. CompositeState packs several keyed parts into one
 * compact JSON string of Kind "Composite" and renders any state as short display text.
 * ConfigurationFile snapshots a file as base64 bytes of Kind "File", scoped to its full path, and
 * writes new bytes only after confirming the file still matches the expected snapshot.
 * PatchExistingUtf8 replaces values for known keys in one INI section and leaves all other lines
 * as they were.
 */
using System.Text;
using System.Text.Json;

namespace EvmeTro.Core;

/// <summary>
/// Key may contain pipe-separated segments; Display shows only the last one.
/// </summary>
public sealed record StatePart(string Key, bool Exists, string Kind, string Data);

/// <summary>Serializes composite states beneath one ordinary SettingState object.</summary>
public static class CompositeState
{
    public const string Kind = "Composite";
    /// <summary>
    /// Writes compact single-line JSON, so Data holds no indentation or line breaks.
    /// </summary>
    static readonly JsonSerializerOptions Options = new() { WriteIndented = false };

    public static SettingState Create(string scope, IEnumerable<StatePart> parts) =>
        new(true, Kind, JsonSerializer.Serialize(parts.ToArray(), Options), scope);

    public static IReadOnlyList<StatePart> Parse(SettingState state)
    {
        if (state.Kind != Kind) throw new InvalidDataException("Not a composite state.");
        // JSON that deserializes to null, such as the literal null, is rejected rather than read
        // as zero parts.
        return JsonSerializer.Deserialize<StatePart[]>(state.Data, Options) ?? throw new InvalidDataException("Empty composite state.");
    }

    public static string Display(SettingState state)
    {
        // Non-composite states are shown as "Absent" when missing, "File backup" for file
        // snapshots instead of their base64 data, and the raw data otherwise.
        if (state.Kind != Kind) return state.Exists ? (state.Kind == "File" ? "File backup" : state.Data) : "Absent";
        try
        {
            var parts = Parse(state).Select(p => Short(p.Key) + "=" + (p.Exists ? p.Data : "absent")).ToArray();
            // Identical rendered parts are merged with a count, in first-seen order; for example,
            // parts x|Mode=1, y|Mode=1 and z|Fps=60 display as "Mode=1 ×2, Fps=60".
            return parts.Length == 0 ? "None" : string.Join(", ", parts.GroupBy(p => p).Select(g => g.Count() > 1 ? $"{g.Key} ×{g.Count()}" : g.Key));
        }
        catch (Exception exception) when (exception is JsonException or InvalidDataException) { return "Unreadable state"; }
    }

    static string Short(string key)
    {
        var i = key.LastIndexOf('|');
        // For example, "x|y|Mode" becomes "Mode", and a key with no pipe is returned whole.
        return i < 0 ? key : key[(i + 1)..];
    }
}

/// <summary>Known-schema UTF-8/INI configuration safety with write exclusivity.</summary>
public static class ConfigurationFile
{
    public static SettingState Read(string path)
    {
        // A missing file is a valid state with Exists false and empty data, so it can be journaled
        // and later restored to absence.
        if (!File.Exists(path)) return new(false, "File", "", Path.GetFullPath(path));
        // Opening with FileShare.None fails while another process has the file open.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None);
        // The limit is 4,194,304 bytes and is checked before any content is copied into memory.
        if (stream.Length > 4 * 1024 * 1024) throw new InvalidDataException("Configuration exceeds 4 MiB safety limit.");
        using var memory = new MemoryStream(); stream.CopyTo(memory);
        return new(true, "File", Convert.ToBase64String(memory.ToArray()), Path.GetFullPath(path));
    }

    public static void Write(string path, SettingState expected, SettingState desired, Func<bool> gameRunning)
    {
        // The running-game callback is checked before anything else is touched.
        if (gameRunning()) throw new IOException("Close the game before changing its configuration.");
        // The desired state must be a file snapshot for this exact full path, so a snapshot taken
        // from one file cannot be written to another.
        if (desired.Kind != "File" || desired.Scope != Path.GetFullPath(path)) throw new InvalidDataException("Configuration target mismatch.");
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        if (!expected.Exists)
        {
            if (!desired.Exists) return;
            // CreateNew throws if the file has appeared since preview, which serves as the drift
            // check for the creation case.
            using var create = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            create.Write(Convert.FromBase64String(desired.Data));
            create.Flush(true);
            return;
        }
        using var file = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        using var memory = new MemoryStream();
        file.CopyTo(memory);
        // The file is re-read and compared through the same exclusive handle that then writes, so
        // no other process can open it between the check and the write.
        if (new SettingState(true, "File", Convert.ToBase64String(memory.ToArray()), Path.GetFullPath(path)) != expected)
            throw new IOException("Configuration changed after preview.");
        if (!desired.Exists) throw new InvalidOperationException("Deleting an existing configuration is not supported.");
        var bytes = Convert.FromBase64String(desired.Data);
        file.Position = 0;
        file.Write(bytes);
        // Truncation after writing from position 0 removes leftover bytes when the new content is
        // shorter than the old.
        file.SetLength(bytes.Length);
        file.Flush(true);
    }

    /// <summary>Replaces known INI lines while preserving unrelated formatting/comments.</summary>
    public static byte[] PatchExistingUtf8(byte[] original, string section, IReadOnlyDictionary<string, string> replacements)
    {
        var hasBom = original.AsSpan().StartsWith(new byte[] { 0xEF, 0xBB, 0xBF });
        // The decoder is created to throw on invalid UTF-8 rather than substitute characters, and
        // the BOM is removed before decoding.
        var text = new UTF8Encoding(false, true).GetString(original, hasBom ? 3 : 0, original.Length - (hasBom ? 3 : 0));
        // If any CRLF appears, the whole file is split and rejoined with CRLF; otherwise LF is
        // used.
        var newLine = text.Contains("\r\n") ? "\r\n" : "\n";
        var lines = text.Split(newLine);
        var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var inSection = false;
        for (var i = 0; i < lines.Length; i++)
        {
            var trimmed = lines[i].Trim();
            // Every section header resets the flag, so only lines under a header matching the
            // section name, ignoring case, are patched.
            if (trimmed.StartsWith('[') && trimmed.EndsWith(']')) inSection = trimmed[1..^1].Equals(section, StringComparison.OrdinalIgnoreCase);
            else if (inSection && !trimmed.StartsWith(';') && !trimmed.StartsWith('#'))
            {
                var equals = lines[i].IndexOf('=');
                if (equals >= 0)
                {
                    var key = lines[i][..equals].Trim();
                    if (replacements.TryGetValue(key, out var value))
                    {
                        if (!found.Add(key)) throw new InvalidDataException("Ambiguous duplicate key: " + key);
                        if (value.Contains('\r') || value.Contains('\n')) throw new InvalidDataException("INI value contains newline.");
                        // Text up to and including the first '=' is kept and the rest replaced;
                        // with value 60, "Fps = 30" becomes "Fps =60".
                        lines[i] = lines[i][..(equals + 1)] + value;
                    }
                }
            }
        }
        // Every requested key must already exist in the section; missing keys are never added.
        if (found.Count != replacements.Count) throw new InvalidDataException("Unknown schema: requested keys missing. Use the game's settings UI.");
        var patched = Encoding.UTF8.GetBytes(string.Join(newLine, lines));
        // A BOM that was present is written back in front of the patched bytes.
        return hasBom ? [.. new byte[] { 0xEF, 0xBB, 0xBF }, .. patched] : patched;
    }
}
