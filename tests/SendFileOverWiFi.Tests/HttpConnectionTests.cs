/*
 * Checks the HTTP/1.1 framing in HttpConnection. A request and a response are written to one
 * stream and read back in order, and malformed input must raise ProtocolException.
 */
using System.Text;
using SendFileOverWiFi;

namespace SendFileOverWiFi.Tests;

public sealed class HttpConnectionTests
{
    [Fact]
    public async Task RequestAndResponseRoundTrip()
    {
        var stream = new MemoryStream();
        var writer = new HttpConnection(stream);
        await writer.WriteRequestAsync("PATCH", "/v1/transfers/t/files/0", new Dictionary<string, string> { ["X-Receive-File-Offset"] = "4" }, [1, 2, 3], default);
        await writer.WriteResponseAsync(new HttpResponse(207, "Transfer Completed With Skipped Files", new() { ["X-Receive-File-Next-Offset"] = "7" }, [4, 5]), default);
        // Both messages share one MemoryStream, so it is rewound and read by a fresh connection.
        // The reads must go request first, then response, to match the write order.
        stream.Position = 0;
        var reader = new HttpConnection(stream);

        var request = await reader.ReadRequestAsync(default);
        var response = await reader.ReadResponseAsync(default);

        // The lowercase lookup key shows that request headers are matched regardless of case.
        Assert.Equal(("PATCH", "/v1/transfers/t/files/0", "4"), (request.Method, request.Path, request.Headers["x-receive-file-offset"]));
        Assert.Equal([1, 2, 3], request.Body);
        Assert.Equal((207, "Transfer Completed With Skipped Files", "7"), (response.Status, response.Reason, response.Headers["X-Receive-File-Next-Offset"]));
        Assert.Equal([4, 5], response.Body);
    }

    [Fact]
    public async Task MalformedMessagesAreProtocolErrors()
    {
        // Each input must be refused: a bare GET, a 71,680-character header line with no
        // terminator, and a Content-Length of int.MaxValue with no body.
        await Assert.ThrowsAsync<ProtocolException>(() => Read("GET / HTTP/1.1\r\nHost: x\r\n\r\n"));
        await Assert.ThrowsAsync<ProtocolException>(() => Read("GET / HTTP/1.1\r\nX-Long: " + new string('a', 70 * 1024)));
        await Assert.ThrowsAsync<ProtocolException>(() => Read("POST / HTTP/1.1\r\nContent-Length: 2147483647\r\n\r\n"));
    }

    private static Task<HttpMessage> Read(string text) => new HttpConnection(new MemoryStream(Encoding.UTF8.GetBytes(text))).ReadRequestAsync(default);
}
