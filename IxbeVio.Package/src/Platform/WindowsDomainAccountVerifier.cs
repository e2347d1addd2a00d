/*
 * Checks the user's domain account from this not-yet-joined computer. Verify finds a controller
 * with DsGetDcName, signs in to its IPC$ share as NETBIOS\user (closed again at once) and maps
 * Windows' answer onto AccountCheckStatus. ChangePassword calls NetUserChangePassword on that
 * controller. Passwords leave their SecureString only in unmanaged buffers that are zeroed and
 * freed right after the call.
 */
using System.Runtime.InteropServices;
using System.Security;
using IxbeVio.Package.Logic;

namespace IxbeVio.Package.Platform;

/// <summary>Signs in against the domain, and changes a password the domain asks to change.</summary>
internal sealed class WindowsDomainAccountVerifier : IDomainAccountVerifier
{
    private const int ErrorPasswordExpired = 1330;
    private const int ErrorPasswordMustChange = 1907;

    /// <summary>Answers that mean the controller was not reached, not that the account is wrong:
    /// bad net path or name, unexpected network error, name deleted, timeout, no net or bad path, no
    /// network, network or host unreachable, no logon servers, no such domain, RPC server unavailable.</summary>
    private static readonly int[] NoAnswer = [53, 59, 64, 67, 121, 1203, 1222, 1231, 1232, 1311, 1355, 1722];

    public AccountCheckResult Verify(string domain, DomainSignIn account)
    {
        if (WindowsDomainControllerProbe.Locate(domain, WindowsDomainControllerProbe.DsDirectoryServiceRequired
                | WindowsDomainControllerProbe.DsReturnDnsName, out var controller, out _) != 0
            || WindowsDomainControllerProbe.Locate(domain, WindowsDomainControllerProbe.DsDirectoryServiceRequired
                | WindowsDomainControllerProbe.DsReturnFlatName, out _, out var netbiosDomain) != 0)
            return new AccountCheckResult(AccountCheckStatus.ServerUnreachable);

        var share = controller + @"\IPC$";
        var resource = new NetResource { RemoteName = share };
        int status;
        var password = Marshal.SecureStringToGlobalAllocUnicode(account.Password);
        try
        {
            status = WNetAddConnection2(ref resource, password, netbiosDomain + @"\" + account.UserName, 0);
        }
        finally
        {
            Marshal.ZeroFreeGlobalAllocUnicode(password);
        }
        if (status == 0) WNetCancelConnection2(share, 0, true);

        return status switch
        {
            0 => new AccountCheckResult(AccountCheckStatus.Valid, netbiosDomain),
            ErrorPasswordMustChange or ErrorPasswordExpired => new AccountCheckResult(AccountCheckStatus.MustChangePassword, netbiosDomain),
            _ when NoAnswer.Contains(status) => new AccountCheckResult(AccountCheckStatus.ServerUnreachable),
            _ => new AccountCheckResult(AccountCheckStatus.Rejected),
        };
    }

    public int ChangePassword(string domain, DomainSignIn account, SecureString newPassword)
    {
        var found = WindowsDomainControllerProbe.Locate(domain, WindowsDomainControllerProbe.DsDirectoryServiceRequired
            | WindowsDomainControllerProbe.DsReturnDnsName, out var controller, out _);
        if (found != 0) return found;

        var oldBuffer = IntPtr.Zero;
        var newBuffer = IntPtr.Zero;
        try
        {
            oldBuffer = Marshal.SecureStringToGlobalAllocUnicode(account.Password);
            newBuffer = Marshal.SecureStringToGlobalAllocUnicode(newPassword);
            return NetUserChangePassword(controller, account.UserName, oldBuffer, newBuffer);
        }
        finally
        {
            if (oldBuffer != IntPtr.Zero) Marshal.ZeroFreeGlobalAllocUnicode(oldBuffer);
            if (newBuffer != IntPtr.Zero) Marshal.ZeroFreeGlobalAllocUnicode(newBuffer);
        }
    }

    [DllImport("mpr.dll", CharSet = CharSet.Unicode, EntryPoint = "WNetAddConnection2W")]
    private static extern int WNetAddConnection2(ref NetResource netResource, IntPtr password, string userName, int flags);

    [DllImport("mpr.dll", CharSet = CharSet.Unicode, EntryPoint = "WNetCancelConnection2W")]
    private static extern int WNetCancelConnection2(string name, int flags, bool force);

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetUserChangePassword(string domainName, string userName, IntPtr oldPassword, IntPtr newPassword);

    // Member order is a contract with NETRESOURCEW; type 0 is RESOURCETYPE_ANY, as IPC$ takes.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NetResource
    {
        public int Scope;
        public int Type;
        public int DisplayType;
        public int Usage;
        public string? LocalName;
        public string? RemoteName;
        public string? Comment;
        public string? Provider;
    }
}
