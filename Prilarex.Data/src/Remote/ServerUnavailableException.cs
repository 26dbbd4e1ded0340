namespace Prilarex.Data.Remote;

/// <summary>
/// The shop's server could not be asked, or refused for a reason of its own rather than the shop's
/// rules. A save that ends here may or may not have been written on the server. An
/// <see cref="IOException"/>, as the counter's callers catch it (a link that failed, like a disk
/// that did); <c>SaveMessages.IsServer</c> tells the two apart.
/// </summary>
/// <param name="message">What to show: the server's own words when it gave some.</param>
/// <param name="fromServer">True when the server answered and refused; false when no answer was read.</param>
/// <param name="inner">The network failure underneath, when there was one.</param>
public sealed class ServerUnavailableException(string message, bool fromServer = false, Exception? inner = null)
    : IOException(message, inner)
{
    /// <summary>Whether the words came from the server (it answered) or from this counter (it did not).</summary>
    public bool FromServer { get; } = fromServer;
}
