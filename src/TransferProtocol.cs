using System.Collections.Generic;
using System.Text.Json;

namespace SendFileOverWiFi;

/// <summary>One pending inbound transfer offer.</summary>
internal sealed record PendingIncomingOffer(string Id, int FileCount, long TotalSize);

/// <summary>Receive-side progress with per-file breakdown.</summary>
internal sealed record IncomingTransferProgress(int CurrentFile, int FileCount, long TransferredBytes, long TotalBytes);

/// <summary>
/// Outcome of a completed inbound transfer: how many files were received, their total size,
/// and which files were skipped.
/// </summary>
internal sealed record IncomingTransferResult(
    int ReceivedFileCount,
    long TotalSize,
    IReadOnlyList<string> SkippedFiles)
{
	/// <summary>
	/// Derived from the list, so the count always matches the skipped names; an empty list gives
	/// zero, and ReceivedFileCount does not include these files.
	/// </summary>
	internal int SkippedFileCount => SkippedFiles.Count;
}

/// <summary>
/// State of an inbound transfer that was paused mid-stream.
/// </summary>
internal sealed record PausedIncomingTransferInfo(int CurrentFile, int FileCount, long ConfirmedBytes, long TotalBytes);
