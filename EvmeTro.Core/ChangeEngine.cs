/*
 * Applies and reverts a set of named changes while recording each one in a JSON journal on disk,
 * and serializes callers across processes with an exclusive lock file next to the journal.
 * PlanAsync checks each change without the lock. ApplyAsync then re-checks every plan under the
 * lock, saves a Prepared entry before writing, verifies the write and marks the entry Applied. If
 * anything fails, it rolls back the entries added in that call, newest first. RestoreAsync walks
 * open entries newest first and marks any whose live value matches neither saved state as
 * Conflict, which ResolveAsync settles by keeping the current value or forcing the original. Each
 * status change is saved as soon as it happens.
 */
using System.Text.Json;

namespace EvmeTro.Core;

/// <summary>Cross-process journal-scoped engine that preserves concurrent entries.</summary>
public sealed class ChangeEngine(string journalPath, IEnumerable<IChange> changes, IEntitlements? entitlements = null)
{
    IEntitlements? _entitlements = entitlements;
    /// <summary>
    /// ToDictionary throws on two changes sharing a descriptor Id; lookups are case-sensitive.
    /// </summary>
    readonly Dictionary<string, IChange> _changes = changes.ToDictionary(c => c.Descriptor.Id, StringComparer.Ordinal);
    /// <summary>
    /// Resolved once so the journal and its lock file stay at the same location even if the working
    /// directory changes.
    /// </summary>
    readonly string _path = Path.GetFullPath(journalPath);
    public IReadOnlyCollection<IChange> Changes => _changes.Values;

    /// <summary>
    /// The lock lasts until the returned stream is disposed, so callers hold it with using. Because
    /// the lock is taken even within one process, Entries, RestoreAsync and ResolveAsync must be
    /// called one after another, never nested.
    /// </summary>
    FileStream Lock()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // FileShare.None makes a second open of the lock file fail with IOException, which is
        // rethrown with a user-facing message.
        try { return new FileStream(_path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException exception) { throw new IOException("Another EvmeTro operation is in progress. Try again when it finishes.", exception); }
    }

    JournalDocument Read()
    {
        // A missing journal reads as a new, empty document rather than an error.
        if (!File.Exists(_path)) return new();
        using var stream = File.OpenRead(_path);
        // Deserializing the JSON literal null yields null, which is rejected here instead of being
        // treated as an empty journal.
        var journal = JsonSerializer.Deserialize<JournalDocument>(stream, LocalJson.Options) ??
            throw new InvalidDataException("Journal is empty. Preserve it for recovery.");
        // Rejects schemas other than 1 or 2, entries lacking either saved state, and repeated
        // entry Ids; two entries with the same Id give a distinct count of 1 against an entry
        // count of 2.
        if (journal.Schema is < 1 or > 2 || journal.Entries.Any(entry => entry.Before is null || entry.After is null) ||
            journal.Entries.Select(entry => entry.Id).Distinct().Count() != journal.Entries.Count)
            throw new InvalidDataException("Journal format is invalid or newer than this recovery tool. No changes were made.");
        return journal;
    }

    /// <summary>
    /// Every save stamps schema 2, so a schema-1 journal is upgraded the first time it is written.
    /// </summary>
    void Save(JournalDocument journal) { journal.Schema = 2; LocalJson.WriteAtomic(_path, journal); }

    /// <summary>
    /// Holds the lock only while reading and returns an array copy, so the caller can enumerate it
    /// after the lock is released.
    /// </summary>
    public IReadOnlyList<JournalEntry> Entries()
    {
        using var guard = Lock();
        return Read().Entries.ToArray();
    }

    public ChangeDescriptor? Describe(string id) => _changes.TryGetValue(id, out var change) ? change.Descriptor : null;

    /// <summary>
    /// An entry whose change id is not registered counts as needing administrator rights, because
    /// of the fallback to true.
    /// </summary>
    public bool RestoreNeedsAdministrator(bool temporaryOnly = false, Guid? entryId = null) =>
        Entries().Any(e => e.Open && (!temporaryOnly || e.Temporary) && (entryId is null || e.Id == entryId) && (Describe(e.ChangeId)?.Administrator ?? true));

    /// <summary>
    /// Runs without the journal lock and takes no snapshot, so ApplyAsync re-checks everything.
    /// Duplicate ids are planned once. An unknown id aborts the whole plan. A failed check or read
    /// becomes an Unsupported plan carrying the exception message, while cancellation still
    /// propagates.
    /// </summary>
    public async Task<IReadOnlyList<ChangePlan>> PlanAsync(IEnumerable<string> ids, CancellationToken token = default)
    {
        var plans = new List<ChangePlan>();
        foreach (var id in ids.Distinct())
        {
            if (!_changes.TryGetValue(id, out var change)) throw new ArgumentException("Unknown operation: " + id);
            try
            {
                var (status, reason) = await change.CheckAsync(token);
                plans.Add(new(change.Descriptor, status, reason,
                    status == Support.Supported ? await change.ReadAsync(token) : null,
                    status == Support.Supported ? await change.DesiredAsync(token) : null));
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                plans.Add(new(change.Descriptor, Support.Unsupported, exception.Message, null, null));
            }
        }
        return plans;
    }

    public async Task<IReadOnlyList<string>> ApplyAsync(IEnumerable<ChangePlan> plans, bool temporary, Guid sessionId, CancellationToken token = default)
    {
        using var guard = Lock();
        var journal = Read();
        var added = new List<JournalEntry>();
        var results = new List<string>();
        try
        {
            foreach (var plan in plans)
            {
                // Checked inside the loop, so losing the entitlement partway through throws into
                // the catch block and rolls back changes already applied in this call.
                if (_entitlements is not null && !_entitlements.IsEnabled("tweaks"))
                    throw new UnauthorizedAccessException("A current EvmeTro licence is required to apply new changes. Restore remains available.");
                token.ThrowIfCancellationRequested();
                if (!_changes.TryGetValue(plan.Descriptor.Id, out var change)) throw new InvalidOperationException("Unknown change in plan.");
                // Plans that were unsupported at preview are reported and skipped without stopping
                // the others.
                if (plan.Support != Support.Supported || plan.Before is null || plan.After is null)
                {
                    results.Add(plan.Title + ": skipped — " + plan.Reason); continue;
                }
                var currentStatus = await change.CheckAsync(token);
                if (currentStatus.Status != Support.Supported)
                    throw new InvalidOperationException($"{plan.Title}: compatibility changed: {currentStatus.Reason}");
                var desired = await change.DesiredAsync(token);
                // The proposed value must be the same as at preview; otherwise the user would
                // apply something they never saw.
                if (desired != plan.After) throw new InvalidOperationException("Proposed value changed. Preview again.");
                var actual = await change.ReadAsync(token);
                // Takes the most recent open entry for this change id.
                var existing = journal.Entries.LastOrDefault(e => e.ChangeId == plan.Descriptor.Id && e.Open);
                if (existing is not null)
                {
                    // Re-applying is idempotent only when that entry is Applied and the live value
                    // equals both its After and the plan's After; any other open entry blocks the
                    // change.
                    if (existing.Status == EntryStatus.Applied && actual == existing.After && actual == plan.After)
                    { results.Add(plan.Title + ": already applied; original backup retained."); continue; }
                    throw new InvalidOperationException(plan.Title + ": an unresolved change exists. Restore or review it first.");
                }
                // Drift check: the live value must still equal the value captured at preview.
                if (actual != plan.Before)
                    throw new InvalidOperationException(plan.Title + ": current value changed after preview. Preview again.");
                if (actual == plan.After) { results.Add(plan.Title + ": already configured."); continue; }
                // A temporary request is honoured only for session-capable changes; otherwise the
                // change is applied persistently and the result text says so.
                var sessionOnly = temporary && change.Descriptor.SessionCapable;
                var entry = new JournalEntry { SessionId = sessionId, Temporary = sessionOnly,
                    ChangeId = plan.Descriptor.Id, Source = plan.Descriptor.Source, Before = actual,
                    After = plan.After, Status = EntryStatus.Prepared };
                journal.Entries.Add(entry);
                // The Prepared entry and its Before value are on disk before WriteAsync runs, so
                // an interrupted write still leaves a record to restore from.
                Save(journal);
                // Only entries created in this call are tracked for compensating rollback.
                added.Add(entry);
                await change.WriteAsync(actual, entry.After, token);
                // A read-back that differs from After throws, and the catch block then restores
                // this entry along with the others.
                if (await change.ReadAsync(token) != entry.After) throw new IOException("Verification failed: " + plan.Title);
                entry.Status = EntryStatus.Applied;
                Save(journal);
                results.Add(plan.Title + ": applied and verified" + (sessionOnly ? " for this session" : temporary ? " as a persistent change (cannot be session-only)" : "") +
                    (change.Descriptor.RestartRequired ? "; takes effect after restart" : "") + ".");
            }
        }
        catch (Exception exception)
        {
            // Undoes the most recent changes first and ignores the caller's token, so rollback
            // still runs when cancellation caused the failure.
            foreach (var entry in added.AsEnumerable().Reverse())
                await RestoreOne(journal, entry, CancellationToken.None);
            // Counts entries that remained open after rollback, such as conflicts or failed
            // restores; it is zero when the failure came before any write.
            var needingReview = added.Count(x => x.Open);
            throw new InvalidOperationException(
                $"Apply stopped: {exception.Message} Compensating rollback completed; {needingReview} change(s) need review in Restore.", exception);
        }
        return results;
    }

    /// <summary>
    /// Handles three cases. If the live value equals Before, the entry is marked Restored with no
    /// write. If it equals After, Before is written and verified. Otherwise the entry becomes a
    /// Conflict and later edits are left in place. Other failures become RollbackFailed;
    /// cancellation propagates without saving.
    /// </summary>
    async Task RestoreOne(JournalDocument journal, JournalEntry entry, CancellationToken token)
    {
        try
        {
            if (!_changes.TryGetValue(entry.ChangeId, out var change)) throw new InvalidOperationException("Operation unavailable in this recovery version.");
            var current = await change.ReadForRestoreAsync(entry.Before, entry.After, token);
            if (current == entry.Before) entry.Status = EntryStatus.Restored;
            else if (current != entry.After)
            {
                entry.Status = EntryStatus.Conflict;
                entry.Error = "Current value differs from both saved states. Later changes were preserved. Choose keep current value or restore original.";
                Save(journal);
                return;
            }
            else
            {
                await change.WriteAsync(entry.After, entry.Before, token);
                if (await change.ReadForRestoreAsync(entry.Before, entry.After, token) != entry.Before)
                    throw new IOException("Restoration verification failed.");
                entry.Status = EntryStatus.Restored;
            }
            // Clears any error left by an earlier failed attempt.
            entry.Error = null;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            entry.Status = EntryStatus.RollbackFailed;
            entry.Error = exception.Message;
        }
        Save(journal);
    }

    /// <summary>
    /// Reverse makes the restore go newest first. The return value is the whole journal, not just
    /// the entries touched.
    /// </summary>
    public async Task<IReadOnlyList<JournalEntry>> RestoreAsync(bool temporaryOnly = false, Guid? entryId = null, CancellationToken token = default)
    {
        using var guard = Lock();
        var journal = Read();
        foreach (var entry in journal.Entries.Where(e => e.Open && (!temporaryOnly || e.Temporary) &&
            (entryId is null || e.Id == entryId)).Reverse())
        {
            token.ThrowIfCancellationRequested();
            await RestoreOne(journal, entry, token);
        }
        return journal.Entries;
    }

    public async Task<JournalEntry> ResolveAsync(Guid entryId, bool keepCurrent, CancellationToken token = default)
    {
        using var guard = Lock();
        var journal = Read();
        // Read already rejects repeated Ids, so SingleOrDefault matches at most one entry.
        var entry = journal.Entries.SingleOrDefault(e => e.Id == entryId) ?? throw new ArgumentException("Journal entry not found.");
        // Entries that are no longer open are returned unchanged, which makes a repeated resolve
        // harmless.
        if (!entry.Open) return entry;
        if (keepCurrent)
        {
            // Keeping the current value writes nothing to the setting; only the journal records
            // the choice.
            entry.Status = EntryStatus.KeptCurrent;
            entry.Error = $"Current value kept by user choice at {DateTimeOffset.Now:yyyy-MM-dd HH:mm}.";
            Save(journal);
            return entry;
        }
        try
        {
            if (!_changes.TryGetValue(entry.ChangeId, out var change)) throw new InvalidOperationException("Operation unavailable in this recovery version.");
            var current = await change.ReadForRestoreAsync(entry.Before, entry.After, token);
            if (current != entry.Before)
            {
                // Unlike RestoreOne, this overwrites whatever value is live now, including later
                // edits, which is why it is offered only as an explicit choice.
                await change.WriteAsync(current, entry.Before, token);
                if (await change.ReadForRestoreAsync(entry.Before, entry.After, token) != entry.Before) throw new IOException("Restoration verification failed.");
            }
            entry.Status = EntryStatus.Restored; entry.Error = null;
        }
        catch (Exception exception) when (exception is not OperationCanceledException) { entry.Status = EntryStatus.RollbackFailed; entry.Error = exception.Message; }
        Save(journal);
        return entry;
    }

    /// <summary>
    /// First does an ordinary restore, then re-reads the journal and resolves every entry still
    /// open, newest first, using the same keep-or-restore choice for all of them. Each step takes
    /// and releases the lock separately.
    /// </summary>
    public async Task<IReadOnlyList<JournalEntry>> RestoreAllResolvingAsync(bool keepConflicts, CancellationToken token = default)
    {
        await RestoreAsync(token: token);
        foreach (var entry in Entries().Where(e => e.Open).ToArray().Reverse())
            await ResolveAsync(entry.Id, keepConflicts, token);
        return Entries();
    }
}
