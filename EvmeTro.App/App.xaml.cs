using System.IO;
using System.Windows;
using EvmeTro.Windows;

namespace EvmeTro.App;

public partial class App : Application
{
    /// <summary>
    /// Set by --ui-preview: the window opens without session recovery, the launch-log read and the
    /// global hotkey, so its pages can be looked at without touching the PC.
    /// </summary>
    public static bool UiPreview { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Read before the window exists, because its constructor and Loaded handler consult it.
        UiPreview = e.Args.Contains("--ui-preview", StringComparer.OrdinalIgnoreCase);
        new MainWindow().Show();
    }

    /// <summary>Appends a failure to the audit log. A log that cannot be written never hides the original error.</summary>
    public static void Record(Exception exception)
    {
        try { Log.Append(AppPaths.AuditLog, exception); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
