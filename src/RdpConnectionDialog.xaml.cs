/*
 * Edits a passed-in RdpConnection in place, or fills a new one, from the dialog's fields. The
 * constructor copies the connection into the controls. OkButton_Click checks host and port, writes
 * the fields back onto that same object and closes with DialogResult true, and callers read the
 * object through Result. Nothing is written back when a check fails.
 */
using System;
using System.Windows;
using SecureConnect.Models;
using SecureConnect.Services;

namespace SecureConnect;

/// <summary>
/// Create or edit a saved Remote Desktop connection. The password, when set, is kept encrypted through the vault.
/// </summary>
public partial class RdpConnectionDialog : Window
{
    private readonly RdpConnection _target;
    private readonly bool _hasSavedPassword;

    public RdpConnectionDialog(RdpConnection? existing)
    {
        InitializeComponent();
        _target = existing ?? new RdpConnection();
        // Taken from the incoming connection before any edits; it only decides the wording of the
        // password label.
        _hasSavedPassword = !string.IsNullOrEmpty(_target.ProtectedPassword);
        if (existing != null)
        {
            Title = "Edit Remote Desktop connection";
            HeaderText.Text = "Edit " + existing.Name;
            NameBox.Text = existing.Name;
            HostBox.Text = existing.Host;
            PortBox.Text = existing.Port.ToString();
            UserBox.Text = existing.Username ?? "";
            TypeXrdp.IsChecked = existing.ServerType == RdpServerType.Xrdp;
            TypeWindows.IsChecked = existing.ServerType == RdpServerType.Windows;
            if (_hasSavedPassword)
            {
                PasswordLabel.Text = "Password (leave empty to keep the saved one)";
            }
        }
        // Focus is set on Loaded, once the window is showing. A new connection starts at the host
        // box and an edit starts at the name box.
        Loaded += delegate { (existing == null ? HostBox : NameBox).Focus(); };
    }

    public RdpConnection Result => _target;

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        string host = HostBox.Text.Trim();
        string? error = null;
        if (host.Length == 0)
        {
            error = "Enter the computer's IP address or host name.";
        }
        else if (host.Contains(' '))
        {
            error = "The computer address cannot contain spaces.";
        }
        else if (!int.TryParse(PortBox.Text.Trim(), out int port) || port < 1 || port > 65535)
        {
            error = "Port must be 1–65535 (default 3389).";
        }
        if (error != null)
        {
            ErrorText.Text = error;
            ErrorText.Visibility = Visibility.Visible;
            return;
        }
        _target.Name = string.IsNullOrWhiteSpace(NameBox.Text) ? host : NameBox.Text.Trim();
        _target.Host = host;
        // This cannot throw because the same trimmed text already passed TryParse and the 1–65535
        // range check.
        _target.Port = int.Parse(PortBox.Text.Trim());
        _target.Username = string.IsNullOrWhiteSpace(UserBox.Text) ? null : UserBox.Text.Trim();
        _target.ServerType = TypeXrdp.IsChecked == true ? RdpServerType.Xrdp : RdpServerType.Windows;
        // A typed password replaces the stored one. An empty field keeps it, unless the username
        // was left blank, in which case any stored password is cleared.
        if (PasswordBox1.Password.Length > 0)
        {
            _target.ProtectedPassword = KeyVault.Protect(PasswordBox1.Password);
        }
        else if (_target.Username == null)
        {
            _target.ProtectedPassword = null;
        }
        _target.RefreshText();
        DialogResult = true;
    }

    private void Window_SourceInitialized(object? sender, EventArgs e) => ThemeManager.ApplyTitleBar(this);
}
