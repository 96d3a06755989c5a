/*
 * Shows the legal text either as a first-run gate, where Accept is enabled only after the
 * agreement box is ticked and records acceptance before returning true, or as a read-only viewer
 * with only a Close button. Two tabs switch the text between the EULA and the third-party notices,
 * and the shown text can be saved to a file.
 */
using System;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using SecureConnect.Services;

namespace SecureConnect;

public partial class TermsWindow : Window
{
    /// <summary>
    /// requireAcceptance = first-run gate (Accept/Decline).
    /// showNotices = open straight on the Third-party notices tab (About -> View notices).
    /// </summary>
    public TermsWindow(bool requireAcceptance, bool showNotices = false)
    {
        InitializeComponent();

        if (requireAcceptance)
        {
            HeaderText.Text = $"Welcome to {Branding.ProductName}";
            SubText.Text =
                $"Version {Branding.Version} · {Branding.Company}\n" +
                "Please read and accept the Terms & Conditions to start using the application.";
        }
        else
        {
            HeaderText.Text = "Terms & Conditions";
            SubText.Text =
                $"{Branding.ProductName} {Branding.Version} · {Branding.Copyright}" +
                (Branding.TermsAccepted ? $"\nYou accepted version {Branding.TermsVersion} of these terms." : "");
            // In viewer mode the accept controls are hidden, so DialogResult is never set and the
            // window just closes.
            AgreeCheck.Visibility = Visibility.Collapsed;
            AcceptButton.Visibility = Visibility.Collapsed;
            DeclineButton.Visibility = Visibility.Collapsed;
            CloseButton.Visibility = Visibility.Visible;
            ShowInTaskbar = false;
        }

        if (showNotices) NoticesTab.IsChecked = true;
        else ShowSelected();
    }

    /// <summary>
    /// The IsInitialized guard skips check events raised while InitializeComponent is still
    /// building the controls.
    /// </summary>
    private void Tab_Checked(object sender, RoutedEventArgs e) { if (IsInitialized) ShowSelected(); }

    private void ShowSelected()
    {
        LegalText.Text = NoticesTab.IsChecked == true ? Branding.LoadThirdPartyNotices() : Branding.LoadEula();
        LegalText.ScrollToHome();
    }

    private void AgreeCheck_Changed(object sender, RoutedEventArgs e) => AcceptButton.IsEnabled = AgreeCheck.IsChecked == true;

    private void Accept_Click(object sender, RoutedEventArgs e)
    {
        // Re-checking the box keeps acceptance from being recorded while it is unticked.
        if (AgreeCheck.IsChecked != true) return;
        Branding.AcceptTerms();
        // Setting DialogResult closes the modal window and makes ShowDialog return true.
        DialogResult = true;
    }

    private void Decline_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void SaveCopy_Click(object sender, RoutedEventArgs e)
    {
        bool notices = NoticesTab.IsChecked == true;
        var dlg = new SaveFileDialog
        {
            Title = "Save a copy",
            Filter = "Text file (*.txt)|*.txt",
            FileName = notices ? "ALTALIX-SecureDesk-Third-Party-Notices.txt" : "ALTALIX-SecureDesk-Terms-and-Conditions.txt"
        };
        // ShowDialog returns false or null on cancel, so anything but true stops here.
        if (dlg.ShowDialog(this) != true) return;
        // The saved text is whatever LegalText currently shows, so it matches the selected tab;
        // write errors become a warning box.
        try { File.WriteAllText(dlg.FileName, LegalText.Text); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, Branding.ProductName, MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private void Window_SourceInitialized(object? sender, EventArgs e) => ThemeManager.ApplyTitleBar(this);
}
