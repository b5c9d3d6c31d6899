/*
 * Frames messages on a stream as a 4-byte little-endian length followed by the payload, capped at
 * 1 MiB. Reading returns null only when the stream ends cleanly before a frame starts; a stream
 * that ends partway through a frame throws. The JSON helpers send compact UTF-8 through the same
 * framing.
 */
using System.Buffers.Binary;
using EvmeTro.Core;

namespace EvmeTro.Windows;

public static class HelperFrames
{
    public const int MaxFrame = 1024 * 1024;

    public static async Task WriteAsync(Stream stream, ReadOnlyMemory<byte> payload, CancellationToken token)
    {
        if (payload.Length > MaxFrame) throw new InvalidDataException("Helper frame exceeds the size limit.");

        var header = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, payload.Length);
        await stream.WriteAsync(header, token).ConfigureAwait(false);
        // A zero-length frame writes only its header; CaptureAsync uses such a frame to end a
        // stream.
        if (payload.Length > 0) await stream.WriteAsync(payload, token).ConfigureAwait(false);
        // Flushing ensures the peer receives the whole frame before the caller waits for a reply.
        await stream.FlushAsync(token).ConfigureAwait(false);
    }

    public static async Task<byte[]?> ReadAsync(Stream stream, CancellationToken token)
    {
        var header = new byte[4];
        if (!await Fill(stream, header, token).ConfigureAwait(false)) return null;
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        // Header bytes 00 00 10 00 give 1,048,576, the largest length allowed; 01 00 10 00 gives
        // 1,048,577 and is rejected. A set high bit makes the length negative.
        if (length is < 0 or > MaxFrame) throw new InvalidDataException("Helper frame has an invalid length.");
        var payload = new byte[length];
        if (length > 0 && !await Fill(stream, payload, token).ConfigureAwait(false))
            throw new EndOfStreamException("Helper connection closed mid-frame.");
        return payload;
    }

    private static async Task<bool> Fill(Stream stream, byte[] buffer, CancellationToken token)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            var n = await stream.ReadAsync(buffer.AsMemory(read), token).ConfigureAwait(false);
            // A close before the first byte reports a clean end; a close after any byte throws.
            if (n == 0) { if (read == 0) return false; throw new EndOfStreamException("Helper connection closed mid-frame."); }
            read += n;
        }
        return true;
    }

    /// <summary>
    /// This copies the shared options and forces compact output.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Options = new(LocalJson.Options)
    {
        WriteIndented = false
    };

    public static Task WriteJsonAsync<T>(Stream stream, T value, CancellationToken token) =>
        WriteAsync(stream, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(value, Options), token);

    public static async Task<T?> ReadJsonAsync<T>(Stream stream, CancellationToken token) where T : class
    {
        var bytes = await ReadAsync(stream, token).ConfigureAwait(false);
        // A null frame maps to null, which callers treat as a closed connection.
        return bytes is null ? null : System.Text.Json.JsonSerializer.Deserialize<T>(bytes, Options);
    }
}
