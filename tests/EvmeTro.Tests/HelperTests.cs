/*
 * Tests the helper host's framed JSON protocol and its entry checks. Requests are written as
 * frames into a memory stream. The host serves them through a duplex stream, and its answers are
 * read back frame by frame. The other tests cover command-line validation, frame length limits and
 * the hash check on the capture tool.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using EvmeTro.Core;
using EvmeTro.Windows;

namespace EvmeTro.Tests;

public sealed class HelperTests
{
    /// <summary>Reads what the test wrote beforehand and keeps what the host answers.</summary>
    sealed class Duplex(Stream input) : Stream
    {
        /// <summary>
        /// Collects everything the host writes, to be read back once serving has returned.
        /// </summary>
        public readonly MemoryStream Output = new();
        public override bool CanRead => true;
        public override bool CanWrite => true;
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override int Read(byte[] buffer, int offset, int count) => input.Read(buffer, offset, count);
        public override void Write(byte[] buffer, int offset, int count) => Output.Write(buffer, offset, count);
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }

    static async Task<List<HelperResponse>> Serve(params HelperRequest[] requests)
    {
        var input = new MemoryStream();
        // Every request is framed into the input before serving begins, so the host sees the whole
        // sequence.
        foreach (var request in requests) await HelperFrames.WriteJsonAsync(input, request, default);
        // Rewinds so the host reads from the first frame.
        input.Position = 0;
        var pipe = new Duplex(input);
        await HelperHost.ServeAsync(pipe, HelperHost.Privileged(TweakCatalog.Create()), default);
        // Rewinds the collected output to read the answers from the start.
        pipe.Output.Position = 0;
        var answers = new List<HelperResponse>();
        while (await HelperFrames.ReadJsonAsync<HelperResponse>(pipe.Output, default) is { } answer) answers.Add(answer);
        return answers;
    }

    [Fact]
    public async Task HostAnswersPingAndRefusesUnlicensedAndUnknownRequests()
    {
        var state = new SettingState(true, "Ini", "x", "fortnite.vsync-off");
        // Ping needs nothing, an unknown operation is refused as unsupported, and the five
        // remaining requests are all refused for want of a licence.
        var answers = await Serve(new HelperRequest("ping"), new HelperRequest("format-disk"), new HelperRequest("capture", ProcessId: 1, Duration: 30),
            new HelperRequest("purge-standby"), new HelperRequest("restore-point"), new HelperRequest("clock-start", ClockRiskAccepted: true),
            new HelperRequest("write", "windows.power-plan", state, state));
        // There is one answer per request, in order.
        Assert.Equal(7, answers.Count);
        Assert.Equal(new HelperResponse(true, Detail: "ready"), answers[0]);
        Assert.Equal(new HelperResponse(false, "Unsupported helper operation."), answers[1]);
        Assert.All(answers.Skip(2), a => Assert.Equal(new HelperResponse(false, "A current EvmeTro licence is required."), a));
    }

    [Fact]
    public async Task RecoveryWriteNeedsNoLeaseButOnlyReachesTheAdministratorCatalog()
    {
        // A write that puts back an open entry's original passes the licence check as recovery.
        var before = new SettingState(true, "Ini", "original", "fortnite.vsync-off");
        var journal = new JournalDocument { Entries = [new JournalEntry { ChangeId = "fortnite.vsync-off", Before = before, After = before with { Data = "changed" }, Status = EntryStatus.Applied }] };
        // The journal goes to the shared path the host reads, and the finally block deletes it so
        // that no later test sees it.
        LocalJson.WriteAtomic(AppPaths.Journal, journal);
        try
        {
            var answer = Assert.Single(await Serve(new HelperRequest("write", "fortnite.vsync-off", before with { Data = "changed" }, before)));
            // The write gets past the licence check but is still refused, because the change is
            // not an administrator operation of the catalog the host serves.
            Assert.Equal(new HelperResponse(false, "Only catalog administrator operations are accepted."), answer);
        }
        finally { File.Delete(AppPaths.Journal); }
    }

    [Fact]
    public async Task MalformedHelperArgumentsExitWithTwo()
    {
        // Missing arguments, a pipe name of the wrong shape, and a parent id that is not a number
        // each exit with code 2.
        Assert.Equal(2, await HelperHost.RunAsync([]));
        Assert.Equal(2, await HelperHost.RunAsync(["EvmeTro-short", "1", new string('a', 64)]));
        Assert.Equal(2, await HelperHost.RunAsync(["EvmeTro-" + Guid.NewGuid().ToString("N"), "parent", new string('a', 64)]));
    }

    [Fact]
    public async Task FramesRefuseBadLengthsAndTruncationAndCarryEmptyPayloads()
    {
        // A payload one byte over MaxFrame is refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => HelperFrames.WriteAsync(new MemoryStream(), new byte[HelperFrames.MaxFrame + 1], default));
        var negative = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(negative, -1);
        // A little-endian length prefix of -1 is refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => HelperFrames.ReadAsync(new MemoryStream(negative), default));
        var truncated = new MemoryStream();
        await HelperFrames.WriteAsync(truncated, new byte[10], default);
        // Cut to 8 bytes, the frame keeps its 4-byte prefix but only 4 of its 10 payload bytes, so
        // the read ends early.
        await Assert.ThrowsAsync<EndOfStreamException>(() => HelperFrames.ReadAsync(new MemoryStream(truncated.ToArray()[..8]), default));

        var empty = new MemoryStream();
        await HelperFrames.WriteAsync(empty, ReadOnlyMemory<byte>.Empty, default);
        empty.Position = 0;
        // An empty payload comes back as an empty array, and the next read, at the end of the
        // stream, returns null.
        Assert.Empty((await HelperFrames.ReadAsync(empty, default))!);
        Assert.Null(await HelperFrames.ReadAsync(empty, default));
    }

    [Fact]
    public async Task CaptureToolWithAnotherHashIsRefused()
    {
        var path = Path.GetTempFileName();
        try
        {
            // Content that is not the expected tool fails the SHA-256 comparison, and the message
            // says so.
            File.WriteAllText(path, "not PresentMon");
            Assert.Contains("SHA-256", (await Assert.ThrowsAsync<CryptographicException>(() => CaptureDependency.VerifyAsync(path, default))).Message);
        }
        finally { File.Delete(path); }
    }
}
