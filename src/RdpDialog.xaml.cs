/*
 * Collects a username and password in one of two modes. Setup asks for a new password typed twice
 * and offers an install option. Login edits stored sign-in details and hides the confirm field and
 * the install checkbox. OkButton_Click validates according to the mode and sets DialogResult true
 * only when every check passes. The Username, Password and Install properties read the controls
 * directly, so a caller reads them after the dialog closes with true.
 */
using System;
using System.Windows;
using SecureConnect.Services;

namespace SecureConnect;

/// <summary>Collects/edits the desktop sign-in details for a server's Remote Desktop connection.</summary>
public partial class RdpDialog : Window
{
    public enum DialogMode
    {
        /// <summary>Setting up Remote Desktop on a server.</summary>
        Setup,
        /// <summary>Entering or editing the sign-in details used when opening RDP.</summary>
        Login
    }

    private readonly DialogMode _mode;
    private readonly bool _hasSavedPassword;

    /// <param name="serverName">The server's display name.</param>
    /// <param name="username">Prefilled username (e.g. the saved one).</param>
    /// <param name="hasSavedPassword">True when a password is stored — an empty field then means "keep the saved one".</param>
    public RdpDialog(DialogMode mode, string serverName, string? username = null, bool hasSavedPassword = false)
    {
        InitializeComponent();
        _mode = mode;
        _hasSavedPassword = hasSavedPassword;
        // A given username always wins. Otherwise Setup proposes "rdpuser" and Login starts blank.
        UserBox.Text = username ?? (mode == DialogMode.Setup ? "rdpuser" : "");
        if (mode == DialogMode.Setup)
        {
            Title = "Set up Remote Desktop";
            HeaderText.Text = $"Set up Remote Desktop on {serverName}";
            InfoText.Text = "Installs a desktop (XFCE) and the xrdp server, creates/updates this desktop user with the "
                + "password, and makes RDP listen on the server's 127.0.0.1 only – reachable just through your "
                + "encrypted SSH tunnel, never from the internet. An RDP tunnel with these sign-in details is created for you.";
            OkButton.Content = "Set up";
        }
        else
        {
            Title = "Remote Desktop sign-in";
            HeaderText.Text = "Remote Desktop sign-in";
            InfoText.Text = "Saved encrypted in the vault and used to sign in automatically when you click Open RDP. "
                + "For a Windows machine use its Windows account (e.g. Administrator or DOMAIN\\user).";
            PasswordLabel.Text = hasSavedPassword ? "Password (leave empty to keep the saved one)" : "Password";
            ConfirmPanel.Visibility = Visibility.Collapsed;
            InstallCheck.Visibility = Visibility.Collapsed;
            OkButton.Content = "Save";
        }
        // Focus goes to the first field still needing input: the username box when it is empty,
        // otherwise the password box, as happens with a prefilled saved username.
        Loaded += delegate { (UserBox.Text.Length == 0 ? UserBox : (UIElement)PasswordBox1).Focus(); };
    }

    public string Username => UserBox.Text.Trim();

    public string Password => PasswordBox1.Password;

    public bool Install => InstallCheck.IsChecked == true;

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        string? error = null;
        if (_mode == DialogMode.Setup)
        {
            // ValidateUsername yields null for an acceptable name. Each later check runs only
            // while error is still null, so the user sees the first rule that fails.
            error = RdpService.ValidateUsername(Username);
            if (error == null && Password.Length < 8)
            {
                error = "Password must be at least 8 characters.";
            }
            if (error == null && Password != PasswordBox2.Password)
            {
                error = "Passwords do not match.";
            }
        }
        else
        {
            if (Username.Length == 0)
            {
                error = "Enter the username.";
            }
            else if (Password.Length == 0 && !_hasSavedPassword)
            {
                error = "Enter the password.";
            }
        }
        // The message is shown and the dialog stays open, letting the user correct the input and
        // press OK again.
        if (error != null)
        {
            ErrorText.Text = error;
            ErrorText.Visibility = Visibility.Visible;
            return;
        }
        DialogResult = true;
    }

    private void Window_SourceInitialized(object? sender, EventArgs e)
    {
        ThemeManager.ApplyTitleBar(this);
    }
}
