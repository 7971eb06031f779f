using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using SendFileOverWiFi;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SendFileOverWiFi.Tests;

/// <summary>
/// One side of a transfer, joined to TransferCoordinator as MainWindow joins it: statuses are
/// recorded, pairing and offer are answered, and the first found recipient is chosen.
/// </summary>
internal sealed class Peer
{
    internal readonly AppSettings Settings;
    internal readonly TransferCoordinator Coordinator;
    internal readonly ConcurrentQueue<string> Statuses = new();
    internal readonly ConcurrentQueue<string> PairingCodes = new();
    internal bool AcceptPairing = true;
    internal bool AcceptOffer = true;
    internal Action<string>? OnStatus;

    internal Peer(string name)
    {
        Settings = new AppSettings { DisplayName = name, ReceiveDirectory = Scratch.Folder() };
        Coordinator = new TransferCoordinator(Settings, Record, Record,
            code => { PairingCodes.Enqueue(code); return Task.FromResult(AcceptPairing); },
            _ => Task.FromResult(AcceptOffer),
            recipients => Task.FromResult(recipients[0]));
    }

    internal string LastStatus => Statuses.Last();

    private void Record(string text)
    {
        Statuses.Enqueue(text);
        OnStatus?.Invoke(text);
    }
}

/// <summary>
/// The program's data folder (XDG_DATA_HOME) and scratch folders of the tests' own, set before
/// the program's types are first used; the paused transfer it may hold is cleared around each test.
/// </summary>
internal static class Scratch
{
    internal static readonly string Root = Path.Combine(Path.GetTempPath(), "sendfile-tests-" + Guid.NewGuid().ToString("N"));
    internal static string DataFolder => Path.Combine(Root, "data", "SendFile over WiFi");
    internal static string StagingRoot => Path.Combine(DataFolder, "staging");

    [ModuleInitializer]
    internal static void UseOwnDataFolder()
    {
        Directory.CreateDirectory(Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(Root, true);
    }

    internal static string Folder() => Directory.CreateDirectory(Path.Combine(Root, Guid.NewGuid().ToString("N"))).FullName;

    internal static string File(string folder, string relative, int size)
    {
        var path = Path.Combine(folder, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(size));
        return path;
    }

    internal static string[] StagedTransfers() => Directory.Exists(StagingRoot) ? Directory.GetDirectories(StagingRoot) : [];
}

/// <summary>Starts each test with no paused transfer and stops every receiver after it.</summary>
public abstract class TransferTest : IDisposable
{
    private readonly List<Peer> peers = [];

    protected TransferTest()
    {
        AppLocalization.Configure("en");
        ReceiverTransferStore.ClearPersistedTransfer();
    }

    internal Peer NewPeer(string name)
    {
        var peer = new Peer(name);
        peers.Add(peer);
        return peer;
    }

    protected static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    public void Dispose()
    {
        foreach (var peer in peers) peer.Coordinator.StopReceiver();
        ReceiverTransferStore.ClearPersistedTransfer();
    }
}
