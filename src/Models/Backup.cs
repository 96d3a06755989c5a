using SecureConnect.Services;

namespace SecureConnect.Models;

/// <summary>The JSON file BackupService writes: KDF settings, salt, nonce, tag and the encrypted payload.</summary>
public sealed class BackupEnvelope
{
    public string Format { get; set; } = BackupService.FormatName;
    public int Version { get; set; }
    public string Kdf { get; set; } = "";
    public int Iterations { get; set; }
    public string Cipher { get; set; } = "AES-256-GCM";
    public string Salt { get; set; } = "";
    public string Nonce { get; set; } = "";
    public string Tag { get; set; } = "";
    public string Data { get; set; } = "";
}

/// <summary>The decrypted content of a backup; secrets are plain text here.</summary>
public sealed class BackupPayload
{
    public List<BackupEntry> Servers { get; set; } = new();
    public List<RdpConnection>? RdpConnections { get; set; }
    /// <summary>RDP connection passwords keyed by connection Id.</summary>
    public Dictionary<string, string>? RdpConnectionPasswords { get; set; }
}

/// <summary>One backed-up server with its key and passphrase in plain text.</summary>
public sealed class BackupEntry
{
    public string Name { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; }
    public string Username { get; set; } = "";
    public string PrivateKey { get; set; } = "";
    public string? KeyName { get; set; }
    public string? Passphrase { get; set; }
    public string? HostKeyFingerprint { get; set; }
    public string? HostKeyType { get; set; }
    public List<TunnelRule>? Tunnels { get; set; }
    /// <summary>Tunnel RDP passwords keyed by rule Id.</summary>
    public Dictionary<string, string>? RdpPasswords { get; set; }
}

public sealed record ExportResult(int Servers, int SkippedWithoutKey, int RdpConnections);

public sealed record ImportResult(int Added, int Updated, int Skipped);
