using System.ComponentModel;
using System.Runtime.InteropServices;

namespace EvmeTro.Windows;

/// <summary>The Win32 calls behind the SystemParametersInfo items, the service changes, the power status and the standby purge.</summary>
public static class Native
{
    [StructLayout(LayoutKind.Sequential)]
    public struct PowerStatus { public byte Ac; public byte BatteryFlag; public byte BatteryPercent; public byte SystemStatus; public int BatteryLifeTime; public int BatteryFullLifeTime; }

    /// <summary>SERVICE_STATUS_PROCESS; its first seven fields are SERVICE_STATUS, so ControlService fills it too.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ServiceStatusProcess { public uint ServiceType; public uint CurrentState; public uint ControlsAccepted; public uint Win32ExitCode; public uint ServiceSpecificExitCode; public uint CheckPoint; public uint WaitHint; public uint ProcessId; public uint ServiceFlags; }

    [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", SetLastError = true)]
    public static extern bool GetSpi(uint action, uint uiParam, out int value, uint winIni);
    [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", SetLastError = true)]
    public static extern bool SetSpi(uint action, uint uiParam, nint pvParam, uint winIni);
    [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", SetLastError = true)]
    public static extern bool SpiArray(uint action, uint uiParam, [In, Out] int[] values, uint winIni);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool GetSystemPowerStatus(out PowerStatus status);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern nint OpenSCManagerW(string? machine, string? database, uint access);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern nint OpenServiceW(nint manager, string name, uint access);
    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool CloseServiceHandle(nint handle);
    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool QueryServiceStatusEx(nint service, int level, out ServiceStatusProcess status, int size, out int needed);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool QueryServiceConfigW(nint service, nint config, int size, out int needed);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool EnumDependentServicesW(nint service, uint state, nint services, int size, out int needed, out int count);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool ChangeServiceConfigW(nint service, uint type, uint start, uint errorControl, string? binaryPath, string? loadOrderGroup, nint tagId, string? dependencies, string? startName, string? password, string? displayName);
    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool ControlService(nint service, uint control, out ServiceStatusProcess status);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool StartServiceW(nint service, int argumentCount, nint arguments);

    [StructLayout(LayoutKind.Sequential)] struct Luid { public uint Low; public int High; }
    [StructLayout(LayoutKind.Sequential)] struct TokenPrivilege { public int Count; public Luid Luid; public uint Attributes; }

    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool OpenProcessToken(nint process, uint access, out nint token);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool LookupPrivilegeValueW(string? system, string name, out Luid luid);
    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool AdjustTokenPrivileges(nint token, bool disableAll, ref TokenPrivilege state, int length, nint previous, nint returnLength);
    [DllImport("kernel32.dll")] static extern nint GetCurrentProcess();
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool CloseHandle(nint handle);
    [DllImport("ntdll.dll")] static extern int NtSetSystemInformation(int informationClass, ref int information, int length);
    [DllImport("ntdll.dll")] static extern int RtlNtStatusToDosError(int status);

    /// <summary>Enables the profile privilege of this process, then asks the memory manager to purge the standby list.</summary>
    public static void PurgeStandbyList()
    {
        const uint AdjustPrivileges = 0x20, Query = 0x8, Enabled = 0x2;
        const int NotAllAssigned = 1300, SystemMemoryListInformation = 80;
        if (!OpenProcessToken(GetCurrentProcess(), AdjustPrivileges | Query, out var token)) throw new Win32Exception();
        try
        {
            if (!LookupPrivilegeValueW(null, "SeProfileSingleProcessPrivilege", out var luid)) throw new Win32Exception();
            var privilege = new TokenPrivilege { Count = 1, Luid = luid, Attributes = Enabled };
            // AdjustTokenPrivileges succeeds without granting a privilege the token lacks; the
            // last error tells.
            if (!AdjustTokenPrivileges(token, false, ref privilege, 0, 0, 0)) throw new Win32Exception();
            if (Marshal.GetLastWin32Error() == NotAllAssigned) throw new Win32Exception(NotAllAssigned);
        }
        finally { CloseHandle(token); }
        var command = 4; // MemoryPurgeStandbyList
        var status = NtSetSystemInformation(SystemMemoryListInformation, ref command, sizeof(int));
        if (status != 0) throw new Win32Exception(RtlNtStatusToDosError(status));
    }
}
