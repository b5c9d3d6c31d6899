/*
 * Wraps an ADLX driver object behind one lock, rejecting implausible control reads and checking
 * each clock write against the value the caller last saw, the reported range, the step and a
 * small-change limit before confirming it by readback. WriteClock reuses ReadControl inside the
 * lock, which works because the lock is reentrant on the same thread.
 */
using EvmeTro.Core;

namespace EvmeTro.Amd;

public sealed class AmdClockDevice : IDirectClockDevice
{
    private readonly object _sync = new();
    private readonly IAdlxDevice _driver;
    private bool _disposed;

    public AmdClockDevice(string? deviceId) : this(new AdlxDevice(deviceId))
    {
    }

    /// <summary>
    /// Takes ownership of driver, which Dispose disposes.
    /// </summary>
    internal AmdClockDevice(IAdlxDevice driver) => _driver = driver;

    public ClockControl ReadControl()
    {
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            ClockControl control = _driver.ReadControl();
            // The value must fit the driver-provided bounds and step.
            if (control.Vendor != GpuVendor.Amd || string.IsNullOrWhiteSpace(control.DeviceId) || control.Step <= 0
                || control.Minimum < 0 || control.Maximum > 10_000 || control.Minimum >= control.Maximum
                || control.Current < control.Minimum || control.Current > control.Maximum
                || (control.Current - control.Minimum) % control.Step != 0)
            {
                // e.g. Minimum 500, Step 5 and Current 2503 fail because 2003 % 5 is 3.
                throw new InvalidDataException("AMD did not report a valid maximum-frequency setting and range.");
            }
            return control;
        }
    }

    public ClockReading ReadSensors()
    {
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return _driver.ReadSensors();
        }
    }

    public void WriteClock(int expected, int value)
    {
        lock (_sync)
        {
            // Re-read the current control's exact range during the write as well.
            ClockControl control = ReadControl();
            // A mismatch means another change happened after the caller's read, so nothing is
            // written.
            if (control.Current != expected)
            {
                throw new IOException("AMD clock changed since it was read. The later setting was preserved.");
            }
            // Changes are limited to the larger of 25 and the step; e.g. Step 5 allows 25 MHz,
            // Step 50 allows 50.
            if (value < control.Minimum || value > control.Maximum || (value - control.Minimum) % control.Step != 0
                || Math.Abs(value - expected) > Math.Max(25, control.Step))
            {
                throw new InvalidOperationException("AMD trial must use the reported range, step and small-change limit.");
            }
            _driver.SetMaximumFrequency(value);
            // The readback passes through the same validation, so an out-of-range result throws
            // there too.
            if (ReadControl().Current != value)
            {
                throw new IOException("AMD maximum-frequency readback did not match the requested value.");
            }
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            // Repeat calls return without disposing the driver twice.
            if (_disposed) return;
            _disposed = true;
            _driver.Dispose();
        }
    }
}
