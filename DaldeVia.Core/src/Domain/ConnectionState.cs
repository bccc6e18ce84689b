namespace DaldeVia.Core.Domain;

// The shape the Android client's TunnelController redesign is converging on. Only the case set
// and the pairing rules match it; how each platform populates the cases stays
// platform-specific.
public abstract record ConnectionState
{
    /// <summary>
    /// Records compare by value, so a fresh new Disconnected() equals DisconnectedState; these
    /// shared instances only save allocations.
    /// </summary>
    protected ConnectionState() { }

    public sealed record Disconnected : ConnectionState;
    public sealed record RequestingAd : ConnectionState;
    public sealed record Connecting : ConnectionState;
    /// <summary>
    /// SessionId may be null. Connected and Error carry data, so they have no shared instance
    /// below.
    /// </summary>
    public sealed record Connected(string? SessionId) : ConnectionState;
    public sealed record Disconnecting : ConnectionState;
    public sealed record Error(string Message) : ConnectionState;

    public static readonly ConnectionState DisconnectedState = new Disconnected();
    public static readonly ConnectionState RequestingAdState = new RequestingAd();
    public static readonly ConnectionState ConnectingState = new Connecting();
    public static readonly ConnectionState DisconnectingState = new Disconnecting();
}
