/*
 * Drives the sending side of a transfer over an HttpConnection. SendAsync builds a manifest of the
 * chosen files relative to their common folder and posts it as an offer. It then records the
 * accepted transfer in settings.PendingOutgoing, saves it, and uploads. ResumeAsync reloads that
 * record, asks the receiver for per-file state and continues the upload, while CancelAsync deletes
 * the transfer. Uploading sends each unfinished file in chunks of up to 4 MiB with PATCH requests
 * at the receiver's next offset, skips files that cannot be sent, and ends with a complete request
 * that clears the pending record.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace SendFileOverWiFi;

/// <summary>
/// Constructor parameters are shared by every call: settings holds and persists the pending
/// transfer, recipient supplies the Host and token headers, and status receives progress and result
/// text.
/// </summary>
internal sealed class OutgoingTransferClient(AppSettings settings, DiscoveredRecipient recipient, Action<string> status)
{
    internal async Task SendAsync(HttpConnection connection, IReadOnlyList<string> paths, string receiverFingerprint, CancellationToken cancellationToken)
    {
        // The common root decides the relative paths in the manifest; preparing a file also hashes
        // it, so every file is read in full before the offer is sent.
        var sourceRoot = CommonSourceRoot(paths);
        var files = paths.Select(path => Prepare(path, sourceRoot)).ToList();
        var manifest = new TransferManifest(files.Select(file => file.Manifest).ToList());
        var manifestHeaders = Headers("application/json");
        // Line breaks are replaced so the display name cannot span several header lines.
        manifestHeaders["X-SendFile-Device-Name"] = settings.DisplayName.Replace("\r", " ").Replace("\n", " ").Trim();
        await connection.WriteRequestAsync("POST", "/v1/offer", manifestHeaders,
            JsonSerializer.SerializeToUtf8Bytes(manifest), cancellationToken);
        var offerResponse = await connection.ReadResponseAsync(cancellationToken);
        // The offer counts as accepted only with status 202 plus a transfer id header; a 202
        // without the header still fails, with the generic transfer error from ResponseError.
        if (offerResponse.Status != 202 || !offerResponse.Headers.TryGetValue("X-Receive-File-Transfer", out var transferId))
            throw ResponseError(offerResponse.Status);
        var acceptance = JsonSerializer.Deserialize<OfferAcceptance>(offerResponse.Body) ?? throw new ProtocolException("Некорректный ответ получателя");
        // Path, size, hash and file name are stored per file, so ResumeAsync can re-check each
        // file later without the original manifest.
        settings.PendingOutgoing = new PendingOutgoingTransfer(transferId, receiverFingerprint, recipient.Name,
            files.Select(file => new PendingOutgoingFile(file.Path, file.Size.ToString(CultureInfo.InvariantCulture), file.Manifest.Sha256,
                    Path.GetFileName(file.Path)))
                .ToList());
        // Saving before the first chunk lets an interrupted upload be picked up by ResumeAsync.
        settings.Save();
        // Offsets start at "0", so each file uploads from its beginning unless its accepted state
        // is received, already-present or skipped.
        await UploadAndCompleteAsync(connection, transferId, files, acceptance.Files.Select(file => new TransferStateFile(file.Index, "0", "0", file.State)).ToList(), cancellationToken);
    }

    internal async Task ResumeAsync(HttpConnection connection, PendingOutgoingTransfer pending, CancellationToken cancellationToken)
    {
        await connection.WriteRequestAsync("GET", $"/v1/transfers/{pending.Id}", Headers(), [], cancellationToken);
        var response = await connection.ReadResponseAsync(cancellationToken);
        if (response.Status != 200) throw ResponseError(response.Status);
        var state = JsonSerializer.Deserialize<TransferState>(response.Body) ?? throw new ProtocolException("Некорректное состояние докачки");
        // Any state other than uploading stops the resume before a chunk is sent.
        if (state.State != "uploading") throw new ProtocolException("Приём приостановлен: нет свободного места");
        // PreparePending yields null for files that changed or vanished, and the upload loop then
        // asks the receiver to skip them; positions stay aligned with the pending list.
        await UploadAndCompleteAsync(connection, pending.Id, pending.Files.Select(PreparePending).ToList(), state.Files, cancellationToken);
    }

    internal async Task CancelAsync(HttpConnection connection, PendingOutgoingTransfer pending, CancellationToken cancellationToken)
    {
        await connection.WriteRequestAsync("DELETE", $"/v1/transfers/{pending.Id}", Headers(), [], cancellationToken);
        var response = await connection.ReadResponseAsync(cancellationToken);
        // The pending record is cleared only after a 204, so a failed cancel keeps it for another
        // attempt.
        if (response.Status != 204) throw ResponseError(response.Status);
        settings.PendingOutgoing = null;
        settings.Save();
    }

    /// <summary>
    /// files and state are matched by index: the state entry with Index i describes files[i], and a
    /// missing entry aborts the transfer.
    /// </summary>
    private async Task UploadAndCompleteAsync(HttpConnection connection, string transferId, IReadOnlyList<Source?> files,
        IReadOnlyList<TransferStateFile> state, CancellationToken cancellationToken)
    {
        // Null sources add nothing to total, so progress counts only files still readable.
        var total = files.Where(file => file is not null).Sum(file => file!.Size);
        long completed = 0;
        var skipped = 0;
        var skippedFiles = new List<string>();
        for (var index = 0; index < files.Count; index++)
        {
            var fileState = state.FirstOrDefault(item => item.Index == index) ?? throw new ProtocolException("Получатель вернул неполное состояние передачи");
            var source = files[index];
            // Finished files add their size to completed so later progress figures include them.
            if (fileState.State is "received" or "already-present")
            {
                if (source is not null) completed += source.Size;
                continue;
            }
            if (fileState.State == "skipped")
            {
                skipped++;
                skippedFiles.Add(DisplayName(source, index));
                continue;
            }
            // A file that failed the pending re-check is declined on the receiver with DELETE
            // before moving on.
            if (source is null)
            {
                await SkipAsync(connection, transferId, index, cancellationToken);
                skipped++;
                skippedFiles.Add(DisplayName(source, index));
                continue;
            }
            // The offset must be a plain non-negative integer no larger than the file; for a
            // 10-byte file, 10 is allowed.
            if (!long.TryParse(fileState.NextOffset, NumberStyles.None, CultureInfo.InvariantCulture, out var offset) ||
                offset < 0 || offset > source.Size)
                throw new ProtocolException("Некорректное смещение докачки");
            await using var stream = File.OpenRead(source.Path);
            stream.Position = offset;
            var fileSkipped = false;
            // The do-while sends at least one PATCH even when nothing remains, so an empty file,
            // or offset 10 of a 10-byte file, goes out as one zero-length chunk.
            do
            {
                // Chunks are at most 4 MiB: 10 MiB remaining from offset 0 goes out as 4, 4 and 2
                // MiB at offsets 0, 4194304 and 8388608.
                var length = (int)Math.Min(4 * 1048576L, source.Size - offset);
                var chunk = new byte[length];
                var read = 0;
                // ReadAsync may return fewer bytes than asked, so reading repeats until the chunk
                // is full.
                while (read < length)
                {
                    var value = await stream.ReadAsync(chunk.AsMemory(read, length - read), cancellationToken);
                    // End of stream before the expected size means the file is shorter than
                    // recorded; it is skipped on the receiver and the transfer goes on.
                    if (value == 0)
                    {
                        await SkipAsync(connection, transferId, index, cancellationToken);
                        skipped++;
                        skippedFiles.Add(DisplayName(source, index));
                        fileSkipped = true;
                        break;
                    }
                    read += value;
                }
                if (fileSkipped) break;
                var headers = Headers("application/octet-stream");
                headers["X-Receive-File-Offset"] = offset.ToString(CultureInfo.InvariantCulture);
                await connection.WriteRequestAsync("PATCH", $"/v1/transfers/{transferId}/files/{index}", headers, chunk, cancellationToken);
                var patch = await connection.ReadResponseAsync(cancellationToken);
                // A 422 reply marks only this file as skipped, without failing the transfer.
                if (patch.Status == 422)
                {
                    skipped++;
                    skippedFiles.Add(DisplayName(source, index));
                    fileSkipped = true;
                    break;
                }
                // The receiver must acknowledge exactly the bytes just sent, so next has to equal
                // offset plus length.
                if (patch.Status != 204 || !patch.Headers.TryGetValue("X-Receive-File-Next-Offset", out var nextValue) ||
                    !long.TryParse(nextValue, out var next) || next != offset + length)
                    throw ResponseError(patch.Status);
                offset = next;
                // Percentage combines finished files with this file's offset; when total is 0 it
                // reports 100 rather than dividing by zero.
                status(AppLocalization.Format("transferProgress", index + 1, files.Count, completed + offset, total,
                    total == 0 ? 100 : (completed + offset) * 100 / total));
            } while (offset < source.Size);
            // Skipped files do not count toward completed.
            if (!fileSkipped) completed += source.Size;
        }
        await connection.WriteRequestAsync("POST", $"/v1/transfers/{transferId}/complete", Headers(), [], cancellationToken);
        var response = await connection.ReadResponseAsync(cancellationToken);
        // 201 and 207 are both success; 207 selects the warning text listing skipped files.
        if (response.Status != 201 && response.Status != 207)
            throw ResponseError(response.Status);
        settings.PendingOutgoing = null;
        settings.Save();
        status(response.Status == 201
            ? AppLocalization.Format("successSend", files.Count, total)
            : AppLocalization.Format("successWarning", files.Count - skipped, files.Count, total,
                string.Join(", ", skippedFiles)));
    }

    private async Task SkipAsync(HttpConnection connection, string transferId, int index, CancellationToken cancellationToken)
    {
        await connection.WriteRequestAsync("DELETE", $"/v1/transfers/{transferId}/files/{index}", Headers(), [], cancellationToken);
        var response = await connection.ReadResponseAsync(cancellationToken);
        if (response.Status != 204) throw ResponseError(response.Status);
    }

    /// <summary>
    /// Every request carries the recipient name as Host and its token; Content-Type is added only
    /// when a type is given.
    /// </summary>
    private Dictionary<string, string> Headers(string? contentType = null)
    {
        var headers = new Dictionary<string, string>
        {
            ["Host"] = recipient.Name,
            ["X-Receive-File-Token"] = recipient.Token
        };
        if (contentType is not null) headers["Content-Type"] = contentType;
        return headers;
    }

    /// <summary>
    /// Each path segment is percent-escaped and joined with '/', so the receiver sees '/' as the
    /// only separator.
    /// </summary>
    private static Source Prepare(string path, string sourceRoot)
    {
        var info = new FileInfo(path);
        if (!info.Exists) throw new ProtocolException("Файл недоступен: " + Path.GetFileName(path));
        var sourceVolume = Path.GetPathRoot(Path.GetFullPath(sourceRoot));
        var fileVolume = Path.GetPathRoot(info.FullName);
        // On Windows a file on another volume gets a volume prefix: D:\a\b.txt under root C:\x
        // becomes volume-D-/a/b.txt after segment escaping.
        var relative = string.Equals(sourceVolume, fileVolume, StringComparison.OrdinalIgnoreCase)
            ? Path.GetRelativePath(sourceRoot, info.FullName)
            : "volume-" + fileVolume!.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Replace(':', '-')
                + "/" + info.FullName[fileVolume.Length..];
        // A result that is still absolute or climbs above the root falls back to the bare file
        // name.
        if (Path.IsPathRooted(relative) || relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            relative = info.Name;
        var escaped = string.Join('/', relative.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Select(Uri.EscapeDataString));
        return new Source(path, info.Length,
            new TransferManifestFile(escaped, info.Length.ToString(CultureInfo.InvariantCulture),
                ReceiverTransferStore.FileHash(path), info.CreationTimeUtc.ToString("O", CultureInfo.InvariantCulture),
                info.LastWriteTimeUtc.ToString("O", CultureInfo.InvariantCulture), MimeType(info.Extension)));
    }

    /// <summary>
    /// paths must not be empty. Climbs from the first file's folder until every folder equals it or
    /// lies beneath it: C:\a\b and C:\a\c end at C:\a. Without a shared parent it stops at the
    /// volume root.
    /// </summary>
    private static string CommonSourceRoot(IReadOnlyList<string> paths)
    {
        var directories = paths.Select(path => Path.GetDirectoryName(Path.GetFullPath(path)) ?? Path.GetPathRoot(path)!).ToList();
        var candidate = directories[0];
        // Appending the separator keeps C:\ab from being taken as lying under C:\a.
        while (directories.Any(directory => !directory.StartsWith(candidate + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(directory, candidate, StringComparison.OrdinalIgnoreCase)))
        {
            var parent = Directory.GetParent(candidate)?.FullName;
            if (string.IsNullOrEmpty(parent)) break;
            candidate = parent;
        }
        return candidate;
    }

    /// <summary>
    /// A missing file, a size or SHA-256 mismatch, or any exception while checking yields null, so
    /// the file is skipped rather than resent.
    /// </summary>
    private static Source? PreparePending(PendingOutgoingFile file)
    {
        try
        {
            var info = new FileInfo(file.Path);
            if (!info.Exists || !long.TryParse(file.Size, NumberStyles.None, CultureInfo.InvariantCulture, out var size) ||
                info.Length != size || ReceiverTransferStore.FileHash(file.Path) != file.Sha256) return null;
            // Only name, size and hash are rebuilt; the manifest path here serves for display
            // names.
            return new Source(file.Path, size, new TransferManifestFile(Uri.EscapeDataString(file.DisplayName),
                file.Size, file.Sha256));
        }
        catch { return null; }
    }

    /// <summary>
    /// Null sources are shown by one-based position; others show the manifest path with escaping
    /// undone.
    /// </summary>
    private static string DisplayName(Source? source, int index) => source is null
        ? $"#{index + 1}"
        : string.Join('/', source.Manifest.Path.Split('/').Select(Uri.UnescapeDataString));

    /// <summary>
    /// Unlisted extensions give a null MIME type.
    /// </summary>
    private static string? MimeType(string extension) => extension.ToLowerInvariant() switch
    {
        ".txt" => "text/plain",
        ".pdf" => "application/pdf",
        ".json" => "application/json",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".png" => "image/png",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".heic" => "image/heic",
        ".mp3" => "audio/mpeg",
        ".m4a" => "audio/mp4",
        ".wav" => "audio/wav",
        ".mp4" => "video/mp4",
        ".mov" => "video/quicktime",
        ".zip" => "application/zip",
        _ => null
    };

    /// <summary>
    /// Any status not listed, including unexpected success codes, gets the generic transfer error.
    /// </summary>
    private static ProtocolException ResponseError(int status) => new(status switch
    {
        400 => AppLocalization.T("error400"),
        401 => AppLocalization.T("error401"),
        403 => AppLocalization.T("error403"),
        409 => AppLocalization.T("error409"),
        410 => AppLocalization.T("error410"),
        422 => AppLocalization.T("error422"),
        507 => AppLocalization.T("error507"),
        _ => AppLocalization.T("transferError")
    });

    /// <summary>
    /// Size is the length measured when the file was prepared; the upload loop uses it to bound
    /// offsets and chunks.
    /// </summary>
    private sealed record Source(string Path, long Size, TransferManifestFile Manifest);
}
