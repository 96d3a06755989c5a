using System.Net;
using System.Net.Sockets;
using System.Text;
using SecureConnect.Models;
using SecureConnect.Services;
using Xunit;

namespace SecureConnect.Tests;

[Collection("ssh")]
public class SshServiceTests
{
    private readonly SshServer _server;

    public SshServiceTests(SshServer server) => _server = server;

    private ServerProfile Profile(string? fingerprint = null, int? port = null) => new()
    {
        Name = "test", Host = "127.0.0.1", Port = port ?? _server.Port, Username = _server.User, HostKeyFingerprint = fingerprint
    };

    private async Task<SshService> Connected()
    {
        var ssh = new SshService();
        await ssh.ConnectAsync(Profile(), _server.ClientKey, null, CancellationToken.None);
        return ssh;
    }

    /// <summary>A loopback TCP listener that echoes every byte it receives.</summary>
    private static int StartEcho()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = client.GetStream().CopyToAsync(client.GetStream());
            }
        });
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private static async Task<string> RoundTrip(NetworkStream stream, string text)
    {
        await stream.WriteAsync(Encoding.ASCII.GetBytes(text));
        var buffer = new byte[text.Length];
        await stream.ReadExactlyAsync(buffer).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
        return Encoding.ASCII.GetString(buffer);
    }

    private static bool PortIsFree(int port)
    {
        try { var l = new TcpListener(IPAddress.Loopback, port); l.Start(); l.Stop(); return true; }
        catch (SocketException) { return false; }
    }

    [Fact]
    public void InspectKey_ClassifiesKeys()
    {
        var key = SshService.InspectKey(_server.ClientKey, null);
        Assert.True(key.IsValid);
        Assert.Contains("ed25519", key.KeyType);
        Assert.Equal(new KeyInspection(true, true, "encrypted key", null), SshService.InspectKey(_server.EncryptedClientKey, null));
        var publicKey = SshService.InspectKey("ssh-ed25519 AAAAC3NzaC1lZDI1NTE5AAAAI user@host", null);
        Assert.False(publicKey.IsValid);
        Assert.Contains("PUBLIC key", publicKey.Error);
        var noKey = SshService.InspectKey("just some text", null);
        Assert.False(noKey.IsValid);
        Assert.NotNull(noKey.Error);
    }

    [Fact]
    public async Task ConnectAsync_TrustsFirstTimeThenChecksTheHostKey()
    {
        using var ssh = new SshService();
        var first = await ssh.ConnectAsync(Profile(), _server.ClientKey, null, CancellationToken.None);
        Assert.True(first.FirstTimeTrust);
        Assert.Equal(_server.HostFingerprint, "SHA256:" + first.Fingerprint);
        Assert.Equal("ssh-ed25519", first.HostKeyType);
        Assert.Contains("OpenSSH", first.ServerVersion);
        Assert.True(ssh.IsConnected);

        var again = await ssh.ConnectAsync(Profile(first.Fingerprint), _server.ClientKey, null, CancellationToken.None);
        Assert.False(again.FirstTimeTrust);

        var changed = await Assert.ThrowsAsync<HostKeyMismatchException>(
            () => ssh.ConnectAsync(Profile("AAAAotherkey"), _server.ClientKey, null, CancellationToken.None));
        Assert.Equal(("AAAAotherkey", first.Fingerprint, "ssh-ed25519"), (changed.Expected, changed.Actual, changed.KeyType));
        Assert.False(ssh.IsConnected);
    }

    [Fact]
    public async Task ConnectAsync_UsesThePassphraseOfAnEncryptedKey()
    {
        using var ssh = new SshService();
        await ssh.ConnectAsync(Profile(), _server.EncryptedClientKey, SshServer.Passphrase, CancellationToken.None);
        Assert.True(ssh.IsConnected);
    }

    [Fact]
    public async Task ConnectAsync_FailsWithoutAServer()
    {
        using var ssh = new SshService();
        await Assert.ThrowsAnyAsync<Exception>(
            () => ssh.ConnectAsync(Profile(port: SshServer.FreePort()), _server.ClientKey, null, CancellationToken.None));
        Assert.False(ssh.IsConnected);
    }

    [Fact]
    public async Task RunAsync_ReturnsOutputErrorAndExitStatus()
    {
        using var ssh = await Connected();
        var result = await ssh.RunAsync("echo out; echo err >&2; exit 3", TimeSpan.FromSeconds(20));
        Assert.Equal(("out\n", "err\n", (int?)3), (result.Output, result.Error, result.ExitStatus));
    }

    [Fact]
    public async Task RunAsync_EndsInTimeoutOrCancellation()
    {
        using var ssh = await Connected();
        await Assert.ThrowsAsync<TimeoutException>(() => ssh.RunAsync("sleep 30", TimeSpan.FromSeconds(1)));
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(1));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => ssh.RunAsync("sleep 30", TimeSpan.FromSeconds(20), cts.Token));
        await Assert.ThrowsAsync<InvalidOperationException>(() => new SshService().RunAsync("true", TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public async Task StartForward_CarriesBytesThroughLocalAndSocksTunnels()
    {
        using var ssh = await Connected();
        var echo = StartEcho();
        var local = new TunnelRule { Kind = TunnelKind.Local, LocalPort = SshServer.FreePort(), RemoteHost = "127.0.0.1", RemotePort = echo };
        var socks = new TunnelRule { Kind = TunnelKind.Socks, LocalPort = SshServer.FreePort() };
        var forwards = new[] { ssh.StartForward(local, _ => { }), ssh.StartForward(socks, _ => { }) };

        using (var client = new TcpClient("127.0.0.1", local.LocalPort))
            Assert.Equal("ping", await RoundTrip(client.GetStream(), "ping"));

        using (var client = new TcpClient("127.0.0.1", socks.LocalPort))
        {
            var stream = client.GetStream();
            await stream.WriteAsync(new byte[] { 5, 1, 0 });
            var reply = new byte[2];
            await stream.ReadExactlyAsync(reply);
            Assert.Equal(new byte[] { 5, 0 }, reply);
            await stream.WriteAsync(new byte[] { 5, 1, 0, 1, 127, 0, 0, 1, (byte)(echo >> 8), (byte)echo });
            var connect = new byte[10];
            await stream.ReadExactlyAsync(connect);
            Assert.Equal(0, connect[1]);
            Assert.Equal("pong", await RoundTrip(stream, "pong"));
        }

        foreach (var f in forwards) ssh.StopForward(f);
        Assert.True(PortIsFree(local.LocalPort));
        Assert.True(PortIsFree(socks.LocalPort));
    }

    [Fact]
    public async Task ConnectionLost_IsRaisedWhenTheServerEndsTheConnection()
    {
        var lost = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var ssh = new SshService();
        ssh.ConnectionLost += reason => lost.TrySetResult(reason);
        await ssh.ConnectAsync(Profile(), _server.ClientKey, null, CancellationToken.None);

        _ = ssh.RunAsync("kill -9 $PPID", TimeSpan.FromSeconds(5)).ContinueWith(t => t.Exception);
        Assert.NotEmpty(await lost.Task.WaitAsync(TimeSpan.FromSeconds(20)));
    }

    [Fact]
    public async Task Disconnect_AndDisconnectInBackground_LeaveTheServiceDisconnected()
    {
        var ssh = await Connected();
        var rule = new TunnelRule { Kind = TunnelKind.Socks, LocalPort = SshServer.FreePort() };
        ssh.StartForward(rule, _ => { });
        ssh.Disconnect();
        Assert.False(ssh.IsConnected);
        Assert.True(PortIsFree(rule.LocalPort));

        ssh = await Connected();
        ssh.DisconnectInBackground();
        Assert.False(ssh.IsConnected);
    }

    [Fact]
    public async Task ServerSession_IsOnlineFollowsStateAndDisposeStopsForwardsAndConnection()
    {
        var session = new ServerSession(Profile());
        var online = Enum.GetValues<SessionState>().Where(s => { session.State = s; return session.IsOnline; });
        Assert.Equal(new[] { SessionState.Connected, SessionState.Reconnecting }, online);

        await session.Ssh.ConnectAsync(session.Profile, _server.ClientKey, null, CancellationToken.None);
        var rule = new TunnelRule { Kind = TunnelKind.Socks, LocalPort = SshServer.FreePort() };
        var forward = session.Ssh.StartForward(rule, _ => { });
        session.Forwards[rule.Id] = forward;

        session.Dispose();
        Assert.Empty(session.Forwards);
        Assert.False(forward.IsStarted);
        Assert.False(session.Ssh.IsConnected);
        Assert.True(PortIsFree(rule.LocalPort));
    }
}
