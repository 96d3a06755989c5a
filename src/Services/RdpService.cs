using System.Diagnostics;
using System.Text.RegularExpressions;
using SecureConnect.Models;

namespace SecureConnect.Services;

/// <summary>Remote Desktop helpers: the desktop user name rule for Setup, and opening a target in Windows' own client.</summary>
public static class RdpService
{
    /// <summary>A Linux user name: a lowercase letter or '_', then lowercase letters, digits, '_' or '-'; 32 characters at most.</summary>
    private static readonly Regex LinuxUser = new("^[a-z_][a-z0-9_-]*$");

    /// <summary>Null when the name can be the desktop user Setup creates on the server, otherwise a user-facing message.</summary>
    public static string? ValidateUsername(string username)
    {
        if (username.Length > 32) return "The username can have at most 32 characters.";
        if (!LinuxUser.IsMatch(username))
            return "Use a Linux user name: start with a lowercase letter or _, then lowercase letters, digits, _ or -.";
        if (username == "root") return "Choose a user other than root for the desktop.";
        return null;
    }

    /// <summary>Writes a .rdp file for the target and opens it in Windows' Remote Desktop client (mstsc).</summary>
    public static void Launch(RdpTarget target)
    {
        AppPaths.Ensure();
        var file = Path.Combine(AppPaths.Root, "launch.rdp");
        var lines = new List<string> { $"full address:s:{target.Host}:{target.Port}" };
        if (!string.IsNullOrEmpty(target.Username)) lines.Add($"username:s:{target.Username}");
        File.WriteAllLines(file, lines);
        using var process = Process.Start(new ProcessStartInfo("mstsc.exe") { ArgumentList = { file }, UseShellExecute = false })
            ?? throw new InvalidOperationException("Windows Remote Desktop (mstsc.exe) could not be started.");
        AppLog.Write($"Opened {target.Name} in Windows Remote Desktop ({target.Route}).");
    }
}
