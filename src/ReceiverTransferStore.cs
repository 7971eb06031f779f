/*
 * Keeps at most one incoming transfer on the receiver. An offer's manifest is checked, each file
 * gets a destination name, free space is checked, and staging files are preallocated under local
 * app data. Chunks are then written at the expected offsets, and each finished file is checked by
 * SHA-256 and moved into place. After each change, the transfer is saved to a JSON state file
 * beside the staging folders, so a restarted process can resume it within 24 hours. The normal
 * call order is PrepareOffer, AcceptOffer, then AppendChunk or Skip per file, and finally
 * Complete. Instance methods take gate, and the helpers ending in Unsafe expect it to be held
 * already.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SendFileOverWiFi;

internal sealed class ReceiverTransferStore
{
    /// <summary>
    /// Guards active and the state file; every instance method locks it before reading or changing
    /// either.
    /// </summary>
    private readonly object gate = new();
    private readonly AppSettings settings;
    /// <summary>
    /// The single transfer in progress, or null; while it is set, PrepareOffer refuses new offers.
    /// </summary>
    private Transfer? active;

    /// <summary>
    /// Each transfer stages its files in a subfolder named by its id inside this root.
    /// </summary>
    private static string StagingRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SendFile over WiFi", "staging");
    private static string StatePath => Path.Combine(StagingRoot, "active-transfer.json");

    /// <summary>
    /// Reads the state file directly, without an instance or the lock. Returns null if the file is
    /// missing, unreadable, or lacks UpdatedAt or a Files array. A state older than 24 hours is
    /// deleted with its staging folder before returning null.
    /// </summary>
    internal static PausedIncomingTransferInfo? GetRecoverableTransfer()
    {
        try
        {
            if (!File.Exists(StatePath)) return null;
            using var document = JsonDocument.Parse(File.ReadAllText(StatePath));
            var root = document.RootElement;
            if (!root.TryGetProperty("UpdatedAt", out var updatedAt) || !updatedAt.TryGetDateTimeOffset(out var instant)) return null;
            if (DateTimeOffset.UtcNow - instant > TimeSpan.FromHours(24)) { ClearPersistedTransfer(); return null; }
            if (!root.TryGetProperty("Files", out var files) || files.ValueKind != JsonValueKind.Array) return null;

            var total = files.GetArrayLength();
            long completedBytes = 0;
            long declaredBytes = 0;
            // Starts at total, so when no file is still uploading the last file number is
            // reported.
            int currentNumber = total;
            var fileNumber = 0;
            foreach (var file in files.EnumerateArray())
            {
                fileNumber++;
                if (file.TryGetProperty("Offset", out var offset) && offset.TryGetInt64(out var fileOffset)) completedBytes += fileOffset;
                if (file.TryGetProperty("Manifest", out var manifest) && manifest.TryGetProperty("size", out var size)
                    && long.TryParse(size.GetString(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var fileSize))
                {
                    declaredBytes += fileSize;
                    // Already-present files count at their full size, as in Progress.
                    if (file.TryGetProperty("State", out var present) && present.GetString() == "already-present") completedBytes += fileSize;
                }
                // Only the first uploading file is taken, because currentNumber stops equalling
                // total once set. For example, with three files and the second uploading, the
                // result is 2 of 3.
                if (currentNumber == total && file.TryGetProperty("State", out var state) && state.GetString() == "uploading")
                    currentNumber = fileNumber;
            }
            // For two files of 10 and 20 bytes, the first already present and the second at offset
            // 8, this gives 18 completed bytes of 30.
            return new(currentNumber, total, completedBytes, declaredBytes);
        }
        catch
        {
            // Parse or IO errors give null but leave the state file in place, unlike expiry.
            return null;
        }
    }
    internal static bool HasRecoverableTransfer() => GetRecoverableTransfer() is not null;
    /// <summary>
    /// The result is discarded; the call only runs the expiry deletion inside
    /// GetRecoverableTransfer.
    /// </summary>
    internal static void CleanupExpiredTransfer() => GetRecoverableTransfer();

    /// <summary>
    /// The folder named by Root is deleted only if IsStagingPath places it under StagingRoot. A
    /// separate try deletes the state file, so that still happens when parsing or folder deletion
    /// fails.
    /// </summary>
    internal static void ClearPersistedTransfer()
    {
        try
        {
            string? root = null;
            if (File.Exists(StatePath)) { using var d = JsonDocument.Parse(File.ReadAllText(StatePath)); if (d.RootElement.TryGetProperty("Root", out var r)) root = r.GetString(); }
            if (IsStagingPath(root) && Directory.Exists(root)) Directory.Delete(root!, true);
        }
        catch { }
        try { if (File.Exists(StatePath)) File.Delete(StatePath); } catch { }
    }

    internal ReceiverTransferStore(AppSettings settings)
    {
        this.settings = settings;
        LoadPersisted();
    }

    internal PendingIncomingOffer PrepareOffer(TransferManifest manifest, string senderFingerprint)
    {
        lock (gate)
        {
            if (active is not null || manifest.Files.Count == 0) throw new ReceiverException(409, "Another Offer Is Pending");
            var id = Guid.NewGuid().ToString("N");
            var stagingRoot = Path.Combine(StagingRoot, id);
            var destinationRoot = settings.ReceiveDirectory;
            // total covers every file, while reservation covers only files that must actually be
            // uploaded.
            long total = 0, reservation = 0;
            // seen holds relative names in the offer, and taken holds full destination paths
            // already assigned.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var items = new List<Item>();
            try
            {
                Directory.CreateDirectory(destinationRoot);
                foreach (var file in manifest.Files)
                {
                    // Size must be plain digits (no sign, spaces or separators), and the digest
                    // must match FileHash's 64-character lowercase hex form.
                    if (!long.TryParse(file.Size, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var size) || size < 0 || !IsDigest(file.Sha256)) throw new ReceiverException(400, "Bad Request");
                    var relative = DecodePath(file.Path);
                    // Comparison ignores case, so "A.txt" and "a.txt" in one offer become "A.txt"
                    // and "a (2).txt".
                    if (!seen.Add(relative)) relative = MakeUniqueRelative(relative, seen);
                    // An overflow here throws OverflowException, which the catch below rethrows as
                    // is.
                    total = checked(total + size);
                    // Checked after the duplicate renaming, so the destination path is based on
                    // the final relative name, and never one that an earlier file of this offer took.
                    var destination = UniqueDestination(destinationRoot, relative, file.Sha256, taken);
                    var staging = Path.Combine(stagingRoot, relative.Replace('/', Path.DirectorySeparatorChar));
                    // The stored manifest carries the decoded, deduplicated path, which
                    // AcceptOffer and Complete report back.
                    var item = new Item(file with { Path = relative }, destination, staging);
                    // Only an unrenamed destination can exist here with the same hash; such files
                    // get no staging file and no reservation.
                    if (File.Exists(destination) && FileHash(destination) == file.Sha256) item.State = "already-present";
                    else reservation = checked(reservation + size);
                    items.Add(item);
                }
                // Free space is checked before any staging file is created.
                EnsureReservation(destinationRoot, stagingRoot, reservation);
                Directory.CreateDirectory(stagingRoot);
                foreach (var item in items.Where(item => item.State == "uploading"))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(item.Staging)!);
                    // CreateNew fails if the file already exists. SetLength preallocates the full
                    // size, which LoadPersisted later requires of every uploading file.
                    using var stream = new FileStream(item.Staging, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    stream.SetLength(long.Parse(item.Manifest.Size, System.Globalization.CultureInfo.InvariantCulture));
                    stream.Flush(true);
                }
                // UpdatedAt starts now, and the 24-hour expiry counts from the latest update.
                active = new Transfer(id, stagingRoot, total, senderFingerprint, DateTimeOffset.UtcNow, items);
                // The offer is saved before returning, so a restart right after the offer still
                // finds it.
                PersistUnsafe();
                return new PendingIncomingOffer(id, items.Count, total);
            }
            catch
            {
                // On any failure, the partly created staging folder is removed and the error is
                // rethrown. active is reset to null, so a new offer can still be made.
                active = null;
                try { if (Directory.Exists(stagingRoot)) Directory.Delete(stagingRoot, true); } catch { }
                throw;
            }
        }
    }

    internal OfferAcceptance AcceptOffer(string id)
    {
        lock (gate)
        {
            var transfer = Require(id);
            // Indexes are positions in Files and are the index values AppendChunk and Skip expect.
            return new OfferAcceptance(transfer.Files.Select((file, index) => new OfferAcceptanceFile(index, file.Manifest.Path, file.State)).ToList());
        }
    }

    internal void RejectOffer(string id)
    {
        lock (gate)
        {
            // An unknown id is ignored here, whereas Require would throw 410.
            if (active?.Id == id) ClearUnsafe();
        }
    }

    /// <summary>
    /// Appends one chunk, which must start at the file's current offset and not run past its size;
    /// a file no longer uploading gets the same OffsetMismatchException, carrying the offset to
    /// resume from. It returns the new offset. Once the file is full, it is hashed and either moved
    /// to its destination or dropped as skipped.
    /// </summary>
    internal long AppendChunk(string id, int index, long offset, byte[] data)
    {
        lock (gate)
        {
            var transfer = Require(id);
            if (index < 0 || index >= transfer.Files.Count) throw new ReceiverException(410, "Transfer Expired");
            var item = transfer.Files[index];
            var total = long.Parse(item.Manifest.Size, System.Globalization.CultureInfo.InvariantCulture);
            if (item.State != "uploading" || offset != item.Offset || data.Length > total - offset) throw new OffsetMismatchException(item.Offset);
            // Every chunk except the one reaching the end must be exactly 4 MiB. A 10 MiB file
            // takes chunks at 0 and 4 MiB of 4 MiB each, then 2 MiB at 8 MiB. A zero-byte file is
            // finished by an empty chunk at offset 0.
            if (offset + data.Length < total && data.Length != 4 * 1024 * 1024) throw new ReceiverException(400, "Bad Request");
            // FileMode.Open relies on the staging file preallocated by PrepareOffer.
            using (var stream = new FileStream(item.Staging, FileMode.Open, FileAccess.Write, FileShare.None))
            {
                stream.Position = offset;
                stream.Write(data);
                stream.Flush(true);
            }
            // The offset advances only after the write is flushed to disk.
            item.Offset += data.Length;
            if (item.Offset == total)
            {
                if (FileHash(item.Staging) == item.Manifest.Sha256)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(item.Destination)!);
                    // If a file appeared at the destination after the offer, the staged copy is
                    // deleted, the existing file is kept, and the item still counts as received.
                    var installed = !File.Exists(item.Destination);
                    if (installed) File.Move(item.Staging, item.Destination);
                    else File.Delete(item.Staging);
                    if (installed && settings.PreserveDates) ApplyDates(item.Manifest, item.Destination);
                    item.State = "received";
                }
                else
                {
                    // On a hash mismatch the data is discarded, but Offset stays at the full size.
                    File.Delete(item.Staging);
                    item.State = "skipped";
                }
            }
            transfer.UpdatedAt = DateTimeOffset.UtcNow;
            // State is saved after every chunk, so a restart resumes at the last saved offset.
            PersistUnsafe();
            return item.Offset;
        }
    }

    internal IncomingTransferProgress Progress(string id)
    {
        lock (gate)
        {
            var transfer = Require(id);
            // The current file is the first still uploading; with none left, the count itself is
            // reported, for example 3 of 3.
            var index = transfer.Files.FindIndex(file => file.State == "uploading");
            // Already-present files keep Offset 0, so their full size is added instead. Skipped
            // files count their Offset: 0 after Skip, or the full size after a hash mismatch.
            var completed = transfer.Files.Sum(file => file.State == "already-present" ? long.Parse(file.Manifest.Size, System.Globalization.CultureInfo.InvariantCulture) : file.Offset);
            return new IncomingTransferProgress((index < 0 ? transfer.Files.Count - 1 : index) + 1, transfer.Files.Count, completed, transfer.Total);
        }
    }

    internal IncomingTransferResult Complete(string id)
    {
        lock (gate)
        {
            var transfer = Require(id);
            // Any file still uploading blocks completion; the staging folder and state file are
            // removed only on success.
            if (transfer.Files.Any(file => file.State == "uploading")) throw new ReceiverException(409, "Transfer Incomplete");
            var skipped = transfer.Files.Where(file => file.State == "skipped").Select(DisplayPath).ToList();
            // The received count includes already-present files, and Total still includes skipped
            // files.
            var result = new IncomingTransferResult(transfer.Files.Count - skipped.Count, transfer.Total, skipped);
            ClearUnsafe();
            return result;
        }
    }

    internal void Clear() { lock (gate) ClearUnsafe(); }

    /// <summary>
    /// A date that does not parse leaves that timestamp unchanged. A date without an offset is
    /// taken as UTC, and file system errors are ignored.
    /// </summary>
    private static void ApplyDates(TransferManifestFile manifest, string path)
    {
        try
        {
            if (DateTimeOffset.TryParse(manifest.CreatedAt, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var created)) File.SetCreationTimeUtc(path, created.UtcDateTime);
            if (DateTimeOffset.TryParse(manifest.ModifiedAt, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var modified)) File.SetLastWriteTimeUtc(path, modified.UtcDateTime);
        }
        catch { }
    }

    internal TransferState State(string id, string senderFingerprint)
    {
        lock (gate)
        {
            var transfer = Require(id);
            // Compares UTF-8 bytes in fixed time; strings of different byte length never match.
            if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(transfer.SenderFingerprint), Encoding.UTF8.GetBytes(senderFingerprint))) throw new ReceiverException(403, "Declined");
            // Polling State refreshes UpdatedAt, which keeps the transfer from expiring.
            transfer.UpdatedAt = DateTimeOffset.UtcNow;
            PersistUnsafe();
            return new TransferState("uploading", transfer.Files.Select((file, index) => new TransferStateFile(index, file.Manifest.Size, file.Offset.ToString(System.Globalization.CultureInfo.InvariantCulture), file.State)).ToList());
        }
    }

    internal void Clear(string id, string senderFingerprint)
    {
        lock (gate)
        {
            var transfer = Require(id);
            if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(transfer.SenderFingerprint), Encoding.UTF8.GetBytes(senderFingerprint))) throw new ReceiverException(403, "Declined");
            ClearUnsafe();
        }
    }


    internal void Skip(string id, int index, string senderFingerprint)
    {
        lock (gate)
        {
            var transfer = Require(id);
            if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(transfer.SenderFingerprint), Encoding.UTF8.GetBytes(senderFingerprint))) throw new ReceiverException(403, "Declined");
            if (index < 0 || index >= transfer.Files.Count) throw new ReceiverException(410, "Transfer Expired");
            var item = transfer.Files[index];
            // Files already received, skipped or present are left as they are.
            if (item.State != "uploading") return;
            try { File.Delete(item.Staging); } catch { }
            item.State = "skipped";
            // Offset is reset so that Progress counts nothing for a skipped file.
            item.Offset = 0;
            transfer.UpdatedAt = DateTimeOffset.UtcNow;
            PersistUnsafe();
        }
    }


    /// <summary>
    /// Expires an idle transfer first, so a transfer idle over 24 hours answers 410 and its data is
    /// already gone. Callers must hold gate.
    /// </summary>
    private Transfer Require(string id)
    {
        ExpireUnsafe();
        if (active?.Id != id) throw new ReceiverException(410, "Transfer Expired");
        return active;
    }

    /// <summary>
    /// Any inconsistency discards the whole saved transfer. This includes an uploading file whose
    /// staging file is missing or not at its declared size, which throws into the catch and
    /// ClearUnsafe.
    /// </summary>
    private void LoadPersisted()
    {
        lock (gate)
        {
            try
            {
                if (!File.Exists(StatePath)) return;
                var persisted = JsonSerializer.Deserialize<PersistedTransfer>(File.ReadAllText(StatePath))!;
                if (persisted is null || DateTimeOffset.UtcNow - persisted.UpdatedAt > TimeSpan.FromHours(24))
                {
                    try { if (persisted is not null && Directory.Exists(persisted.Root)) Directory.Delete(persisted.Root, true); } catch { }
                    ClearUnsafe();
                    return;
                }
                var items = persisted.Files.Select(item =>
                {
                    var restored = new Item(item.Manifest, item.Destination, item.Staging)
                    {
                        Offset = item.Offset,
                        State = item.State
                    };
                    if (restored.State == "uploading" && (!File.Exists(restored.Staging) || new FileInfo(restored.Staging).Length != long.Parse(restored.Manifest.Size, System.Globalization.CultureInfo.InvariantCulture)))
                        throw new InvalidDataException("Incomplete staging data");
                    return restored;
                }).ToList();
                active = new Transfer(persisted.Id, persisted.Root, persisted.Total, persisted.SenderFingerprint, persisted.UpdatedAt, items);
            }
            catch
            {
                ClearUnsafe();
            }
        }
    }

    /// <summary>
    /// The JSON goes to a temporary file first and is then moved over the state file. Write errors
    /// propagate to the calling method.
    /// </summary>
    private void PersistUnsafe()
    {
        if (active is null) return;
        Directory.CreateDirectory(StagingRoot);
        var persisted = new PersistedTransfer(
            active.Id,
            active.Root,
            active.Total,
            active.SenderFingerprint,
            active.UpdatedAt,
            active.Files.Select(file => new PersistedItem(file.Manifest, file.Destination, file.Staging, file.Offset, file.State)).ToList());
        var temp = StatePath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(persisted));
        File.Move(temp, StatePath, true);
    }

    private void ExpireUnsafe()
    {
        if (active is not null && DateTimeOffset.UtcNow - active.UpdatedAt > TimeSpan.FromHours(24)) ClearUnsafe();
    }

    private void ClearUnsafe()
    {
        // With no active transfer, the state file is still read and cleared through
        // ClearPersistedTransfer.
        if (active is null) { ClearPersistedTransfer(); return; }
        try { if (IsStagingPath(active.Root) && Directory.Exists(active.Root)) Directory.Delete(active.Root, true); } catch { }
        try { if (File.Exists(StatePath)) File.Delete(StatePath); } catch { }
        // active is reset even when a deletion above failed.
        active = null;
    }

    private static bool IsStagingPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        try
        {
            // The trailing separator makes the staging root itself, and siblings such as
            // "staging2", fail the prefix test.
            var stagingRoot = Path.GetFullPath(StagingRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(stagingRoot, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    private static bool IsDigest(string digest) => digest.Length == 64 && digest.All(Uri.IsHexDigit) && digest.All(c => !char.IsUpper(c));
    private static string DisplayPath(Item item) => item.Manifest.Path;

    /// <summary>
    /// Requires the whole reservation on the destination drive. If staging is on another drive it
    /// needs the same amount there too; on a shared drive the amount is checked once, not doubled.
    /// </summary>
    private static void EnsureReservation(string destinationRoot, string stagingRoot, long reservation)
    {
        var destinationDrive = Path.GetPathRoot(Path.GetFullPath(destinationRoot))!;
        var stagingDrive = Path.GetPathRoot(Path.GetFullPath(stagingRoot))!;
        if (new DriveInfo(destinationDrive).AvailableFreeSpace < reservation) throw new ReceiverException(507, "Insufficient Storage");
        if (!string.Equals(destinationDrive, stagingDrive, StringComparison.OrdinalIgnoreCase) && new DriveInfo(stagingDrive).AvailableFreeSpace < reservation)
            throw new ReceiverException(507, "Insufficient Storage");
    }

    private static string DecodePath(string encoded)
    {
        if (string.IsNullOrWhiteSpace(encoded) || encoded.StartsWith('/') || encoded.Contains('\\')) throw new ReceiverException(400, "Bad Request");
        // Segments are percent-decoded after splitting on '/'. An encoded "%2F" therefore becomes
        // a slash inside one segment and is rejected instead of adding a folder.
        var parts = encoded.Split('/').Select(Uri.UnescapeDataString).ToArray();
        // Empty segments (as in "a//b" or a trailing slash) are rejected, as are ".", "..", and
        // rooted segments.
        if (parts.Any(part => string.IsNullOrWhiteSpace(part) || part == "." || part == ".." || part.Contains('/') || part.Contains('\\') || Path.IsPathRooted(part))) throw new ReceiverException(400, "Bad Request");
        return string.Join('/', parts);
    }

    /// <summary>
    /// Adds the chosen name to existing. For example, a second "docs/a.txt" becomes "docs/a
    /// (2).txt" and a third becomes "docs/a (3).txt".
    /// </summary>
    private static string MakeUniqueRelative(string value, HashSet<string> existing)
    {
        var directory = Path.GetDirectoryName(value)?.Replace('\\', '/') ?? "";
        var extension = Path.GetExtension(value);
        var filename = Path.GetFileNameWithoutExtension(value);
        for (var index = 2; ; index++)
        {
            var candidate = string.IsNullOrEmpty(directory)
                ? $"{filename} ({index}){extension}"
                : $"{directory}/{filename} ({index}){extension}";
            if (existing.Add(candidate)) return candidate;
        }
    }

    private static string UniqueDestination(string root, string relative, string digest, HashSet<string> taken)
    {
        var candidate = Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar));
        // An existing file with the same hash keeps its name. Otherwise the name gets " (2)", "
        // (3)" and so on until a name is found that is free on disk and in taken.
        if ((!File.Exists(candidate) || FileHash(candidate) == digest) && taken.Add(candidate)) return candidate;
        var folder = Path.GetDirectoryName(candidate)!;
        var extension = Path.GetExtension(candidate);
        var filename = Path.GetFileNameWithoutExtension(candidate);
        for (var index = 2; ; index++)
        {
            var path = Path.Combine(folder, $"{filename} ({index}){extension}");
            // Numbered names skip any existing file, even one with the same hash, so only the
            // unnumbered name can be reused as already present.
            if (!File.Exists(path) && taken.Add(path)) return path;
        }
    }

    internal static string FileHash(string path)
    {
        using var stream = File.OpenRead(path);
        // Lowercase hex, the form IsDigest requires of manifest digests.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// State moves from "uploading" to "received" or "skipped"; "already-present" is set only in
    /// PrepareOffer.
    /// </summary>
    private sealed class Item(TransferManifestFile manifest, string destination, string staging)
    {
        internal readonly TransferManifestFile Manifest = manifest;
        internal readonly string Destination = destination;
        internal readonly string Staging = staging;
        internal long Offset;
        internal string State = "uploading";
    }
    /// <summary>
    /// UpdatedAt is the only field that changes after creation; per-file progress lives in the Item
    /// objects.
    /// </summary>
    private sealed class Transfer(string id, string root, long total, string senderFingerprint, DateTimeOffset updatedAt, List<Item> files)
    {
        internal readonly string Id = id;
        internal readonly string Root = root;
        internal readonly long Total = total;
        internal readonly string SenderFingerprint = senderFingerprint;
        internal DateTimeOffset UpdatedAt = updatedAt;
        internal readonly List<Item> Files = files;
    }

    /// <summary>
    /// Their property names are those GetRecoverableTransfer reads directly from the JSON, such as
    /// Files, Offset, State and UpdatedAt.
    /// </summary>
    private sealed record PersistedItem(TransferManifestFile Manifest, string Destination, string Staging, long Offset, string State);
    private sealed record PersistedTransfer(string Id, string Root, long Total, string SenderFingerprint, DateTimeOffset UpdatedAt, List<PersistedItem> Files);
}
