using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SecureConnect.Models;
using SecureConnect.Services;
using Xunit;

namespace SecureConnect.Tests;

public class BackupServiceTests
{
    private const string Password = "Backup-Pass-2026!";

    /// <summary>One export shared by the Read error-path cases, so each derives its key once.</summary>
    private static readonly Lazy<string> SharedExport = new(() =>
    {
        var file = NewFile();
        BackupService.Export(file, new[] { Server("shared.example") }, Password, includePassphrases: true);
        return File.ReadAllText(file);
    });

    private static string NewFile() => Path.Combine(TestProfile.Home, Guid.NewGuid() + BackupService.FileExtension);

    private static ServerProfile Server(string host, string? key = "PRIVATE KEY") => new()
    {
        Name = host, Host = host, Username = "admin", KeyName = "id_ed25519",
        ProtectedPrivateKey = key is null ? null : KeyVault.Protect(key),
        ProtectedPassphrase = KeyVault.Protect("key passphrase"),
        Tunnels = { new TunnelRule { LocalPort = 13389, RemotePort = 3389, ProtectedRdpPassword = KeyVault.Protect("tunnel rdp") } }
    };

    private static RdpConnection Desktop() => new()
    {
        Name = "Office", Host = "office.example", Username = "bob", IsOpen = true, ProtectedPassword = KeyVault.Protect("rdp password")
    };

    [Theory]
    [InlineData("Ab1!xyz", "at least 12")]
    [InlineData("abcdefghijk1", "Mix at least 3")]
    [InlineData("Aa1Aa1Aa1Aa1", "too repetitive")]
    [InlineData("Abcdefghijk1", null)]
    public void ValidatePassword_AppliesEachRule(string password, string? message)
    {
        var error = BackupService.ValidatePassword(password);
        if (message is null) Assert.Null(error);
        else Assert.Contains(message, error);
    }

    [Fact]
    public void Export_ThenRead_RestoresServersAndConnectionsWithSecrets()
    {
        var file = NewFile();
        var good = Server("good.example");
        var unreadable = Server("unreadable.example");
        unreadable.ProtectedPrivateKey = Convert.ToBase64String(new byte[40]);
        var desktop = Desktop();

        var result = BackupService.Export(file, new[] { good, Server("nokey.example", key: null), unreadable }, Password, true, new[] { desktop });

        Assert.Equal(new ExportResult(1, 2, 1), result);
        Assert.True(desktop.IsOpen);
        Assert.NotNull(desktop.ProtectedPassword);
        var payload = BackupService.Read(file, Password);
        var entry = Assert.Single(payload.Servers);
        Assert.Equal(("good.example", "PRIVATE KEY", "key passphrase"), (entry.Host, entry.PrivateKey, entry.Passphrase));
        var rule = Assert.Single(entry.Tunnels!);
        Assert.Null(rule.ProtectedRdpPassword);
        Assert.Equal("tunnel rdp", entry.RdpPasswords![good.Tunnels[0].Id.ToString()]);
        var copy = Assert.Single(payload.RdpConnections!);
        Assert.False(copy.IsOpen);
        Assert.Null(copy.ProtectedPassword);
        Assert.Equal("rdp password", payload.RdpConnectionPasswords![desktop.Id.ToString()]);
    }

    [Fact]
    public void Export_WithoutPassphrases_LeavesPassphrasesAndRdpPasswordsOut()
    {
        var file = NewFile();
        BackupService.Export(file, new[] { Server("good.example") }, Password, includePassphrases: false, new[] { Desktop() });

        var payload = BackupService.Read(file, Password);
        var entry = Assert.Single(payload.Servers);
        Assert.Null(entry.Passphrase);
        Assert.Null(entry.RdpPasswords);
        Assert.Null(Assert.Single(payload.RdpConnections!).ProtectedPassword);
        Assert.Null(payload.RdpConnectionPasswords);
    }

    [Theory]
    [InlineData("Format", "\"Other.Backup\"", "backup file.")]
    [InlineData("Version", "3", "version 3 is not supported")]
    [InlineData("Kdf", "\"scrypt\"", "unknown encryption method")]
    [InlineData("Cipher", "\"AES-128-CBC\"", "unknown encryption method")]
    [InlineData("Iterations", "99999", "invalid encryption settings")]
    [InlineData("Iterations", "10000001", "invalid encryption settings")]
    public void Read_RejectsUnsupportedEnvelopes(string field, string value, string message)
    {
        var envelope = JsonNode.Parse(SharedExport.Value)!;
        envelope[field] = JsonNode.Parse(value);
        var file = NewFile();
        File.WriteAllText(file, envelope.ToJsonString());

        Assert.Contains(message, Assert.Throws<InvalidDataException>(() => BackupService.Read(file, Password)).Message);
    }

    [Fact]
    public void Read_RejectsTextThatIsNoBackup()
    {
        var file = NewFile();
        File.WriteAllText(file, "not json {");
        Assert.Throws<InvalidDataException>(() => BackupService.Read(file, Password));
    }

    [Fact]
    public void Read_FailsOnWrongPasswordAndOnAnEnvelopeChangedAfterExport()
    {
        var file = NewFile();
        File.WriteAllText(file, SharedExport.Value);
        Assert.Equal("shared.example", Assert.Single(BackupService.Read(file, Password).Servers).Host);
        Assert.ThrowsAny<CryptographicException>(() => BackupService.Read(file, "Wrong-Pass-2026!"));

        var downgraded = JsonNode.Parse(SharedExport.Value)!;
        downgraded["Version"] = 1;
        File.WriteAllText(file, downgraded.ToJsonString());
        Assert.ThrowsAny<CryptographicException>(() => BackupService.Read(file, Password));
    }

    [Fact]
    public void Read_StillReadsVersion1Files()
    {
        var salt = RandomNumberGenerator.GetBytes(32);
        var nonce = RandomNumberGenerator.GetBytes(12);
        var key = Rfc2898DeriveBytes.Pbkdf2(Password, salt, 100_000, HashAlgorithmName.SHA256, 32);
        var plain = JsonSerializer.SerializeToUtf8Bytes(new BackupPayload { Servers = { new BackupEntry { Host = "old.example", Port = 22, Username = "u", PrivateKey = "K" } } });
        var cipher = new byte[plain.Length];
        var tag = new byte[16];
        using (var gcm = new AesGcm(key, 16)) gcm.Encrypt(nonce, plain, cipher, tag, Encoding.UTF8.GetBytes("SecureConnect.Backup.v1"));
        var file = NewFile();
        File.WriteAllText(file, JsonSerializer.Serialize(new BackupEnvelope
        {
            Version = 1, Kdf = "PBKDF2-SHA256", Iterations = 100_000, Salt = Convert.ToBase64String(salt),
            Nonce = Convert.ToBase64String(nonce), Tag = Convert.ToBase64String(tag), Data = Convert.ToBase64String(cipher)
        }));

        Assert.Equal("old.example", Assert.Single(BackupService.Read(file, Password).Servers).Host);
    }

    [Fact]
    public void Merge_AddsSkipsInvalidMatchesHostCaseInsensitivelyAndOverwritesOnlyWhenAsked()
    {
        var existing = new ServerProfile { Name = "old", Host = "host.example", Username = "admin", ProtectedPassphrase = KeyVault.Protect("old passphrase") };
        var target = new List<ServerProfile> { existing };
        var rule = new TunnelRule { LocalPort = 13389, RemotePort = 3389 };
        var backup = new BackupPayload
        {
            Servers =
            {
                new BackupEntry { Name = "new", Host = "HOST.example", Port = 22, Username = "admin", PrivateKey = "NEW KEY",
                                  Tunnels = new() { rule }, RdpPasswords = new() { [rule.Id.ToString()] = "tunnel rdp" } },
                new BackupEntry { Host = "host.example", Port = 22, Username = "Admin", PrivateKey = "OTHER KEY" },
                new BackupEntry { Host = "", Port = 22, Username = "admin", PrivateKey = "K" },
                new BackupEntry { Host = "h", Port = 0, Username = "admin", PrivateKey = "K" },
            }
        };

        Assert.Equal(new ImportResult(1, 0, 3), BackupService.Merge(backup, target, overwriteExisting: false));
        Assert.Equal("old", existing.Name);
        Assert.Equal("OTHER KEY", KeyVault.Unprotect(target[1].ProtectedPrivateKey!));
        Assert.Equal("host.example", target[1].Name);

        Assert.Equal(new ImportResult(0, 2, 2), BackupService.Merge(backup, target, overwriteExisting: true));
        Assert.Equal("new", existing.Name);
        Assert.Equal("NEW KEY", KeyVault.Unprotect(existing.ProtectedPrivateKey!));
        Assert.Equal("old passphrase", KeyVault.Unprotect(existing.ProtectedPassphrase!));
        Assert.Equal("tunnel rdp", KeyVault.Unprotect(Assert.Single(existing.Tunnels).ProtectedRdpPassword!));
    }

    [Fact]
    public void MergeRdp_MatchesUserCaseInsensitivelyAndKeepsPasswordTheBackupLacks()
    {
        var a = new RdpConnection { Name = "old a", Host = "pc.example", Username = "Bob", ProtectedPassword = KeyVault.Protect("old a") };
        var b = new RdpConnection { Name = "old b", Host = "srv.example", Username = "carol", ProtectedPassword = KeyVault.Protect("old b") };
        var target = new List<RdpConnection> { a, b };
        var b2 = new RdpConnection { Name = "new b", Host = "srv.example", Username = "CAROL" };
        var added = new RdpConnection { Name = "new", Host = "new.example" };
        var backup = new BackupPayload
        {
            RdpConnections = new() { new() { Name = "new a", Host = "PC.example", Username = "bob", ServerType = RdpServerType.Xrdp }, b2, added, new() { Host = " " } },
            RdpConnectionPasswords = new() { [b2.Id.ToString()] = "new b", [added.Id.ToString()] = "added" }
        };

        Assert.Equal(new ImportResult(1, 0, 3), BackupService.MergeRdp(backup, target, overwriteExisting: false));
        Assert.Equal("added", KeyVault.Unprotect(target[2].ProtectedPassword!));
        Assert.Equal("old a", a.Name);

        Assert.Equal(new ImportResult(0, 3, 1), BackupService.MergeRdp(backup, target, overwriteExisting: true));
        Assert.Equal(("new a", RdpServerType.Xrdp, "old a"), (a.Name, a.ServerType, KeyVault.Unprotect(a.ProtectedPassword!)));
        Assert.Equal("new b", KeyVault.Unprotect(b.ProtectedPassword!));
    }
}
