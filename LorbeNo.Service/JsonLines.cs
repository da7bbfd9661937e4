namespace LorbeNo.Service;

/// <summary>
/// One JSON message per line. Reads keep what follows a line for the next call, so one reader
/// must serve a stream for its whole life.
/// </summary>
internal sealed class JsonLines(Stream stream)
{
    /// <summary>
    /// The longest line accepted, newline not counted.
    /// </summary>
    internal const int MaxLine = 1024 * 1024;
    private readonly byte[] buffer = new byte[65536];
    private int start, end;

    /// <summary>
    /// The next line without its newline, or null at the end of the stream. A stream that ends
    /// inside a line throws EndOfStreamException.
    /// </summary>
    internal async Task<byte[]?> ReadAsync(CancellationToken token = default)
    {
        using var line = new MemoryStream();
        while (true)
        {
            if (start == end)
            {
                start = 0;
                end = await stream.ReadAsync(buffer, token);
                if (end == 0)
                {
                    if (line.Length == 0) return null;
                    throw new EndOfStreamException("行の途中で接続が終了しました。");
                }
            }
            var newline = Array.IndexOf(buffer, (byte)'\n', start, end - start);
            var take = (newline < 0 ? end : newline) - start;
            // Checked before copying, so an endless line is refused without growing past 1 MiB.
            if (line.Length + take > MaxLine) throw new InvalidDataException("1行が1 MiBを超えました。");
            line.Write(buffer, start, take);
            start += take;
            if (newline >= 0)
            {
                start++;
                return line.ToArray();
            }
        }
    }

    /// <summary>
    /// Writes the line and its newline in one write, then flushes.
    /// </summary>
    internal static async Task WriteAsync(Stream stream, ReadOnlyMemory<byte> line, CancellationToken token)
    {
        var framed = new byte[line.Length + 1];
        line.CopyTo(framed);
        framed[^1] = (byte)'\n';
        await stream.WriteAsync(framed, token);
        await stream.FlushAsync(token);
    }
}
