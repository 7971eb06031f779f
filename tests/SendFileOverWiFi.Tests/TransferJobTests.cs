/*
 * Runs end-to-end transfers between two peers. A first send pairs them with a four-character code,
 * both sides record each other as trusted, and later sends need no new pairing. Stopping the
 * receiver makes it undiscoverable.
 */
using SendFileOverWiFi;

namespace SendFileOverWiFi.Tests;

public sealed class TransferJobTests : TransferTest
{
    [Fact]
    public async Task SendAndReceive()
    {
        var receiver = NewPeer("Receiver");
        var sender = NewPeer("Sender");
        var source = Scratch.Folder();
        var small = Scratch.File(source, "sub/a.txt", 1000);
        // 9 MiB + 17 bytes spans more than two 4 MiB chunks and ends in a partial one.
        var large = Scratch.File(source, "big.bin", 9 * 1024 * 1024 + 17);

        await receiver.Coordinator.StartReceiverAsync();
        await sender.Coordinator.SendAsync([small, large]);

        // The relative path sub/a.txt is kept under the receive folder.
        Assert.Equal(File.ReadAllBytes(small), File.ReadAllBytes(Path.Combine(receiver.Settings.ReceiveDirectory, "sub", "a.txt")));
        Assert.Equal(File.ReadAllBytes(large), File.ReadAllBytes(Path.Combine(receiver.Settings.ReceiveDirectory, "big.bin")));
        var code = Assert.Single(receiver.PairingCodes);
        Assert.Matches("^[0-9A-Z]{4}$", code);
        // The code shown on the receiver must also appear in one of the sender's statuses.
        Assert.Contains(sender.Statuses, status => status.Contains(code));
        Assert.StartsWith("Success", sender.LastStatus);
        // The receiver reports its result on its own task, so its last status is polled rather
        // than read at once.
        await Until(() => receiver.LastStatus.StartsWith("Success"));
        Assert.Equal("Sender", Assert.Single(receiver.Settings.TrustedDevices).Value);
        Assert.Equal("Receiver", Assert.Single(sender.Settings.TrustedDevices).Value);
        Assert.False(sender.Coordinator.HasPendingOutgoing);
        Assert.False(receiver.Coordinator.HasPausedIncoming);
    }

    [Fact]
    public async Task ReceiveMoreAfterACompletedTransfer()
    {
        var receiver = NewPeer("Receiver");
        var sender = NewPeer("Sender");
        var first = Scratch.File(Scratch.Folder(), "first.txt", 100);
        var second = Scratch.File(Scratch.Folder(), "second.txt", 200);
        await receiver.Coordinator.StartReceiverAsync();
        await sender.Coordinator.SendAsync([first]);
        // The receiver stops itself on another task once it has answered the completion.
        await Task.Delay(1000);

        await receiver.Coordinator.StartReceiverAsync();
        await sender.Coordinator.SendAsync([second]);

        Assert.Equal(File.ReadAllBytes(second), File.ReadAllBytes(Path.Combine(receiver.Settings.ReceiveDirectory, "second.txt")));
        // A single pairing code across both transfers shows that the second send reused the trust
        // from the first.
        Assert.Single(receiver.PairingCodes);
    }

    [Fact]
    public async Task StopReceiving()
    {
        var receiver = NewPeer("Receiver");
        var sender = NewPeer("Sender");
        var file = Scratch.File(Scratch.Folder(), "a.txt", 10);

        await receiver.Coordinator.StartReceiverAsync();
        receiver.Coordinator.StopReceiver();

        var error = await Assert.ThrowsAsync<ProtocolException>(() => sender.Coordinator.SendAsync([file]));
        // After StopReceiver, the sender's discovery finds no recipient.
        Assert.Equal("Recipient not found", error.Message);
    }
}
