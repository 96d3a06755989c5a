using System.ComponentModel;

namespace SecureConnect.Models;

public enum RdpServerType
{
    Windows,
    Xrdp
}

/// <summary>A saved Remote Desktop connection; the password is kept protected by KeyVault.</summary>
public sealed class RdpConnection : INotifyPropertyChanged
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; } = 3389;
    public string? Username { get; set; }
    public RdpServerType ServerType { get; set; }
    public string? ProtectedPassword { get; set; }
    /// <summary>True while a viewer for this connection is open.</summary>
    public bool IsOpen { get; set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Tells bindings that the connection's text changed after an edit.</summary>
    public void RefreshText() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
}

/// <summary>What an RdpWindow connects to.</summary>
public sealed class RdpTarget
{
    public string Name { get; init; } = "";
    public string Host { get; init; } = "";
    public int Port { get; init; } = 3389;
    public string? Username { get; init; }
    public string? ProtectedPassword { get; init; }
    /// <summary>Network Level Authentication (CredSSP).</summary>
    public bool UseNla { get; init; }
    /// <summary>0 = connect without verifying the server, 1 = require verification, 2 = warn when it can't be verified.</summary>
    public int AuthenticationLevel { get; init; }
    public bool ViaTunnel { get; init; }
    /// <summary>Shown beside the status: host:port, or the tunnel the session goes through.</summary>
    public string Route { get; init; } = "";
}
