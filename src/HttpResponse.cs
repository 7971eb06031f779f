/*
 * Bundles an HTTP response's status, reason, headers and body, with a factory for responses that
 * have no body.
 */
using System.Collections.Generic;

namespace SendFileOverWiFi;

/// <summary>Immutable HTTP/1.1 response: status, reason, headers, body bytes.</summary>
internal sealed record HttpResponse(
    int Status,
    string Reason,
    Dictionary<string, string> Headers,
    byte[] Body)
{
    /// <summary>
    /// Null headers become a new empty dictionary, and the body is a shared zero-length array.
    /// </summary>
    internal static HttpResponse Empty(int status, string reason, Dictionary<string, string>? headers = null)
        => new(status, reason, headers ?? new Dictionary<string, string>(), System.Array.Empty<byte>());
}
