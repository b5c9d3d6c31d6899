using System.Text.Json.Serialization;

namespace EvmeTro.Core;

/// <summary>One saved value of a setting: a value record, compared with == and copied with with.</summary>
public sealed record SettingState(bool Exists, string Kind, string Data, string Scope);

/// <summary>What the catalog says about one change; Category groups it on screen and Profiles places it in profiles.</summary>
public sealed record ChangeDescriptor(
    string Id, string Title, string Description, string Source, string Tradeoff,
    bool Reversible, bool StartsProcess, Risk Risk, bool Administrator, string Category,
    ProfileSet Profiles, string Technical, bool RestartRequired = false, string Group = "",
    bool SessionCapable = true, bool Hidden = false);

public interface IChange
{
    ChangeDescriptor Descriptor { get; }
    Task<(Support Status, string Reason)> CheckAsync(CancellationToken token);
    Task<SettingState> ReadAsync(CancellationToken token);
    Task<SettingState> DesiredAsync(CancellationToken token);
    Task WriteAsync(SettingState expected, SettingState desired, CancellationToken token);
    /// <summary>Reads the current state for a restore of the entry saved with these two states.</summary>
    Task<SettingState> ReadForRestoreAsync(SettingState before, SettingState after, CancellationToken token) => ReadAsync(token);
}

/// <summary>A change that needs administrator rights and can be written by the elevated process itself.</summary>
public interface IPrivilegedChange : IChange
{
    Task WriteLocalAsync(SettingState expected, SettingState desired, CancellationToken token);
}

public sealed record ChangePlan(ChangeDescriptor Descriptor, Support Support, string Reason, SettingState? Before, SettingState? After)
{
    public string Title => Descriptor.Title;
    /// <summary>Supported and would change something on this PC.</summary>
    public bool Actionable => Support == Support.Supported && Before is not null && After is not null && Before != After;
}

public sealed class JournalDocument
{
    public int Schema { get; set; } = 2;
    public List<JournalEntry> Entries { get; set; } = [];
}

public sealed class JournalEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid SessionId { get; set; }
    public bool Temporary { get; set; }
    public string ChangeId { get; set; } = "";
    public string Source { get; set; } = "";
    public SettingState Before { get; set; } = null!;
    public SettingState After { get; set; } = null!;
    public EntryStatus Status { get; set; }
    public string? Error { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>Still in effect, or waiting for a keep-or-restore decision.</summary>
    [JsonIgnore] public bool Open => Status is EntryStatus.Prepared or EntryStatus.Applied or EntryStatus.Conflict or EntryStatus.RollbackFailed;
}
