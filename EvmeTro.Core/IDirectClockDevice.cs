/*
 * Defines a disposable device contract for reading clock control and sensor values and writing a
 * clock value, alongside clock trial states.
 */
namespace EvmeTro.Core;

public enum ClockTrialState { Prepared, Applied, Restored, Conflict, RestoreFailed }

public interface IDirectClockDevice : IDisposable
{
    ClockControl ReadControl();
    ClockReading ReadSensors();
    void WriteClock(int expected, int value);
}
