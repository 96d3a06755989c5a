// Stand-in for Windows' per-user DPAPI (System.Security.Cryptography.ProtectedData), which does not
// exist off Windows. It seals data with AES-GCM under a random 32-byte key kept in a file in the
// user's home folder (made on first use, readable by that user alone), with the entropy as
// associated data, so a blob made with other entropy or another key fails to unprotect, as with DPAPI.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine
}

public static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private static string KeyFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dpapi-standin.key");

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var blob = new byte[NonceSize + TagSize + userData.Length];
        using var gcm = new AesGcm(Key.Value, TagSize);
        gcm.Encrypt(nonce, userData, blob.AsSpan(NonceSize + TagSize), blob.AsSpan(NonceSize, TagSize), optionalEntropy);
        nonce.CopyTo(blob, 0);
        return blob;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("The data is not a protected blob.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var gcm = new AesGcm(Key.Value, TagSize);
        gcm.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
        return plain;
    }

    /// <summary>Read once per process; made on first use.</summary>
    private static readonly Lazy<byte[]> Key = new(() =>
    {
        if (!File.Exists(KeyFile))
        {
            using var file = new FileStream(KeyFile, new FileStreamOptions
            {
                Mode = FileMode.CreateNew, Access = FileAccess.Write,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite
            });
            file.Write(RandomNumberGenerator.GetBytes(32));
        }
        return File.ReadAllBytes(KeyFile);
    });
}
