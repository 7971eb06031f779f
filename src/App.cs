/*
 * Sends and receives files between devices on the local network, using HTTP requests carried over
 * a TLS connection. TransferCoordinator holds the settings and UI callbacks and forwards every
 * call to the shared WindowsProtocolHost singleton. To receive, the host listens on a free TCP
 * port and advertises it over DNS-SD with a random session token. For each connection it runs the
 * TLS handshake, asks the user to confirm unknown devices by their SAS code, and serves offer,
 * state, chunk, skip, cancel and complete requests against a ReceiverTransferStore. To send,
 * resume or cancel, it browses for recipients, connects, checks the peer fingerprint and hands the
 * connection to OutgoingTransferClient. A completed receive stops the receiver, so it must be
 * started again.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace SendFileOverWiFi;

/// <summary>
/// Carries an HTTP status and reason phrase; ServeAsync catches it and sends exactly that status
/// and reason back as the response.
/// </summary>
internal sealed class ReceiverException(int status, string reason) : Exception(reason)
{
    internal int Status => status;
    internal string Reason => reason;
}

/// <summary>
/// Carries the offset the receiver expects next; ServeAsync answers 409 with this value in
/// X-Receive-File-Next-Offset so the sender can realign its chunks.
/// </summary>
internal sealed class OffsetMismatchException(long next) : Exception
{
    internal long Next => next;
}

internal sealed class TransferCoordinator(AppSettings settings,Action<string> receiveStatus,Action<string> sendStatus,Func<string,Task<bool>> confirmPairing,Func<string,Task<bool>> confirmOffer,Func<IReadOnlyList<DiscoveredRecipient>,Task<DiscoveredRecipient>> chooseRecipient)
{
    /// <summary>
    /// Null while the receiver is stopped. The host links its own cancellation source to this
    /// token, so cancelling here also ends the host's accept loop.
    /// </summary>
    private CancellationTokenSource? receiverCancellation;

    public Task StartReceiverAsync()
    {
        // A second start while running is ignored by WindowsProtocolHost; a start after StopReceiver
        // or after the receiver stopped itself on a completed transfer starts it again.
        receiverCancellation??=new CancellationTokenSource();
        // The returned task is already complete when the call returns; accepting connections
        // continues in the background, and errors arrive only through receiveStatus.
        return WindowsProtocolHost.Instance.StartReceivingAsync(settings,receiverCancellation.Token,receiveStatus,confirmPairing,confirmOffer);
    }

    public void StopReceiver()
    {
        // Cancel runs before Dispose so the linked host source observes the cancellation.
        // Resetting to null makes the next StartReceiverAsync create a fresh source.
        receiverCancellation?.Cancel();receiverCancellation?.Dispose();receiverCancellation=null;
        // Cancelling alone does not close the listening socket or the DNS-SD advertisement; the
        // host's stop releases both.
        WindowsProtocolHost.Instance.StopReceiving();
    }

    public async Task SendAsync(IReadOnlyList<string>paths)
    {
        // An empty selection is rejected before any network discovery starts.
        if(paths.Count==0)throw new InvalidOperationException("Выберите файлы для отправки");
        sendStatus("Поиск получателя");
        try
        {
            await WindowsProtocolHost.Instance.SendAsync(settings,paths,sendStatus,chooseRecipient);
        }
        catch(Exception ex)
        {
            // The exception is logged and rethrown unchanged, so the caller still receives the
            // original error to show to the user.
            DebugLog.Error("outgoing TLS or transfer",ex);
            throw;
        }
    }

    public void ClearPausedTransfer()
    {
        WindowsProtocolHost.Instance.ClearPausedTransfer();
    }

    /// <summary>
    /// True while a paused outgoing transfer is recorded in settings; CancelOutgoingAsync clears it
    /// whether or not the remote cancel succeeds.
    /// </summary>
    public bool HasPendingOutgoing=>settings.PendingOutgoing is not null;
    public bool HasPausedIncoming=>WindowsProtocolHost.Instance.HasPausedIncoming();
    public PausedIncomingTransferInfo? PausedIncomingInfo=>WindowsProtocolHost.Instance.PausedIncomingInfo();

    public Task ResumeAsync()
    {
        return WindowsProtocolHost.Instance.ResumeAsync(settings,sendStatus,chooseRecipient);
    }

    public Task CancelOutgoingAsync()
    {
        return WindowsProtocolHost.Instance.CancelOutgoingAsync(settings,sendStatus,chooseRecipient);
    }
}

internal sealed class WindowsProtocolHost
{
    internal static WindowsProtocolHost Instance { get; } = new();
    /// <summary>
    /// Serialises start, stop and clear, so the listener, discovery, cancellation, store and
    /// identity fields are swapped together.
    /// </summary>
    private readonly object gate = new();
    private TcpListener? listener;
    private DnsSdDiscovery? discovery;
    private CancellationTokenSource? cancellation;
    private BouncyTlsIdentity? identity;
    private ReceiverTransferStore? store;
    /// <summary>
    /// Fires immediately and then every 15 minutes for the life of the process, whether or not the
    /// receiver is running. The field keeps the timer referenced.
    /// </summary>
    private readonly Timer expiryCleanup = new(_ => ReceiverTransferStore.CleanupExpiredTransfer(), null, TimeSpan.Zero, TimeSpan.FromMinutes(15));

    internal Task StartReceivingAsync(AppSettings settings,CancellationToken token,Action<string> status,Func<string,Task<bool>> confirmPairing,Func<string,Task<bool>> confirmOffer)
    {
        lock(gate)
        {
            // A non-null listener means the receiver is already running, so a repeated start
            // changes nothing.
            if(listener is not null)return Task.CompletedTask;
            ReceiverTransferStore.CleanupExpiredTransfer();
            // Linked so that either the caller's token or StopReceiving's own Cancel ends the
            // accept loop and in-flight handlers.
            cancellation=CancellationTokenSource.CreateLinkedTokenSource(token);
            identity=new BouncyTlsIdentity(DeviceIdentity.LoadOrCreate());
            // Port 0 lets the OS choose a free port; the actual port is read back from
            // LocalEndpoint for the advertisement.
            store=new ReceiverTransferStore(settings);listener=new TcpListener(IPAddress.Any,0);listener.Start();
            // Every HTTP request on an accepted connection must carry this value in
            // X-Receive-File-Token. Otherwise ServeAsync answers 401 and stops serving that
            // connection.
            var sessionToken=NewToken();
            discovery=new DnsSdDiscovery();discovery.Advertise(settings.DisplayName,((IPEndPoint)listener.LocalEndpoint).Port,sessionToken);
            // Deliberately not awaited, so StartReceivingAsync returns while the loop keeps
            // accepting under the lock-free background task.
            AcceptLoopAsync(listener,cancellation.Token,sessionToken,settings,status,confirmPairing,confirmOffer);
        }
        return Task.CompletedTask;
    }

    internal void StopReceiving()
    {
        // Clearing store makes ServeAsync on any later connection fail with the "store
        // unavailable" exception instead of writing into a stopped session.
        lock(gate){cancellation?.Cancel();cancellation?.Dispose();cancellation=null;listener?.Stop();listener=null;discovery?.Dispose();discovery=null;store=null;}
    }

    internal async Task SendAsync(AppSettings settings,IReadOnlyList<string>paths,Action<string>status,Func<IReadOnlyList<DiscoveredRecipient>,Task<DiscoveredRecipient>> chooseRecipient)
    {
        if(paths.Count==0)throw new InvalidOperationException("Выберите файлы для отправки");
        using var finder=new DnsSdDiscovery();
        var candidates=await finder.BrowseAsync(CancellationToken.None);
        if(candidates.Count==0)throw new ProtocolException(AppLocalization.T("recipientNotFound"));
        // A null choice from the UI is treated as the user cancelling the search.
        var recipient=await chooseRecipient(candidates)??throw new OperationCanceledException("Поиск получателя отменён");
        status("Подключение к "+recipient.Name);
        using var client=new TcpClient(AddressFamily.InterNetwork);
        await client.ConnectAsync(recipient.Address,recipient.Port);
        var tls=new Org.BouncyCastle.Tls.TlsClientProtocol(client.GetStream());
        var peer=new SendFileTlsClient(new BouncyTlsIdentity(DeviceIdentity.LoadOrCreate()));
        // Connect performs the whole TLS handshake synchronously; only after it returns do
        // peer.Sas and peer.PeerFingerprint hold values.
        tls.Connect(peer);
        if(string.IsNullOrEmpty(peer.Sas))throw new InvalidOperationException("Не удалось получить код сопряжения TLS");
        // Only a known fingerprint counts as trusted. For any other device the SAS code is shown,
        // so the user can compare it with the code the receiver displays.
        bool trusted=!string.IsNullOrWhiteSpace(peer.PeerFingerprint)&&settings.TrustedDevices.ContainsKey(peer.PeerFingerprint);
        status(trusted?AppLocalization.T("waitingConsent"):AppLocalization.Format("pairing",peer.Sas)+"\n"+AppLocalization.T("waitingConsent"));
        var http=new HttpConnection(tls.Stream);
        var confirmedFingerprint=peer.PeerFingerprint??throw new InvalidOperationException("Не удалось подтвердить получателя");
        await new OutgoingTransferClient(settings,recipient,status).SendAsync(http,paths,confirmedFingerprint,CancellationToken.None);
        // The recipient is recorded as trusted only after the whole transfer succeeded. An
        // exception from SendAsync skips this, and the device stays untrusted.
        if(!string.IsNullOrWhiteSpace(peer.PeerFingerprint))
        {
            settings.TrustedDevices[peer.PeerFingerprint]=recipient.Name;
            settings.Save();
        }
        tls.Close();
    }

    /// <summary>
    /// Resumes the recorded outgoing transfer. There is no SAS step here; instead, the peer must
    /// present exactly the fingerprint saved with the pending transfer.
    /// </summary>
    internal async Task ResumeAsync(AppSettings settings,Action<string> status,Func<IReadOnlyList<DiscoveredRecipient>,Task<DiscoveredRecipient>> chooseRecipient)
    {
        var pending=settings.PendingOutgoing??throw new InvalidOperationException("Нет передачи для докачки");
        using var finder=new DnsSdDiscovery();
        var candidates=await finder.BrowseAsync(CancellationToken.None);
        if(candidates.Count==0)throw new ProtocolException(AppLocalization.T("recipientNotFound"));
        var recipient=await chooseRecipient(candidates)??throw new OperationCanceledException("Поиск получателя отменён");
        using var client=new TcpClient(AddressFamily.InterNetwork);
        await client.ConnectAsync(recipient.Address,recipient.Port);
        var tls=new Org.BouncyCastle.Tls.TlsClientProtocol(client.GetStream());
        var peer=new SendFileTlsClient(new BouncyTlsIdentity(DeviceIdentity.LoadOrCreate()));
        tls.Connect(peer);
        // An ordinal comparison in which null on only one side also fails, so a peer without a
        // fingerprint cannot resume.
        if(!string.Equals(peer.PeerFingerprint,pending.ReceiverFingerprint,StringComparison.Ordinal))throw new InvalidOperationException("Не удалось подтвердить доверенное устройство");
        status("Докачка");
        var http=new HttpConnection(tls.Stream);
        await new OutgoingTransferClient(settings,recipient,status).ResumeAsync(http,pending,CancellationToken.None);
        tls.Close();
    }

    /// <summary>
    /// Tries to tell the receiver to drop the pending transfer and clears the local record in every
    /// case, including failed discovery, connection or fingerprint check.
    /// </summary>
    internal async Task CancelOutgoingAsync(AppSettings settings,Action<string> status,Func<IReadOnlyList<DiscoveredRecipient>,Task<DiscoveredRecipient>> chooseRecipient)
    {
        var pending=settings.PendingOutgoing;
        if(pending is null)return;
        try
        {
            using var finder=new DnsSdDiscovery();
            var candidates=await finder.BrowseAsync(CancellationToken.None);
            // With exactly one candidate no prompt is shown. With zero or several candidates the
            // UI chooser is called, even with an empty list.
            DiscoveredRecipient? recipient=candidates.Count==1?candidates[0]:await chooseRecipient(candidates);
            if(recipient is not null)
            {
                using var client=new TcpClient(AddressFamily.InterNetwork);
                await client.ConnectAsync(recipient.Address,recipient.Port);
                var tls=new Org.BouncyCastle.Tls.TlsClientProtocol(client.GetStream());
                var peer=new SendFileTlsClient(new BouncyTlsIdentity(DeviceIdentity.LoadOrCreate()));
                tls.Connect(peer);
                // On a fingerprint mismatch the remote cancel is skipped silently, and the finally
                // block still discards the local record.
                if(string.Equals(peer.PeerFingerprint,pending.ReceiverFingerprint,StringComparison.Ordinal))
                    await new OutgoingTransferClient(settings,recipient,status).CancelAsync(new HttpConnection(tls.Stream),pending,CancellationToken.None);
                tls.Close();
            }
        }
        finally
        {
            settings.PendingOutgoing=null;settings.Save();
        }
    }

    /// <summary>
    /// Clears both the in-memory store of a running receiver and the persisted state, so the paused
    /// transfer does not come back on the next start.
    /// </summary>
    internal void ClearPausedTransfer()
    {
        lock(gate)
        {
            store?.Clear();
            ReceiverTransferStore.ClearPersistedTransfer();
        }
    }

    internal bool HasPausedIncoming()
    {
        return ReceiverTransferStore.HasRecoverableTransfer();
    }

    internal PausedIncomingTransferInfo? PausedIncomingInfo()
    {
        return ReceiverTransferStore.GetRecoverableTransfer();
    }

    private async Task AcceptLoopAsync(TcpListener activeListener,CancellationToken token,string sessionToken,AppSettings settings,Action<string> status,Func<string,Task<bool>> confirmPairing,Func<string,Task<bool>> confirmOffer)
    {
        try
        {
            while(!token.IsCancellationRequested)
            {
                // With the token cancelled this throws OperationCanceledException, which the catch
                // below swallows to end the loop quietly.
                var client=await activeListener.AcceptTcpClientAsync(token);
                // Each connection is handled concurrently and not awaited, so one slow handshake
                // or transfer does not block further accepts.
                _=HandleConnectionAsync(client,token,sessionToken,settings,status,confirmPairing,confirmOffer);
            }
        }
        catch(OperationCanceledException){}catch(SocketException e)when(!token.IsCancellationRequested){status(e.Message);}
    }

    private async Task HandleConnectionAsync(TcpClient client,CancellationToken token,string sessionToken,AppSettings settings,Action<string> status,Func<string,Task<bool>> confirmPairing,Func<string,Task<bool>> confirmOffer)
    {
        using(client)
        {
            try
            {
            // The identity is set in StartReceivingAsync before the loop starts, and stopping does
            // not clear it.
            var id=identity??throw new InvalidOperationException("TLS identity unavailable");
            var tls=new Org.BouncyCastle.Tls.TlsServerProtocol(client.GetStream());
            var peer=new SendFileTlsServer(id);
            // Accept blocks for the whole handshake, so it runs on the thread pool; the token only
            // prevents it from starting after cancellation.
            await Task.Run(()=>tls.Accept(peer),token);
            // Both values are required because the SAS drives user confirmation and the
            // fingerprint scopes every store operation and trust entry.
            if(string.IsNullOrEmpty(peer.Sas)||string.IsNullOrEmpty(peer.PeerFingerprint))throw new InvalidOperationException("TLS peer не подтвердил сертификат");
            bool trusted=settings.TrustedDevices.ContainsKey(peer.PeerFingerprint);
            status(trusted?AppLocalization.T("waitingOffer"):AppLocalization.Format("pairing",peer.Sas));
            // Known devices skip confirmation. If the user declines, the TLS session closes
            // without any HTTP exchange.
            if(!trusted&&!await confirmPairing(peer.Sas))
            {
                tls.Close();return;
            }
            status(AppLocalization.T("waitingOffer"));
            var http=new HttpConnection(tls.Stream);
            await ServeAsync(http,sessionToken,peer.PeerFingerprint,settings,status,confirmOffer,token);
            tls.Close();
            }
            catch(Exception e)when(!token.IsCancellationRequested)
            {
                DebugLog.Error("incoming TLS",e);
                // If a recoverable transfer exists, the user sees "paused" plus "connection lost"
                // instead of the raw error text.
                status(ReceiverTransferStore.HasRecoverableTransfer()?AppLocalization.T("paused")+"\n"+AppLocalization.T("connectionLost"):e.Message);
            }
        }
    }

    /// <summary>
    /// Handles requests one at a time on a single connection until cancellation, a token failure or
    /// a completed transfer. Most branches write their own response and continue; completion and
    /// error responses fall through to the shared write at the end.
    /// </summary>
    private async Task ServeAsync(HttpConnection connection,string sessionToken,string fingerprint,AppSettings settings,Action<string> status,Func<string,Task<bool>> confirmOffer,CancellationToken cancellationToken)
    {
        var receiverStore=store??throw new InvalidOperationException("Хранилище приёма недоступно");
        while(!cancellationToken.IsCancellationRequested)
        {
            var request=await connection.ReadRequestAsync(cancellationToken);
            // The token is checked on every request, not just the first. A mismatch ends the whole
            // connection after the 401.
            if(!request.Headers.TryGetValue("X-Receive-File-Token",out var token)||token!=sessionToken)
            {
                await connection.WriteResponseAsync(HttpResponse.Empty(401,"Invalid Session Token"),cancellationToken);return;
            }
            HttpResponse response;
            try
            {
                if(request.Method=="POST"&&request.Path=="/v1/offer")
                {
                    var manifest=JsonSerializer.Deserialize<TransferManifest>(request.Body)??throw new ReceiverException(400,"Bad Request");
                    // The offer is tied to this peer's fingerprint; the state, cancel and skip
                    // routes pass the same fingerprint back to the store.
                    var offer=receiverStore.PrepareOffer(manifest,fingerprint);
                    status(AppLocalization.Format("checkingSpace",offer.FileCount,offer.TotalSize));
                    // The fingerprint is added to TrustedDevices here, before the offer is
                    // confirmed, so later connections from this device skip pairing confirmation.
                    if(request.Headers.TryGetValue("X-SendFile-Device-Name",out var requestedName)&&!string.IsNullOrWhiteSpace(requestedName))
                    {
                        settings.TrustedDevices[fingerprint]=requestedName.Trim();settings.Save();
                    }
                    var message=$"Файлов: {offer.FileCount}\nРазмер: {offer.TotalSize:N0} байт";
                    // A declined offer answers 403 but keeps the connection open for further
                    // requests.
                    if(!await confirmOffer(message))
                    {
                        receiverStore.RejectOffer(offer.Id);
                        response=HttpResponse.Empty(403,"Declined");
                    }
                    else
                    {
                        var accepted=receiverStore.AcceptOffer(offer.Id);
                        // 202 carries the transfer id in a header and the store's accepted-offer
                        // object as a JSON body.
                        response=new(202,"Offer Accepted",new(){["X-Receive-File-Transfer"]=offer.Id,["Content-Type"]="application/json"},JsonSerializer.SerializeToUtf8Bytes(accepted));
                    }
                    await connection.WriteResponseAsync(response,cancellationToken);continue;
                }
                if(request.Method=="GET"&&TryTransferRoute(request.Path,out var stateId))
                {
                    var state=receiverStore.State(stateId,fingerprint);
                    response=new(200,"Transfer State",new(){["Content-Type"]="application/json"},JsonSerializer.SerializeToUtf8Bytes(state));
                    await connection.WriteResponseAsync(response,cancellationToken);continue;
                }
                if(request.Method=="DELETE"&&TryTransferRoute(request.Path,out var cancelledId))
                {
                    receiverStore.Clear(cancelledId,fingerprint);
                    response=HttpResponse.Empty(204,"Transfer Cancelled");
                    await connection.WriteResponseAsync(response,cancellationToken);continue;
                }
                // Same method as the cancel route, told apart by the path: five segments name a
                // single file to skip, three name the whole transfer.
                if(request.Method=="DELETE"&&TryFileRoute(request.Path,out var skippedId,out var skippedIndex))
                {
                    receiverStore.Skip(skippedId,skippedIndex,fingerprint);
                    response=HttpResponse.Empty(204,"File Skipped");
                    await connection.WriteResponseAsync(response,cancellationToken);continue;
                }
                // A missing or non-numeric offset header makes this branch fail, and the request
                // ends at the 400 below.
                if(request.Method=="PATCH"&&TryFileRoute(request.Path,out var id,out var index)&&request.Headers.TryGetValue("X-Receive-File-Offset",out var offsetText)&&long.TryParse(offsetText,out var offset))
                {
                    var next=receiverStore.AppendChunk(id,index,offset,request.Body);
                    var progress=receiverStore.Progress(id);
                    // Arithmetic is in long, so bytes times 100 cannot overflow int. For example,
                    // 512 of 2048 bytes gives 25; a zero total reports 100 to avoid dividing by
                    // zero.
                    var percent=progress.TotalBytes==0?100L:progress.TransferredBytes*100L/progress.TotalBytes;
                    status(AppLocalization.Format("receiveProgress",progress.CurrentFile,progress.FileCount,progress.TransferredBytes,progress.TotalBytes,percent));
                    // The next offset tells the sender where its following chunk must start.
                    response=HttpResponse.Empty(204,"Chunk Received",new(){["X-Receive-File-Next-Offset"]=next.ToString()});
                    await connection.WriteResponseAsync(response,cancellationToken);continue;
                }
                if(request.Method=="POST"&&TryCompleteRoute(request.Path,out var completedId))
                {
                    var result=receiverStore.Complete(completedId);
                    status(result.SkippedFileCount==0?AppLocalization.Format("successReceive",result.ReceivedFileCount,result.TotalSize):AppLocalization.Format("receiveWarning",result.ReceivedFileCount,result.SkippedFileCount,string.Join(", ",result.SkippedFiles)));
                    // 201 means every file arrived; 207 means the transfer finished but the store
                    // reported skipped files.
                    response=HttpResponse.Empty(result.SkippedFileCount==0?201:207,result.SkippedFileCount==0?"Received":"Transfer Completed With Skipped Files");
                }
                else
                    response=HttpResponse.Empty(400,"Bad Request");
            }
            catch(OffsetMismatchException e){response=HttpResponse.Empty(409,"Offset Mismatch",new(){["X-Receive-File-Next-Offset"]=e.Next.ToString()});}
            catch(ReceiverException e){response=HttpResponse.Empty(e.Status,e.Reason);}
            catch(JsonException){response=HttpResponse.Empty(400,"Bad Request");}
            // Shared write for completion, 400 and the mapped exceptions. Any other exception
            // escapes to HandleConnectionAsync and ends the connection.
            await connection.WriteResponseAsync(response,cancellationToken);
            if(response.Status is 201 or 207)
            {
                // After a completed transfer the receiver shuts itself down on the thread pool,
                // and this loop returns at once. The coordinator's cancellation source is
                // untouched, so StartReceiverAsync can start the receiver again.
                _=Task.Run(StopReceiving);
                return;
            }
        }
    }

    /// <summary>
    /// Matches /v1/transfers/{id}/files/{index}. For example, "/v1/transfers/abc/files/3" splits
    /// into five parts, giving id "abc" and index 3. Empty segments are dropped, so doubled or
    /// trailing slashes still match.
    /// </summary>
    private static bool TryFileRoute(string path,out string transferId,out int index)
    {
        transferId="";index=-1;var parts=path.Split('/',StringSplitOptions.RemoveEmptyEntries);
        if(parts.Length!=5||parts[0]!="v1"||parts[1]!="transfers"||parts[3]!="files"||!int.TryParse(parts[4],out index))return false;
        transferId=parts[2];return true;
    }

    /// <summary>
    /// Matches exactly /v1/transfers/{id}/complete, for example "/v1/transfers/abc/complete" gives
    /// "abc".
    /// </summary>
    private static bool TryCompleteRoute(string path,out string transferId)
    {
        transferId="";var parts=path.Split('/',StringSplitOptions.RemoveEmptyEntries);
        if(parts.Length!=4||parts[0]!="v1"||parts[1]!="transfers"||parts[3]!="complete")return false;
        transferId=parts[2];return true;
    }

    /// <summary>
    /// Requires exactly three segments, so file and complete paths never match this route.
    /// </summary>
    private static bool TryTransferRoute(string path,out string transferId)
    {
        transferId="";var parts=path.Split('/',StringSplitOptions.RemoveEmptyEntries);
        if(parts.Length!=3||parts[0]!="v1"||parts[1]!="transfers")return false;
        transferId=parts[2];return true;
    }

    /// <summary>
    /// Eight random bytes encode to 12 Base64 characters ending in one '='. Trimming it leaves 11
    /// characters, and the '+' and '/' replacements keep them URL-safe.
    /// </summary>
    private static string NewToken()=>Convert.ToBase64String(RandomNumberGenerator.GetBytes(8)).TrimEnd('=').Replace('+','-').Replace('/','_');
}
