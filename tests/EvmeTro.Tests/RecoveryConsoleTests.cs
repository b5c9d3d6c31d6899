/*
 * Runs the recovery console as a separate dotnet process against changes that a change engine made
 * in-process. Both use one journal and one settings file under a temporary data folder. Each test
 * applies changes, runs the console with arguments, and checks its exit code, its output, and the
 * file and journal it left behind.
 */
using System.Diagnostics;
using System.Text;
using EvmeTro.Core;
using EvmeTro.Windows;

namespace EvmeTro.Tests;

/// <summary>Runs the built recovery console as its users do, with the user's local data pointed at a temporary folder.</summary>
public sealed class RecoveryConsoleTests : IDisposable
{
    /// <summary>
    /// These are the settings file's starting bytes, compared byte for byte after an undo.
    /// </summary>
    const string Original = "[/Script/FortniteGame.FortGameUserSettings]\r\nbUseVSync=True\r\nbMotionBlur=True\r\n";
    readonly string _data = Directory.CreateTempSubdirectory("evmetro-recovery-").FullName;
    readonly string _ini;
    readonly ChangeEngine _engine;

    public RecoveryConsoleTests()
    {
        // The same settings file and journal that the console finds under the user's local data.
        _ini = Path.Combine(_data, @"FortniteGame\Saved\Config\WindowsClient\GameUserSettings.ini");
        Directory.CreateDirectory(Path.GetDirectoryName(_ini)!);
        File.WriteAllText(_ini, Original);
        _engine = new ChangeEngine(Path.Combine(_data, "EvmeTro", "journal.json"), FortniteCatalog.Create(
            new FortniteFile(_ini, () => false, Path.Combine(_data, "backups")), new FortniteSchemaStore(Path.Combine(_data, "schema.json"), () => "33.00")));
    }

    public void Dispose() => Directory.Delete(_data, true);

    (int Code, string Output) Recovery(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "EvmeTro.Recovery.dll"));
        foreach (var argument in args) start.ArgumentList.Add(argument);
        start.Environment["XDG_DATA_HOME"] = _data;
        using var process = Process.Start(start)!;
        // Standard output is read asynchronously while standard error is read to the end, so
        // neither pipe can fill up and block the child.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        // Both streams are returned together, so assertions can match text from either.
        return (process.ExitCode, output.Result + error);
    }

    async Task<JournalEntry> Apply(string id)
    {
        await _engine.ApplyAsync(await _engine.PlanAsync([id]), false, Guid.NewGuid());
        // The entry just written is the last one in the journal.
        return _engine.Entries().Last();
    }

    [Fact]
    public async Task ListUndoRestoreAllAndResolveWorkOnTheJournal()
    {
        var vsync = await Apply("fortnite.vsync-off");
        var (code, output) = Recovery("--list");
        Assert.Equal(0, code);
        Assert.Contains($"{vsync.Id}  fortnite.vsync-off  Applied", output);
        Assert.Contains("Journal: " + Path.Combine(_data, "EvmeTro", "journal.json"), output);

        Assert.Equal(0, Recovery("--undo", vsync.Id.ToString(), "--no-elevate").Code);
        // The undo restored the file byte for byte, CRLF endings included.
        Assert.Equal(Encoding.UTF8.GetBytes(Original), File.ReadAllBytes(_ini));

        var blur = await Apply("fortnite.motion-blur-off");
        // A foreign value over the change leaves the file matching neither the before state nor
        // the after state.
        File.WriteAllText(_ini, Original.Replace("bMotionBlur=True", "bMotionBlur=Maybe"));
        (code, output) = Recovery("--restore-all", "--no-elevate");
        // Restore-all exits with 3 and reports the conflict, leaving the foreign value in place.
        Assert.Equal(3, code);
        Assert.Contains($"{blur.Id}  fortnite.motion-blur-off  Conflict", output);
        Assert.Contains("bMotionBlur=Maybe", File.ReadAllText(_ini));

        // Resolving with keep marks the entry KeptCurrent and leaves the file as it is.
        Assert.Equal(0, Recovery("--resolve", blur.Id.ToString(), "keep", "--no-elevate").Code);
        Assert.Equal(EntryStatus.KeptCurrent, _engine.Entries().Single(e => e.Id == blur.Id).Status);
        Assert.Contains("bMotionBlur=Maybe", File.ReadAllText(_ini));
    }

    [Fact]
    public void BadUsageExitsWithTwo()
    {
        // An unknown option and an unknown on-conflict value each exit with code 2.
        Assert.Equal(2, Recovery("--frobnicate").Code);
        Assert.Equal(2, Recovery("--restore-all", "--on-conflict", "maybe", "--no-elevate").Code);
    }
}
