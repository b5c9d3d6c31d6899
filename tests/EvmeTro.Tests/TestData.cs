using System.Runtime.CompilerServices;

namespace EvmeTro.Tests;

static class TestData
{
    /// <summary>Points the user's local application data, and with it EvmeTro's data folder, at a fresh temporary folder for the whole test run.</summary>
    [ModuleInitializer]
    internal static void UseTemporaryData() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("evmetro-data-").FullName);
}
