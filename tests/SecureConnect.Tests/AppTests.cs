using SecureConnect.Models;
using SecureConnect.Services;
using Xunit;

namespace SecureConnect.Tests;

public class AppTests
{
    [Theory]
    [InlineData("rdpuser", true)]
    [InlineData("_desk-2", true)]
    [InlineData("", false)]
    [InlineData("Rdpuser", false)]
    [InlineData("2desk", false)]
    [InlineData("desk user", false)]
    [InlineData("root", false)]
    public void ValidateUsername_AcceptsOnlyLinuxUserNamesOtherThanRoot(string name, bool valid)
        => Assert.Equal(valid, RdpService.ValidateUsername(name) is null);

    [Fact]
    public void ValidateUsername_RejectsMoreThan32Characters()
    {
        Assert.Null(RdpService.ValidateUsername(new string('a', 32)));
        Assert.NotNull(RdpService.ValidateUsername(new string('a', 33)));
    }

    [Fact]
    public void Launch_WritesRdpFileAndStartsTheClient()
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", Path.Combine(TestProfile.RepoRoot, "stubs") + Path.PathSeparator + path);
        try
        {
            RdpService.Launch(new RdpTarget { Name = "Office", Host = "desk.example", Port = 3390, Username = "bob" });
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }

        var lines = File.ReadAllLines(Path.Combine(AppPaths.Root, "launch.rdp"));
        Assert.Contains("full address:s:desk.example:3390", lines);
        Assert.Contains("username:s:bob", lines);
    }

    [Fact]
    public void Terms_AcceptedOnlyForThisVersion()
    {
        var file = Path.Combine(AppPaths.Root, "terms-accepted.txt");
        Branding.AcceptTerms();
        Assert.True(Branding.TermsAccepted);
        File.WriteAllLines(file, new[] { "0.9", "older terms" });
        Assert.False(Branding.TermsAccepted);
    }

    [Fact]
    public void Ensure_MovesLegacyFolderOnce()
    {
        AppPaths.Ensure();
        Assert.True(File.Exists(Path.Combine(AppPaths.Root, "servers.json")));
        Assert.False(Directory.Exists(TestProfile.LegacyFolder));
        var notice = AppPaths.MigrationNotice;
        Assert.Contains(AppPaths.Root, notice);

        Directory.CreateDirectory(TestProfile.LegacyFolder);
        AppPaths.Ensure();
        Assert.True(Directory.Exists(TestProfile.LegacyFolder));
        Assert.Same(notice, AppPaths.MigrationNotice);
    }

    [Fact]
    public async Task SingleInstance_SecondClaimFailsAndForwardReachesListener()
    {
        Assert.True(SingleInstance.Claim());
        Assert.False(SingleInstance.Claim());

        var received = new TaskCompletionSource<string>();
        SingleInstance.Listen(m => received.TrySetResult(m));
        Assert.True(SingleInstance.Forward(" backup.scbackup "));
        Assert.Equal("backup.scbackup", await received.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public void AppLog_AppendsToTheDaysFile()
    {
        var message = "log line " + Guid.NewGuid();
        AppLog.Write(message);
        Assert.Contains(message, File.ReadAllText(Path.Combine(AppPaths.LogsFolder, $"{DateTime.Now:yyyy-MM-dd}.log")));
    }
}
