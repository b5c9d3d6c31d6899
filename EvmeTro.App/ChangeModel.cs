/*
 * Turns change descriptors, their measured plans and journal entries into rows that WPF binds to.
 * ChangeRow wraps one descriptor. The caller assigns Plan after reading the machine, then calls
 * Refresh with any open journal entry, and Refresh sets Status from both. Setting Plan raises
 * change notifications for every text derived from it, but Status is only recomputed by Refresh.
 * Status wording also picks the badge colours in StatusColors, so text written in Refresh and the
 * patterns matched there must stay in step. JournalRow is a read-only view of one journal entry
 * that maps its status to text, colours and the actions it allows.
 */
using System.ComponentModel;
using System.Windows.Media;
using EvmeTro.Core;

namespace EvmeTro.App;

/// <summary>Checkbox, category, current state, what this save would do, and the journal's honest status.</summary>
public sealed class ChangeRow : INotifyPropertyChanged
{
    private readonly ChangeDescriptor _descriptor;
    private bool _include;
    private ChangePlan? _plan;
    /// <summary>
    /// Starts as "Checking", which gets the grey default badge until Refresh runs.
    /// </summary>
    private string _status;
    private string _effect;

    public ChangeRow(ChangeDescriptor descriptor)
    {
        _descriptor = descriptor;
        _status = "Checking";
        _effect = "Not measured";
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling property's name, so a bare Changed() in a setter
    /// notifies that property; derived properties are named explicitly.
    /// </summary>
    private void Changed([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    public ChangeDescriptor Descriptor => _descriptor;
    public string Id => _descriptor.Id;
    public string Title => _descriptor.Title;
    public string Category => _descriptor.Category;
    /// <summary>
    /// Sort key from the category's position in Order; unlisted categories get Order.Length and
    /// sort after all listed ones, e.g. "Power" gives 2 and an unknown category gives 9.
    /// </summary>
    public int CategoryOrder
    {
        get
        {
            int index = System.Array.IndexOf(Order, _descriptor.Category);
            return index < 0 ? Order.Length : index;
        }
    }
    public string Scope => _descriptor.SessionCapable ? "Session" : "Stays";
    public bool IsAdmin => _descriptor.Administrator;
    public bool IsRestart => _descriptor.RestartRequired;

    public bool Include
    {
        get => _include;
        // Notifies only on a real change, so assigning the current value raises nothing.
        set { if (_include != value) { _include = value; Changed(); } }
    }

    public ChangePlan? Plan
    {
        get => _plan;
        // Now, Proposed, Change and Details all read Plan and are notified with it; Status, its
        // brushes and Actionable are not raised here.
        set { _plan = value; Changed(); Changed(nameof(Now)); Changed(nameof(Proposed)); Changed(nameof(Change)); Changed(nameof(Details)); }
    }

    /// <summary>The value currently present — never the target.</summary>
    public string Now
    {
        get
        {
            var before = Plan?.Before;
            // An em dash stands in while there is no plan or the plan has no before-state.
            return before is null ? "—" : CompositeState.Display(before);
        }
    }

    public string Proposed
    {
        get
        {
            var after = Plan?.After;
            return after is null ? "—" : CompositeState.Display(after);
        }
    }

    /// <summary>
    /// No plan shows "Checking…". A supported plan shows "Already X" when Before == After,
    /// otherwise "now → proposed". Any other support level shows the plan's Reason.
    /// </summary>
    public string Change => Plan switch
    {
        null => "Checking…",
        { Support: Support.Supported } p => p.Before == p.After ? $"Already {Proposed}" : $"{Now}  →  {Proposed}",
        var p => p.Reason,
    };

    public string Status
    {
        get => _status;
        // Only Refresh writes Status; both brushes are derived from its text, so they are notified
        // together.
        private set { _status = value; Changed(); Changed(nameof(StatusBrush)); Changed(nameof(StatusBackground)); }
    }

    /// <summary>
    /// The operating result is the coloured badge.
    /// </summary>
    public Brush StatusBrush => StatusColors().Foreground;
    public Brush StatusBackground => StatusColors().Background;

    /// <summary>
    /// Arms are tried in order: "Applied · session · restart" is blue by StartsWith; texts
    /// containing "review" or starting with "Changed back" are red; "Checking", "Manual",
    /// "Untested" and "Not on this PC" fall to grey.
    /// </summary>
    private (Brush Foreground, Brush Background) StatusColors()
    {
        return Status switch
        {
            "Ready" => (Palette.Yellow, Palette.YellowBg),
            "Already set" => (Palette.Green, Palette.GreenBg),
            var s when s.StartsWith("Applied") => (Palette.Blue, Palette.BlueBg),
            var s when s.Contains("review") || s.StartsWith("Changed back") => (Palette.Red, Palette.RedBg),
            _ => (Palette.Grey, Palette.GreyBg),
        };
    }
    public string Effect { get => _effect; set { _effect = value; Changed(); } }

    /// <summary>
    /// False until a plan has been assigned.
    /// </summary>
    public bool Actionable => Plan?.Actionable ?? false;

    /// <summary>
    /// The "On this PC" line appears only once a plan exists.
    /// </summary>
    public string Details =>
        $"{_descriptor.Description}\n\nTradeoff: {_descriptor.Tradeoff}"
        + (Plan is null ? "" : $"\nOn this PC: {Plan.Reason}")
        + $"\n\nTechnical: {_descriptor.Technical}\nSource: {_descriptor.Source}";

    /// <summary>Status comes from the freshly read machine — never from the journal alone.</summary>
    public void Refresh(JournalEntry? open)
    {
        // A journal entry wins only for the statuses mapped below; any other status yields null
        // and falls through to the plan-based status.
        if (open is not null)
        {
            string? status = open.Status switch
            {
                EntryStatus.Applied
                    when Plan?.Before is not null && Plan.Before != open.After && !open.After.Scope.StartsWith("process|")
                    => "Changed back by Windows or an app",
                EntryStatus.Applied => (open.Temporary ? "Applied · session" : "Applied")
                                       + (_descriptor.RestartRequired ? " · restart" : ""),
                EntryStatus.Conflict => "Changed later · review",
                EntryStatus.RollbackFailed => "Restore failed · review",
                EntryStatus.Prepared => "Interrupted · review",
                _ => null,
            };
            if (status is not null)
            {
                Status = status;
                return;
            }
        }

        // Uses the plan alone, so it needs Plan assigned before Refresh is called.
        Status = Plan switch
        {
            null => "Checking",
            { Support: Support.Supported } => Plan.Before == Plan.After ? "Already set" : "Ready",
            { Support: Support.ManualSetup } => "Manual",
            { Support: Support.Untested } => "Untested",
            _ => "Not on this PC",
        };
    }

    /// <summary>
    /// CategoryOrder uses each category's position here as its sort key.
    /// </summary>
    private static readonly string[] Order =
        { "Fortnite", "Game", "Power", "Display", "Scheduling", "Background", "Desktop", "Input", "Security" };
}

/// <summary>A journal line with the human name and values still resolvable, so its wording stays true.</summary>
public sealed class JournalRow
{
    public JournalRow(JournalEntry entry, string title) { Entry = entry; Title = title; }
    public JournalEntry Entry { get; }
    public string Title { get; }
    /// <summary>
    /// Any status not listed falls back to its enum name.
    /// </summary>
    public string State => Entry.Status switch
    {
        EntryStatus.Applied => "Applied",
        EntryStatus.Restored => "Restored",
        EntryStatus.KeptCurrent => "Kept current value",
        EntryStatus.Conflict => "Changed later",
        EntryStatus.RollbackFailed => "Restore failed",
        EntryStatus.Prepared => "Interrupted",
        _ => Entry.Status.ToString(),
    };
    /// <summary>
    /// Unlisted statuses get the red brush, the same as the ones that need a decision.
    /// </summary>
    public Brush StateBrush => Entry.Status switch
    {
        EntryStatus.Applied => Palette.Blue,
        EntryStatus.Restored or EntryStatus.KeptCurrent => Palette.Green,
        _ => Palette.Red,
    };
    public Brush StateBackground => Entry.Status switch
    {
        EntryStatus.Applied => Palette.BlueBg,
        EntryStatus.Restored or EntryStatus.KeptCurrent => Palette.GreenBg,
        _ => Palette.RedBg,
    };
    public string ScopeText => Entry.Temporary ? "Session" : "Stays";
    public string Before => CompositeState.Display(Entry.Before);
    public string After => CompositeState.Display(Entry.After);
    /// <summary>
    /// Local time as abbreviated month, day and 24-hour time, with no year.
    /// </summary>
    public string When => Entry.CreatedAt.ToLocalTime().ToString("MMM d, HH:mm");
    public string Detail => Entry.Error ?? "";
    /// <summary>
    /// A whitespace-only error counts as no detail, even though Detail still returns it.
    /// </summary>
    public bool HasDetail => !string.IsNullOrWhiteSpace(Entry.Error);
    /// <summary>Undo applies to a change we made ourselves.</summary>
    public bool CanUndo => Entry.Status == EntryStatus.Applied;
    /// <summary>
    /// These are the same three statuses that ChangeRow.Refresh labels for review.
    /// </summary>
    public bool NeedsDecision => Entry.Status is EntryStatus.Prepared or EntryStatus.Conflict or EntryStatus.RollbackFailed;
}
