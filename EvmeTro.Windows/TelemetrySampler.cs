/*
 * Samples total CPU utilisation, effective CPU clock and one process's 3D GPU engine utilisation
 * through the Windows PDH API once per second, then averages them. The constructor opens the query
 * and adds the counters. If opening fails, the handle stays zero, Start does nothing, and Stop
 * reports nulls with a count of zero. Stop halts the timer and waits for any running callback
 * before averaging under the lock Sample uses, so no sample lands after the result. Dispose then
 * closes the query.
 */
using System.Runtime.InteropServices;
using EvmeTro.Core;

namespace EvmeTro.Windows;

/// <summary>Samples Windows performance counters while an explicitly launched game runs.</summary>
public sealed class TelemetrySampler : IDisposable
{
    /// <summary>
    /// PDH format flags: return the value as a double, and don't clamp at 100, since a summed set
    /// of GPU engines or processor performance can exceed it.
    /// </summary>
    private const uint Double = 0x00000200;
    private const uint NoCap100 = 0x00008000;
    private readonly nint _query;
    private readonly nint _cpu;
    private readonly nint _performance;
    private readonly nint _frequency;
    private readonly nint _gpu;
    /// <summary>
    /// One tuple per successful collection, with null where a counter gave no usable value; guarded
    /// by locking the list itself.
    /// </summary>
    private readonly List<(double? Cpu, double? Clock, double? Gpu)> _samples = [];
    private Timer? _timer;
    private readonly object _lifecycle = new();
    /// <summary>
    /// Set once under _lifecycle and never cleared, so Start cannot revive sampling after Stop.
    /// </summary>
    private bool _stopped;

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern uint PdhOpenQueryW(string? source, nint user, out nint query);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern uint PdhAddEnglishCounterW(nint query, string path, nint user, out nint counter);

    [DllImport("pdh.dll")]
    private static extern uint PdhCollectQueryData(nint query);

    [DllImport("pdh.dll")]
    private static extern uint PdhGetFormattedCounterValue(nint counter, uint format, out uint type, out CounterValue value);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern uint PdhGetFormattedCounterArrayW(nint counter, uint format, ref uint size, out uint count, nint items);

    [DllImport("pdh.dll")]
    private static extern uint PdhCloseQuery(nint query);

    /// <summary>Registers short, single-object counters for the launched game process.</summary>
    public TelemetrySampler(int gamePid)
    {
        if (PdhOpenQueryW(null, 0, out _query) != 0) return;
        PdhAddEnglishCounterW(_query, @"\Processor Information(_Total)\% Processor Time", 0, out _cpu);
        PdhAddEnglishCounterW(_query, @"\Processor Information(_Total)\% Processor Performance", 0, out _performance);
        PdhAddEnglishCounterW(_query, @"\Processor Information(_Total)\Processor Frequency", 0, out _frequency);
        PdhAddEnglishCounterW(_query, $@"\GPU Engine(pid_{gamePid}_*engtype_3D)\Utilization Percentage", 0, out _gpu);
        // Rate counters such as % Processor Time need two collections, so this baseline makes the
        // first timer sample meaningful.
        PdhCollectQueryData(_query);
    }

    /// <summary>Begins a fixed one-second cadence. Start is idempotent and refuses after Stop.</summary>
    public void Start()
    {
        if (_query == 0) return;
        lock (_lifecycle)
        {
            if (_stopped || _timer is not null) return;
            _timer = new Timer(_ => Sample(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        }
    }

    private double? Single(nint counter)
    {
        // Status 0 or 1 means valid or new data; any other status, a failed call, or a non-finite
        // or negative value gives null.
        if (counter == 0 || PdhGetFormattedCounterValue(counter, NoCap100 | Double, out _, out CounterValue value) != 0 || value.Status > 1 || !double.IsFinite(value.Value) || value.Value < 0) return null;
        return value.Value;
    }

    private double? Sum(nint counter)
    {
        if (counter == 0) return null;
        uint size = 0;
        // The first call, with size 0 and no buffer, only asks PDH for the byte size needed; it
        // stays 0 when no matching GPU instance exists.
        PdhGetFormattedCounterArrayW(counter, NoCap100 | Double, ref size, out _, 0);
        if (size == 0) return null;
        // The buffer holds the item structs followed by their instance name strings, so it is
        // larger than count times stride.
        nint items = Marshal.AllocHGlobal((int)size);
        try
        {
            if (PdhGetFormattedCounterArrayW(counter, NoCap100 | Double, ref size, out uint count, items) != 0) return null;
            double sum = 0;
            int valid = 0;
            int stride = Marshal.SizeOf<CounterItem>();
            for (int index = 0; index < count; index++)
            {
                CounterItem item = Marshal.PtrToStructure<CounterItem>(items + index * stride);
                if (item.Value.Status <= 1 && double.IsFinite(item.Value.Value) && item.Value.Value >= 0) { sum += item.Value.Value; valid++; }
            }
            // For example, engines reading 12.5 and 30.0 give 42.5; with no valid engine the
            // result is null rather than 0.
            return valid > 0 && double.IsFinite(sum) ? sum : null;
        }
        finally
        {
            Marshal.FreeHGlobal(items);
        }
    }

    private void Sample()
    {
        lock (_samples)
        {
            // A failed collection adds no tuple at all, so the reported count covers only
            // successful collections.
            if (PdhCollectQueryData(_query) != 0) return;
            double? cpu = Single(_cpu);
            double? frequency = Single(_frequency), performance = Single(_performance);
            // Frequency is the nominal MHz and performance a percentage of it: 3000 MHz at 120
            // gives a 3600 MHz clock.
            double? clock = frequency is { } f && performance is { } p ? f * p / 100d : null;
            _samples.Add((cpu, clock, Sum(_gpu)));
        }
    }

    /// <summary>Stops sampling and returns a deterministic average suitable for local history.</summary>
    public RunTelemetry Stop()
    {
        StopTimer();
        lock (_samples)
        {
            return new RunTelemetry(
                Average(sample => sample.Cpu),
                Average(sample => sample.Clock),
                Average(sample => sample.Gpu),
                _samples.Count,
                "Windows performance counters");
        }
    }

    private void StopTimer()
    {
        Timer? timer;
        lock (_lifecycle)
        {
            _stopped = true;
            timer = _timer;
            _timer = null;
        }
        if (timer is null) return;
        using ManualResetEvent drained = new(false);
        // Dispose(WaitHandle) signals once pending callbacks finish; waiting keeps Sample from
        // running against a query that Dispose is about to close.
        if (timer.Dispose(drained)) drained.WaitOne();
    }

    /// <summary>Releases the PDH query after an explicit stop.</summary>
    public void Dispose()
    {
        StopTimer();
        if (_query != 0) PdhCloseQuery(_query);
    }

    private double? Average(Func<(double? Cpu, double? Clock, double? Gpu), double?> pick)
    {
        // Nulls are dropped per metric, so each average can cover fewer samples than the reported
        // count.
        double[] values = _samples.Select(pick).OfType<double>().ToArray();
        return values.Length == 0 ? null : values.Average();
    }

    /// <summary>
    /// Mirrors PDH's counter value: status at offset 0 and the value union at 8 because of double
    /// alignment.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct CounterValue
    {
        [FieldOffset(0)] public uint Status;
        [FieldOffset(8)] public double Value;
    }

    /// <summary>
    /// Sequential layout of name pointer then value matches one element of PDH's formatted counter
    /// array.
    /// </summary>
    private struct CounterItem
    {
        public nint Name;
        public CounterValue Value;
    }
}
