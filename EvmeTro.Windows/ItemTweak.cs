using System.ComponentModel;
using EvmeTro.Core;

namespace EvmeTro.Windows;

/// <summary>A change composed of an ordered list of setting items, with an optional check and cleanup.</summary>
/// <param name="descriptor">Catalog descriptor for this change.</param>
/// <param name="items">Items in the order used by the composite state.</param>
/// <param name="check">Optional check formula; omitted checks permit the change.</param>
/// <param name="afterWrite">Optional cleanup that runs only after the write succeeded.</param>
public class ItemTweak(ChangeDescriptor descriptor, IReadOnlyList<SettingItem> items, Func<(Support, string)>? check = null, Action? afterWrite = null) : IPrivilegedChange
{
    /// <summary>Returns the catalog metadata.</summary>
    public ChangeDescriptor Descriptor => descriptor;

    /// <summary>Requires Windows 11 and then uses the check callback, or reports support when none is given.</summary>
    /// <param name="token">Cancellation token accepted for the protocol.</param>
    /// <returns>The support level and explanation.</returns>
    public virtual Task<(Support Status, string Reason)> CheckAsync(CancellationToken token)
    {
        // Build 22000 is the minimum; below it the check callback never runs. With no callback the
        // change reports Supported.
        return Task.FromResult(OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000, 0)
            ? check?.Invoke() ?? (Support.Supported, "Available on this Windows build.") : (Support.Unsupported, "Windows 11 required."));
    }

    /// <summary>Reads every part in item order.</summary>
    /// <param name="token">Cancellation token checked before the local read begins.</param>
    /// <returns>The composite current state.</returns>
    public Task<SettingState> ReadAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        return Task.FromResult(Read());
    }

    private SettingState Read() => CompositeState.Create(descriptor.Id, items.Select(i => i.Read()));

    /// <summary>Gives each item its current state and composes the desired state.</summary>
    /// <param name="token">Cancellation token accepted for the protocol.</param>
    /// <returns>The composite desired state.</returns>
    public Task<SettingState> DesiredAsync(CancellationToken token)
    {
        // Each item reads its own current state, so the desired value is built from live values
        // and not from an earlier preview.
        return Task.FromResult(CompositeState.Create(descriptor.Id, items.Select(i => i.Desired(i.Read()))));
    }

    /// <summary>Uses the privileged broker for administrator changes and writes locally otherwise.</summary>
    /// <param name="expected">Preview state that must still be current for this scope.</param>
    /// <param name="desired">Generic desired composite state for this catalog entry.</param>
    /// <param name="token">Cancellation token forwarded unchanged by both write paths.</param>
    /// <returns>A task that completes only after every value is either written or rolled back.</returns>
    public Task WriteAsync(SettingState expected, SettingState desired, CancellationToken token)
    {
        // Changes marked Administrator always go through Elevation, even when the caller could
        // write locally.
        return descriptor.Administrator ? Elevation.WriteAsync(this, expected, desired, token) : WriteLocalAsync(expected, desired, token);
    }

    /// <summary>Validates the desired state, checks the preview is still current, writes changed items and rolls back on failure.</summary>
    /// <param name="expected">Preview state that must still be current for this scope.</param>
    /// <param name="desired">Generic desired composite state for this catalog entry.</param>
    /// <param name="token">Cancellation token checked before the write begins.</param>
    /// <returns>A task that completes only after every value is either written or rolled back.</returns>
    public Task WriteLocalAsync(SettingState expected, SettingState desired, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // The desired state has to belong to this entry before it is parsed.
        if (desired.Scope != descriptor.Id) throw new InvalidDataException("Operation target mismatch.");
        IReadOnlyList<StatePart> parts = CompositeState.Parse(desired);
        // Parts are matched to items by position, so the count and the order of keys must match
        // the catalog exactly.
        if (parts.Count != items.Count || parts.Zip(items).Any(p => p.First.Key != p.Second.Key)) throw new InvalidDataException("Operation values do not match the catalog definition.");
        // The whole composite is compared before any write; a single differing value aborts with
        // nothing written.
        if (Read() != expected) throw new IOException(descriptor.Title + ": current values changed after preview. No write performed.");
        List<(SettingItem Item, StatePart Current, StatePart Desired)> written = [];
        try
        {
            foreach ((SettingItem item, StatePart want) in items.Zip(parts))
            {
                StatePart current = item.Read();
                // Items already at the wanted value are skipped and are not recorded for rollback.
                if (current == want) continue;
                item.Write(current, want);
                written.Add((item, current, want));
            }
        }
        catch
        {
            // Rollback runs newest first and writes each item back from want to current. IO,
            // access and Win32 errors during rollback are swallowed so the original exception can
            // be rethrown.
            foreach ((SettingItem item, StatePart current, StatePart want) in written.AsEnumerable().Reverse())
                try { item.Write(want, current); } catch (Exception rollback) when (rollback is IOException or UnauthorizedAccessException or Win32Exception) { }
            throw;
        }
        // Cleanup runs only when every item succeeded, never after a rollback.
        afterWrite?.Invoke();
        return Task.CompletedTask;
    }
}
