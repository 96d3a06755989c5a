using System.Windows;
using SecureConnect.Models;
using SecureConnect.Services;

namespace SecureConnect;

/// <summary>
/// The start: one instance per user, the data folder, the terms gate, then a new Remote Desktop
/// connection opened in the viewer.
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (!SingleInstance.Claim())
        {
            SingleInstance.Forward(e.Args.FirstOrDefault() ?? "");
            Shutdown();
            return;
        }

        AppPaths.Ensure();
        if (AppPaths.MigrationNotice is { } notice)
            MessageBox.Show(notice, Branding.ProductName, MessageBoxButton.OK, MessageBoxImage.Information);

        if (!Branding.TermsAccepted && new TermsWindow(requireAcceptance: true).ShowDialog() != true)
        {
            Shutdown();
            return;
        }

        SingleInstance.Listen(message =>
        {
            AppLog.Write($"Another launch forwarded: \"{message}\"");
            Dispatcher.Invoke(() =>
            {
                if (MainWindow is not { } window) return;
                if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
                window.Activate();
            });
        });

        var dialog = new RdpConnectionDialog(null);
        if (dialog.ShowDialog() != true)
        {
            Shutdown();
            return;
        }

        var c = dialog.Result;
        bool windows = c.ServerType == RdpServerType.Windows;
        var viewer = new RdpWindow(new RdpTarget
        {
            Name = c.Name, Host = c.Host, Port = c.Port, Username = c.Username, ProtectedPassword = c.ProtectedPassword,
            // xrdp presents a self-signed certificate and no NLA; Windows gets NLA and a warning when it can't be verified.
            UseNla = windows, AuthenticationLevel = windows ? 2 : 0, ViaTunnel = false, Route = $"{c.Host}:{c.Port}"
        });
        MainWindow = viewer;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        viewer.Show();
    }
}
