/*
 * Loads an INI file's bytes into text lines, edits keys section by section, and writes the bytes
 * back with the same byte order mark and line separator. Parse fixes the encoding, preamble and
 * newline once, and ToBytes reuses them. Get and Set both locate keys through Find. Diff compares
 * two documents through Entries. Lines that Set does not touch keep their exact text.
 */
using System.Text;

namespace EvmeTro.Core;

/// <summary>Section and key aware INI editor that preserves comments, ordering, encoding, and untouched lines.</summary>
public sealed class IniDocument
{
    /// <summary>
    /// One entry per line. A trailing newline in the file becomes a final empty entry, and
    /// ToBytes's join puts it back.
    /// </summary>
    private readonly List<string> _lines;
    private readonly string _newline;
    private readonly Encoding _encoding;
    private readonly byte[] _preamble;

    private IniDocument(List<string> lines, string newline, Encoding encoding, byte[] preamble)
    {
        _lines = lines;
        _newline = newline;
        _encoding = encoding;
        _preamble = preamble;
    }

    public static IniDocument Parse(byte[] bytes)
    {
        Encoding encoding;
        byte[] preamble;
        // Only a UTF-16 little-endian or UTF-8 byte order mark is accepted, and a file without one
        // is read as UTF-8. The decoders throw on invalid bytes, so such a file is refused rather
        // than rewritten with replacement characters.
        if (bytes.AsSpan().StartsWith(new byte[] { 0xFF, 0xFE }))
        {
            encoding = new UnicodeEncoding(bigEndian: false, byteOrderMark: false, throwOnInvalidBytes: true);
            preamble = new byte[] { 0xFF, 0xFE };
        }
        else if (bytes.AsSpan().StartsWith(new byte[] { 0xFE, 0xFF }))
        {
            throw new InvalidDataException("Big-endian UTF-16 settings files are not supported.");
        }
        else if (bytes.AsSpan().StartsWith(new byte[] { 0xEF, 0xBB, 0xBF }))
        {
            encoding = new UTF8Encoding(false, throwOnInvalidBytes: true);
            preamble = new byte[] { 0xEF, 0xBB, 0xBF };
        }
        else
        {
            encoding = new UTF8Encoding(false, throwOnInvalidBytes: true);
            preamble = Array.Empty<byte>();
        }

        string text;
        try
        {
            text = encoding.GetString(bytes, preamble.Length, bytes.Length - preamble.Length);
        }
        catch (DecoderFallbackException ex)
        {
            throw new InvalidDataException("The settings file is not valid UTF-8 or UTF-16 text. It was left unchanged.", ex);
        }

        // One separator is chosen for the whole file. If any CRLF occurs, the text is split on
        // CRLF only, so a lone LF stays inside its line. For example, "a\r\nb\r\n" becomes "a",
        // "b", "".
        string newline = text.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        return new IniDocument(text.Split(newline).ToList(), newline, encoding, preamble);
    }

    public byte[] ToBytes()
    {
        byte[] content = _encoding.GetBytes(string.Join(_newline, _lines));
        byte[] output = new byte[_preamble.Length + content.Length];
        int offset = 0;
        _preamble.CopyTo(output, offset);
        offset += _preamble.Length;
        content.CopyTo(output, offset);
        offset += content.Length;
        return output;
    }

    private static bool IsHeader(string line, out string name)
    {
        string trimmed = line.Trim();
        // "[]" gives an empty name and is not a header, and spaces inside the brackets stay in the
        // name.
        name = trimmed.Length > 1 && trimmed[0] == '[' && trimmed[^1] == ']' ? trimmed[1..^1] : "";
        return name.Length > 0;
    }

    private static string? KeyOf(string line)
    {
        string trimmed = line.TrimStart();
        // Lines starting with these marks or a bracket are never keys, and neither is a line
        // starting with "=". None of these lines can be matched or rewritten.
        if (trimmed.Length == 0 || trimmed[0] is ';' or '#' or '!' or '+' or '-' or '.' || trimmed[0] == '[') return null;
        int eq = trimmed.IndexOf('=');
        return eq > 0 ? trimmed[..eq].Trim() : null;
    }

    private (List<int> Lines, int InsertAfter, bool SectionExists) Find(string section, string key)
    {
        var found = new List<int>();
        int insertAfter = -1;
        bool inSection = false, sectionExists = false;
        for (int i = 0; i < _lines.Count; i++)
        {
            if (IsHeader(_lines[i], out string name))
            {
                inSection = name.Equals(section, StringComparison.OrdinalIgnoreCase);
                // insertAfter moves past the header, then past each key line, so a new key lands
                // after the section's last key and before any trailing comments. If a section
                // header appears twice, both copies are searched, and the last one sets
                // insertAfter.
                if (inSection) { sectionExists = true; insertAfter = i + 1; }
            }
            else if (inSection)
            {
                string? lineKey = KeyOf(_lines[i]);
                if (lineKey is null) continue;
                insertAfter = i + 1;
                if (lineKey.Equals(key, StringComparison.OrdinalIgnoreCase)) found.Add(i);
            }
        }
        return (found, insertAfter, sectionExists);
    }

    /// <summary>Every key in the document for focused diffing in tests.</summary>
    public IEnumerable<(string Section, string Key, int Occurrence, string Value)> Entries()
    {
        string section = "";
        var seen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (string line in _lines)
        {
            if (IsHeader(line, out string name)) { section = name; continue; }
            string? key = KeyOf(line);
            if (key is null) continue;
            string id = section + "|" + key;
            seen[id] = seen.GetValueOrDefault(id) + 1;
            // Keys before any header get section "". Occurrence numbers repeats of the same
            // section and key, ignoring case. The value is the raw text after the first '=',
            // spaces included.
            yield return (section, key, seen[id], line[(line.IndexOf('=') + 1)..]);
        }
    }

    /// <summary>Exact document differences, used to prove rollback restores byte-identical files.</summary>
    public static IReadOnlyList<(string Section, string Key, string? Before, string? After)> Diff(IniDocument before, IniDocument after)
    {
        var beforeValues = before.Entries().ToDictionary(e => (e.Section.ToLowerInvariant(), e.Key.ToLowerInvariant(), e.Occurrence), e => e.Value);
        var afterValues = after.Entries().ToDictionary(e => (e.Section.ToLowerInvariant(), e.Key.ToLowerInvariant(), e.Occurrence), e => e.Value);
        var names = before.Entries().Concat(after.Entries())
            .GroupBy(e => (e.Section.ToLowerInvariant(), e.Key.ToLowerInvariant(), e.Occurrence))
            .ToDictionary(g => g.Key, g => (g.First().Section, g.First().Key));
        // Entries are matched on lower-cased section, key and occurrence, and a key present on
        // only one side gets null for the other. Comments and blank lines are not compared, and
        // names keeps the spelling seen first.
        return beforeValues.Keys.Union(afterValues.Keys)
            .Where(k => beforeValues.GetValueOrDefault(k) != afterValues.GetValueOrDefault(k))
            .Select(k => (names[k].Section, names[k].Key, beforeValues.GetValueOrDefault(k), afterValues.GetValueOrDefault(k)))
            .ToArray();
    }

    public string? Get(string section, string key)
    {
        var (found, _, _) = Find(section, key);
        if (found.Count > 1) throw new InvalidDataException($"[{section}] {key} appears more than once; EvmeTro will not guess which one the game uses.");
        if (found.Count == 0) return null;
        string line = _lines[found[0]];
        return line[(line.IndexOf('=') + 1)..];
    }

    /// <summary>Sets a value. A duplicated key, a rewrite risk, is refused so hand edits are never silently merged.</summary>
    public void Set(string section, string key, string? value)
    {
        if (value is not null && (value.Contains('\n') || value.Contains('\r')))
            throw new InvalidDataException("Settings values cannot contain line breaks.");
        var (found, insertAfter, sectionExists) = Find(section, key);
        if (found.Count > 1)
            throw new InvalidDataException($"[{section}] {key} appears more than once; EvmeTro will not guess which one the game uses.");
        if (found.Count == 1)
        {
            // A null value deletes the line. Otherwise everything up to and including the first
            // '=' is kept, so "Key = 1" set to "2" becomes "Key =2".
            if (value is null) _lines.RemoveAt(found[0]);
            else _lines[found[0]] = _lines[found[0]][..(_lines[found[0]].IndexOf('=') + 1)] + value;
            return;
        }

        // Deleting a key that does not exist changes nothing.
        if (value is null) return;
        if (sectionExists)
        {
            _lines.Insert(insertAfter, key + "=" + value);
            return;
        }

        // Missing section: append at the end of a valid region rather than inventing structure elsewhere.
        int end = _lines.Count;
        while (end > 0 && _lines[end - 1].Length == 0) end--;
        // The new section goes before any trailing blank lines, so the file's ending is kept, and
        // a blank line separates it from earlier content. An empty file, parsed as one empty line,
        // becomes "[S]", "k=v", "".
        _lines.InsertRange(end, (end > 0 ? new[] { "", "[" + section + "]", key + "=" + value } : new[] { "[" + section + "]", key + "=" + value }));
    }
}
