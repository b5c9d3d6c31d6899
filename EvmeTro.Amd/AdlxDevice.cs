/*
 * Binds to one AMD GPU through the ADLX native library, reading its clock-tuning limits and live
 * sensors and writing its maximum-frequency setting. The constructor takes a process-wide session,
 * loads and initializes the library and selects the GPU. It then picks either the newer
 * maximum-frequency tuning interface or the older frequency-state interface and checks sensor
 * support; any failure disposes what was acquired so far and rethrows. Every native call goes
 * through raw interface pointers whose vtable slots are read by Method, each status passes through
 * Check, and each acquired pointer is later freed by Release. Dispose releases the held
 * interfaces, terminates ADLX, unloads the library and frees the session.
 */
using System.Runtime.InteropServices;
using EvmeTro.Core;
using EvmeTro.Windows;

namespace EvmeTro.Amd;

internal sealed class AdlxDevice : IAdlxDevice
{
    /// <summary>
    /// Process-wide gate with one slot: a second instance fails in its constructor instead of
    /// waiting, until the first one is disposed.
    /// </summary>
    private static readonly SemaphoreSlim Session = new(1, 1);

    private VendorNativeLibrary? _library;
    private nint _gpu;
    private nint _tuning;
    private nint _manual;
    private nint _performance;
    private nint _support;
    private bool _initialized;
    /// <summary>
    /// Set only after the constructor took Session, so Dispose releases the semaphore at most once
    /// and never after a failed Wait.
    /// </summary>
    private bool _ownsSession;
    private bool _hotspotSupported;
    private bool _disposed;
    /// <summary>
    /// True when the driver only offered the older tuning interface; ReadControl and
    /// SetMaximumFrequency then work on the list of frequency states instead of a single maximum
    /// value.
    /// </summary>
    private bool _statesInterface;
    /// <summary>
    /// Hash of the state profile from the first states read; later reads must produce the same
    /// value or they fail.
    /// </summary>
    private string? _stateContext;
    /// <summary>
    /// Last sensor timestamp and the wall-clock time it last changed, used by ReadSensors to detect
    /// stalled readings.
    /// </summary>
    private long? _lastTimestamp;
    private DateTimeOffset _timestampChanged;
    private string _id = "";
    private string _name = "";

    internal AdlxDevice(string? id)
    {
        // Wait(0) does not block; it returns false at once while another instance holds the
        // session.
        if (!Session.Wait(0))
        {
            throw new InvalidOperationException("Another AMD driver check or trial is active in this process.");
        }
        _ownsSession = true;
        try
        {
            _library = new VendorNativeLibrary("amdadlx64.dll", "Advanced Micro Devices");
            Check(_library.Function<Version>("ADLXQueryFullVersion")(out ulong version), "version query");
            // The top 16 bits are taken as the major version; e.g. a value with 2 in those bits is
            // accepted, while 3 is rejected before initialization.
            ulong major = version >> 48;
            if (major is < 1 or > 2) throw new NotSupportedException("This ADLX major version has not been validated by this adapter.");
            Check(_library.Function<Initialize>("ADLXInitialize")(version, out nint system), "initialize");
            _initialized = true;
            nint gpus = Get(system, 1);
            try
            {
                uint count = Method<Size>(gpus, 3)(gpus);
                // With no saved id only a single GPU is accepted, so a machine with two GPUs fails
                // rather than picking one; counts above 64 are treated as invalid.
                if (count > 64 || (id is null && count != 1)) throw new NotSupportedException("An unambiguous AMD GPU is required.");
                for (uint i = 0; i < count; i++)
                {
                    Check(Method<At>(gpus, 11)(gpus, i, out nint candidate), "GPU enumeration");
                    try
                    {
                        string candidateId = Text(candidate, 9);
                        if (id is not null && id != candidateId) continue;
                        if (!Text(candidate, 3).Equals("1002", StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidDataException("The selected adapter is not AMD hardware.");
                        }
                        // Clearing candidate before break keeps the finally block from releasing
                        // the handle that _gpu now owns.
                        _id = candidateId; _name = Text(candidate, 7); _gpu = candidate; candidate = 0; break;
                    }
                    finally { Release(ref candidate); }
                }
            }
            finally { Release(ref gpus); }
            // Reached when an id was given but no enumerated GPU matched it.
            if (_gpu == 0) throw new NotSupportedException("The saved AMD GPU was not found; no other adapter was selected.");

            _tuning = Get(system, 8);
            Check(Method<DeviceBool>(_tuning, 8)(_tuning, _gpu, out byte manualSupported), "manual frequency support");
            if (manualSupported == 0) throw new NotSupportedException("AMD reports that manual graphics tuning is unavailable on this GPU.");
            // Fall back to the legacy state-based interface only on the
            // exact downlevel status; all other errors leave the profile untouched.
            nint query = Get(_tuning, 14, _gpu);
            try
            {
                int manualResult = Method<Query>(query, 2)(query, "IADLXManualGraphicsTuning2", out _manual);
                // Status 6 from the newer query selects the older interface; any other failing
                // status is raised by Check.
                if (manualResult == 6)
                {
                    Check(Method<Query>(query, 2)(query, "IADLXManualGraphicsTuning1", out _manual), "ManualGraphicsTuning1 query");
                    _statesInterface = true;
                }
                else Check(manualResult, "ManualGraphicsTuning2 query");
            }
            finally { Release(ref query); }
            // An early read validates the ranges and, in states mode, records _stateContext, which
            // later reads and writes compare against.
            _ = ReadControl();
            _performance = Get(system, 9);
            _support = Get(_performance, 21, _gpu);
            // All three required checks must pass; the fourth result only decides whether
            // ReadSensors also reads the hotspot value.
            if (!Supported(_support, 4) || !Supported(_support, 6) || !Supported(_support, 8))
            {
                throw new NotSupportedException("AMD did not expose all required live clock, GPU temperature and GPU power sensors.");
            }
            _hotspotSupported = Supported(_support, 7);
        }
        catch
        {
            // Dispose frees whatever was acquired so far, including the session, because a failed
            // constructor leaves no object for the caller to dispose.
            Dispose();
            throw;
        }
    }

    public ClockControl ReadControl()
    {
        if (_statesInterface)
        {
            Check(Method<Ranges>(_manual, 3)(_manual, out var ranges, out _), "frequency-state range");
            nint list = Get(_manual, 4);
            try
            {
                FrequencyState[] states = ReadStates(list);
                string context = FrequencyStates.Context(states);
                // A profile that changed since the last read, in voltages or lower states, stops
                // the read instead of replacing the stored context.
                if (_stateContext is not null && _stateContext != context)
                {
                    throw new IOException("AMD voltage or another frequency state changed. The later profile was preserved; read support again.");
                }
                _stateContext = context;
                // The minimum is raised one step above the next-lower state, then rounded up onto
                // the step grid; e.g. Min 500, Step 10 and a next-lower state of 1203 give 1213,
                // then 500 + ceil(71.3) * 10 = 1220.
                int minimum = Math.Max(ranges.Min, states.Length > 1 ? states[^2].Frequency + ranges.Step : ranges.Min);
                if (ranges.Step > 0) minimum = ranges.Min + (int)Math.Ceiling((minimum - ranges.Min) / (double)ranges.Step) * ranges.Step;
                return new ClockControl(_id, _name, GpuVendor.Amd, "GPU highest-state frequency (MHz)",
                    states[^1].Frequency, minimum, ranges.Max, ranges.Step, context);
            }
            finally { Release(ref list); }
        }
        Check(Method<Range>(_manual, 6)(_manual, out IntRange range), "maximum-frequency range");
        Check(Method<Integer>(_manual, 7)(_manual, out int current), "maximum-frequency setting");
        return new ClockControl(_id, _name, GpuVendor.Amd, "GPU maximum-frequency setting (MHz)", current,
            range.Min, range.Max, range.Step, null);
    }

    /// <summary>
    /// Fetches a fresh metrics object on each call and releases it before returning, even when a
    /// check throws.
    /// </summary>
    public ClockReading ReadSensors()
    {
        nint metrics = Get(_performance, 18, _gpu);
        try
        {
            Check(Method<Timestamp>(metrics, 3)(metrics, out long timestamp), "metrics timestamp");
            DateTimeOffset now = DateTimeOffset.UtcNow;
            // The first call has no previous timestamp, so it only records one and starts the
            // staleness clock.
            if (_lastTimestamp is { } previous)
            {
                if (timestamp < previous) throw new IOException("AMD sensor timestamp moved backwards.");
            }
            if (_lastTimestamp != timestamp) { _lastTimestamp = timestamp; _timestampChanged = now; }
            // Readings whose timestamp has not changed for more than five seconds of wall-clock
            // time count as stalled.
            if (now - _timestampChanged > TimeSpan.FromSeconds(5))
            {
                throw new IOException("AMD sensor readings stopped updating.");
            }
            Check(Method<Integer>(metrics, 5)(metrics, out int clock), "live GPU clock");
            Check(Method<Number>(metrics, 7)(metrics, out double edge), "GPU temperature");
            Check(Method<Number>(metrics, 9)(metrics, out double power), "GPU power");
            double? hotspot = null;
            if (_hotspotSupported)
            {
                Check(Method<Number>(metrics, 8)(metrics, out double value), "GPU hotspot");
                hotspot = value;
            }
            return new ClockReading(now, edge, power, clock, hotspot, null);
        }
        finally { Release(ref metrics); }
    }

    /// <summary>
    /// Builds a snapshot of each state in list order; FrequencyStates.Context then rejects counts
    /// outside 1 to 64, out-of-range values and frequencies that are not strictly increasing.
    /// </summary>
    private static FrequencyState[] ReadStates(nint list)
    {
        uint count = Method<Size>(list, 3)(list);
        if (count is < 1 or > 64) throw new InvalidDataException("AMD returned an invalid tuning-state count.");
        FrequencyState[] result = new FrequencyState[(int)count];
        for (uint i = 0; i < count; i++)
        {
            Check(Method<At>(list, 11)(list, i, out nint state), "frequency state");
            try
            {
                Check(Method<Integer>(state, 3)(state, out int frequency), "state frequency");
                Check(Method<Integer>(state, 5)(state, out int voltage), "state voltage");
                result[i] = new FrequencyState(frequency, voltage);
            }
            finally { Release(ref state); }
        }
        // Validate the complete switching profile before any caller changes it.
        FrequencyStates.Context(result);
        return result;
    }

    /// <summary>
    /// In states mode the write is optimistic: the profile is re-read and compared with the context
    /// and current value just returned, only the highest state in the driver list is changed, the
    /// list is re-read to confirm nothing else moved, validated by the driver, compared once more
    /// with a fresh ReadControl, and only then applied. Any mismatch throws before the apply call.
    /// </summary>
    public void SetMaximumFrequency(int value)
    {
        if (!_statesInterface)
        {
            Check(Method<SetInteger>(_manual, 8)(_manual, value), "set maximum frequency");
            return;
        }
        ClockControl expected = ReadControl();
        nint list = Get(_manual, 4);
        try
        {
            FrequencyState[] states = ReadStates(list);
            if (FrequencyStates.Context(states) != expected.Context || states[^1].Frequency != expected.Current)
            {
                throw new IOException("AMD tuning states changed before the write. The later profile was preserved.");
            }
            // WithMaximum also fails when value is not above the next-lower state, because Context
            // requires strictly increasing frequencies; e.g. states ending 1200, 2500 with value
            // 1200 throw.
            FrequencyState[] updated = FrequencyStates.WithMaximum(states, value);
            nint handle;
            Check(Method<At>(list, 11)(list, (uint)(states.Length - 1), out handle), "highest frequency state");
            try { Check(Method<SetInteger>(handle, 4)(handle, value), "prepare highest-state frequency"); }
            finally { Release(ref handle); }
            // FrequencyState records compare by value, so SequenceEqual checks every frequency and
            // voltage against the expected update.
            if (!ReadStates(list).SequenceEqual(updated)) throw new IOException("AMD changed another tuning state while preparing the trial.");
            Check(Method<ValidateStates>(_manual, 6)(_manual, list, out int invalidIndex), "validate frequency states");
            // -1 is the only index accepted as meaning no state was rejected.
            if (invalidIndex != -1) throw new InvalidOperationException($"AMD rejected tuning state {invalidIndex}.");
            ClockControl beforeApply = ReadControl();
            if (beforeApply.Current != expected.Current || beforeApply.Context != expected.Context)
            {
                throw new IOException("AMD profile changed before apply. No profile was replaced.");
            }
            Check(Method<SetStates>(_manual, 7)(_manual, list), "set frequency states");
        }
        finally { Release(ref list); }
    }

    /// <summary>
    /// Interfaces are released before terminating ADLX; the library unload and session release sit
    /// in finally so they still run if termination throws, and _disposed makes repeat calls do
    /// nothing.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try
        {
            Release(ref _support);
            Release(ref _performance);
            Release(ref _manual);
            Release(ref _tuning);
            Release(ref _gpu);
            if (_initialized)
            {
                _initialized = false;
                // _initialized is cleared first so terminate is called at most once.
                _library!.Function<Terminate>("ADLXTerminate")();
            }
        }
        finally
        {
            _library?.Dispose();
            if (_ownsSession)
            {
                _ownsSession = false;
                Session.Release();
            }
        }
    }

    /// <summary>
    /// Reads the vtable pointer stored at the instance address, then the function pointer at slot
    /// times pointer size; e.g. slot 3 in a 64-bit process reads offset 24.
    /// </summary>
    private static T Method<T>(nint instance, int slot) where T : Delegate
    {
        if (instance == 0) throw new InvalidDataException("AMD returned an empty interface.");
        nint vtable = Marshal.ReadIntPtr(instance);
        return Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(vtable, slot * IntPtr.Size));
    }

    private static void Check(int result, string operation)
    {
        // Results 0 to 2 are accepted as success; 18 gets its own message and any other value is
        // reported with the operation name.
        if (result is >= 0 and <= 2) return;
        if (result == 18)
        {
            throw new InvalidOperationException("AMD requires a factory reset before manual tuning, usually because auto tuning is enabled. EvmeTro will not reset or replace your other settings. Disable auto tuning in AMD Software and check support again.");
        }
        throw new InvalidOperationException($"AMD ADLX {operation} returned {result}. This GPU/driver may not support this control or may require administrator access.");
    }

    private static nint Get(nint owner, int slot)
    {
        Check(Method<Pointer>(owner, slot)(owner, out nint value), "interface query");
        // A success status with a zero pointer still fails, so later calls never receive a zero
        // instance.
        if (value == 0) throw new InvalidDataException("AMD returned an empty interface.");
        return value;
    }

    private static nint Get(nint owner, int slot, nint gpu)
    {
        Check(Method<DevicePointer>(owner, slot)(owner, gpu, out nint value), "GPU interface query");
        if (value == 0) throw new InvalidDataException("AMD returned an empty GPU interface.");
        return value;
    }

    private static string Text(nint gpu, int slot)
    {
        Check(Method<Pointer>(gpu, slot)(gpu, out nint value), "device identity");
        // The returned pointer is read as a UTF-8 string; a null string becomes an exception.
        return Marshal.PtrToStringUTF8(value) ?? throw new InvalidDataException("AMD device identity is unavailable.");
    }

    private static bool Supported(nint support, int slot)
    {
        Check(Method<Bool>(support, slot)(support, out byte value), "sensor support");
        return value != 0;
    }

    /// <summary>
    /// The field is zeroed before the release call, so a second Release of the same field skips it;
    /// slot 1 is called only for non-zero pointers.
    /// </summary>
    private static void Release(ref nint value)
    {
        nint current = value;
        value = 0;
        if (current != 0) Method<RefCount>(current, 1)(current);
    }

    /// <summary>
    /// The library's exported functions use Cdecl, while interface methods reached through vtables
    /// use StdCall and take the instance pointer as their first argument.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int Version(out ulong value);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int Initialize(ulong version, out nint system);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int Terminate();
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate uint Size(nint self);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int RefCount(nint self);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int At(nint self, uint index, out nint value);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int Pointer(nint self, out nint value);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int Bool(nint self, out byte value);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int DeviceBool(nint self, nint gpu, out byte value);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int DevicePointer(nint self, nint gpu, out nint value);
    /// <summary>
    /// Field order Min, Max, Step is the layout the driver fills for range queries.
    /// </summary>
    private struct IntRange { public int Min; public int Max; public int Step; }
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int Integer(nint self, out int value);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int SetInteger(nint self, int value);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int Range(nint self, out IntRange value);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int Ranges(nint self, out IntRange frequency, out IntRange voltage);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int ValidateStates(nint self, nint states, out int errorIndex);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int SetStates(nint self, nint states);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int Timestamp(nint self, out long value);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int Number(nint self, out double value);
    /// <summary>
    /// The interface name is marshalled as a UTF-16 string.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int Query(nint self, [MarshalAs(UnmanagedType.LPWStr)] string iid, out nint value);
}
