using System.Globalization;
using System.Security.Cryptography;

namespace EvmeTro.Amd;

internal sealed record FrequencyState(int Frequency, int Voltage);

internal static class FrequencyStates
{
    internal static string Context(FrequencyState[] states)
    {
        // Rejects empty or over-64 lists, out-of-range values and any non-increasing frequency
        // order.
        if (states.Length is < 1 or > 64 || states.Any(s => s.Frequency is < 0 or > 10_000 || s.Voltage is < 0 or > 3_000)
            || states.Zip(states.Skip(1)).Any(pair => pair.First.Frequency >= pair.Second.Frequency))
        {
            throw new InvalidDataException("AMD frequency states are not valid and strictly increasing.");
        }
        // The final state's frequency is AMD's writable maximum and is left out.
        // Include every other switching state and every voltage in the optimistic
        // context before accepting a trial or applying it.
        string data = string.Join(';', states.Select((s, i) => $"{i}:{(i == states.Length - 1 ? "max" : s.Frequency.ToString(CultureInfo.InvariantCulture))}:{s.Voltage}"));
        byte[] digest = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(data));
        return "AMD-states-v1:" + Convert.ToHexString(digest);
    }

    /// <summary>
    /// Returns a copy with only the top frequency replaced; the input array is never modified.
    /// </summary>
    internal static FrequencyState[] WithMaximum(FrequencyState[] states, int maximum)
    {
        string expected = Context(states);
        FrequencyState[] updated = (FrequencyState[])states.Clone();
        updated[^1] = updated[^1] with { Frequency = maximum };
        // Fails if the new maximum breaks strict ordering, because Context then throws.
        if (Context(updated) != expected) throw new IOException("AMD profile would change outside the highest frequency.");
        return updated;
    }
}
