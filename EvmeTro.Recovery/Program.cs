/*
 * Runs an offline recovery tool: it picks one mode from the command line, restores settings
 * recorded by the engine's journal, and reports what is still outstanding through its exit code.
 * When a mode needs administrator rights, the process relaunches itself elevated with --no-elevate
 * appended, and the parent returns the child's exit code unless interactive mode goes on to list
 * and ask. Exit codes are 0 when nothing is left, 3 when entries still need a decision, 2 for bad
 * arguments and 1 for any exception.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvmeTro.Core;
using EvmeTro.Windows;
using EvmeTro.Recovery;

// These are compared with the dialog results of the Yes and No buttons.
const int IdYes = 6;
const int IdNo = 7;

try
{
var interactive = args.Contains("--interactive");
if (interactive && Dialog.MessageBox(0,
    "Restore all settings changed by EvmeTro? Later user or application changes are kept and listed so you can decide.",
    "EvmeTro offline recovery", 0x24) != IdYes) return 0;
// Replacing args drops any other flags, so an elevated relaunch from here receives only
// --restore-all and --no-elevate.
if (interactive) args = ["--restore-all"];
if (args.Contains("--inventory"))
{
    var inventory = await new InventoryService().CaptureAsync();
    Console.WriteLine(JsonSerializer.Serialize(inventory, LocalJson.Options));
    return 0;
}
var engine = AppPaths.Engine();
var noElevate = args.Contains("--no-elevate");
// A null result means "carry on in this process": elevation is disabled, already held, not needed,
// or declined. Otherwise it is the elevated child's exit code.
async Task<int?> requestAdministratorAsync(bool temporaryOnly, Guid? entry = null)
{
    if (noElevate || Elevation.IsElevated || !engine.RestoreNeedsAdministrator(temporaryOnly, entry)) return null;
    try { return await Elevation.RelaunchElevatedAsync([.. args, "--no-elevate"]); }
    catch (ElevationDeclinedException) { return null; }
}
// With --restore-all, clock recovery runs only when a journal exists and its state is not
// Restored; a null journal fails the pattern.
if (args.Contains("--restore-clock") || (args.Contains("--restore-all") && ClockTrialManager.ReadJournal() is { State: not ClockTrialState.Restored }))
{
    if (!Elevation.IsElevated)
    {
        if (noElevate) throw new UnauthorizedAccessException("Clock recovery requires administrator approval.");
        var clockCode = await Elevation.RelaunchElevatedAsync([.. args, "--no-elevate"]);
        // The elevated child also ran the rest of --restore-all, so interactive mode only goes on
        // to list and ask below.
        if (!interactive || clockCode is not (0 or 3)) return clockCode;
        // Empty args pass every mode branch and the usage check, so control reaches the listing
        // and dialogs.
        args = [];
    }
    else { ClockTrialManager.Recover(); Console.WriteLine("GPU clock recovery checked. No overclock was applied."); if (args.Contains("--restore-clock")) return 0; }
}
if (args.Contains("--recover-startup"))
{
    // Restoring is skipped while the watcher or the game is still running, so a live session is
    // not undone at startup.
    if (!SessionWatch.IsRunning() && !FortniteProvider.IsRunning() && engine.Entries().Any(e => e.Open && e.Temporary))
    {
        if (!noElevate && !Elevation.IsElevated && engine.RestoreNeedsAdministrator(true))
            Dialog.MessageBox(0, "EvmeTro is restoring settings from a gaming session that was interrupted (for example by a crash or power loss). Windows will ask for administrator approval to restore system settings.", "EvmeTro session recovery", 0x40);
        if (await requestAdministratorAsync(true) is { } startupCode) return startupCode;
        await engine.RestoreAsync(true);
        SessionWatch.Disarm();
    }
    return 0;
}
if (args.Contains("--watch-session"))
{
    Mutex sessionMutex;
    bool created;
    // The named mutex admits a single watcher. If it already exists or cannot be opened, this
    // process exits quietly.
    try { sessionMutex = new Mutex(false, SessionWatch.MutexName, out created); }
    catch (UnauthorizedAccessException) { return 0; }
    using var mutex = sessionMutex;
    if (!created) return 0;
    var purged = false;
    // A false result returns without restoring or disarming. The purge callback works at most once
    // per process because of the purged flag.
    if (!await SessionWatch.WatchAsync(
        () => File.Exists(AppPaths.SessionMarker),
        FortniteProvider.IsRunning,
        SessionWatch.WaitForGameExitAsync,
        () => DateTimeOffset.UtcNow,
        Task.Delay,
        () =>
        {
            if (purged || !Elevation.IsElevated || SessionWatch.Marker() is not { PurgeStandby: true }) return;
            purged = true;
            try { Memory.PurgeStandbyList(); }
            catch (Win32Exception) { }
        })) return 0;
    try
    {
        // Errors reading or checking the log are swallowed, so verification never blocks the
        // restore below.
        var report = FortniteLog.Read(FortniteLog.LatestPath, 40_000);
        if (report is not null) FortniteVerifier.Check(engine, report);
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException) { }
    // A brief file lock (copy/scanner) retries here; write failures propagate
    // and keep the marker for the next orphan recovery.
    var attempt = 0;
    // Up to 12 IOException retries, 5 seconds apart, make 13 attempts. A 13th IOException reaches
    // the outer catch, which gives exit 1 with the marker kept.
    while (true)
        try
        {
            // The elevated child gets only the session-restore flags, so the clock and
            // verification steps in this branch are not repeated there; if approval is declined,
            // restore runs unelevated for whatever this process can still write. A failed child's
            // exit code is returned before Disarm, so the marker stays for the next orphan recovery.
            if (!Elevation.IsElevated && engine.RestoreNeedsAdministrator(true))
            {
                var declined = false;
                // A child exit of 0 or 3 falls through to break and Disarm; any other code is
                // returned.
                try { if (await Elevation.RelaunchElevatedAsync(["--restore-session", "--no-elevate"]) is not (0 or 3) and var failed) return failed; }
                catch (ElevationDeclinedException) { declined = true; }
                if (declined) await engine.RestoreAsync(true);
                break;
            }
            await engine.RestoreAsync(true);
            break;
        }
        catch (IOException) when (attempt < 12) { await Task.Delay(TimeSpan.FromSeconds(5)); attempt++; }
    SessionWatch.Disarm();
    return 0;
}
// A trailing --on-conflict with no value yields null and behaves like a plain restore.
string? onConflict = args.SkipWhile(a => a != "--on-conflict").Skip(1).FirstOrDefault();
if (onConflict is not (null or "keep" or "restore")) { Console.Error.WriteLine("--on-conflict must be keep or restore."); return 2; }
if (args.Contains("--restore-all"))
{
    // After an elevated child has restored, interactive mode goes on to the dialogs below, which
    // read the journal the child left.
    if (await requestAdministratorAsync(false) is { } code) { if (!interactive || code is not (0 or 3)) return code; }
    else
    {
        // keep resolves conflicts in favour of current values, restore in favour of saved ones.
        // The power plan is deleted only when this process itself did the restore.
        if (onConflict is null) await engine.RestoreAsync();
        else await engine.RestoreAllResolvingAsync(onConflict == "keep");
        SessionWatch.Disarm();
        if (args.Contains("--uninstall")) PowerPlanTweak.DeletePlan();
    }
}
else if (args.Contains("--restore-session"))
{
    if (await requestAdministratorAsync(true) is { } code) return code;
    await engine.RestoreAsync(true);
    SessionWatch.Disarm();
}
else if (args.Length >= 2 && args[0] == "--undo" && Guid.TryParse(args[1], out var entry))
{
    if (await requestAdministratorAsync(false, entry) is { } code) return code;
    await engine.RestoreAsync(entryId: entry);
}
else if (args.Length >= 3 && args[0] == "--resolve" && Guid.TryParse(args[1], out var conflict) && args[2] is "keep" or "restore")
{
    // Only restore asks for elevation; keep resolves in this process.
    if (args[2] == "restore" && await requestAdministratorAsync(false, conflict) is { } code) return code;
    await engine.ResolveAsync(conflict, args[2] == "keep");
}
else if (args.Length != 0 && !args.Contains("--list"))
{ Console.Error.WriteLine("Usage: EvmeTro.Recovery [--list | --restore-all [--on-conflict keep|restore] | --restore-session | --undo GUID | --resolve GUID keep|restore | --inventory]"); return 2; }
var entries = engine.Entries();
foreach (var entry in entries) Console.WriteLine($"{entry.Id}  {entry.ChangeId}  {entry.Status}  {entry.Error}");
Console.WriteLine("Journal: " + AppPaths.Journal);
// These statuses count as needing a decision and drive exit code 3.
var outstanding = entries.Where(e => e.Status is EntryStatus.Prepared or EntryStatus.Conflict or EntryStatus.RollbackFailed).ToArray();
if (interactive && outstanding.Length != 0)
{
    var keepOrRestore = Dialog.MessageBox(
        0,
        $"{outstanding.Length} setting(s) were changed by you or another app after EvmeTro optimized them, or could not be restored.\n\nYes: keep the current values (recommended).\nNo: put back the values saved before EvmeTro changed them.\nCancel: decide later in EvmeTro.",
        "EvmeTro offline recovery",
        0x23);
    if (keepOrRestore is IdYes or IdNo)
    {
        // Every outstanding entry gets the same choice. The journal is then re-read, so entries
        // that still fail are counted again.
        foreach (var item in outstanding) await engine.ResolveAsync(item.Id, keepOrRestore == IdYes);
        outstanding = engine.Entries().Where(static e => e.Status is EntryStatus.Prepared or EntryStatus.Conflict or EntryStatus.RollbackFailed).ToArray();
    }
}
if (interactive) Dialog.MessageBox(0,
    $"Recovery checked. {outstanding.Length} setting(s) still need a decision. Open EvmeTro Restore and diagnostics for details.\n\nJournal: {AppPaths.Journal}",
    "EvmeTro offline recovery",
    0x40);
// For example, two entries left unresolved after Cancel give exit code 3.
return outstanding.Length == 0 ? 0 : 3;
}
catch (Exception ex) { Console.Error.WriteLine("Recovery stopped without overwriting unknown state: " + ex.Message); return 1; }
