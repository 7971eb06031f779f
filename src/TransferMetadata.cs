/*
 * Immutable records for file-transfer data: the JSON-annotated ones map properties to lowercase
 * wire keys for an accepted offer and transfer progress, while the rest describe a pending
 * outgoing transfer and an HTTP message.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SendFileOverWiFi;

internal sealed record OfferAcceptance(
    [property: JsonPropertyName("files")] List<OfferAcceptanceFile> Files);

internal sealed record OfferAcceptanceFile(
    [property: JsonPropertyName("index")] int Index,
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("state")] string State);

internal sealed record TransferState(
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("files")] List<TransferStateFile> Files);

/// <summary>
/// Size and nextOffset serialize as JSON strings, not numbers, so readers must parse them.
/// </summary>
internal sealed record TransferStateFile(
    [property: JsonPropertyName("index")] int Index,
    [property: JsonPropertyName("size")] string Size,
    [property: JsonPropertyName("nextOffset")] string NextOffset,
    [property: JsonPropertyName("state")] string State);

public sealed record PendingOutgoingFile(
    string Path,
    string Size,
    string Sha256,
    string DisplayName);

public sealed record PendingOutgoingTransfer(
    string Id,
    string ReceiverFingerprint,
    string ReceiverName,
    List<PendingOutgoingFile> Files);

/// <summary>
/// Record equality compares Headers and Body by reference, not by their contents.
/// </summary>
internal sealed record HttpMessage(
    string Method,
    string Path,
    Dictionary<string, string> Headers,
    byte[] Body);
