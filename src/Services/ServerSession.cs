using System.Text;
using SecureConnect.Models;
using Renci.SshNet;

namespace SecureConnect.Services;

/// <summary>
/// One server's runtime state: its SSH service, workspace output, history,
/// tunnels and discovered listeners.
/// </summary>
public sealed class ServerSession : IDisposable
{
    public SshService           Ssh                  { get; } = new();
    public StringBuilder        Output               { get; } = new();
    public List<string>         History              { get; } = new();
    public Dictionary<Guid, ForwardedPort> Forwards  { get; } = new();
    /// <summary>Listeners detected on the server.</summary>
    public List<DiscoveredPort> Discovered { get; set; } = new();

    public ServerSession(ServerProfile profile)
    {
        Profile = profile;
    }

    public ServerProfile        Profile              { get; }
    /// <summary>Session state machine: Idle (disconnected) → Connecting → Connected → Reconnecting (link lost) → Connecting; Error on failure.</summary>
    public SessionState         State                { get; set; }
    public int                  HistoryIndex         { get; set; }
    public CancellationTokenSource? RunCts { get; set; }
    /// <summary>True while the session is alive or actively reconnecting.</summary>
    public bool IsOnline => State is SessionState.Connected or SessionState.Reconnecting;

    public void Dispose()
    {
        // Cancel a running command first so it stops before the tunnels and the client it uses are
        // torn down.
        RunCts?.Cancel();
        // Each forward is stopped and detached through the SSH service; the map is then cleared so
        // a second Dispose finds nothing to stop.
        foreach (var f in Forwards.Values) Ssh.StopForward(f);
        Forwards.Clear();
        // The SSH service is disposed last, after its forwards are gone.
        Ssh.Dispose();
    }
}
