/*
 * Defines the JSON offer body: a files list whose entries carry path, size and hash, plus optional
 * timestamps and MIME type.
 */
using System.Text.Json.Serialization;

namespace SendFileOverWiFi;

internal sealed record TransferManifest([property: JsonPropertyName("files")] List<TransferManifestFile> Files);

/// <summary>
/// Size is a decimal string; the sender writes it with invariant culture.
/// </summary>
internal sealed record TransferManifestFile(
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("size")] string Size,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("createdAt")] string? CreatedAt = null,
    [property: JsonPropertyName("modifiedAt")] string? ModifiedAt = null,
    [property: JsonPropertyName("mimeType")] string? MimeType = null);
