using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace SecureConnect.Tests;

/// <summary>
/// Debian's OpenSSH server, started once for all SSH tests on 127.0.0.1 at a free port with its own
/// config, host key and client keys made by ssh-keygen in a temporary folder; it lets the current
/// user in by key, and is stopped when the tests end.
/// </summary>
public sealed class SshServer : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("secureconnect-sshd-").FullName;
    private readonly Process _sshd;

    public int Port { get; } = FreePort();
    public string User { get; } = Environment.UserName;
    public string ClientKey { get; }
    public string EncryptedClientKey { get; }
    /// <summary>The host key's fingerprint as ssh-keygen prints it (SHA256:...).</summary>
    public string HostFingerprint { get; }
    public const string Passphrase = "key passphrase";

    public SshServer()
    {
        foreach (var (name, passphrase) in new[] { ("host", ""), ("client", ""), ("encrypted", Passphrase) })
            SshKeyGen("-q", "-t", "ed25519", "-N", passphrase, "-f", Path.Combine(_dir, name));
        HostFingerprint = SshKeyGen("-lf", Path.Combine(_dir, "host.pub")).Split(' ')[1];
        ClientKey = File.ReadAllText(Path.Combine(_dir, "client"));
        EncryptedClientKey = File.ReadAllText(Path.Combine(_dir, "encrypted"));
        File.WriteAllText(Path.Combine(_dir, "authorized_keys"),
            File.ReadAllText(Path.Combine(_dir, "client.pub")) + File.ReadAllText(Path.Combine(_dir, "encrypted.pub")));
        File.WriteAllLines(Path.Combine(_dir, "sshd_config"), new[]
        {
            $"Port {Port}", "ListenAddress 127.0.0.1", $"HostKey {_dir}/host", $"AuthorizedKeysFile {_dir}/authorized_keys",
            $"PidFile {_dir}/sshd.pid", "StrictModes no", "UsePAM no", "PasswordAuthentication no",
            "KbdInteractiveAuthentication no", "PermitRootLogin prohibit-password", "AllowTcpForwarding yes"
        });
        if (User == "root") Directory.CreateDirectory("/run/sshd");   // sshd's privilege separation folder
        _sshd = Process.Start(new ProcessStartInfo("/usr/sbin/sshd", $"-D -e -f {_dir}/sshd_config") { RedirectStandardError = true })!;
        _sshd.ErrorDataReceived += (_, _) => { };
        _sshd.BeginErrorReadLine();
        for (var i = 0; ; i++)
        {
            try { using var probe = new TcpClient("127.0.0.1", Port); return; }
            catch (SocketException) when (i < 100 && !_sshd.HasExited) { Thread.Sleep(100); }
        }
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string SshKeyGen(params string[] args)
    {
        var start = new ProcessStartInfo("ssh-keygen") { RedirectStandardOutput = true };
        foreach (var a in args) start.ArgumentList.Add(a);
        using var p = Process.Start(start)!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return p.ExitCode == 0 ? output : throw new InvalidOperationException("ssh-keygen failed");
    }

    public void Dispose()
    {
        try { _sshd.Kill(entireProcessTree: true); _sshd.WaitForExit(); } catch { }
        Directory.Delete(_dir, recursive: true);
    }
}

[CollectionDefinition("ssh")]
public sealed class SshCollection : ICollectionFixture<SshServer> { }
