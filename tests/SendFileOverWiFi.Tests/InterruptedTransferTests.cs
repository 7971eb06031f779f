/*
 * Exercises a transfer that the receiver cuts short. Afterwards the sender keeps a pending
 * outgoing job and the receiver a paused incoming one. That transfer can then be resumed,
 * cancelled from the sender or cleared at the receiver. A sender that fails mid-file must also
 * leave the receiver paused. Each test builds two peers and a source folder holding one file just
 * over a 4 MiB chunk and a 300-byte note.
 */
using SendFileOverWiFi;

namespace SendFileOverWiFi.Tests;

public sealed class InterruptedTransferTests : TransferTest
{
    private const int Chunk = 4 * 1024 * 1024;
    private readonly Peer receiver;
    private readonly Peer sender;
    private readonly string large;
    private readonly string note;

    public InterruptedTransferTests()
    {
        receiver = NewPeer("Receiver");
        sender = NewPeer("Sender");
        var source = Scratch.Folder();
        large = Scratch.File(source, "big.bin", Chunk + 1000);
        note = Scratch.File(source, "note.txt", 300);
    }

    /// <summary>The receiver presses Stop at its first receive-progress status.</summary>
    private async Task InterruptAsync()
    {
        // The handler unsubscribes before stopping, so later Receiving statuses cannot call
        // StopReceiver again.
        receiver.OnStatus = status =>
        {
            if (!status.StartsWith("Receiving")) return;
            receiver.OnStatus = null;
            receiver.Coordinator.StopReceiver();
        };
        await receiver.Coordinator.StartReceiverAsync();
        await Assert.ThrowsAnyAsync<Exception>(() => sender.Coordinator.SendAsync([large, note]));
        Assert.True(sender.Coordinator.HasPendingOutgoing);
        Assert.True(receiver.Coordinator.HasPausedIncoming);
    }

    [Fact]
    public async Task ResumeSendsTheRestAndSkipsAChangedFile()
    {
        await InterruptAsync();
        // The transfer pauses after one chunk: Chunk bytes of Chunk + 1300 in total, which is
        // big.bin's Chunk + 1000 plus the 300-byte note.
        Assert.Equal(new PausedIncomingTransferInfo(1, 2, Chunk, Chunk + 1300), receiver.Coordinator.PausedIncomingInfo);

        // Appending to the note after the pause makes it differ from the offered manifest. On
        // resume it is therefore skipped and reported as #2.
        File.AppendAllText(note, "changed");
        await receiver.Coordinator.StartReceiverAsync();
        await sender.Coordinator.ResumeAsync();

        Assert.Equal(File.ReadAllBytes(large), File.ReadAllBytes(Path.Combine(receiver.Settings.ReceiveDirectory, "big.bin")));
        Assert.False(File.Exists(Path.Combine(receiver.Settings.ReceiveDirectory, "note.txt")));
        Assert.StartsWith("Success with warnings", sender.LastStatus);
        Assert.EndsWith("Skipped: #2", sender.LastStatus);
        Assert.False(sender.Coordinator.HasPendingOutgoing);
        Assert.False(receiver.Coordinator.HasPausedIncoming);
    }

    [Fact]
    public async Task CancelClearsBothSides()
    {
        await InterruptAsync();
        await receiver.Coordinator.StartReceiverAsync();

        await sender.Coordinator.CancelOutgoingAsync();

        Assert.False(sender.Coordinator.HasPendingOutgoing);
        Assert.False(receiver.Coordinator.HasPausedIncoming);
        Assert.Empty(Scratch.StagedTransfers());
    }

    [Fact]
    public async Task ClearDiscardsThePausedTransfer()
    {
        await InterruptAsync();
        Assert.NotEmpty(Scratch.StagedTransfers());

        receiver.Coordinator.ClearPausedTransfer();

        Assert.False(receiver.Coordinator.HasPausedIncoming);
        Assert.Empty(Scratch.StagedTransfers());
    }

    [Fact]
    public async Task ASenderThatDropsMidFileLeavesTheReceiverPaused()
    {
        sender.OnStatus = status =>
        {
            // Throwing from the status callback simulates the connection dropping while the first
            // file is being sent.
            if (status.StartsWith("Sending")) throw new IOException("connection lost");
        };
        await receiver.Coordinator.StartReceiverAsync();
        await Assert.ThrowsAsync<IOException>(() => sender.Coordinator.SendAsync([large, note]));

        // The receiver learns of the drop on its own task, so the test polls for the Paused
        // status.
        await Until(() => receiver.Statuses.Any(status => status.StartsWith("Paused\n")));
    }
}
