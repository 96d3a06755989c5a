using System;
using System.IO;

namespace SecureConnect.Services;

public static class AppPaths
{
    private static string AppData => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    public static string Root { get; } = Path.Combine(AppData, "ALTALIXSecureDesk");
    private static string LegacyRoot => Path.Combine(AppData, "SecureConnect");
    public static string VaultFile => Path.Combine(Root, "servers.vault");
    public static string RdpVaultFile => Path.Combine(Root, "rdp.vault");
    public static string VaultKeyFile => Path.Combine(Root, "vault.key");
    public static string LegacyServersFile => Path.Combine(Root, "servers.json");
    public static string LogsFolder => Path.Combine(Root, "logs");

    /// <summary>Set when the old per-user data folder was migrated on startup.</summary>
    public static string? MigrationNotice { get; private set; }

    public static void Ensure()
    {
        MigrateLegacyFolder();
        // Created after migration so an empty Root cannot block the move.
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(LogsFolder);
    }

    /// <summary>
    /// Move the data folder from the app's old name (%APPDATA%\SecureConnect) to the new
    /// product name. Runs once — no restart, no user action.
    /// </summary>
    private static void MigrateLegacyFolder()
    {
        try
        {
            // Migration runs only when the new folder is absent and the old one exists, so after
            // the first success it is a no-op on every call.
            if (Directory.Exists(Root) || !Directory.Exists(LegacyRoot)) return;
            try { Directory.Move(LegacyRoot, Root); }
            catch (IOException)
            {
                // Fall back to copy if move isn't possible; a copy that fails partway is removed so
                // no half-filled folder is taken for migrated data.
                try { CopyDirectory(LegacyRoot, Root); }
                catch { if (Directory.Exists(Root)) Directory.Delete(Root, recursive: true); throw; }
            }
            MigrationNotice = $"Your saved data was moved from {LegacyRoot} to {Root}.";
        }
        catch (Exception ex)
        {
            // Only the last migration outcome is kept; a later call that returns early leaves it
            // unchanged.
            MigrationNotice = $"Could not move the old data folder ({ex.Message}). " +
                              $"Your previous data is still in {LegacyRoot}.";
        }
    }

    private static void CopyDirectory(string from, string to)
    {
        Directory.CreateDirectory(to);
        // overwrite false makes a file clash throw, which ends the migration with the failure
        // notice.
        foreach (var f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)), overwrite: false);
        foreach (var d in Directory.GetDirectories(from)) CopyDirectory(d, Path.Combine(to, Path.GetFileName(d)));
    }
}
