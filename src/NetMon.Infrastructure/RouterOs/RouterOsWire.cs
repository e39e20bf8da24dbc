using System.Text;

namespace NetMon.Infrastructure.RouterOs;

/// <summary>
/// The RouterOS API framing: a sentence is a run of words closed by an empty word, and each word
/// is its length followed by its bytes. A length below 0x80 takes one byte; longer ones take two
/// to five bytes, the high bits of the first byte saying how many (10, 110, 1110, then 0xF0
/// followed by four bytes). Text is UTF-8.
/// </summary>
internal static class RouterOsWire
{
    public static byte[] EncodeSentence(IEnumerable<string> words)
    {
        using var buffer = new MemoryStream();
        foreach (var word in words)
        {
            var bytes = Encoding.UTF8.GetBytes(word);
            WriteLength(buffer, bytes.Length);
            buffer.Write(bytes);
        }
        buffer.WriteByte(0);
        return buffer.ToArray();
    }

    private static void WriteLength(Stream output, int length)
    {
        var value = (uint)length;
        switch (value)
        {
            case < 0x80:
                output.WriteByte((byte)value);
                break;
            case < 0x4000:
                value |= 0x8000;
                output.Write([(byte)(value >> 8), (byte)value]);
                break;
            case < 0x20_0000:
                value |= 0xC0_0000;
                output.Write([(byte)(value >> 16), (byte)(value >> 8), (byte)value]);
                break;
            case < 0x1000_0000:
                value |= 0xE000_0000;
                output.Write([(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value]);
                break;
            default:
                output.Write([0xF0, (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value]);
                break;
        }
    }
}

/// <summary>
/// Reads whole sentences from the connection through a buffer of its own. Reads take no token:
/// the client abandons a wait rather than a read, so no bytes are ever lost half-way.
/// </summary>
internal sealed class RouterOsWireReader(Stream stream)
{
    private readonly byte[] _buffer = new byte[16 * 1024];
    private int _start;
    private int _end;

    public async Task<List<string>> ReadSentenceAsync()
    {
        var words = new List<string>();
        while (true)
        {
            var length = await ReadLengthAsync().ConfigureAwait(false);
            if (length == 0)
            {
                return words;
            }

            var bytes = new byte[length];
            for (var filled = 0; filled < length;)
            {
                await FillAsync().ConfigureAwait(false);
                var count = Math.Min(length - filled, _end - _start);
                _buffer.AsSpan(_start, count).CopyTo(bytes.AsSpan(filled));
                _start += count;
                filled += count;
            }
            words.Add(Encoding.UTF8.GetString(bytes));
        }
    }

    private async Task<int> ReadLengthAsync()
    {
        int first = await ReadByteAsync().ConfigureAwait(false);
        int extra;
        uint value;
        if ((first & 0x80) == 0x00) { extra = 0; value = (uint)first; }
        else if ((first & 0xC0) == 0x80) { extra = 1; value = (uint)(first & 0x3F); }
        else if ((first & 0xE0) == 0xC0) { extra = 2; value = (uint)(first & 0x1F); }
        else if ((first & 0xF0) == 0xE0) { extra = 3; value = (uint)(first & 0x0F); }
        else if (first == 0xF0) { extra = 4; value = 0; }
        else throw new IOException($"The RouterOS API sent an invalid word length byte 0x{first:X2}.");

        for (var i = 0; i < extra; i++)
        {
            value = (value << 8) | await ReadByteAsync().ConfigureAwait(false);
        }
        return value <= int.MaxValue
            ? (int)value
            : throw new IOException($"The RouterOS API sent a word of {value} bytes.");
    }

    private async Task<byte> ReadByteAsync()
    {
        await FillAsync().ConfigureAwait(false);
        return _buffer[_start++];
    }

    /// <summary>Makes sure at least one unread byte is buffered; the end of the stream is an error.</summary>
    private async Task FillAsync()
    {
        if (_start < _end)
        {
            return;
        }

        _start = 0;
        _end = await stream.ReadAsync(_buffer).ConfigureAwait(false);
        if (_end == 0)
        {
            throw new IOException("The router closed the RouterOS API connection.");
        }
    }
}
