/*
 * Prepares the logon screen for the first sign-in after the join. SetDefaultUser writes the
 * Winlogon default user and domain, and the last signed-in user that the logon screen shows, so it
 * offers the domain account. HideCurrentLocalAccount hides the local account that ran the join
 * (SpecialAccounts\UserList); it stays usable through "Other user".
 */
using System.Security.Principal;
using Microsoft.Win32;
using IxbeVio.Package.Logic;

namespace IxbeVio.Package.Platform;

/// <summary>The Winlogon registry values behind the logon screen.</summary>
internal sealed class WindowsLogonScreen : ILogonScreen
{
    private const string Winlogon = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon";
    private const string LogonUi = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\LogonUI";
    private const string HiddenAccounts = Winlogon + @"\SpecialAccounts\UserList";

    public void SetDefaultUser(string domain, string? netbiosDomain, string userName)
    {
        var domainName = netbiosDomain ?? domain;
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using (var winlogon = machine.CreateSubKey(Winlogon))
        {
            winlogon.SetValue("DefaultDomainName", domainName);
            winlogon.SetValue("DefaultUserName", userName);
        }
        using var logonUi = machine.CreateSubKey(LogonUi);
        logonUi.SetValue("LastLoggedOnUser", domainName + @"\" + userName);
        logonUi.SetValue("LastLoggedOnSAMUser", domainName + @"\" + userName);
    }

    public string? HideCurrentLocalAccount()
    {
        using var identity = WindowsIdentity.GetCurrent();
        var separator = identity.Name.IndexOf('\\');
        // Only an account of this computer is hidden; any other account is left as it is.
        if (separator < 0 || !identity.Name[..separator].Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            return null;

        var userName = identity.Name[(separator + 1)..];
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var hidden = machine.CreateSubKey(HiddenAccounts);
        hidden.SetValue(userName, 0, RegistryValueKind.DWord);
        return userName;
    }
}
