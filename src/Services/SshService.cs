/*
 * Wraps one SSH.NET connection: it classifies private key text, connects with key authentication
 * while pinning the server's SHA256 host-key fingerprint, runs commands under a timeout, and opens
 * local or SOCKS tunnels on 127.0.0.1. ConnectAsync stores the client and parsed key in two fields
 * that RunAsync and StartForward read, and both throw unless a connect succeeded and the client
 * still reports connected. Disconnect and DisconnectInBackground detach those fields first, then
 * stop tunnels, close and dispose. ConnectionLost must be subscribed before connecting, because
 * each new client's error event is wired to it during ConnectAsync.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Windows;
using SecureConnect.Models;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace SecureConnect.Services;

/// <summary>
/// IsValid and NeedsPassphrase both true means the key was recognised but is encrypted, so its
/// algorithm is not yet known.
/// </summary>
public sealed record KeyInspection(bool IsValid, bool NeedsPassphrase, string? KeyType, string? Error);

public sealed record CommandResult(string Output, string Error, int? ExitStatus, TimeSpan Duration);

public sealed record ConnectResult(string Fingerprint, string HostKeyType, bool FirstTimeTrust, string ServerVersion);

/// <summary>
/// Thrown by ConnectAsync when a stored fingerprint exists and the server presents a different one;
/// it carries both fingerprints and the offered key type.
/// </summary>
public sealed class HostKeyMismatchException : Exception
{
    public string Expected { get; }
    public string Actual   { get; }
    public string KeyType  { get; }

    public HostKeyMismatchException(string expected, string actual, string keyType)
        : base($"The server's host key changed (expected SHA256:{expected}, got {keyType} SHA256:{actual}). " +
               "If the server was not reinstalled, someone may be intercepting the connection.")
    {
        Expected = expected;
        Actual   = actual;
        KeyType  = keyType;
    }
}

/// <summary>
/// Thin wrapper over SSH.NET exposing key auth (passphrase optional),
/// host-key fingerprint trust, command exec and local/dynamic port forwarding.
/// </summary>
public sealed class SshService : IDisposable
{
    private SshClient? _client;
    private PrivateKeyFile? _keyFile;

    public bool IsConnected => _client?.IsConnected ?? false;

    /// <summary>
    /// Inspect a private key without connecting: only validates and classifies it
    /// (algorithm / encrypted?).
    /// </summary>
    public static KeyInspection InspectKey(string keyText, string? passphrase)
    {
        // Leading whitespace is trimmed so a pasted public-key line beginning with "ssh-" or
        // "ecdsa-" is caught before any parsing.
        var t = keyText.TrimStart();
        if (t.StartsWith("ssh-", StringComparison.Ordinal) ||
            t.StartsWith("ecdsa-", StringComparison.Ordinal))
            return new KeyInspection(false, false, null, "This is a PUBLIC key (.pub). Select the PRIVATE key file instead.");
        try
        {
            using var ms  = new MemoryStream(Encoding.UTF8.GetBytes(keyText));
            var file      = string.IsNullOrEmpty(passphrase)
                ? new PrivateKeyFile(ms)
                : new PrivateKeyFile(ms, passphrase);
            // The key object's ToString serves as the algorithm label; the file is disposed at
            // once because only classification is needed here.
            var algo      = file.Key.ToString();
            file.Dispose();
            return new KeyInspection(true, false, algo, null);
        }
        catch (SshPassPhraseNullOrEmptyException)
        {
            // An encrypted key loaded without a passphrase throws this; a wrong passphrase instead
            // falls to the general catch and returns the library's message.
            return new KeyInspection(true, true, "encrypted key", null);
        }
        catch (Exception ex)
        {
            return new KeyInspection(false, false, null, ex.Message);
        }
    }

    /// <returns>negotiated host key fingerprint (SHA256, base64) for first-time trust</returns>
    public async Task<ConnectResult> ConnectAsync(ServerProfile profile, string privateKey,
        string? passphrase, CancellationToken ct)
    {
        // Any earlier client and key are torn down first, so the service holds at most one
        // connection.
        Disconnect();

        using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(privateKey)))
        {
            // The parsed key outlives the stream because authentication uses it during connect; it
            // is released on failure or on disconnect.
            _keyFile = string.IsNullOrEmpty(passphrase)
                ? new PrivateKeyFile(ms)
                : new PrivateKeyFile(ms, passphrase);
        }
        var auth  = new PrivateKeyAuthenticationMethod(profile.Username, _keyFile);
        var info  = new ConnectionInfo(profile.Host, profile.Port, profile.Username, auth)
        {
            Timeout = TimeSpan.FromSeconds(15)
        };
        var client    = new SshClient(info);
        // A 30-second keepalive lets a dead link surface through ErrorOccurred instead of going
        // unnoticed.
        client.KeepAliveInterval = TimeSpan.FromSeconds(30);

        string received = "";
        string keyType  = "";
        bool mismatch   = false;
        // An empty stored fingerprint means trust on first use: whatever key arrives is accepted
        // and returned for the caller to save.
        bool firstTime  = string.IsNullOrEmpty(profile.HostKeyFingerprint);

        client.HostKeyReceived += (_, e) =>
        {
            received = e.FingerPrintSHA256;
            keyType  = e.HostKeyName;
            // Ordinal comparison of the base64 strings, so any single changed character counts as
            // a mismatch.
            if (firstTime || string.Equals(profile.HostKeyFingerprint, received, StringComparison.Ordinal))
            {
                e.CanTrust = true;
            }
            else
            {
                // Reject here, synchronously; the exception below reports the mismatch.
                e.CanTrust = false;
                mismatch   = true;
            }
        };
        // Fires when SSH.NET hits a fatal transport error.
        client.ErrorOccurred += (_, e) =>
        {
            AppLog.Write($"SSH error ({profile.Display}): {e.Exception.Message}");
            ConnectionLost?.Invoke(e.Exception.Message);
        };

        try
        {
            await client.ConnectAsync(ct);
        }
        catch (Exception) when (mismatch)
        {
            // Rejecting the host key makes the connect throw; the mismatch flag routes that
            // failure here, replacing the library's exception with one carrying the expected and
            // received fingerprints.
            client.Dispose();
            DisposeKey();
            throw new HostKeyMismatchException(profile.HostKeyFingerprint ?? "", received, keyType);
        }
        catch
        {
            // For every other failure the client and key are released and the original exception
            // rethrown, leaving _client null.
            client.Dispose();
            DisposeKey();
            throw;
        }

        // The client is stored only after a successful connect, so RunAsync and StartForward never
        // see a half-connected one.
        _client = client;
        AppLog.Write($"Connected {profile.Display} hostkey={keyType} SHA256:{received}");
        // FirstTimeTrust tells the caller to persist the received fingerprint for later
        // comparisons.
        return new ConnectResult(received, keyType, firstTime, client.ConnectionInfo.ServerVersion);
    }

    /// <summary>Run a remote command with a hard timeout; a guard delay backs up the linked
    /// cancellation so a hung channel still ends in a timeout.</summary>
    public async Task<CommandResult> RunAsync(string command, TimeSpan timeout, CancellationToken ct = default)
    {
        var client = _client ?? throw new InvalidOperationException("Not connected.");
        if (!client.IsConnected)
            throw new InvalidOperationException("Not connected.");

        // Redirecting the remote shell's stdin from /dev/null gives a command that reads input an
        // immediate end-of-file instead of a wait.
        using var cmd = client.CreateCommand("exec </dev/null; " + command);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source is cancelled either by the caller's token or when the timeout elapses.
        cts.CancelAfter(timeout);
        var sw   = Stopwatch.StartNew();
        var run  = cmd.ExecuteAsync(cts.Token);
        // With a 30-second timeout the guard fires at 35 seconds, so a TimeoutException is raised
        // even if ExecuteAsync ignores cancellation.
        var guard = Task.Delay(timeout + TimeSpan.FromSeconds(5), CancellationToken.None);
        // A delay of -1 never ends on its own; it completes only when the caller's token is
        // cancelled, letting a user stop win at once.
        var stop  = Task.Delay(-1, ct);                       // cancelled by user
        var done = await Task.WhenAny(run, guard, stop).ConfigureAwait(false);
        // User cancellation is checked first so it is reported as a stop even if another task
        // finished at the same moment.
        if (done == stop || ct.IsCancellationRequested)
            throw new OperationCanceledException("Stopped by user.");
        if (done == guard)
            throw new TimeoutException();
        // The command task is awaited to surface its result or exception; a cancellation not
        // caused by the caller's token means the timeout fired.
        try { await run.ConfigureAwait(false); }
        catch (OperationCanceledException)
        {
            if (ct.IsCancellationRequested) throw;
            throw new TimeoutException();
        }
        sw.Stop();
        return new CommandResult(cmd.Result ?? "", cmd.Error ?? "", cmd.ExitStatus, sw.Elapsed);
    }

    /// <summary>Start a local or dynamic (SOCKS) forward bound to 127.0.0.1.</summary>
    public ForwardedPort StartForward(TunnelRule rule, Action<string> onError)
    {
        var client = _client;
        if (client is null || !client.IsConnected)
            throw new InvalidOperationException("Not connected.");

        // The int ports are cast to uint; both kinds bind to loopback only, so other machines
        // cannot reach the tunnel.
        ForwardedPort port = rule.Kind == TunnelKind.Socks
            ? new ForwardedPortDynamic("127.0.0.1", (uint)rule.LocalPort)
            : new ForwardedPortLocal("127.0.0.1", (uint)rule.LocalPort, rule.RemoteHost, (uint)rule.RemotePort);
        port.Exception += (_, e) => onError(e.Exception.Message);
        // SSH.NET requires the port to be attached to a client before Start.
        client.AddForwardedPort(port);
        try
        {
            port.Start();
        }
        catch
        {
            // If Start fails, the port is detached and disposed so it is not left on the client;
            // removal errors are ignored since the start failure is rethrown.
            try { client.RemoveForwardedPort(port); } catch { }
            port.Dispose();
            throw;
        }
        AppLog.Write($"Tunnel started {rule.Kind} {rule.Route}");
        return port;
    }

    public void StopForward(ForwardedPort fp)
    {
        // Each step is guarded separately so a failing stop or removal still lets Dispose run;
        // _client may already be null.
        try { if (fp.IsStarted) fp.Stop(); } catch { }
        try { _client?.RemoveForwardedPort(fp); } catch { }
        fp.Dispose();
    }

    /// <summary>Raised when an established connection drops (keepalive timeout, network change, sshd
    /// kill). Argument is a short reason. Set before ConnectAsync so it's wired to every client.</summary>
    public event Action<string>? ConnectionLost;

    /// <summary>Fire-and-forget teardown for the close path. The SSH disconnect and socket close run off the
    /// UI thread, so closing returns control at once. Snapshots and detaches state first so a reconnect
    /// can't be clobbered.</summary>
    public void DisconnectInBackground()
    {
        var client = _client; var key = _keyFile;
        // Fields are cleared before the background work so a ConnectAsync started right afterwards
        // fills fresh fields that this task never touches.
        _client = null; _keyFile = null;
        if (client == null && key == null) return;
        Task.Run(() =>
        {
            try
            {
                if (client != null)
                {
                    // The port list is copied before stopping ports so the collection is not read
                    // while it changes.
                    foreach (var f in client.ForwardedPorts.ToList())
                    { try { if (f.IsStarted) f.Stop(); } catch { } }
                    try { if (client.IsConnected) client.Disconnect(); } catch { }
                    client.Dispose();
                }
            }
            catch (Exception ex) { AppLog.Write("Background disconnect: " + ex.Message); }
            finally { key?.Dispose(); }
        });
    }

    public void Disconnect()
    {
        // Same detach-first order as the background path, done synchronously.
        var client = _client; _client = null;
        if (client is not null)
        {
            foreach (var p in client.ForwardedPorts.ToList())
                try { if (p.IsStarted) p.Stop(); } catch { }
            try { if (client.IsConnected) client.Disconnect(); } catch { }
            client.Dispose();
        }
        DisposeKey();
    }

    /// <summary>
    /// Shared by Disconnect and both failed-connect branches so the key is released exactly where
    /// the client is.
    /// </summary>
    private void DisposeKey() { _keyFile?.Dispose(); _keyFile = null; }

    public void Dispose() => Disconnect();
}
