using Microsoft.Win32;
using EvmeTro.Core;

namespace EvmeTro.Windows;

/// <summary>
/// Every change the window lists, the recovery console restores and the helper writes. Building it
/// touches no Windows API; Windows state is read only when a change is checked, read or written.
/// </summary>
public static class TweakCatalog
{
    /// <summary>
    /// The profile tiers nest. A Performance change also belongs to Competitive and Extreme, and a
    /// Competitive change also belongs to Extreme.
    /// </summary>
    const ProfileSet Performance = ProfileSet.Performance | ProfileSet.Competitive | ProfileSet.Extreme;
    const ProfileSet Competitive = ProfileSet.Competitive | ProfileSet.Extreme;
    const ProfileSet Extreme = ProfileSet.Extreme;
    const string Spi = "https://learn.microsoft.com/windows/win32/api/winuser/nf-winuser-systemparametersinfow";
    const string Services = "https://learn.microsoft.com/windows/win32/api/winsvc/nf-winsvc-changeserviceconfigw";
    /// <summary>
    /// {0} is filled with an executable file name through string.Format, which gives each program
    /// its own key.
    /// </summary>
    const string PerfOptions = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\{0}\PerfOptions";

    /// <summary>
    /// Every descriptor is marked reversible and as starting no process. Unless stated otherwise,
    /// it needs no administrator and is Low risk.
    /// </summary>
    static ChangeDescriptor Describe(string id, string title, string description, string tradeoff, string category, ProfileSet profiles,
        string technical, string source, bool administrator = false, Risk risk = Risk.Low) =>
        new(Id: id, Title: title, Description: description, Source: source, Tradeoff: tradeoff, Reversible: true, StartsProcess: false,
            Risk: risk, Administrator: administrator, Category: category, Profiles: profiles, Technical: technical);

    /// <summary>
    /// Service changes always need administrator rights and always fall under Background. Their
    /// technical text is built from the service name.
    /// </summary>
    static ServiceTweak Service(string id, string title, string description, string tradeoff, ProfileSet profiles, string service, Risk risk = Risk.Low) =>
        new(Describe(id, title, description, tradeoff, "Background", profiles, $"Service {service}: stopped, startup type Disabled", Services, true, risk), service);

    /// <summary>
    /// The FortniteCatalog entries come first in the list, followed by the Windows ones in the
    /// order added here.
    /// </summary>
    public static IReadOnlyList<IChange> Create()
    {
        var changes = new List<IChange>(FortniteCatalog.Create());
        // The technical text repeats the registry writes below, so a value changed in one place
        // must be changed in the other.
        changes.Add(new ItemTweak(Describe("windows.game-mode", "Game Mode on",
            "Lets Windows give the game priority and hold back updates and notifications while it runs.",
            "Background tasks may wait until you stop playing.", "Game", Performance,
            @"HKCU\Software\Microsoft\GameBar AutoGameModeEnabled=1", "https://support.xbox.com/help/games-apps/game-setup-and-play/use-game-mode-gaming-on-pc"),
            [RegistryItem.DWord(RegistryHive.CurrentUser, @"Software\Microsoft\GameBar", "AutoGameModeEnabled", 1)]));
        changes.Add(new ItemTweak(Describe("windows.background-recording-off", "Background recording off",
            "Stops Windows from recording gameplay in the background for clips.",
            "No \"record what happened\" clips until you turn it on again.", "Game", Performance,
            @"HKCU\System\GameConfigStore GameDVR_Enabled=0; HKCU\Software\Microsoft\Windows\CurrentVersion\GameDVR AppCaptureEnabled=0",
            "https://support.xbox.com/help/games-apps/game-setup-and-play/get-to-know-game-bar-on-windows-10"),
            [RegistryItem.DWord(RegistryHive.CurrentUser, @"System\GameConfigStore", "GameDVR_Enabled", 0),
             RegistryItem.DWord(RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\GameDVR", "AppCaptureEnabled", 0)]));
        changes.Add(new ItemTweak(Describe("windows.display-refresh", "Main display at its highest refresh rate",
            "Runs the main display at the highest refresh rate it offers at its current resolution.",
            "More power use; the screen may flicker once while it switches.", "Display", Performance,
            "ChangeDisplaySettingsEx: main display, current resolution, highest refresh rate",
            "https://learn.microsoft.com/windows/win32/api/winuser/nf-winuser-changedisplaysettingsexw"),
            [new DisplayRefreshItem()],
            () => DisplayModes.Primary() is null ? (Support.Unsupported, "No main display found.") : (Support.Supported, "Available on this display.")));
        changes.Add(new PowerPlanTweak(Describe("windows.power-plan", "Maximum performance power plan",
            "Makes a copy of Windows' High performance plan active, so the CPU does not park cores or drop its clocks while you play.",
            "More heat and power use; may bring no FPS gain.", "Power", Performance,
            "PowerDuplicateScheme High performance → EvmeTro plan; PowerSetActiveScheme",
            "https://learn.microsoft.com/windows/win32/api/powersetting/nf-powersetting-powersetactivescheme", true)));
        changes.Add(new ItemTweak(Describe("windows.desktop-animations-off", "Desktop animations off",
            "Turns off window and control animations on the desktop.", "Windows look less smooth; the FPS benefit is unproven.",
            "Desktop", Competitive, "SPI_SETCLIENTAREAANIMATION=0; SPI_SETANIMATION iMinAnimate=0", Spi),
            [SpiItem.Bool("ClientAreaAnimation", 0x1042, 0x1043, false), SpiItem.MinimizeAnimation(false)]));
        // This writes under HKLM, which is why administrator is set to true.
        changes.Add(new ItemTweak(Describe("windows.priority-separation", "Game-first CPU scheduling",
            "Gives the program in front longer, fixed time slices on the CPU.", "Background programs get less CPU time while you play.",
            "Scheduling", Competitive, @"HKLM\SYSTEM\CurrentControlSet\Control\PriorityControl Win32PrioritySeparation=38",
            "https://learn.microsoft.com/previous-versions/cc976120(v=technet.10)", true),
            [RegistryItem.DWord(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\PriorityControl", "Win32PrioritySeparation", 38)]));
        changes.Add(Service("windows.search-paused", "Windows Search paused", "Stops the Windows Search indexer.",
            "Searching files and the Start menu is slower until it runs again.", Competitive, "WSearch"));
        changes.Add(Service("windows.sysmain-paused", "SysMain paused", "Stops SysMain, which preloads often-used programs into memory.",
            "Programs may start a little slower.", Competitive, "SysMain"));
        changes.Add(Service("windows.telemetry-paused", "Telemetry paused", "Stops the Connected User Experiences and Telemetry service.",
            "Diagnostic data is not sent while it is stopped.", Competitive, "DiagTrack"));
        // Print Spooler is the only service limited to Extreme, and the only one marked Medium
        // risk.
        changes.Add(Service("windows.spooler-paused", "Print Spooler paused", "Stops the Print Spooler service.",
            "Nothing can be printed until it runs again.", Extreme, "Spooler", Risk.Medium));
        // There is one PerfOptions key per executable, all under HKLM. Per the tradeoff text, the
        // priorities apply the next time each program starts.
        changes.Add(new ItemTweak(Describe("windows.game-priority", "Fortnite at high CPU priority",
            "Starts Fortnite at high CPU priority and the Epic launcher processes at low priority.",
            "The launcher and its web pages respond more slowly while you play; takes effect the next time each program starts.",
            "Scheduling", Extreme, "Image File Execution Options PerfOptions CpuPriorityClass: FortniteClient-Win64-Shipping.exe=3 (high), EpicGamesLauncher.exe=1 and EpicWebHelper.exe=1 (low)",
            "https://learn.microsoft.com/windows/win32/procthread/scheduling-priorities", true, Risk.Medium),
            [RegistryItem.DWord(RegistryHive.LocalMachine, string.Format(PerfOptions, "FortniteClient-Win64-Shipping.exe"), "CpuPriorityClass", 3),
             RegistryItem.DWord(RegistryHive.LocalMachine, string.Format(PerfOptions, "EpicGamesLauncher.exe"), "CpuPriorityClass", 1),
             RegistryItem.DWord(RegistryHive.LocalMachine, string.Format(PerfOptions, "EpicWebHelper.exe"), "CpuPriorityClass", 1)]));
        // ProfileSet.None keeps this change out of every profile.
        changes.Add(new ItemTweak(Describe("windows.mouse-acceleration-off", "Mouse acceleration off",
            "Turns off Enhance pointer precision, so the pointer moves the same distance however fast the mouse moves.",
            "The pointer may feel slower on the desktop.", "Input", ProfileSet.None, "SPI_SETMOUSE 0,0,0", Spi),
            [SpiItem.Mouse()]));
        // Without an installed game these two have nothing to name, so they report Unsupported.
        var shipping = FortniteProvider.ShippingExecutable();
        (Support, string) Installed() => shipping is null ? (Support.Unsupported, "Fortnite is not installed.") : (Support.Supported, "Fortnite found at " + shipping + ".");
        // The shipping executable is looked up once, when the catalog is built. A game installed
        // later is seen only after Create runs again.
        changes.Add(new ItemTweak(Describe("windows.fortnite-gpu-preference", "High-performance GPU for Fortnite",
            "Tells Windows to run Fortnite on the high-performance graphics adapter.", "More power use on laptops with two GPUs.",
            "Display", ProfileSet.None, @"HKCU\Software\Microsoft\DirectX\UserGpuPreferences <Fortnite executable> GPUPreference=2;",
            "https://learn.microsoft.com/windows/win32/api/dxgi1_6/ne-dxgi1_6-dxgi_gpu_preference"),
            shipping is null ? [] : [RegistryItem.DirectXSetting(shipping, "GPUPreference", "2")], Installed));
        changes.Add(new ItemTweak(Describe("windows.fortnite-fullscreen-optimizations-off", "Fullscreen optimizations off for Fortnite",
            "Turns off Windows' fullscreen optimizations for Fortnite, so exclusive fullscreen is really exclusive.",
            "Alt-Tab and overlays can be slower.", "Game", ProfileSet.None,
            @"HKCU\Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers <Fortnite executable> DISABLEDXMAXIMIZEDWINDOWEDMODE",
            "https://devblogs.microsoft.com/directx/demystifying-full-screen-optimizations/"),
            shipping is null ? [] : [RegistryItem.CompatibilityFlag(shipping, "DISABLEDXMAXIMIZEDWINDOWEDMODE")], Installed));
        return changes;
    }
}
