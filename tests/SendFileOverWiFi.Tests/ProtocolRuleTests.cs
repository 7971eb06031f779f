/*
 * Checks that refused steps leave no trace and that a bad session token ends the connection. The
 * second test bypasses the coordinator. It finds the receiver by DNS-SD, opens TLS itself with the
 * device identity and sends a raw HTTP request.
 */
using System.Net.Sockets;
using Org.BouncyCastle.Tls;
using SendFileOverWiFi;

namespace SendFileOverWiFi.Tests;

public sealed class ProtocolRuleTests : TransferTest
{
    [Fact]
    public async Task DeclinedPairingAndDeclinedOfferLeaveNothing()
    {
        var receiver = NewPeer("Receiver");
        var sender = NewPeer("Sender");
        var file = Scratch.File(Scratch.Folder(), "a.txt", 10);
        // With pairing refused, no files, pending outgoing job or staged state may remain. The
        // same peers are then reused with pairing accepted but the offer refused.
        receiver.AcceptPairing = false;
        await receiver.Coordinator.StartReceiverAsync();

        await Assert.ThrowsAnyAsync<Exception>(() => sender.Coordinator.SendAsync([file]));
        Assert.Empty(Directory.GetFileSystemEntries(receiver.Settings.ReceiveDirectory));
        Assert.False(sender.Coordinator.HasPendingOutgoing);

        receiver.AcceptPairing = true;
        receiver.AcceptOffer = false;
        var error = await Assert.ThrowsAsync<ProtocolException>(() => sender.Coordinator.SendAsync([file]));
        Assert.Equal("Recipient declined the transfer", error.Message);
        Assert.Empty(Directory.GetFileSystemEntries(receiver.Settings.ReceiveDirectory));
        Assert.False(receiver.Coordinator.HasPausedIncoming);
        Assert.Empty(Scratch.StagedTransfers());
    }

    [Fact]
    public async Task AWrongSessionTokenIsRefusedAndEndsTheConnection()
    {
        var receiver = NewPeer("Receiver");
        await receiver.Coordinator.StartReceiverAsync();
        using var finder = new DnsSdDiscovery();
        // Takes the first advertised recipient, which is expected to be the receiver started
        // above.
        var recipient = (await finder.BrowseAsync(CancellationToken.None))[0];
        using var client = new TcpClient(AddressFamily.InterNetwork);
        await client.ConnectAsync(recipient.Address, recipient.Port);
        var tls = new TlsClientProtocol(client.GetStream());
        tls.Connect(new SendFileTlsClient(new BouncyTlsIdentity(DeviceIdentity.LoadOrCreate())));
        var http = new HttpConnection(tls.Stream);

        // Appending one character makes the token wrong while keeping its format.
        var headers = new Dictionary<string, string> { ["X-Receive-File-Token"] = recipient.Token + "x" };
        await http.WriteRequestAsync("GET", "/v1/transfers/x", headers, [], CancellationToken.None);

        Assert.Equal(401, (await http.ReadResponseAsync(CancellationToken.None)).Status);
        // After the 401 the receiver closes the connection, so a second read fails with an
        // IOException.
        await Assert.ThrowsAnyAsync<IOException>(() => http.ReadResponseAsync(CancellationToken.None));
    }
}
