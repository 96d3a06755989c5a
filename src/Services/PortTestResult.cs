namespace SecureConnect.Services;

/// <summary>
/// Outcome of a port probe: the host being tested, the resolved remote address,
/// the port, the source address, the latency, and the optional endpoint banner
/// and error text.
/// </summary>
public sealed record PortTestResult(
    bool Success,
    string Host,
    string RemoteAddress,
    int Port,
    string SourceAddress,
    long LatencyMs,
    string? Banner,
    string? Error);
