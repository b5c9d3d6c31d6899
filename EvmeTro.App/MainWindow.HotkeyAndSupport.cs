/*
 * Wires a global hotkey, a profile catalogue, a support-report export and small UI helpers into
 * the main window. WndProc receives window messages and, when the hotkey id arrives during a
 * benchmark measurement phase, calls CaptureRun as if its button were clicked. ExportSupport
 * gathers inventory, Fortnite inspection, journal entries, benchmark data and the visible log into
 * one JSON file the user picks. Chip adds styled icon-and-text pills to PcChips, and IsActionable
 * answers by row id.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using EvmeTro.Core;
using EvmeTro.Windows;

namespace EvmeTro.App;

/// <summary>Main window behavior: profiles, hotkey capture, device chips and the support report.</summary>
public partial class MainWindow
{
    /// <summary>
    /// Win32 WM_HOTKEY, posted to the window that registered a hotkey, with the registration id in
    /// wParam.
    /// </summary>
    private const int WmHotkey = 0x0312;
    /// <summary>Any id unique within this window; WndProc matches the hotkey message by it.</summary>
    private const int HotkeyId = 0x4554;

    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);
    /// <summary>
    /// Binds a key and modifier combination to a window under an id; presses then arrive as
    /// WM_HOTKEY carrying that id.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint key);
    [DllImport("user32.dll")] private static extern bool MessageBeep(uint type);

    /// <summary>
    /// Custom maps to ProfileSet.None, so choosing it brings no preset set.
    /// </summary>
    private static readonly (string Name, ProfileSet Set, string Description)[] Profiles =
    [
        ("Performance", ProfileSet.Performance, "Game Mode, no background recording, highest refresh rate and a maximum-performance power plan. In Fortnite: V-Sync off, motion blur off, frame cap at your refresh rate."),
        ("Competitive", ProfileSet.Competitive, "Adds no desktop effects, game-first CPU scheduling and pausing Windows Search, SysMain and telemetry. In Fortnite: Performance mode, lowest shadows and effects, no grass, no frame cap."),
        ("Extreme", ProfileSet.Extreme, "Everything in Competitive, plus Fortnite at high CPU priority, background apps at low priority, Print Spooler paused, and in Fortnite 67% 3D resolution, medium view distance and low textures."),
        ("Custom", ProfileSet.None, "Tick exactly what you want below. Changes that need a restart, and security changes, are only ever applied when you tick them yourself."),
    ];

    private async void ExportSupport(object sender, RoutedEventArgs e) => await Run(async () =>
    {
        SaveFileDialog save = new() { FileName = "EvmeTro-support.json", Filter = "Local JSON report (*.json)|*.json" };
        // ShowDialog returns bool?, so cancel and null both skip writing.
        if (save.ShowDialog(this) == true)
        {
            // A snapshot taken at the moment of export; LogBox.Text records the log exactly as
            // currently displayed.
            LocalJson.WriteAtomic(save.FileName, new
            {
                Version = "0.2.0 unsigned development",
                CreatedUtc = DateTimeOffset.UtcNow,
                Inventory = _inventory,
                Fortnite = FortniteProvider.Inspect(),
                Journal = _engine.Entries(),
                Benchmarks = _benchmarks.Document,
                Log = LogBox.Text
            });
            Notify(Kind.Success, "Support report saved. It contains device details and local paths, so check it before sharing.");
        }
        // Already completed, so this await does not yield; the export above runs synchronously on
        // the UI thread.
        await Task.CompletedTask;
    });

    /// <summary>
    /// Other messages leave handled false, so they pass on to default processing.
    /// </summary>
    private nint WndProc(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        // Only react while a benchmark run is in its baseline or optimized phase, so a stray press
        // of the global hotkey outside measurement is passed on instead of starting a capture.
        if (message == WmHotkey && wParam == HotkeyId
            && _benchmarks.Current?.Phase is ExperimentPhase.Baseline or ExperimentPhase.Optimized)
        {
            handled = true;
            // Reuses the capture button's handler, with this window as sender.
            CaptureRun(this, new RoutedEventArgs());
        }
        return 0;
    }

    private void Chip(string icon, string text)
    {
        StackPanel content = new() { Orientation = Orientation.Horizontal };
        // FindResource throws when the key is missing, so the Icon style must be defined in
        // reachable resources.
        content.Children.Add(new TextBlock { Text = icon, Style = (Style)FindResource("Icon"), Foreground = Palette.Yellow, Margin = new Thickness(0, 0, 8, 0) });
        content.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        // Right and bottom margins of 8 space neighbouring chips.
        PcChips.Children.Add(new Border
        {
            Background = (Brush)FindResource("Surface2"),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 7, 12, 7),
            Margin = new Thickness(0, 0, 8, 8),
            Child = content
        });
    }

    /// <summary>
    /// An unknown id gives false; with duplicate ids, the first matching row decides.
    /// </summary>
    private bool IsActionable(string id) => _rows.FirstOrDefault(r => r.Id == id)?.Actionable ?? false;
}
