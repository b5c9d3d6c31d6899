/*
 * Tests the guards around GPU clock writes. Two small in-memory devices record or apply each
 * write, so the tests can check which reads and writes the device wrapper and the frequency-state
 * helpers refuse. A last test checks that a clock trial saves its journal where the trial manager
 * reads it during recovery.
 */
using EvmeTro.Amd;
using EvmeTro.Core;
using EvmeTro.Windows;

namespace EvmeTro.Tests;

public sealed class ClockTests
{
    /// <summary>
    /// Records each maximum-frequency write and moves the current value to it, so the next read
    /// reports the new clock.
    /// </summary>
    sealed class Driver(ClockControl control) : IAdlxDevice
    {
        public ClockControl Control = control;
        public List<int> Writes = [];
        public ClockControl ReadControl() => Control;
        public ClockReading ReadSensors() => new(DateTimeOffset.UtcNow, 60, 200, 2500);
        public void SetMaximumFrequency(int value) { Writes.Add(value); Control = Control with { Current = value }; }
        public void Dispose() { }
    }

    static ClockControl Amd(int current) => new("amd-1", "Radeon", GpuVendor.Amd, "max", current, 500, 3000, 5);

    [Fact]
    public void AmdDeviceRefusesOffGridStaleAndLargeWrites()
    {
        // A read whose current value is off the grid already fails, before any write is tried.
        Assert.Throws<InvalidDataException>(() => new AmdClockDevice(new Driver(Amd(2502))).ReadControl());
        var driver = new Driver(Amd(2500));
        using var device = new AmdClockDevice(driver);
        // The first argument is the clock the caller expects to replace; 2495 against the actual
        // 2500 is stale.
        Assert.Throws<IOException>(() => device.WriteClock(2495, 2520));
        // A step of 30 from 2500 is refused, and 2512 is refused for lying off the grid.
        Assert.Throws<InvalidOperationException>(() => device.WriteClock(2500, 2530));
        Assert.Throws<InvalidOperationException>(() => device.WriteClock(2500, 2512));
        device.WriteClock(2500, 2525);
        // Only the accepted step of 25 reached the driver.
        Assert.Equal([2525], driver.Writes);
    }

    [Fact]
    public void FrequencyStatesRefuseDisorderAndChangesBelowTheTopState()
    {
        FrequencyState[] states = [new(500, 750), new(1800, 900), new(2500, 1100)];
        Assert.Throws<InvalidDataException>(() => FrequencyStates.Context([new(500, 750), new(500, 900)]));
        // Context ignores the top state's frequency but not a lower state's voltage.
        Assert.Equal(FrequencyStates.Context(states), FrequencyStates.Context(FrequencyStates.WithMaximum(states, 2525)));
        Assert.NotEqual(FrequencyStates.Context(states), FrequencyStates.Context([states[0], states[1] with { Voltage = 950 }, states[2]]));
        Assert.Throws<InvalidDataException>(() => FrequencyStates.WithMaximum(states, 1800));
        // WithMaximum left the input array unchanged.
        Assert.Equal(2500, states[^1].Frequency);
    }

    sealed class Device(int current) : IDirectClockDevice
    {
        public int Current = current;
        public ClockControl ReadControl() => Amd(Current);
        public ClockReading ReadSensors() => new(DateTimeOffset.UtcNow, 60, 200, 2500);
        public void WriteClock(int expected, int value) => Current = value;
        public void Dispose() { }
    }

    [Fact]
    public async Task TrialJournalIsSavedWhereRecoveryReadsIt()
    {
        Assert.Null(ClockTrialManager.ReadJournal());
        // Without a journal there is nothing to recover, so no device is opened.
        ClockTrialManager.Recover();

        // Saves go through the manager, so ReadJournal sees exactly what the trial wrote.
        var trial = new ClockTrial(new Device(2500), ClockTrialManager.Save, () => null, (_, _) => Task.CompletedTask);
        await trial.RunAsync(2520, 15, default);
        var journal = ClockTrialManager.ReadJournal()!;
        Assert.Equal((ClockTrialState.Restored, true, 2520, 2500), (journal.State, journal.TrialPassed, journal.Target, journal.Before.Current));
        Assert.Equal(GpuVendor.Amd, journal.Before.Vendor);
        ClockTrialManager.Recover();
        await using var manager = new ClockTrialManager();
        // After recovery the manager still reports the same journal, but a restored trial can't be
        // kept.
        Assert.Equal(journal.Id, manager.Status.Journal!.Id);
        Assert.False(manager.Status.CanKeep);
        Assert.Throws<InvalidOperationException>(() => manager.KeepAfterTrial(default));
    }
}
