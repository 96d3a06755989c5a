using SecureConnect.Services;

namespace SecureConnect;

/// <summary>One open embedded session in the RDP sessions tab.</summary>
public sealed class OpenRdpSession
{
    /// <summary>
    /// Required so every tracked session always has its window set at creation.
    /// </summary>
    public required RdpWindow Window { get; init; }
    public string Title { get; init; } = "";
    public string Detail { get; init; } = "";
}
