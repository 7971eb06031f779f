/*
 * Drives ReceiverTransferStore directly, with no network. Offers are prepared from a manifest,
 * accepted, filled by chunks and completed into the receive folder, with staged state kept under
 * Scratch.StagingRoot.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using SendFileOverWiFi;

namespace SendFileOverWiFi.Tests;

public sealed class ReceiverTransferStoreTests : TransferTest
{
    private const string Sender = "sender-fingerprint";
    private readonly AppSettings settings = new() { ReceiveDirectory = Scratch.Folder() };
    private readonly ReceiverTransferStore store;

    public ReceiverTransferStoreTests() => store = new ReceiverTransferStore(settings);

    /// <summary>
    /// Builds a manifest entry from real data: the size as a decimal string and the lowercase hex
    /// SHA-256. The store's checks pass unless a test overrides a field.
    /// </summary>
    private static TransferManifestFile Entry(string path, byte[] data, string? modifiedAt = null) =>
        new(path, data.Length.ToString(), Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant(), ModifiedAt: modifiedAt);

    private PendingIncomingOffer Offer(params TransferManifestFile[] files) => store.PrepareOffer(new TransferManifest([.. files]), Sender);

    [Fact]
    public void OfferedPathsStayInTheFolderAndDoNotCollide()
    {
        // A parent step, a rooted path and a backslash are each refused with status 400.
        foreach (var path in new[] { "../x", "/x", "a\\b" })
            Assert.Equal(400, Assert.Throws<ReceiverException>(() => Offer(Entry(path, [1]))).Status);

        var offer = Offer(Entry("A.txt", [1]), Entry("a.txt", [2]));

        // A.txt and a.txt collide, so names are compared without regard to case, and the second
        // becomes a (2).txt.
        Assert.Equal(["A.txt", "a (2).txt"], store.AcceptOffer(offer.Id).Files.Select(file => file.Path));
    }

    [Fact]
    public void FilesAlreadyInTheFolder()
    {
        byte[] same = [1, 2, 3], old = [4], incoming = [5, 6], third = [7];
        File.WriteAllBytes(Path.Combine(settings.ReceiveDirectory, "same.txt"), same);
        File.WriteAllBytes(Path.Combine(settings.ReceiveDirectory, "other.txt"), old);
        settings.PreserveDates = true;

        // same.txt matches the existing file and is not sent again. other.txt differs, so it lands
        // as other (2).txt. That pushes the third entry, already named other (2).txt, on to other
        // (2) (2).txt.
        var offer = Offer(Entry("same.txt", same), Entry("other.txt", incoming, "2020-01-02T03:04:05Z"), Entry("other (2).txt", third));
        Assert.Equal(["already-present", "uploading", "uploading"], store.AcceptOffer(offer.Id).Files.Select(file => file.State));
        store.AppendChunk(offer.Id, 1, 0, incoming);
        store.AppendChunk(offer.Id, 2, 0, third);

        Assert.Equal(3, store.Complete(offer.Id).ReceivedFileCount);
        Assert.Equal(old, File.ReadAllBytes(Path.Combine(settings.ReceiveDirectory, "other.txt")));
        var renamed = Path.Combine(settings.ReceiveDirectory, "other (2).txt");
        Assert.Equal(incoming, File.ReadAllBytes(renamed));
        Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc), File.GetLastWriteTimeUtc(renamed));
        Assert.Equal(third, File.ReadAllBytes(Path.Combine(settings.ReceiveDirectory, "other (2) (2).txt")));
    }

    [Fact]
    public void AnOfferWhoseStateCannotBeSavedLeavesRoomForTheNext()
    {
        // A directory at the temp file's path makes saving the state fail. After it is removed a
        // new offer must succeed, so the failed offer did not keep the active slot.
        var blocker = Directory.CreateDirectory(Path.Combine(Scratch.StagingRoot, "active-transfer.json.tmp"));
        Assert.ThrowsAny<Exception>(() => Offer(Entry("a.txt", [1])));
        blocker.Delete();

        Assert.Equal(1, Offer(Entry("a.txt", [1])).FileCount);
    }

    [Fact]
    public void ChunksMustFollowInOrderAndMatchTheHash()
    {
        var large = RandomNumberGenerator.GetBytes(4 * 1024 * 1024 + 10);
        var offer = Offer(Entry("big.bin", large), Entry("bad.txt", [1, 2]) with { Sha256 = new string('0', 64) });

        // An append at offset 100 before any data is refused, naming 0 as the next offset. A
        // 1000-byte first chunk is refused with 400, while a full 4,194,304-byte chunk is accepted
        // and that offset is returned.
        Assert.Equal(0, Assert.Throws<OffsetMismatchException>(() => store.AppendChunk(offer.Id, 0, 100, large[..100])).Next);
        Assert.Equal(400, Assert.Throws<ReceiverException>(() => store.AppendChunk(offer.Id, 0, 0, large[..1000])).Status);
        Assert.Equal(4 * 1024 * 1024, store.AppendChunk(offer.Id, 0, 0, large[..(4 * 1024 * 1024)]));
        // Completing while big.bin still lacks its last 10 bytes gives a 409.
        Assert.Equal(409, Assert.Throws<ReceiverException>(() => store.Complete(offer.Id)).Status);
        store.AppendChunk(offer.Id, 0, 4 * 1024 * 1024, large[(4 * 1024 * 1024)..]);
        store.AppendChunk(offer.Id, 1, 0, [1, 2]);

        var result = store.Complete(offer.Id);

        // bad.txt carries a digest that does not match its data, so it is skipped rather than
        // written.
        Assert.Equal(["bad.txt"], result.SkippedFiles);
        Assert.Equal(large, File.ReadAllBytes(Path.Combine(settings.ReceiveDirectory, "big.bin")));
        Assert.False(File.Exists(Path.Combine(settings.ReceiveDirectory, "bad.txt")));
    }

    [Fact]
    public void AStateOlderThanADayIsGone()
    {
        Offer(Entry("a.txt", [1]));
        Assert.NotNull(ReceiverTransferStore.GetRecoverableTransfer());
        var statePath = Path.Combine(Scratch.StagingRoot, "active-transfer.json");
        var state = JsonNode.Parse(File.ReadAllText(statePath))!;
        // Moving UpdatedAt back 25 hours puts the state past one day, so it is dropped together
        // with its staged files.
        state["UpdatedAt"] = DateTimeOffset.UtcNow.AddHours(-25);
        File.WriteAllText(statePath, state.ToJsonString());

        Assert.Null(ReceiverTransferStore.GetRecoverableTransfer());
        Assert.False(File.Exists(statePath));
        Assert.Empty(Scratch.StagedTransfers());
    }
}
