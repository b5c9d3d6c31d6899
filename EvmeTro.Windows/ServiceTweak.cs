using System.ComponentModel;
using System.Runtime.InteropServices;
using EvmeTro.Core;

namespace EvmeTro.Windows;

/// <summary>Stops one existing service and sets its startup type to Disabled.</summary>
public sealed class ServiceTweak(ChangeDescriptor descriptor, string service) : IPrivilegedChange
{
    private const uint QueryConfig = 0x1, ChangeConfig = 0x2, QueryStatus = 0x4, EnumerateDependents = 0x8, Start = 0x10, Stop = 0x20;
    private const uint ManagerConnect = 0x1;
    /// <summary>
    /// The value -1 means "leave unchanged" for each field of ChangeServiceConfigW.
    /// </summary>
    private const uint NoChange = unchecked((uint)-1);
    private const uint ControlStop = 1;
    private const int ServiceDoesNotExist = 1060, AlreadyRunning = 1056, NotActive = 1062;
    /// <summary>
    /// Indexed by the numeric start type, 0 to 4.
    /// </summary>
    private static readonly string[] StartTypes = ["Boot", "System", "Automatic", "Manual", "Disabled"];
    private const string Separator = " · ";

    /// <summary>Returns the catalog metadata.</summary>
    public ChangeDescriptor Descriptor => descriptor;
    private string Scope => "service|" + service;

    private static nint Open(string name, uint access)
    {
        // The manager handle is closed in finally; closing it leaves the returned service handle
        // usable.
        nint manager = Native.OpenSCManagerW(null, null, ManagerConnect);
        if (manager == 0) throw new Win32Exception();
        try
        {
            nint handle = Native.OpenServiceW(manager, name, access);
            if (handle == 0) throw new Win32Exception();
            return handle;
        }
        finally { Native.CloseServiceHandle(manager); }
    }

    private static uint State(nint handle)
    {
        if (!Native.QueryServiceStatusEx(handle, 0, out Native.ServiceStatusProcess status,
                Marshal.SizeOf<Native.ServiceStatusProcess>(), out _)) throw new Win32Exception();
        return status.CurrentState;
    }

    private static uint StartType(nint handle)
    {
        // The first call only asks for the required size; its failure is expected and ignored. At
        // least 64 bytes are always allocated.
        Native.QueryServiceConfigW(handle, IntPtr.Zero, 0, out int need);
        nint buffer = Marshal.AllocHGlobal(Math.Max(need, 64));
        try
        {
            if (!Native.QueryServiceConfigW(handle, buffer, Math.Max(need, 64), out _)) throw new Win32Exception();
            // The start type sits at byte offset 4 of the returned configuration structure, after
            // the service type.
            return (uint)Marshal.ReadInt32(buffer, 4);
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    /// <summary>
    /// Unknown codes are shown as "State" plus the number, for example "State6".
    /// </summary>
    private static string Name(uint state) => state switch { 1 => "Stopped", 4 => "Running", 2 => "StartPending", 3 => "StopPending", 7 => "Paused", _ => "State" + state };

    private static uint WaitStable(nint handle, TimeSpan limit)
    {
        var until = DateTime.UtcNow + limit;
        uint state;
        while ((state = State(handle)) is 2 or 3 or 5 or 6 && DateTime.UtcNow < until) Thread.Sleep(250);
        return state;
    }

    /// <summary>Reports unavailable when Windows does not define the service or other running services depend on it.</summary>
    /// <param name="token">Cancellation token accepted for the protocol.</param>
    /// <returns>The support result rendered by existing cards and preview.</returns>
    public Task<(Support Status, string Reason)> CheckAsync(CancellationToken token)
    {
        try
        {
            nint handle = Open(service, QueryConfig | QueryStatus | EnumerateDependents);
            try
            {
                // Only active dependents are asked for; any nonzero required size means at least
                // one exists.
                Native.EnumDependentServicesW(handle, 1, IntPtr.Zero, 0, out int need, out _);
                return Task.FromResult(need > 0
                    ? (Support.Unsupported, "Other running services depend on this service. It is left running.")
                    : (Support.Supported, "Stopped and set to Disabled for the session; the original startup type and state come back when the session ends."));
            }
            finally { Native.CloseServiceHandle(handle); }
        }
        catch (Win32Exception e) when (e.NativeErrorCode == ServiceDoesNotExist)
        {
            return Task.FromResult((Support.Unsupported, "This service is not installed."));
        }
    }

    /// <summary>Reads the stable state and startup type as Name · Type, waiting out pending transitions first.</summary>
    /// <param name="token">Cancellation token accepted for the protocol.</param>
    /// <returns>The current service state.</returns>
    public Task<SettingState> ReadAsync(CancellationToken token)
    {
        nint handle = Open(service, QueryConfig | QueryStatus);
        try
        {
            uint type = StartType(handle);
            // The start type is read before waiting for a stable state. Types outside 0 to 4 show
            // as "Type" plus the number.
            return Task.FromResult(new SettingState(true, "Service",
                Name(WaitStable(handle, TimeSpan.FromSeconds(15))) + Separator + (type < StartTypes.Length ? StartTypes[type] : "Type" + type),
                Scope));
        }
        finally { Native.CloseServiceHandle(handle); }
    }

    /// <summary>Names the fixed desired service state.</summary>
    /// <param name="token">Cancellation token accepted for the protocol.</param>
    /// <returns>The fixed Stopped · Disabled state.</returns>
    public Task<SettingState> DesiredAsync(CancellationToken token) => Task.FromResult(new SettingState(true, "Service", "Stopped" + Separator + "Disabled", Scope));

    /// <summary>Delivers the expected and desired service states to the privileged broker.</summary>
    /// <param name="expected">Preview state that must still be current for this scope.</param>
    /// <param name="desired">Generic desired composite state for this catalog entry.</param>
    /// <param name="token">Cancellation token forwarded unchanged to the broker.</param>
    /// <returns>A task that completes after the broker verifies the service state.</returns>
    public Task WriteAsync(SettingState expected, SettingState desired, CancellationToken token) => Elevation.WriteAsync(this, expected, desired, token);

    /// <summary>Changes start type only if needed, stops or starts the service, and verifies the result.</summary>
    /// <param name="expected">Preview state that must still be current for this scope.</param>
    /// <param name="desired">Generic desired composite state for this catalog entry.</param>
    /// <param name="token">Cancellation token forwarded to the current-state read.</param>
    public async Task WriteLocalAsync(SettingState expected, SettingState desired, CancellationToken token)
    {
        string[] parts = desired.Data.Split(Separator);
        // Only the Running or Stopped states with the Automatic, Manual or Disabled start types
        // are accepted, so Boot and System can never be written.
        if (desired.Scope != Scope || desired.Kind != "Service" || parts.Length != 2
            || parts[0] is not "Running" and not "Stopped" || parts[1] is not "Automatic" and not "Manual" and not "Disabled")
            throw new InvalidDataException("Invalid service state.");
        // The re-read can wait up to 15 seconds for pending transitions before the comparison.
        if (await ReadAsync(token) != expected) throw new IOException(descriptor.Title + ": service state changed after preview. No change made.");

        nint handle = Open(service, QueryConfig | QueryStatus | ChangeConfig | Start | Stop);
        try
        {
            // The earlier validation ensures IndexOf finds the type, so want is between 2 and 4.
            uint want = (uint)Array.IndexOf(StartTypes, parts[1]), previous = StartType(handle);
            if (previous != want &&
                !Native.ChangeServiceConfigW(handle, NoChange, want, NoChange, null, null, 0, null, null, null, null))
                throw new Win32Exception(Marshal.GetLastWin32Error(), descriptor.Title + ": Windows refused the startup type change.");
            try
            {
                bool ok = parts[0] == "Stopped"
                    ? Native.ControlService(handle, ControlStop, out _)
                    : Native.StartServiceW(handle, 0, 0);
                // The error code is read straight after the call; "already running" and "not
                // active" count as success because the target state has already been reached.
                int code = Marshal.GetLastWin32Error();
                if (!ok && code is not AlreadyRunning and not NotActive)
                    throw new Win32Exception(code, descriptor.Title + ": Windows refused the service change.");
                // After a 30-second wait the service must be in the wanted stable state, or the
                // start type is restored.
                if (Name(WaitStable(handle, TimeSpan.FromSeconds(30))) != parts[0])
                    throw new IOException(descriptor.Title + ": the service did not reach " + parts[0] + ".");
            }
            catch when (previous != want)
            {
                // The restore result is ignored so the original failure is the one that
                // propagates.
                Native.ChangeServiceConfigW(handle, NoChange, previous, NoChange, null, null, 0, null, null, null, null);
                throw;
            }
        }
        finally { Native.CloseServiceHandle(handle); }
    }
}
