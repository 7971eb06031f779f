/*
 * Reads and writes HTTP/1.1 messages directly over one stream. Bytes read past the end of one
 * message stay buffered for the next, so one connection can carry many exchanges. Body length
 * comes only from Content-Length, and bodies are read whole into memory up to 64 MiB, with headers
 * capped near 64 KiB. Writers always add Content-Length and Connection: keep-alive themselves. One
 * buffer is shared by all reads, so only one reader may use an instance at a time.
 */
using System.Globalization;
using System.Text;

namespace SendFileOverWiFi;

/// <summary>A direct, bounded and connection-reusing HTTP/1.1 message codec.</summary>
internal sealed class HttpConnection
{
    /// <summary>
    /// No BOM, and invalid bytes throw DecoderFallbackException, which ParseHeader turns into
    /// ProtocolException.
    /// </summary>
    static readonly UTF8Encoding HeaderEncoding = new(false, true);
    const int MaximumHeaderBytes = 64 * 1024;
    const int MaximumBodyBytes = 64 * 1024 * 1024;
    readonly Stream stream;
    /// <summary>
    /// Holds bytes received but not yet consumed, which can include the start of the next message.
    /// </summary>
    readonly List<byte> buffered = [];
    public HttpConnection(Stream stream) => this.stream = stream;

    internal async Task<HttpMessage> ReadRequestAsync(CancellationToken cancellationToken)
    {
        byte[] header = await ReadHeaderAsync(cancellationToken);
        string[] lines = ParseHeader(header);
        // The request line must have exactly three space-separated parts ending in HTTP/1.1, for
        // example "GET /send HTTP/1.1".
        string[] first = lines[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (first.Length != 3 || !string.Equals(first[2], "HTTP/1.1", StringComparison.Ordinal)) throw new ProtocolException("Некорректный HTTP-запрос");
        Dictionary<string, string> headers = ParseHeaders(lines);
        return new HttpMessage(first[0], first[1], headers, await ReadExactlyAsync(ContentLength(headers), cancellationToken));
    }

    internal async Task<HttpResponse> ReadResponseAsync(CancellationToken cancellationToken)
    {
        byte[] header = await ReadHeaderAsync(cancellationToken);
        string[] lines = ParseHeader(header);
        // Splitting into at most three parts keeps spaces in the reason: "HTTP/1.1 404 Not Found"
        // gives status 404 and reason "Not Found". NumberStyles.None accepts digits only.
        string[] first = lines[0].Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (first.Length < 2 || !string.Equals(first[0], "HTTP/1.1", StringComparison.Ordinal) || !int.TryParse(first[1], NumberStyles.None, CultureInfo.InvariantCulture, out int status)) throw new ProtocolException("Некорректный HTTP-ответ");
        Dictionary<string, string> headers = ParseHeaders(lines);
        return new HttpResponse(status, first.Length == 3 ? first[2] : string.Empty, headers, await ReadExactlyAsync(ContentLength(headers), cancellationToken));
    }

    internal Task WriteRequestAsync(string method, string path, IReadOnlyDictionary<string, string> headers, byte[] body, CancellationToken cancellationToken) =>
        WriteAsync(method + " " + path + " HTTP/1.1", headers, body, cancellationToken);

    internal Task WriteResponseAsync(HttpResponse response, CancellationToken cancellationToken) =>
        WriteAsync($"HTTP/1.1 {response.Status} {response.Reason}", response.Headers, response.Body, cancellationToken);

    async Task WriteAsync(string firstLine, IReadOnlyDictionary<string, string> supplied, byte[] body, CancellationToken cancellationToken)
    {
        StringBuilder header = new(firstLine);
        header.Append("\r\n");
        // CR and LF are removed from values, so a value cannot end its header line early.
        foreach (var (name, value) in supplied) header.Append(name).Append(": ").Append(value.Replace("\r", "", StringComparison.Ordinal).Replace("\n", "", StringComparison.Ordinal)).Append("\r\n");
        header.Append("Content-Length: ").Append(body.Length.ToString(CultureInfo.InvariantCulture)).Append("\r\nConnection: keep-alive\r\n\r\n");
        await stream.WriteAsync(HeaderEncoding.GetBytes(header.ToString()), cancellationToken);
        if (body.Length > 0) await stream.WriteAsync(body, cancellationToken);
        await stream.FlushAsync(cancellationToken);
    }

    async Task<byte[]> ReadHeaderAsync(CancellationToken cancellationToken)
    {
        while (IndexOfHeaderEnd() < 0)
        {
            // The limit is checked before each read, so the buffer can exceed it by up to one
            // chunk before the message is rejected.
            if (buffered.Count > MaximumHeaderBytes) throw new ProtocolException("Слишком большой HTTP-заголовок");
            await ReadMoreAsync(cancellationToken);
        }
        int end = IndexOfHeaderEnd();
        byte[] result = buffered.Take(end).ToArray();
        // Drops the header and its four-byte CRLFCRLF terminator, leaving any body bytes at the
        // front.
        buffered.RemoveRange(0, end + 4);
        return result;
    }

    /// <summary>
    /// Count has already passed ContentLength, so it is at most 64 MiB; bytes beyond it stay
    /// buffered for the next message.
    /// </summary>
    async Task<byte[]> ReadExactlyAsync(int count, CancellationToken cancellationToken)
    {
        while (buffered.Count < count) await ReadMoreAsync(cancellationToken);
        byte[] result = buffered.Take(count).ToArray();
        buffered.RemoveRange(0, count);
        return result;
    }

    async Task ReadMoreAsync(CancellationToken cancellationToken)
    {
        // Each read uses a fresh 64 KiB array and copies only the bytes received into the buffer.
        byte[] chunk = new byte[MaximumHeaderBytes];
        int count = await stream.ReadAsync(chunk, cancellationToken);
        // A zero-byte read means the peer closed the stream, even in the middle of a message.
        if (count == 0) throw new EndOfStreamException("Соединение закрыто");
        buffered.AddRange(chunk.AsSpan(0, count).ToArray());
    }

    int IndexOfHeaderEnd()
    {
        // Scans from the start of the buffer on every call.
        for (int i = 0; i + 3 < buffered.Count; i++)
            if (buffered[i] == '\r' && buffered[i + 1] == '\n' && buffered[i + 2] == '\r' && buffered[i + 3] == '\n') return i;
        return -1;
    }

    static string[] ParseHeader(byte[] raw)
    {
        string text;
        try { text = HeaderEncoding.GetString(raw); }
        catch (DecoderFallbackException) { throw new ProtocolException("HTTP-заголовок содержит некорректный UTF-8"); }
        string[] lines = text.Split("\r\n", StringSplitOptions.None);
        // An empty or blank first line is rejected before any caller indexes it.
        if (lines.Length == 0 || string.IsNullOrWhiteSpace(lines[0])) throw new ProtocolException("Пустой HTTP-заголовок");
        return lines;
    }

    static Dictionary<string, string> ParseHeaders(IEnumerable<string> lines)
    {
        Dictionary<string, string> headers = new(StringComparer.OrdinalIgnoreCase);
        foreach (string line in lines.Skip(1))
        {
            if (line.Length == 0) continue;
            int colon = line.IndexOf(':');
            // A line with no colon, or a colon first, is rejected; duplicate names keep the last
            // value.
            if (colon <= 0) throw new ProtocolException("Некорректный HTTP-заголовок");
            // Only the value is trimmed, so a name written as "Content-Length " would not match
            // the lookup.
            headers[line[..colon]] = line[(colon + 1)..].Trim();
        }
        return headers;
    }

    static int ContentLength(IReadOnlyDictionary<string, string> headers)
    {
        // A missing value, a sign, non-digits or more than 64 MiB all fail: "-1" and "+5" fail to
        // parse, and 67108865 exceeds the limit.
        if (!headers.TryGetValue("Content-Length", out string? text) || !int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out int length) || length < 0 || length > MaximumBodyBytes)
            throw new ProtocolException("Content-Length отсутствует или некорректен");
        return length;
    }
}
