/*
 * Joins the computer to the domain with the user's own account, for a package without a djoin
 * blob. It gives the computer the payload's name (SetComputerNameEx, in force after the restart)
 * and calls NetJoinDomain to join and create the computer account under that new name, signed in
 * as NETBIOS\user; when the join fails after a rename, the computer's former DNS host name is set
 * back, so nothing is left pending for the restart. The password leaves its SecureString only in
 * an unmanaged buffer that is zeroed and freed after the call.
 */
using System.Net;
using System.Runtime.InteropServices;
using IxbeVio.Package.Logic;

namespace IxbeVio.Package.Platform;

/// <summary>Renames and joins the computer online; returns 0 or the Win32/NetSetup status.</summary>
internal sealed class WindowsOnlineJoiner : IOnlineJoiner
{
    private const int ComputerNamePhysicalDnsHostname = 5;
    private const uint NetSetupJoinDomain = 0x00000001;
    private const uint NetSetupAccountCreate = 0x00000002;
    private const uint NetSetupJoinWithNewName = 0x00000400;

    public int Join(string domain, string? netbiosDomain, string computerName, DomainSignIn account)
    {
        var options = NetSetupJoinDomain | NetSetupAccountCreate;
        string? formerName = null;
        if (!string.Equals(Environment.MachineName, computerName, StringComparison.OrdinalIgnoreCase))
        {
            formerName = Dns.GetHostName();
            if (!SetComputerNameEx(ComputerNamePhysicalDnsHostname, computerName))
                return Marshal.GetLastWin32Error();
            options |= NetSetupJoinWithNewName;
        }

        var password = Marshal.SecureStringToGlobalAllocUnicode(account.Password);
        try
        {
            var status = NetJoinDomain(null, domain, null, (netbiosDomain ?? domain) + @"\" + account.UserName, password, options);
            if (status != 0 && formerName != null) SetComputerNameEx(ComputerNamePhysicalDnsHostname, formerName);
            return status;
        }
        finally
        {
            Marshal.ZeroFreeGlobalAllocUnicode(password);
        }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "SetComputerNameExW", SetLastError = true)]
    private static extern bool SetComputerNameEx(int nameType, string name);

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetJoinDomain(string? server, string domain, string? machineAccountOu, string account,
        IntPtr password, uint joinOptions);
}
