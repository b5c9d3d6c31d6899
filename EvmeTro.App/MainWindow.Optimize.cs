/*
 * Drives the optimize tab of the main window. Picking a profile ticks rows, and CheckAll plans
 * every row on a background task and refreshes each row's status. UpdateSummary turns the row
 * states into counts and button text. Optimize collects the ticked actionable ids for
 * ApplyChanges, which replans, separates game plans from Windows plans, confirms with the user,
 * gets Windows permission if needed, arms the session watcher, applies both groups and rechecks.
 * The session helpers report, recover and end temporary changes, all judged from journal entries
 * that are Open and Temporary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using EvmeTro.Core;
using EvmeTro.Windows;

namespace EvmeTro.App;

public partial class MainWindow : Window
{
    private void SelectProfile()
    {
        // Returns early while ProfileText is null, leaving every row's tick as it was.
        if (ProfileText is null) return;
        var (_, set, note) = Profile;
        ProfileText.Text = note;
        // With ProfileSet.None the existing ticks are kept, so the user can hand-pick rows; any
        // other set reticks every row from InProfile.
        if (set != ProfileSet.None)
            foreach (var row in _rows)
                row.Include = InProfile(row, set);
        // The purge box is ticked only for Competitive or Extreme, and the game-session box only
        // for Extreme; other profiles clear both.
        PurgeBox.IsChecked = set is ProfileSet.Competitive or ProfileSet.Extreme;
        FortniteSessionBox.IsChecked = set == ProfileSet.Extreme;
        UpdateSummary();
    }

    /// <summary>
    /// A row belongs when its descriptor's profile flags overlap the set, unless the benchmark
    /// document marks its effect OffByDefault. A missing effect entry counts as not off. For
    /// example, flags Competitive|Extreme against Extreme give a nonzero mask, so the row is
    /// included.
    /// </summary>
    private bool InProfile(ChangeRow row, ProfileSet set) =>
        (row.Descriptor.Profiles & set) != 0 &&
        _benchmarks.Document.Effects.GetValueOrDefault(row.Id)?.OffByDefault != true;

    private void UpdateSummary()
    {
        if (PlanSummary is null) return;
        var selected = _rows.Where(r => r.Include).ToArray();
        var actionable = selected.Where(r => r.Actionable).ToArray();
        // Status is matched by exact text for "Already set" and by prefix for anything starting
        // "Applied".
        var already = selected.Count(r => r.Status == "Already set");
        var applied = selected.Count(r => r.Status.StartsWith("Applied"));
        // "not available here" is what remains after subtracting actionable, already-set and
        // applied rows from the selected ones. Until the check finishes, only a placeholder is
        // shown.
        PlanSummary.Text = _checked
            ? $"{selected.Length} selected · {actionable.Length} will change · {already} already set{(applied > 0 ? $" · {applied} applied" : "")} · {selected.Length - actionable.Length - already - applied} not available here. Hover a change for details."
            : "Checking each setting on this PC…";
        // Every profile except the last gets its own actionable count; the last slot instead shows
        // all actionable rows. With four profiles, slots 0–2 are filtered and slot 3 is the total.
        for (var i = 0; i < Profiles.Length - 1; i++)
            ProfileCounts[i].Text = _checked
                ? $"{_rows.Count(r => r.Actionable && InProfile(r, Profiles[i].Set))} CHANGES FOR THIS PC"
                : "";
        ProfileCounts[^1].Text = _checked ? $"{_rows.Count(r => r.Actionable)} AVAILABLE" : "";
        // Optimizing is possible only after the check and while no operation is busy.
        OptimizeButton.IsEnabled = !_busy && _checked;
        OptimizeLabel.Text = _busy && _checked ? "WORKING…" : "OPTIMIZE";
        // The approval note appears when any actionable row needs admin and the process isn't
        // elevated, since permission is requested once for the whole batch.
        OptimizeSub.Text = _checked
            ? _busy
                ? "Hang tight"
                : actionable.Length > 0
                    ? $"{actionable.Length} change{(actionable.Length == 1 ? "" : "s")}{(actionable.Any(r => r.IsAdmin) && !Elevation.IsElevated ? " · 1 Windows approval" : "")}"
                    : "Nothing left to change here"
            : "Checking your PC…";
    }

    // ------ Inventory ------

    private async Task LoadInventory()
    {
        // With no current operation, a default token is used, which can't be cancelled.
        _inventory = await new InventoryService().CaptureAsync(_operation?.Token ?? default);
        HardwareList.ItemsSource = _inventory.Items;
        RefreshOverclockHardware();
        var caps = _inventory.Capabilities.ToList();
        // Game capabilities are appended to a copy of the inventory's capability list, so
        // _inventory.Capabilities itself is not changed.
        caps.AddRange(await new FortniteProvider().InspectAsync(default));
        CapabilityList.ItemsSource = caps;
        InventorySummary.Text = $"{_inventory.Os} · {_inventory.Architecture} · {(_inventory.Compatible ? "supported" : "unsupported — changes are disabled")} · {(_inventory.Laptop == true ? "laptop" : _inventory.Laptop == false ? "desktop" : "form factor unknown")} on {(_inventory.OnAc == true ? "AC power" : _inventory.OnAc == false ? "battery" : "unknown power")}";

        // Prefers the display whose name ends in "(main)", falling back to the first display of
        // any kind.
        var display = _inventory.Items.FirstOrDefault(i => i.Category == "Display" && i.Name.EndsWith("(main)")) ?? _inventory.Items.FirstOrDefault(i => i.Category == "Display");
        var ram = _inventory.Items.FirstOrDefault(i => i.Category == "System")?.Details;
        PcChips.Children.Clear();
        Chip("\uE950", _inventory.Items.FirstOrDefault(i => i.Category == "CPU")?.Name ?? "CPU unknown");
        foreach (var gpu in _inventory.Items.Where(i => i.Category == "GPU")) Chip("\uE7F8", gpu.Name);
        // The display chip shows only the first " · " segment of its details, with "Current "
        // removed.
        if (display != null) Chip("\uE7F4", display.Details.Split(" · ")[0].Replace("Current ", ""));
        if (ram != null) Chip(Symbols.RAM, ram);
        Chip("\uE770", _inventory.Os.Split(" · ")[0].Replace("Microsoft ", "") + (_inventory.OnAc == false ? " · on battery" : ""));

        GameVersionBox.Text = FortniteProvider.Inspect().Version;
        foreach (var warning in _inventory.Warnings) Log(warning);
    }

    private async Task CheckAll()
    {
        var token = _operation?.Token ?? default;
        // The journal keeps only the last open entry per change id, so each row is refreshed
        // against its most recent open entry.
        var plans = await Task.Run(() => _engine.PlanAsync(_rows.Select(r => r.Id), token), token);
        var journal = _engine.Entries().Where(e => e.Open).GroupBy(e => e.ChangeId).ToDictionary(g => g.Key, g => g.Last());
        foreach (var plan in plans)
        {
            // First throws if a plan comes back for an id that has no row.
            var row = _rows.First(r => r.Id == plan.Descriptor.Id);
            row.Plan = plan;
            row.Refresh(journal.GetValueOrDefault(row.Id));
            row.Effect = _benchmarks.Document.Effects.GetValueOrDefault(row.Id)?.Text ?? "Not measured yet";
        }
        // Runs only after every row has its plan, because the summary, the session banner and the
        // journal view all read row or journal state.
        UpdateSummary();
        RefreshSession();
        RefreshJournalData();
    }

    private async void RefreshPlan(object sender, RoutedEventArgs e) => await Run(async () =>
    {
        await CheckAll();
        Notify(Kind.Success, "Checked every setting again.");
    });

    private void SelectNone(object sender, RoutedEventArgs e)
    {
        // Switches the profile selector to Custom, then unticks every row.
        ProfileCustom.IsChecked = true;
        foreach (var row in _rows) row.Include = false;
    }

    private async void Optimize(object sender, RoutedEventArgs e) => await Run(async () =>
    {
        var ids = _rows.Where(r => r.Include && r.Actionable).Select(r => r.Id).ToArray();
        // When no ticked row is actionable, the message tells apart "ticked but nothing to do"
        // from "nothing ticked".
        if (ids.Length == 0)
        {
            Notify(Kind.Info, _rows.Any(r => r.Include)
                ? "Everything selected is already set (or not available) on this PC, so there's nothing to change. Pick another profile or tick more changes below."
                : "Nothing is ticked. Pick a profile or tick some changes below first.");
            return;
        }
        await ApplyChanges(ids);
    });

    /// <summary>
    /// Returns true only after changes were applied. It returns false on a declined dialog, a
    /// running game with only game changes, or nothing left to do. The licence and compatibility
    /// checks throw before anything is planned.
    /// </summary>
    private async Task<bool> ApplyChanges(IReadOnlyList<string> ids)
    {
        LicenseSession.Current.Require();
        if (_inventory?.Compatible != true) throw new InvalidOperationException("EvmeTro needs Windows 11 (64-bit) to change settings.");
        var token = _operation!.Token;
        // Replans the requested ids instead of reusing row plans, keeping only those still
        // actionable at this moment.
        var plans = (await Task.Run(() => _engine.PlanAsync(ids, token), token)).Where(p => p.Actionable).ToArray();

        // Game first: its settings file is only safe to write while the game is closed.
        var gameRunning = FortniteProvider.IsRunning();
        if (gameRunning && plans.Any(p => p.Descriptor.Category == "Fortnite"))
        {
            // Game plans are dropped here. If nothing else remains, the dialog shows only OK, and
            // the method aborts whatever the choice.
            var now = plans.Where(p => p.Descriptor.Category != "Fortnite").ToArray();
            var choice = YayDialog.Show(this, "Fortnite is running",
                now.Length == 0
                    ? "Fortnite settings can only be changed while the game is closed. Close Fortnite, then press Optimize again."
                    : $"Fortnite settings can only be changed while the game is closed. Apply the {now.Length} Windows change(s) now and do the Fortnite settings after you close the game?",
                now.Length == 0 ? "OK" : "Apply Windows changes", now.Length == 0 ? null : "Cancel");
            // Any choice other than the first button aborts without applying.
            if (now.Length == 0 || choice != 0) return false;
            plans = now;
        }
        if (plans.Length == 0)
        {
            Notify(Kind.Info, "Everything selected is already set on this PC.");
            return false;
        }
        var session = SessionBox.IsChecked == true;
        var fortniteSession = FortniteSessionBox.IsChecked == true;
        var needsAdmin = plans.Any(p => p.Descriptor.Administrator);
        var fortnite = plans.Where(p => p.Descriptor.Category == "Fortnite").ToArray();
        // Except removes the game plans, leaving the Windows plans.
        var windows = plans.Except(fortnite).ToArray();
        // Only session-capable Windows changes undo themselves after the game.
        var windowsSession = session && windows.Any(p => p.Descriptor.SessionCapable);
        // && binds tighter than ||. For example, with the session box ticked but no
        // session-capable Windows change, and the game-session box unticked, this is false and
        // nothing is armed.
        var undoAfterGame = windowsSession || fortniteSession && fortnite.Length > 0;
        var details = string.Join("\n", plans.Select(p => $"•  {p.Title}{(p.Descriptor.RestartRequired ? "  (after you restart)" : "")}"))
                      + "\n\n"
                      + (windows.Length == 0 ? "" : windowsSession ? "Windows changes undo themselves 2 minutes after you close Fortnite. " : "Windows changes stay until you undo them. ")
                      + (fortnite.Length == 0 ? "" : fortniteSession ? "Fortnite settings undo themselves too. " : "Fortnite settings stay until you undo them; a copy of your settings file is saved first. ")
                      + (needsAdmin && !Elevation.IsElevated ? "\nWindows will ask once for permission (UAC)." : "");
        // Button 0 is Optimize; closing the dialog or Cancel aborts.
        if (YayDialog.Show(this, $"Apply {plans.Length} change{(plans.Length == 1 ? "" : "s")}?", details, "Optimize", "Cancel") != 0) return false;
        // Without elevation, the helper is started first, which brings up the UAC prompt, and a
        // restore point is requested once.
        if (needsAdmin && !Elevation.IsElevated)
        {
            Notify(Kind.Info, "Waiting for Windows permission. Look for the UAC prompt (it may flash in the taskbar).");
            await _helper.EnsureStartedAsync(token);
            await CreateRestorePointOnce(token);
        }

        // Arm the session watcher *before* touching anything, so a crash or power loss
        // mid-apply is still undone when Fortnite closes.
        if (undoAfterGame)
            await ArmSession(token);

        // Windows changes are applied before game changes, each with its own session flag and the
        // same _session.
        var results = new List<string>();
        try
        {
            if (windows.Length > 0)
                results.AddRange(await Task.Run(() => _engine.ApplyAsync(windows, session, _session, token), token));
            if (fortnite.Length > 0)
                results.AddRange(await Task.Run(() => _engine.ApplyAsync(fortnite, fortniteSession, _session, token), token));
            Log(string.Join("\n", results));
        }
        finally
        {
            // Runs even when applying throws: the watcher is disarmed unless some open temporary
            // entry exists, and rows are rechecked either way.
            if (!_engine.Entries().Any(x => x.Open && x.Temporary))
                SessionWatch.Disarm();
            await CheckAll();
        }
        // If the game was running at the start, the user is told to restart it so it picks up the
        // changes.
        Notify(Kind.Success, $"Done: {plans.Length} change{(plans.Length == 1 ? "" : "s")} applied and verified."
                             + (gameRunning ? " Restart Fortnite for the game to pick up every change." : " Launch Fortnite and enjoy.")
                             + (undoAfterGame ? " They undo themselves 2 minutes after you close the game." : "")
                             + " Use Measure FPS to see the real difference.");
        return true;
    }

    private async Task CreateRestorePointOnce(CancellationToken token)
    {
        // The marker file records that a restore point was already requested. It is written only
        // after the helper replies, so a send that throws leaves no marker, and the next elevated
        // apply tries again.
        var marker = Path.Combine(AppPaths.Data, "restore-point.json");
        if (File.Exists(marker)) return;
        Notify(Kind.Info, "Creating a Windows restore point as an extra safety net (one time only)…");
        var response = await _helper.SendAsync(new HelperRequest("restore-point"), token);
        LocalJson.WriteAtomic(marker, new { Time = DateTimeOffset.UtcNow, response.Detail });
        Log(response.Detail ?? "Restore point requested.");
    }

    private async Task ArmSession(CancellationToken token)
    {
        // Arms the watcher with the purge choice. If a watcher is already running, nothing else
        // starts. Otherwise the helper is asked to watch when it is running, or a local watchdog
        // is started.
        SessionWatch.Arm(_session, PurgeBox.IsChecked == true);
        if (SessionWatch.IsRunning()) return;
        if (_helper.IsRunning)
            await _helper.SendAsync(new HelperRequest("watch-session"), token);
        else
            SessionWatch.StartWatchdog();
    }

    private void RefreshSession()
    {
        var marker = SessionWatch.Marker();
        // Counts only open temporary entries whose status is still Applied.
        var open = _engine.Entries().Count(e => e.Open && e.Temporary && e.Status == EntryStatus.Applied);
        // With a session marker, the text depends on whether the watcher runs. Without a marker,
        // open entries are described as interrupted. With none open, the text is left as is and
        // the banner is collapsed.
        if (marker is not null && open > 0)
            SessionText.Text = SessionWatch.IsRunning()
                ? $"Gaming session running since {marker.ArmedAt.ToLocalTime():HH:mm}. {open} change(s) undo themselves {SessionWatch.Grace.TotalMinutes:0} minutes after you close Fortnite. You can close EvmeTro."
                : $"{open} session change(s) are still applied but the session watcher isn't running. Press End session now to undo them.";
        else if (open > 0)
            SessionText.Text = $"{open} change(s) from an interrupted session are still applied. Press End session now to undo them.";
        SessionBanner.Visibility = open > 0 ? Visibility.Visible : Visibility.Collapsed;
        SessionDot.Fill = open > 0 ? Palette.Green : Palette.Faint;
        SessionMini.Text = open > 0 ? $"Session on · {open} change(s)" : "No session running";
    }

    /// <summary>After a crash or power loss, undo session changes as soon as it's safe.</summary>
    private async Task RecoverInterruptedSession()
    {
        // Recovery is skipped while a watcher is running, while the game runs, or when no
        // temporary entry is open.
        if (SessionWatch.IsRunning() || FortniteProvider.IsRunning() ||
            !_engine.Entries().Any(e => e.Open && e.Temporary))
            return;
        // When undoing would need admin rights the process lacks, it only warns and leaves the
        // entries open.
        if (_engine.RestoreNeedsAdministrator(temporaryOnly: true) && !Elevation.IsElevated)
        {
            Notify(Kind.Warning, "Some changes from an interrupted session are still applied. Press End session now to undo them.");
            return;
        }
        // Entries still open after the restore count as settings changed by something else
        // meanwhile. This restore gets no token and can't be cancelled.
        var stillOpen = (await Task.Run(() => _engine.RestoreAsync(temporaryOnly: true))).Count(x => x.Open && x.Temporary);
        SessionWatch.Disarm();
        if (stillOpen == 0)
            Notify(Kind.Success, "Undid the changes from a session that was interrupted (crash or power loss).");
        else
            Notify(Kind.Warning, $"Undid a session that was interrupted (crash or power loss), but {stillOpen} setting(s) were changed by something else meanwhile. Decide what to keep in Undo & restore.");
    }

    private void ExplainApproval(bool temporaryOnly)
    {
        // No notice is needed when already elevated or when the helper is running.
        if (Elevation.IsElevated || _helper.IsRunning) return;
        if (_engine.RestoreNeedsAdministrator(temporaryOnly: temporaryOnly))
            Notify(Kind.Info, "Undoing system settings needs Windows permission. Look for the UAC prompt (it may flash in the taskbar).");
    }

    private async void EndSession(object sender, RoutedEventArgs e) => await Run(async () =>
    {
        ExplainApproval(temporaryOnly: true);
        // Restores only temporary entries, then disarms and rechecks. Any temporary entry still
        // open afterwards is reported as changed by something else.
        await Task.Run(() => _engine.RestoreAsync(temporaryOnly: true, token: _operation!.Token));
        SessionWatch.Disarm();
        await CheckAll();
        var stillOpen = _engine.Entries().Count(x => x.Open && x.Temporary);
        if (stillOpen == 0)
            Notify(Kind.Success, "Session ended. Everything is back the way it was.");
        else
            Notify(Kind.Warning, $"Session ended, but {stillOpen} setting(s) were changed by something else meanwhile. Decide what to keep in Undo & restore.");
    });
}
