namespace SecureConnect.Models;

/// <summary>A saved SSH server: address, sign-in key (kept protected by KeyVault), trusted host key and tunnels.</summary>
public sealed class ServerProfile
{
    public string Name { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; } = 22;
    public string Username { get; set; } = "";
    public string? ProtectedPrivateKey { get; set; }
    public string? KeyName { get; set; }
    public string? ProtectedPassphrase { get; set; }
    /// <summary>SHA256 fingerprint trusted on first connect; empty until then.</summary>
    public string? HostKeyFingerprint { get; set; }
    public string? HostKeyType { get; set; }
    public List<TunnelRule> Tunnels { get; set; } = new();

    public string Display => $"{Name} ({Username}@{Host}:{Port})";
}

public enum TunnelKind
{
    /// <summary>A local port forwarded to one host and port seen from the server.</summary>
    Local,
    /// <summary>A dynamic (SOCKS) forward on a local port.</summary>
    Socks
}

/// <summary>One tunnel of a server, bound to 127.0.0.1 on this machine.</summary>
public sealed class TunnelRule
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public TunnelKind Kind { get; set; }
    public int LocalPort { get; set; }
    public string RemoteHost { get; set; } = "127.0.0.1";
    public int RemotePort { get; set; }
    /// <summary>Remote Desktop password for a tunnel to a desktop, kept protected by KeyVault.</summary>
    public string? ProtectedRdpPassword { get; set; }

    public string Route => Kind == TunnelKind.Socks
        ? $"SOCKS 127.0.0.1:{LocalPort}"
        : $"127.0.0.1:{LocalPort} → {RemoteHost}:{RemotePort}";
}

/// <summary>Idle (disconnected) → Connecting → Connected → Reconnecting (link lost) → Connecting; Error on failure.</summary>
public enum SessionState
{
    Idle,
    Connecting,
    Connected,
    Reconnecting,
    Error
}

/// <summary>A listener found on the server.</summary>
public sealed record DiscoveredPort(string Address, int Port);
