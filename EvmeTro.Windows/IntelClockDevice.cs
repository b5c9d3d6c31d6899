/*
 * Controls the GPU frequency offset of one Intel adapter through the native ControlLib.dll
 * library, called through Cdecl delegates looked up by export name. The constructor initializes
 * the API and enumerates adapters. It picks one adapter by an identity string built from its
 * properties, then calls ReadControl to confirm the offset control exists; any failure disposes
 * the half-built object and rethrows. ReadSensors computes power from two telemetry samples,
 * carrying the older one across calls in _previous. WriteClock re-reads the control before
 * writing, so a stale expected value is rejected.
 */
using System; using System.Runtime.InteropServices; namespace EvmeTro.Windows;
public sealed class IntelClockDevice:EvmeTro.Core.IDirectClockDevice,IDisposable
{
 /// <summary>
 /// _api is the handle from ctlInit and is the only handle Dispose closes; _device is one of the
 /// enumerated adapter handles. _previous is null until the first ReadSensors call.
 /// </summary>
 readonly VendorNativeLibrary _library;nint _api,_device;readonly string _id,_name;Telemetry? _previous;bool _disposed;
 /// <summary>
 /// Read gives the value as a double only when Supported is nonzero and Units equals the caller's
 /// expected code; Type chooses which overlapping view at offset 16 is read, and an unlisted Type
 /// yields null.
 /// </summary>
 [StructLayout(LayoutKind.Explicit,Size=24)] struct Metric
 {
  [FieldOffset(0)] public byte Supported;[FieldOffset(4)] public uint Units;[FieldOffset(8)] public uint Type;
  [FieldOffset(16)] public long Int64;[FieldOffset(16)] public ulong Uint64;[FieldOffset(16)] public int Int32;[FieldOffset(16)] public uint Uint32;[FieldOffset(16)] public float Float;[FieldOffset(16)] public double Double;
  public double? Read(uint units)=>Supported==0||Units!=units?null:Type switch{4=>Int32,5=>Uint32,6=>Int64,7=>Uint64,8=>Float,9=>Double,_=>null};
 }
 /// <summary>
 /// Fixed 1024-byte layout. Sample sets Size before the native call fills the rest.
 /// </summary>
 [StructLayout(LayoutKind.Explicit,Size=1024)] struct Telemetry{
  [FieldOffset(0)] public uint Size;[FieldOffset(4)] public byte Version;[FieldOffset(8)] public Metric Timestamp;[FieldOffset(32)] public Metric Energy;[FieldOffset(80)] public Metric Clock;[FieldOffset(104)] public Metric Temperature;[FieldOffset(200)] public byte PowerLimited;[FieldOffset(201)] public byte TemperatureLimited;[FieldOffset(202)] public byte CurrentLimited;}
 /// <summary>
 /// Sequential layouts passed by ref. ReadControl sets Size to 440 and Version to 1 before the
 /// query.
 /// </summary>
 struct ControlInfo{public byte Supported;public byte Relative;public byte Reference;public uint Units;public double Minimum,Maximum,Step,Default,ReferenceValue;}struct Properties{public uint Size;public byte Version,Supported;public ControlInfo GpuFrequency,GpuVoltage,VramFrequency,VramVoltage,Power,Temperature,VramSpeed,CurveVoltage,CurveFrequency;}
 struct InitArgs{public uint Size;public byte Version;public uint AppVersion,Flags,SupportedVersion;public Guid ApplicationId;}
 /// <summary>
 /// Every entry point returns a status code that callers pass to Check.
 /// </summary>
 [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate uint Init(ref InitArgs args,out nint handle);[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate uint HandleCall(nint handle);[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate uint Enumerate(nint handle,ref uint count,[Out] nint[] devices);[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate uint DeviceProperties(nint device,nint properties);[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate uint OcProperties(nint device,ref Properties properties);[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate uint GetTelemetry(nint device,ref Telemetry data);[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate uint SetOffset(nint device,double value);[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate uint GetOffset(nint device,out double value);
 /// <summary>
 /// Any nonzero status becomes an InvalidOperationException carrying the code in hex.
 /// </summary>
 static void Check(uint status){if(status!=0)throw new InvalidOperationException($"Intel IGCL returned 0x{status:X8}. This driver or adapter may not expose the requested control.");}
 /// <summary>
 /// The first enumerate call passes a null array only to learn the count. Zero, more than 32, or
 /// several adapters with no id all fail here. For each device, a zeroed 320-byte buffer gets its
 /// size, version and a pointer to a zeroed 8-byte buffer before the query. Devices failing the two
 /// header checks are skipped. The identity is three hex bytes plus a hex field; for example, 3, 0,
 /// 0 and 0x56A0 give "intel-pci-03-00-00-56A0". The finally frees both buffers on continue, return
 /// or throw.
 /// </summary>
 public IntelClockDevice(string? id){_library=new("ControlLib.dll","Intel");try{var initArgs=new InitArgs{Size=36,AppVersion=1u<<16|1,Flags=1,ApplicationId=new("e786e993-97c4-439f-b477-6743351ae1e2")};Check(_library.Function<Init>("ctlInit")(ref initArgs,out _api));uint count=0;Check(_library.Function<Enumerate>("ctlEnumerateDevices")(_api,ref count,null));if(count>32||count==0||id==null&&count!=1)throw new NotSupportedException("Intel direct control requires exactly one unambiguous Intel adapter.");var devices=new nint[count];Check(_library.Function<Enumerate>("ctlEnumerateDevices")(_api,ref count,devices));foreach(var device in devices){var properties=Marshal.AllocHGlobal(320); var deviceIdBuffer=Marshal.AllocHGlobal(8);try{Marshal.Copy(new byte[320],0,properties,320);Marshal.Copy(new byte[8],0,deviceIdBuffer,8);Marshal.WriteInt32(properties,320);Marshal.WriteByte(properties,4,2);Marshal.WriteIntPtr(properties,8,deviceIdBuffer);Marshal.WriteInt32(properties,16,8);Check(_library.Function<DeviceProperties>("ctlGetDeviceProperties")(device,properties));if(Marshal.ReadInt32(properties,64)!=0x8086||Marshal.ReadInt32(properties,20)!=1)continue;string deviceId=$"intel-pci-{Marshal.ReadByte(properties,200):X2}-{Marshal.ReadByte(properties,201):X2}-{Marshal.ReadByte(properties,202):X2}-{Marshal.ReadInt32(properties,68):X4}";if(id!=null&&id!=deviceId)continue;_id=deviceId;_device=device;_name=Marshal.PtrToStringAnsi(properties+88)??"Intel GPU";ReadControl();return;}finally{Marshal.FreeHGlobal(properties);Marshal.FreeHGlobal(deviceIdBuffer);}}throw new NotSupportedException("The saved Intel GPU identity was not found.");}catch{Dispose();throw;}}
 /// <summary>
 /// WholeMegahertz accepts values within 0.001 of an integer. For example, 49.9995 becomes 50,
 /// while 49.5 throws. Properties must report the control as supported with Units 0, otherwise this
 /// throws. Current, minimum, maximum and step all pass through that rounding.
 /// </summary>
 public EvmeTro.Core.ClockControl ReadControl(){int WholeMegahertz(double value)=>double.IsFinite(value)&&value>=int.MinValue&&value<=int.MaxValue&&Math.Abs(value-Math.Round(value))<=0.001?(int)Math.Round(value):throw new NotSupportedException("This Intel driver uses a non-integer clock range; it is not handled by this adapter.");var properties=new Properties{Size=440,Version=1};Check(_library.Function<OcProperties>("ctlOverclockGetProperties")(_device,ref properties));if(properties.Supported==0||properties.GpuFrequency.Supported==0||properties.GpuFrequency.Units!=0)throw new NotSupportedException("Intel driver reports no supported GPU frequency offset control in MHz.");_library.Function<SetOffset>("ctlOverclockGpuFrequencyOffsetSetV2");Check(_library.Function<GetOffset>("ctlOverclockGpuFrequencyOffsetGetV2")(_device,out double value));return new(_id,_name,EvmeTro.Core.GpuVendor.Intel,"GPU frequency offset (MHz)",WholeMegahertz(value),WholeMegahertz(properties.GpuFrequency.Minimum),WholeMegahertz(properties.GpuFrequency.Maximum),WholeMegahertz(properties.GpuFrequency.Step),null);}
 /// <summary>
 /// On the first call there is no earlier sample, so it takes two samples 150 ms apart. Power is
 /// the energy delta over the timestamp delta, kept only when dt is above 0 and at most 10 and
 /// energy did not decrease. For example, energy 100 to 103 over dt 0.15 gives 20. Any unsupported
 /// or mismatched metric makes power null.
 /// </summary>
 public EvmeTro.Core.ClockReading ReadSensors(){var current=Sample();if(_previous is null){_previous=current;System.Threading.Thread.Sleep(150);current=Sample();}var previous=_previous.Value;_previous=current;var dt=current.Timestamp.Read(7)-previous.Timestamp.Read(7);var e1=current.Energy.Read(6);var e0=previous.Energy.Read(6);double? power=dt is > 0 and <=10&&e1-e0 is >=0?(e1-e0)/dt:null;var message=current.TemperatureLimited!=0||current.CurrentLimited!=0?"Intel reported temperature or current throttling.":null;return new(DateTimeOffset.UtcNow,current.Temperature.Read(5),power,current.Clock.Read(0),null,message);}
 /// <summary>
 /// The comparison with expected uses a fresh ReadControl. The value must lie in range and on the
 /// step grid: with minimum -100 and step 5, -85 gives 15 % 5 = 0 and passes, while -83 gives 2 and
 /// is rejected. The waiver call runs before the offset write.
 /// </summary>
 public void WriteClock(int expected,int value){var control=ReadControl();if(control.Current!=expected)throw new System.IO.IOException("Intel clock changed since the last read; no value was overwritten.");if(value<control.Minimum||value>control.Maximum||control.Step<=0||(value-control.Minimum)%control.Step!=0)throw new ArgumentOutOfRangeException(nameof(value));Check(_library.Function<HandleCall>("ctlOverclockWaiverSet")(_device));Check(_library.Function<SetOffset>("ctlOverclockGpuFrequencyOffsetSetV2")(_device,value));}
 Telemetry Sample(){var telemetry=new Telemetry{Size=1024};Check(_library.Function<GetTelemetry>("ctlPowerTelemetryGet")(_device,ref telemetry));return telemetry;}
 /// <summary>
 /// Repeat calls return at once. The handle is zeroed after ctlClose so it is not closed twice. The
 /// library is released last, after the call that still needs it.
 /// </summary>
 public void Dispose(){if(_disposed)return;_disposed=true;if(_api!=0){_library.Function<HandleCall>("ctlClose")(_api);_api=0;}_library.Dispose();}
}
