/*
 * A modal window that has the new password typed twice. After each change in either box it
 * compares the two, shows a mismatch note and enables OK only when both are filled and equal. Same
 * does the comparison over unmanaged copies that are zeroed and freed afterwards. OK checks once
 * more, stores a read-only copy of the first box in NewPassword and ends with true. Cancel ends
 * with false, and the boxes are cleared on Closed in every case.
 */
using System.Runtime.InteropServices;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using IxbeVio.Package.Logic;

namespace IxbeVio.Package.Screens;

/// <summary>
/// The second step of first sign-in: choosing the new password, typed twice and
/// only accepted when both boxes agree.
/// </summary>
/// <remarks>
/// The result comes back as a frozen <see cref="SecureString"/>, copied out of
/// the boxes before they are cleared.
/// </remarks>
internal partial class NewPasswordDialog : Window
{
    /// <summary>The chosen password; only meaningful once the dialog has accepted.</summary>
    public SecureString NewPassword { get; private set; } = null!;

    public NewPasswordDialog(Texts texts)
    {
        InitializeComponent();

        Title = texts.WindowTitle;
        TitleText.Text = texts.NewPasswordTitle;
        IntroText.Text = texts.NewPasswordIntro;
        NewLabel.Text = texts.NewPasswordLabel;
        AgainLabel.Text = texts.NewPasswordAgainLabel;
        MismatchText.Text = texts.NewPasswordMismatch;
        RulesText.Text = texts.NewPasswordRules;
        CancelButton.Content = texts.Cancel;
        OkButton.Content = texts.ChangePassword;

        Loaded += (_, _) => NewBox.Focus();
        Closed += (_, _) => { NewBox.Clear(); AgainBox.Clear(); };
    }

    private void OnChanged(object sender, RoutedEventArgs e)
    {
        var typed = NewBox.SecurePassword.Length > 0 && AgainBox.SecurePassword.Length > 0;
        // For example, "ab" in the first box with the second box empty gives typed false, so no
        // mismatch note is shown and OK stays off.
        var matches = typed && Same();
        MismatchText.Visibility = typed && !matches ? Visibility.Visible : Visibility.Collapsed;
        OkButton.IsEnabled = matches;
    }

    /// <summary>
    /// Compares the two boxes without ever bringing either one into managed
    /// memory as a string.
    /// </summary>
    private bool Same()
    {
        // Each read of SecurePassword yields a new copy; these using declarations dispose both
        // when the method returns.
        using var first = NewBox.SecurePassword;
        using var second = AgainBox.SecurePassword;
        // Unequal lengths return at once; only equal-length contents go through the full loop.
        if (first.Length != second.Length)
            return false;

        // Both pointers start at zero so that finally frees only what was allocated, even if the
        // second conversion throws.
        var a = IntPtr.Zero;
        var b = IntPtr.Zero;
        try
        {
            a = Marshal.SecureStringToGlobalAllocUnicode(first);
            b = Marshal.SecureStringToGlobalAllocUnicode(second);
            // Compare everything, do not stop at the first difference: the
            // amount of work has to be the same whatever the first letter is.
            var difference = 0;
            for (var i = 0; i < first.Length; i++)
                difference |= Marshal.ReadInt16(a, i * 2) ^ Marshal.ReadInt16(b, i * 2);
            return difference == 0;
        }
        finally
        {
            if (a != IntPtr.Zero)
                Marshal.ZeroFreeGlobalAllocUnicode(a);
            if (b != IntPtr.Zero)
                Marshal.ZeroFreeGlobalAllocUnicode(b);
        }
    }

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        if (!Same())
            return;
        NewPassword = NewBox.SecurePassword;
        // Frozen so that no caller can change it; this dialog never disposes it.
        NewPassword.MakeReadOnly();
        DialogResult = true;
    }

    /// <summary>
    /// Setting DialogResult closes the dialog, and the Closed handler then clears both boxes.
    /// </summary>
    private void OnCancelClick(object sender, RoutedEventArgs e) => DialogResult = false;
}
