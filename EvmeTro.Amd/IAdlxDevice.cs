/*
 * Driver operations AmdClockDevice serializes and validates; AdlxDevice implements them over ADLX.
 */
using EvmeTro.Core;

namespace EvmeTro.Amd;

internal interface IAdlxDevice : IDisposable
{
    ClockControl ReadControl();
    ClockReading ReadSensors();
    void SetMaximumFrequency(int value);
}
