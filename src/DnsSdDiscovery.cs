/*
 * Advertises this device as a "_sendfile._tcp" DNS-SD service over multicast DNS and browses for
 * other such services. Answers are turned into recipients with an IPv4 address, port and token.
 * The shared multicast service starts lazily on the first Advertise or BrowseAsync call and runs
 * until Dispose. Only one profile is advertised at a time, and Advertise replaces any earlier one.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Makaretu.Dns;

namespace SendFileOverWiFi;

/// <summary>A temporary mDNS/DNS-SD advertisement and browser for RFC 6763 recipients.</summary>
internal sealed record DiscoveredRecipient(string Name, IPAddress Address, int Port, string Token);

internal sealed class DnsSdDiscovery : IDisposable
{
    readonly MulticastService mdns = new();
    readonly ServiceDiscovery discovery;
    /// <summary>
    /// The profile currently advertised, or null; StopAdvertising needs it to withdraw the
    /// advertisement.
    /// </summary>
    ServiceProfile? advertised;
    bool started;

    internal DnsSdDiscovery() => discovery = new ServiceDiscovery(mdns);

    internal void Advertise(string name, int port, string token)
    {
        StopAdvertising();
        // A blank name falls back to "SendFile"; the checked cast throws OverflowException for
        // ports outside 0 to 65535 instead of wrapping.
        advertised = new ServiceProfile(string.IsNullOrWhiteSpace(name) ? "SendFile" : name.Trim(), "_sendfile._tcp", checked((ushort)port));
        advertised.AddProperty("v", "1");
        // BrowseAsync on the other side drops any instance whose TXT data lacks a non-blank "t"
        // value.
        advertised.AddProperty("t", token);
        EnsureStarted();
        discovery.Advertise(advertised);
        discovery.Announce(advertised);
    }

    internal async Task<IReadOnlyList<DiscoveredRecipient>> BrowseAsync(CancellationToken cancellationToken)
    {
        EnsureStarted();
        // Keys combine instance and address, so repeated answers overwrite instead of duplicating,
        // and one instance reachable on two IPv4 addresses yields two recipients.
        ConcurrentDictionary<string, RecipientParts> candidates = new(StringComparer.OrdinalIgnoreCase);
        // Asynchronous continuations keep the waiting loop from resuming on the thread that raises
        // the mDNS event.
        TaskCompletionSource firstRecipient = new(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnMessage(object? sender, MessageEventArgs args)
        {
            // Answers and additional records are searched together, so SRV, TXT and address
            // records match whichever section holds them.
            List<ResourceRecord> records = [.. args.Message.Answers.Concat(args.Message.AdditionalRecords)];
            foreach (SRVRecord srv in records.OfType<SRVRecord>())
            {
                string instance = srv.Name.ToString();
                TXTRecord? txt = records.OfType<TXTRecord>().FirstOrDefault(x => x.Name == srv.Name);
                // Each TXT string splits at its first '='; strings without '=' are skipped, so
                // "t=abc" gives key "t" and value "abc".
                Dictionary<string, string>? values = txt?.Strings.Select(static x => x.Split('=', 2)).Where(static x => x.Length == 2).ToDictionary(static x => x[0], static x => x[1], StringComparer.OrdinalIgnoreCase);
                if (values is null || !values.TryGetValue("t", out string? token) || string.IsNullOrWhiteSpace(token)) continue;
                // Only IPv4 address records whose name equals the SRV target are used.
                foreach (IPAddress address in records.OfType<AddressRecord>().Where(x => x.Name == srv.Target).Select(static x => x.Address).Where(static x => x.AddressFamily == AddressFamily.InterNetwork))
                {
                    candidates[instance + "/" + address] = new RecipientParts(instance, address, srv.Port, token);
                    // Later calls are ignored, so the wait ends on the first usable recipient.
                    firstRecipient.TrySetResult();
                }
            }
        }
        mdns.AnswerReceived += OnMessage;
        try
        {
            DateTimeOffset deadline = DateTimeOffset.UtcNow.AddSeconds(8);
            while (!firstRecipient.Task.IsCompleted && DateTimeOffset.UtcNow < deadline)
            {
                discovery.QueryServiceInstances("_sendfile._tcp");
                TimeSpan remaining = deadline - DateTimeOffset.UtcNow;
                if (remaining <= TimeSpan.Zero) break;
                // Each wait lasts at most one second, or less near the deadline, before the query
                // is resent; cancelling the delay ends the wait, and the next line throws
                // OperationCanceledException.
                await Task.WhenAny(firstRecipient.Task, Task.Delay(remaining < TimeSpan.FromSeconds(1) ? remaining : TimeSpan.FromSeconds(1), cancellationToken));
                cancellationToken.ThrowIfCancellationRequested();
            }
            // Returns whatever arrived before the loop ended, possibly nothing after eight
            // seconds, sorted by display name.
            return [.. candidates.Values.Select(static x => new DiscoveredRecipient(InstanceLabel(x.Instance), x.Address, x.Port, x.Token)).OrderBy(static x => x.Name, StringComparer.CurrentCultureIgnoreCase)];
        }
        finally { mdns.AnswerReceived -= OnMessage; }
    }

    internal void StopAdvertising()
    {
        if (advertised is null) return;
        discovery.Unadvertise(advertised);
        advertised = null;
    }

    void EnsureStarted()
    {
        if (started) return;
        mdns.Start();
        started = true;
    }

    /// <summary>
    /// Strips the service suffix for display: "Office PC._sendfile._tcp.local" becomes "Office PC".
    /// Names without the suffix are returned unchanged.
    /// </summary>
    static string InstanceLabel(string fullName)
    {
        const string suffix = "._sendfile._tcp.local";
        return fullName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase) ? fullName[..^suffix.Length] : fullName;
    }

    /// <summary>
    /// The advertisement is withdrawn before the discovery and multicast services are disposed.
    /// </summary>
    public void Dispose()
    {
        StopAdvertising();
        discovery.Dispose();
        mdns.Dispose();
    }

    sealed record RecipientParts(string Instance, IPAddress Address, int Port, string Token);
}
