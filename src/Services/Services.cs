/*
 * Handles stored secrets, product identity and encrypted backups. KeyVault wraps strings with
 * per-user DPAPI. BackupService uses KeyVault in both directions: Export unwraps stored keys,
 * passphrases and RDP passwords into a payload, serializes it to JSON and seals it with an AES-GCM
 * key derived from the backup password inside a JSON envelope. Read reverses that, and Merge and
 * MergeRdp re-wrap every secret with KeyVault on the importing machine. Branding supplies fixed
 * names, the assembly version, embedded licence texts and a terms file under AppPaths.Root whose
 * first line records the accepted terms version. Export reads back its own temporary output before
 * it replaces the target file.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SecureConnect.Models;

namespace SecureConnect.Services;

/// <summary>Protects data with the Windows per-user DPAPI (no extra key management required).</summary>
public static class KeyVault
{
    /// <summary>
    /// Fixed secondary entropy mixed into every DPAPI call; Unprotect only succeeds with the same
    /// bytes, so changing this string makes every previously protected value unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SecureConnect.KeyVault.v1");

    public static string Protect(string plainText)
    {
        var data = Encoding.UTF8.GetBytes(plainText);
        try
        {
            // CurrentUser scope ties the blob to this Windows account, so it can't be unprotected
            // under another account; Base64 lets the blob be stored as text.
            return Convert.ToBase64String(ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser));
        }
        finally
        {
            // The UTF-8 copy of the secret is wiped whether or not DPAPI succeeds.
            CryptographicOperations.ZeroMemory(data);
        }
    }

    public static string Unprotect(string protectedBase64)
    {
        // Throws CryptographicException for a blob made under another account or with other
        // entropy; BackupService catches exactly that type to skip unreadable secrets.
        var data = ProtectedData.Unprotect(Convert.FromBase64String(protectedBase64), Entropy, DataProtectionScope.CurrentUser);
        try
        {
            return Encoding.UTF8.GetString(data);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(data);
        }
    }
}

/// <summary>Official branding + update/licensing endpoints.</summary>
public static class Branding
{
    public const string ProductName = "ALTALIX SecureDesk";
    public const string FullName = "ElveTor SecureDesk";
    public const string ShortName = "SD";
    public const string Company = "ElveTor Web Services";
    public const string Tagline = "Secure SSH, tunnels and Remote Desktop – in one place";
    public const string Website = "https://altalix.elvetor.com";
    public const string ProductPage = "https://altalix.elvetor.com/products/securedesk";
    public const string UpdateManifestUrl = "https://altalix.elvetor.com/products/securedesk/latest.json";
    public const string TermsVersion = "1.0";

    /// <summary>
    /// Math.Max keeps the displayed year from dropping below a fixed floor year when the system
    /// clock is set earlier.
    /// </summary>
    public static string Copyright => $"© {Math.Max(2026, DateTime.Now.Year)} {Company}. All rights reserved.";
    public static string Title(string section) => $"{ProductName} – {section}";
    /// <summary>Assembly informational version (strips any +buildmetadata).</summary>
    private static string ReadVersion()
    {
        // Prefers the entry assembly so the running executable's version is reported, and falls
        // back to this assembly when GetEntryAssembly returns null.
        var asm = Assembly.GetEntryAssembly() ?? typeof(Branding).Assembly;
        var attr = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrEmpty(attr))
        {
            // Strips build metadata: "1.2.3+abc" yields "1.2.3"; a string starting with '+' is
            // returned whole because the test is plus > 0.
            var plus = attr.IndexOf('+');
            return plus > 0 ? attr[..plus] : attr;
        }
        return asm.GetName().Version?.ToString(3) ?? "100.43.0";
    }

    /// <summary>Embedded end-user licence text.</summary>
    public static string LoadEula()
        => LoadText("EULA.txt") ?? "Terms & Conditions text is missing from this build.";

    /// <summary>Open-source licence notices for redistributed third-party components.</summary>
    public static string LoadThirdPartyNotices()
        => LoadText("THIRD-PARTY-NOTICES.txt") ?? "";

    private static string? LoadText(string fileName)
    {
        var asm = typeof(Branding).Assembly;
        // Resource names carry a namespace prefix, so the file is found by a case-insensitive
        // suffix match; the first match wins, and no match returns null, which LoadEula and
        // LoadThirdPartyNotices replace with their fallback text.
        var name = asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(fileName, StringComparison.OrdinalIgnoreCase));
        if (name is null) return null;
        using var s = asm.GetManifestResourceStream(name);
        if (s is null) return null;
        using var r = new StreamReader(s);
        return r.ReadToEnd();
    }

    private static string TermsFile => Path.Combine(AppPaths.Root, "terms-accepted.txt");

    /// <summary>True if the current user already accepted this exact terms version.</summary>
    public static bool TermsAccepted
    {
        get
        {
            // Only the trimmed first line decides, compared exactly with TermsVersion, so raising
            // TermsVersion makes every user accept again; a missing or unreadable file counts as
            // not accepted.
            try { return File.Exists(TermsFile) && File.ReadAllLines(TermsFile).FirstOrDefault()?.Trim() == TermsVersion; }
            catch { return false; }
        }
    }

    public static void AcceptTerms()
    {
        AppPaths.Ensure();
        // The first line must be the bare version because TermsAccepted reads only that line; the
        // second is a human-readable record, and each acceptance overwrites the whole file.
        File.WriteAllLines(TermsFile, new[] { TermsVersion, $"Accepted {DateTime.UtcNow:O} by {Environment.UserName} on {Environment.MachineName} – {ProductName} {Version}" });
        AppLog.Write($"Terms & Conditions v{TermsVersion} accepted.");
    }

    /// <summary>Current application version (from the assembly).</summary>
    public static string Version { get; } = ReadVersion();
}

/// <summary>
/// Portable, password-encrypted export/import of configured servers (SSH/SFTP/tunnels)
/// and RDP connections.
/// Used for disaster recovery and moving entries between computers.
/// Format v2: PBKDF2-SHA512 (600k iterations) → AES-256-GCM. v1 files (PBKDF2-SHA256)
/// are still readable for backward compatibility.
/// </summary>
public static class BackupService
{
    public const string FormatName = "SecureConnect.Backup";
    public const string FileExtension = ".scbackup";
    public const int MinPasswordLength = 12;
    private const int CurrentVersion = 2;
    private const string CurrentKdf = "PBKDF2-SHA512";
    /// <summary>
    /// Written into every new envelope; Read accepts any count from 100,000 to 10,000,000, so
    /// changing this keeps older files readable.
    /// </summary>
    private const int Iterations = 600_000;
    /// <summary>
    /// Associated data for version 1 files only; version 2 authenticates the envelope fields
    /// through AadFor instead.
    /// </summary>
    private static readonly byte[] AadV1 = Encoding.UTF8.GetBytes("SecureConnect.Backup.v1");
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>The auth tag covers the envelope metadata (v2). v1 backups use a fixed associated-data string.</summary>
    private static byte[] AadFor(BackupEnvelope e)
        => e.Version == 1 ? AadV1
           : Encoding.UTF8.GetBytes($"{e.Format}|v{e.Version}|{e.Kdf}|{e.Iterations}|{e.Cipher}|{e.Salt}");

    /// <summary>
    /// Simple strength check for the backup password: at least <see cref="MinPasswordLength"/>
    /// characters, spanning at least 3 of {lower, UPPER, digit, symbol}, with some variety.
    /// Returns null when acceptable, otherwise a user-facing message.
    /// </summary>
    public static string? ValidatePassword(string password)
    {
        if (password.Length < MinPasswordLength) return $"Use at least {MinPasswordLength} characters.";
        // Each character class adds at most one point, and a symbol is anything that is not a
        // letter or digit, including spaces; "abcdefghijk1" has 12 characters but only lowercase
        // and digit, so it scores 2 and is rejected.
        var categories = (password.Any(char.IsLower) ? 1 : 0) + (password.Any(char.IsUpper) ? 1 : 0)
                       + (password.Any(char.IsDigit) ? 1 : 0) + (password.Any(c => !char.IsLetterOrDigit(c)) ? 1 : 0);
        if (categories < 3) return "Mix at least 3 of: lowercase, UPPERCASE, digits, symbols.";
        // Counts distinct characters: "Aa1Aa1Aa1Aa1" passes the length and class checks but has
        // only 3 distinct characters, while "Abcdefghijk1" passes every check and returns null.
        if (password.Distinct().Count() < 6) return "Password is too repetitive.";
        return null;
    }

    public static ExportResult Export(string path, IEnumerable<ServerProfile> profiles, string password, bool includePassphrases,
        IEnumerable<RdpConnection>? rdpConnections = null)
    {
        var payload = new BackupPayload();
        // Counts profiles whose private key is empty or can't be decrypted; they are left out of
        // the file and reported in the result.
        var skipped = 0;

        // RDP entries + their passwords (decrypt each DPAPI secret to plain text ONLY for
        // re-encryption inside the encrypted payload). Kept fully separate from the SSH loop
        // below so an RDP entry can never accidentally end up as an SSH backup entry.
        if (rdpConnections is not null && rdpConnections.ToList() is { Count: > 0 } rdpList)
        {
            // A JSON round trip deep-copies the connections, so clearing IsOpen and
            // ProtectedPassword below changes only the copies and not the caller's objects.
            payload.RdpConnections = JsonSerializer.Deserialize<List<RdpConnection>>(JsonSerializer.Serialize(rdpList))
                                     ?? new List<RdpConnection>();
            foreach (var r in payload.RdpConnections)
            {
                r.IsOpen = false;
                if (!includePassphrases)
                {
                    r.ProtectedPassword = null;
                    continue;
                }
                if (string.IsNullOrEmpty(r.ProtectedPassword)) continue;
                // Plain passwords go into a map keyed by the connection Id string, which MergeRdp
                // looks up on import; a password that DPAPI can't decrypt is silently omitted.
                try { (payload.RdpConnectionPasswords ??= new())[r.Id.ToString()] = KeyVault.Unprotect(r.ProtectedPassword); }
                catch (CryptographicException) { }
                r.ProtectedPassword = null;   // will be re-encrypted by the destination machine's DPAPI on import
            }
        }

        foreach (var p in profiles)
        {
            string? privateKey = null;
            try { if (!string.IsNullOrEmpty(p.ProtectedPrivateKey)) privateKey = KeyVault.Unprotect(p.ProtectedPrivateKey); }
            catch (CryptographicException) { }
            // Merge skips entries without a private key, so a server is exported only with a
            // usable one.
            if (privateKey is null) { skipped++; continue; }

            string? passphrase = null;
            if (includePassphrases && !string.IsNullOrEmpty(p.ProtectedPassphrase))
            {
                // A passphrase that can't be decrypted is exported as null while the server itself
                // is still included.
                try { passphrase = KeyVault.Unprotect(p.ProtectedPassphrase); } catch (CryptographicException) { }
            }

            // CopyTunnels deep-copies the tunnel rules and moves their RDP passwords into
            // RdpPasswords, keyed by rule Id, for Merge to re-protect; the map is written only
            // with includePassphrases, like the other secrets.
            payload.Servers.Add(new BackupEntry
            {
                Name = p.Name, Host = p.Host, Port = p.Port, Username = p.Username,
                PrivateKey = privateKey, KeyName = p.KeyName, Passphrase = passphrase,
                HostKeyFingerprint = p.HostKeyFingerprint, HostKeyType = p.HostKeyType,
                Tunnels = CopyTunnels(p.Tunnels, out var tunnelPasswords),
                RdpPasswords = includePassphrases ? tunnelPasswords : null
            });
        }

        var plain = JsonSerializer.SerializeToUtf8Bytes(payload);
        // A fresh 32-byte salt and a 12-byte nonce, the AesGcm maximum, for every export, so a
        // repeated password never reuses a key and nonce pair.
        var salt = RandomNumberGenerator.GetBytes(32);
        var nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
        var envelope = new BackupEnvelope
        {
            Version = CurrentVersion, Kdf = CurrentKdf, Iterations = Iterations,
            Salt = Convert.ToBase64String(salt), Nonce = Convert.ToBase64String(nonce)
        };
        var key = DeriveKey(password, salt, Iterations, CurrentKdf);
        // GCM output has the same length as the input; the 16-byte tag is kept separately in the
        // envelope.
        var cipher = new byte[plain.Length];
        var tag = new byte[AesGcm.TagByteSizes.MaxSize];
        try
        {
            using var gcm = new AesGcm(key, AesGcm.TagByteSizes.MaxSize);
            // The envelope holds the KDF settings and salt before AadFor runs, so altering any of
            // them in the file makes decryption fail; Tag and Data are set afterwards because they
            // are not part of the associated data.
            gcm.Encrypt(nonce, plain, cipher, tag, AadFor(envelope));
        }
        finally
        {
            // The plain JSON and the key are wiped even when encryption throws.
            CryptographicOperations.ZeroMemory(plain);
            CryptographicOperations.ZeroMemory(key);
        }
        envelope.Tag = Convert.ToBase64String(tag);
        envelope.Data = Convert.ToBase64String(cipher);

        // Durability: write to a temp file, verify it decrypts in full, and only then commit –
        // so a failed/partial write never replaces (and destroys) a prior good backup.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(envelope, Json));
        try
        {
            // Reading the temp file back with the same password checks the tag and the JSON; only
            // the server count is compared.
            if (Read(tmp, password).Servers.Count != payload.Servers.Count) throw new InvalidDataException("Verification count mismatch.");
        }
        catch
        {
            // Any failure, including a count mismatch, deletes the temp file and raises one
            // generic message, leaving any file at path untouched.
            File.Delete(tmp);
            throw new InvalidDataException("Backup verification failed – nothing was written. Please try again.");
        }
        File.Move(tmp, path, overwrite: true);
        AppLog.Write($"Exported {payload.Servers.Count} server(s) to {path} (skipped {skipped} without key).");
        // The RDP count is 0 when no connections were passed or the list was empty.
        return new ExportResult(payload.Servers.Count, skipped, payload.RdpConnections?.Count ?? 0);
    }

    public static BackupPayload Read(string path, string password)
    {
        BackupEnvelope? env;
        // Malformed JSON is reported the same way as a wrong format name.
        try { env = JsonSerializer.Deserialize<BackupEnvelope>(File.ReadAllText(path)); }
        catch (JsonException) { throw new InvalidDataException("This is not an ALTALIX SecureDesk backup file."); }
        if (env is null || env.Format != FormatName)
            throw new InvalidDataException("This is not an ALTALIX SecureDesk backup file.");
        if (env.Version is not (1 or 2))
            throw new InvalidDataException($"Backup version {env.Version} is not supported by this app version.");
        // Only two KDF names and one cipher are accepted; DeriveKey maps anything other than
        // CurrentKdf to SHA-256.
        if (env.Kdf is not ("PBKDF2-SHA256" or CurrentKdf) || env.Cipher != "AES-256-GCM")
            throw new InvalidDataException("Backup uses an unknown encryption method.");
        // Bounds the count before the costly derivation, because the tag is checked only after it
        // and version 1 files do not authenticate the count at all.
        if (env.Iterations is < 100_000 or > 10_000_000)
            throw new InvalidDataException("Backup file has invalid encryption settings.");

        var salt = Convert.FromBase64String(env.Salt);
        var nonce = Convert.FromBase64String(env.Nonce);
        var tag = Convert.FromBase64String(env.Tag);
        var cipher = Convert.FromBase64String(env.Data);
        var plain = new byte[cipher.Length];
        var key = DeriveKey(password, salt, env.Iterations, env.Kdf);
        try
        {
            using var gcm = new AesGcm(key, AesGcm.TagByteSizes.MaxSize);
            // A wrong password or an altered envelope field makes Decrypt throw
            // AuthenticationTagMismatchException, a CryptographicException, before anything is
            // deserialized; the finally block still wipes the buffers.
            gcm.Decrypt(nonce, cipher, tag, plain, AadFor(env));
            return JsonSerializer.Deserialize<BackupPayload>(plain)
                   ?? throw new InvalidDataException("Backup is empty.");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>
    /// Adds backup entries that do not already exist (matched by host+port+username);
    /// existing entries are overwritten only when <paramref name="overwriteExisting"/> is true.
    /// Imported credentials are re-encrypted with this machine's DPAPI.
    /// </summary>
    public static ImportResult Merge(BackupPayload backup, IList<ServerProfile> target, bool overwriteExisting)
    {
        int added = 0, updated = 0, skipped = 0;
        foreach (var entry in backup.Servers)
        {
            // Entries missing a host, key or username, or with a port outside 1–65535, count as
            // skipped.
            if (string.IsNullOrWhiteSpace(entry.Host) || string.IsNullOrWhiteSpace(entry.PrivateKey)
                || string.IsNullOrWhiteSpace(entry.Username) || entry.Port is < 1 or > 65535)
            { skipped++; continue; }

            // Identity is host (case-insensitive), port and username (case-sensitive): "HOST"
            // matches "host" on the same port and user, but "Admin" does not match "admin".
            var match = target.FirstOrDefault(p => string.Equals(p.Host, entry.Host, StringComparison.OrdinalIgnoreCase)
                                                && p.Port == entry.Port && string.Equals(p.Username, entry.Username, StringComparison.Ordinal));
            if (match is not null && !overwriteExisting) { skipped++; continue; }

            // When overwriting, the existing profile is updated in place, so fields not assigned
            // below keep their values.
            var profile = match ?? new ServerProfile();
            profile.Name = string.IsNullOrWhiteSpace(entry.Name) ? entry.Host : entry.Name;
            profile.Host = entry.Host;
            profile.Port = entry.Port;
            profile.Username = entry.Username;
            profile.ProtectedPrivateKey = KeyVault.Protect(entry.PrivateKey);
            profile.KeyName = entry.KeyName;
            // An empty passphrase in the backup keeps the profile's existing protected passphrase
            // instead of clearing it.
            profile.ProtectedPassphrase = string.IsNullOrEmpty(entry.Passphrase) ? profile.ProtectedPassphrase : KeyVault.Protect(entry.Passphrase);
            profile.HostKeyFingerprint = entry.HostKeyFingerprint;
            profile.HostKeyType = entry.HostKeyType;
            // An entry without tunnels leaves the target's tunnels unchanged; a rule whose Id has
            // no entry in RdpPasswords gets a null password.
            if (entry.Tunnels is { Count: > 0 })
            {
                foreach (var rule in entry.Tunnels)
                    rule.ProtectedRdpPassword = entry.RdpPasswords is not null && entry.RdpPasswords.TryGetValue(rule.Id.ToString(), out var pw)
                        ? KeyVault.Protect(pw) : null;   // re-bind stripped per-rule RDP password to this machine's DPAPI
                profile.Tunnels = entry.Tunnels;
            }

            if (match is null) { target.Add(profile); added++; }
            else updated++;
        }
        return new ImportResult(added, updated, skipped);
    }

    /// <summary>Deep-copies a tunnel list and moves the decrypted per-tunnel RDP passwords into a separate map.</summary>
    private static List<TunnelRule>? CopyTunnels(List<TunnelRule> source, out Dictionary<string, string>? rdpPasswords)
    {
        // Stays null when no rule has a password, so Export writes no map for that server.
        rdpPasswords = null;
        // An empty list becomes null, which Merge treats as no tunnels.
        if (source.Count == 0) return null;
        // The JSON round trip deep-copies the rules, so clearing passwords below leaves the live
        // profile untouched.
        var copy = JsonSerializer.Deserialize<List<TunnelRule>>(JsonSerializer.Serialize(source)) ?? new List<TunnelRule>();
        foreach (var r in copy)
        {
            if (string.IsNullOrEmpty(r.ProtectedRdpPassword)) continue;
            try { (rdpPasswords ??= new())[r.Id.ToString()] = KeyVault.Unprotect(r.ProtectedRdpPassword); }
            catch (CryptographicException) { }
            r.ProtectedRdpPassword = null;   // re-bound by the destination machine's DPAPI on import
        }
        return copy;
    }

    /// <summary>Merge backed-up RDP connections the same way as SSH servers.</summary>
    public static ImportResult MergeRdp(BackupPayload backup, IList<RdpConnection> target, bool overwriteExisting)
    {
        int added = 0, updated = 0, skipped = 0;
        // A payload without RDP connections yields all-zero counts.
        foreach (var c in backup.RdpConnections ?? new List<RdpConnection>())
        {
            if (string.IsNullOrWhiteSpace(c.Host) || c.Port is < 1 or > 65535) { skipped++; continue; }
            // The password is re-protected before matching, so a newly added connection carries
            // this machine's DPAPI blob; a missing map entry gives null.
            c.ProtectedPassword = backup.RdpConnectionPasswords is not null && backup.RdpConnectionPasswords.TryGetValue(c.Id.ToString(), out var pw)
                ? KeyVault.Protect(pw) : null;
            // Unlike Merge, the username comparison ignores case and treats null as empty.
            var match = target.FirstOrDefault(x => string.Equals(x.Host, c.Host, StringComparison.OrdinalIgnoreCase)
                                                && x.Port == c.Port && string.Equals(x.Username ?? "", c.Username ?? "", StringComparison.OrdinalIgnoreCase));
            // The backup's own connection object is added to the target list.
            if (match is null) { target.Add(c); added++; }
            else if (overwriteExisting)
            {
                // Overwriting changes only Name, ServerType and the password, and a null imported
                // password keeps the existing one; RefreshText is then called on the updated
                // connection.
                match.Name = c.Name; match.ServerType = c.ServerType;
                match.ProtectedPassword = c.ProtectedPassword ?? match.ProtectedPassword;
                match.RefreshText(); updated++;
            }
            else skipped++;
        }
        return new ImportResult(added, updated, skipped);
    }

    private static byte[] DeriveKey(string password, byte[] salt, int iterations, string kdf)
    {
        var pwBytes = Encoding.UTF8.GetBytes(password);
        try
        {
            // Only the exact CurrentKdf name selects SHA-512; any other value, which Read limits
            // to "PBKDF2-SHA256", uses SHA-256.
            var alg = kdf == CurrentKdf ? HashAlgorithmName.SHA512 : HashAlgorithmName.SHA256;
            // 32 bytes form the AES-256 key; the UTF-8 copy of the password is wiped in the
            // finally block.
            return Rfc2898DeriveBytes.Pbkdf2(pwBytes, salt, iterations, alg, 32);
        }
        finally { CryptographicOperations.ZeroMemory(pwBytes); }
    }
}
