using EvmeTro.Core;

namespace EvmeTro.Windows;

/// <summary>EvmeTro's local data folder and the files in it.</summary>
public static class AppPaths
{
    public static string Data => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvmeTro");
    public static string Journal => Path.Combine(Data, "journal.json");
    public static string SessionMarker => Path.Combine(Data, "session.json");
    public static string AuditLog => Path.Combine(Data, "audit.log");

    /// <summary>The change engine over the journal and the whole catalog. Restore needs no entitlements, so recovery passes none.</summary>
    public static ChangeEngine Engine(IEntitlements? entitlements = null) => new(Journal, TweakCatalog.Create(), entitlements);
}

public static class Log
{
    /// <summary>Appends one timestamped line for the failure.</summary>
    public static void Append(string path, Exception exception)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var message = (exception.GetType().Name + ": " + exception.Message).ReplaceLineEndings(" ");
        File.AppendAllText(path, $"{DateTimeOffset.UtcNow:O} {message}{Environment.NewLine}");
    }
}
