/*
 * Decides how changes that need administrator rights get applied and starts elevated copies of
 * this program. The admin check runs once and is cached; WriteAsync then writes locally when
 * elevated, forwards to the helper when one is set, and otherwise throws. RelaunchElevatedAsync
 * starts this executable through the consent prompt and returns its exit code, turning a declined
 * prompt into ElevationDeclinedException.
 */
using System.Diagnostics;
using System.Security.Principal;
using EvmeTro.Core;

namespace EvmeTro.Windows;

/// <summary>The user did not approve User Account Control for a change that requires administrator rights.</summary>
public sealed class ElevationDeclinedException(string message) : UnauthorizedAccessException(message);

public static class Elevation
{
    /// <summary>
    /// Lazy caches the role check, so a later token change in this process is not seen.
    /// </summary>
    static readonly Lazy<bool> Elevated = new(() => { using var identity = WindowsIdentity.GetCurrent(); return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator); });
    public static bool IsElevated => Elevated.Value;

    /// <summary>Elevated helper used for administrator changes when this process is not elevated; null when none is available.</summary>
    public static HelperClient? Helper { get; set; }

    public static Task WriteAsync(IPrivilegedChange change, SettingState expected, SettingState desired, CancellationToken token)
    {
        if (IsElevated) return change.WriteLocalAsync(expected, desired, token);
        // The helper receives only the change id and the two states, so it must resolve the id to
        // the same change on its side.
        if (Helper is { } helper) return helper.WriteAsync(change.Descriptor.Id, expected, desired, token);
        throw new UnauthorizedAccessException($"{change.Descriptor.Title}: administrator approval is required. Run EvmeTro recovery or open EvmeTro to approve it.");
    }

    public static async Task<int> RelaunchElevatedAsync(IEnumerable<string> args, CancellationToken token = default)
    {
        // The runas verb works only with UseShellExecute set to true.
        var start = new ProcessStartInfo(Environment.ProcessPath ?? throw new IOException("Cannot locate this program.")) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
        foreach (var argument in args) start.ArgumentList.Add(argument);
        using var process = await StartElevatedAsync(start);
        // Cancelling the token ends this wait, not the elevated process.
        await process.WaitForExitAsync(token);
        return process.ExitCode;
    }

    internal static async Task<Process> StartElevatedAsync(ProcessStartInfo start)
    {
        // Error 1223 is raised when the user declines the consent prompt; a null Process becomes
        // an IOException.
        try { return await Task.Run(() => Process.Start(start)) ?? throw new IOException("The elevated process did not start."); }
        catch (System.ComponentModel.Win32Exception exception) when (exception.NativeErrorCode == 1223) { throw new ElevationDeclinedException("Administrator approval was declined. No administrator setting was changed."); }
    }
}
