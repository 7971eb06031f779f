using System;

namespace SendFileOverWiFi;

/// <summary>
/// Thrown by the HTTP layer when a protocol step fails.
/// </summary>
internal sealed class ProtocolException : Exception
{
	/// <summary>
	/// Carries only a message; there is no inner exception, so any underlying cause is not chained.
	/// </summary>
	public ProtocolException(string message) : base(message) { }
}
