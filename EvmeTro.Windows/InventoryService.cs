/*
 * Builds one inventory snapshot from WMI queries, registry values, the Win32 power status and
 * display helpers, then adds capability entries. The local add function runs each WMI query with
 * an 8-second timeout. It turns WMI, access and COM failures into warning strings instead of
 * exceptions, so one failing class leaves the rest of the snapshot intact. Row callbacks fill the
 * shared items list and the captured cpuVendor, laptop and osCaption locals. Vendor providers then
 * inspect that finished item list. GpuCount is a separate query that counts PCI video controllers.
 */
using System; using System.Management; namespace EvmeTro.Windows;
public sealed class InventoryService
{
 /// <summary>
 /// Capture blocks on WMI, so it runs on the thread pool; the token is also checked per WMI row.
 /// </summary>
 public System.Threading.Tasks.Task<EvmeTro.Core.Inventory> CaptureAsync(System.Threading.CancellationToken token=default)=>System.Threading.Tasks.Task.Run(()=>Capture(token),token);
 static EvmeTro.Core.Inventory Capture(System.Threading.CancellationToken token)
 {
  var warnings=new System.Collections.Generic.List<string>();
  string cpuVendor="Unknown"; bool? laptop=null;
  var items=new System.Collections.Generic.List<EvmeTro.Core.HardwareItem>();
  void add(string className,string[] fields,System.Action<ManagementBaseObject> act)
  {
   // Cancellation raises OperationCanceledException, which the filter below does not catch, so it
   // stops the whole capture. Each row is disposed after its callback.
   try{using var searcher=new ManagementObjectSearcher("SELECT "+string.Join(',',fields)+" FROM "+className);searcher.Options.Timeout=System.TimeSpan.FromSeconds(8);using var results=searcher.Get();foreach(ManagementBaseObject o in results){token.ThrowIfCancellationRequested();using(o)act(o);}}
   catch(Exception ex) when(ex is ManagementException or System.UnauthorizedAccessException or System.Runtime.InteropServices.COMException) {warnings.Add(className+": unavailable ("+ex.Message+")");}
  }
  // With several processor rows, cpuVendor keeps the last row's manufacturer, while each row adds
  // its own item.
  add("Win32_Processor",["Name","Manufacturer","NumberOfCores","NumberOfLogicalProcessors","MaxClockSpeed"],r=>{cpuVendor=Get(r,"Manufacturer");items.Add(new("CPU",Get(r,"Name"),$"{cpuVendor} · {Get(r,"NumberOfCores")} cores / {Get(r,"NumberOfLogicalProcessors")} threads · WMI MaxClockSpeed {Get(r,"MaxClockSpeed")} MHz (not measured turbo or live clock)"));});
  // Each controller row adds two items, a GPU entry and a Driver entry.
  add("Win32_VideoController",["Name","PNPDeviceID","DriverVersion","DriverDate","CurrentHorizontalResolution","CurrentVerticalResolution","CurrentRefreshRate"],r=>{items.Add(new("GPU",Get(r,"Name"),"Driver "+Get(r,"DriverVersion")+" · "+Get(r,"PNPDeviceID")));items.Add(new("Driver",Get(r,"Name"),Get(r,"DriverVersion")));});
  // RAM is bytes divided by 1024³; 17179869184 shows as "16.0 GiB". PCSystemType 2 sets laptop
  // true and 1 or 3 set it false. Other values set null, and an unparsable value leaves it
  // unchanged.
  add("Win32_ComputerSystem",["Manufacturer","Model","TotalPhysicalMemory","PCSystemType"],r=>{ulong ram;items.Add(new("System",Get(r,"Manufacturer")+" "+Get(r,"Model"),ulong.TryParse(Get(r,"TotalPhysicalMemory"),out ram)?$"{ram/(1024d*1024*1024):F1} GiB RAM":"RAM capacity unknown"));if(uint.TryParse(Get(r,"PCSystemType"),out uint t))laptop=t==2?true:t is 1 or 3?false:null;});
  add("Win32_BaseBoard",["Manufacturer","Product"],r=>items.Add(new("Motherboard",Get(r,"Product"),Get(r,"Manufacturer"))));
  add("Win32_BIOS",["Manufacturer","SMBIOSBIOSVersion","ReleaseDate"],r=>items.Add(new("BIOS",Get(r,"SMBIOSBIOSVersion"),Get(r,"Manufacturer")+" · "+Get(r,"ReleaseDate"))));
  add("Win32_PhysicalMemory",["DeviceLocator","Capacity","ConfiguredClockSpeed","Manufacturer","PartNumber"],r=>{ulong cap;items.Add(new("Memory module",Get(r,"DeviceLocator"),$"{(ulong.TryParse(Get(r,"Capacity"),out cap)?$"{cap/(1024d*1024*1024):F1} GiB":"Unknown capacity")} · reported {Get(r,"ConfiguredClockSpeed")} MHz · {Get(r,"Manufacturer")} {Get(r,"PartNumber")}"));});
  // If the query fails or returns no rows, the default caption stays.
  string osCaption="Unknown Windows edition";add("Win32_OperatingSystem",["Caption"],r=>{osCaption=Get(r,"Caption");});
  // A missing key leaves key null, so the release and UBR parts fall back to their placeholder
  // text.
  using var key=Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
  string osName=$"{osCaption} · {key?.GetValue("DisplayVersion") ?? "Unknown release"} · build {Environment.OSVersion.Version.Build}.{key?.GetValue("UBR") ?? "Unknown"}";
  // Requires build 22000 or later and an x64 OS architecture. Both Platform and Desktop animations
  // below depend on this flag.
  bool supportedPlatform=OperatingSystem.IsWindowsVersionAtLeast(10,0,22000,0)&&System.Runtime.InteropServices.RuntimeInformation.OSArchitecture==System.Runtime.InteropServices.Architecture.X64;
  // An AC value of 255 gives null, 1 gives true, and any other value gives false. A failed call
  // also gives null.
  bool? plugged=Native.GetSystemPowerStatus(out Native.PowerStatus power)?(power.Ac==255?null:power.Ac==1):null;
  items.Add(new("Telemetry","Live sensors","Temperature, power, throttling and utilization unavailable in this build. No sensor driver is installed."));
  // The display whose GDI name matches the primary gets " (main)". HDR text is "unknown" for null
  // support, "not supported" for false, "on" only when enabled is true, and "supported, off"
  // otherwise. An empty display list adds a warning without throwing.
  try{var displays=DisplayConfig.Active();string primary=DisplayModes.Primary();foreach(var d in displays)items.Add(new("Display",d.Name+(d.GdiName==primary?" (main)":""),(d.GdiName is {} n?DisplayModes.Describe(n):$"{d.RefreshHz:0.##} Hz")+" · HDR "+(d.HdrSupported==null?"unknown":d.HdrSupported==false?"not supported":d.HdrEnabled==true?"on":"supported, off")+(d.BitsPerColor is {} bits?$" · {bits}-bit":"")));if(displays.Count==0)warnings.Add("Display configuration unavailable.");}
  catch(Exception ex) when(ex is InvalidOperationException or System.Runtime.InteropServices.ExternalException or DllNotFoundException) {warnings.Add("Display configuration unavailable: "+ex.Message);}
  items.Add(new("Display","VRR / game adapter","Windows variable refresh rate optimization: "+VrrSetting()+". Monitor VRR support and the GPU Fortnite renders on are not detected yet."));
  // The first two entries depend on supportedPlatform; the other two are fixed as Supported.
  var caps=new System.Collections.Generic.List<EvmeTro.Core.Capability>{
      new("Windows","Platform",supportedPlatform?EvmeTro.Core.Support.Supported:EvmeTro.Core.Support.Unsupported,"Windows 11 x64 required for applying changes.","https://learn.microsoft.com/windows/release-health/windows11-release-information"),
      new("Windows","Desktop animations",supportedPlatform?EvmeTro.Core.Support.Supported:EvmeTro.Core.Support.Unsupported,"Documented per-user SystemParametersInfo; reduces desktop animation only, FPS benefit unproven.",@"https://learn.microsoft.com/windows/win32/api/winuser/nf-winuser-systemparametersinfow"),
      new("Windows","High performance power plan",EvmeTro.Core.Support.Supported,"Only if the existing built-in plan is available and AC power is confirmed; may increase heat with no FPS benefit.",@"https://learn.microsoft.com/windows/win32/api/powersetting/nf-powersetting-powersetactivescheme"),
      new("Measurement","PresentMon console 2.3.1",EvmeTro.Core.Support.Supported,"Optional verified official download. ETW may require administrator membership / Performance Log Users. Native FPS needs confirmed frame generation OFF.","https://github.com/GameTechDev/PresentMon/blob/v2.3.1/README-ConsoleApplication.md") };
  // Providers run only after every item above is collected, because Inspect reads that list.
  foreach(var provider in (EvmeTro.Core.IVendorProvider[]) [new NvidiaProvider(),new AmdProvider(),new IntelProvider()])
   caps.AddRange(provider.Inspect(items));
  return new(System.DateTimeOffset.UtcNow,supportedPlatform,osName,System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString(),cpuVendor,laptop,plugged,items,caps,warnings);
 }
 /// <summary>
 /// Null, empty or whitespace-only values become "Unknown", so callers never receive null.
 /// </summary>
 static string Get(ManagementBaseObject row,string key){string value=row[key]?.ToString()?.Trim();return string.IsNullOrEmpty(value)?"Unknown":value;}
 /// <summary>
 /// "=1" is checked before "=0"; a missing key or value reads as "Windows default".
 /// </summary>
 static string VrrSetting(){using var key=Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\DirectX\UserGpuPreferences");string value=key?.GetValue("DirectXUserGlobalSettings") as string ?? "";return value.Contains("VRROptimizeEnable=1",System.StringComparison.OrdinalIgnoreCase)?"on":value.Contains("VRROptimizeEnable=0",System.StringComparison.OrdinalIgnoreCase)?"off":"Windows default";}
 /// <summary>
 /// Only PNP IDs starting with PCI\ are counted, case-insensitively. Any WMI, access or COM failure
 /// returns 0 rather than throwing.
 /// </summary>
 public static int GpuCount(){try{using var searcher=new ManagementObjectSearcher("SELECT PNPDeviceID FROM Win32_VideoController");searcher.Options.Timeout=System.TimeSpan.FromSeconds(8);using var results=searcher.Get();int count=0;foreach(ManagementBaseObject o in results)using(o)if((o["PNPDeviceID"]?.ToString()??"").StartsWith(@"PCI\",System.StringComparison.OrdinalIgnoreCase))count++;return count;}catch(Exception ex) when(ex is ManagementException or System.UnauthorizedAccessException or System.Runtime.InteropServices.COMException) {return 0;}}
}
