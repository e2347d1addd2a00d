/*
 * Finds a domain controller through DsGetDcName (netapi32), which looks the domain up in the DNS
 * that JoinWorkflow has just pointed at the company's servers. Locate is shared with the account
 * check, which needs the controller's name and the domain's NetBIOS name.
 */
using System.Runtime.InteropServices;
using IxbeVio.Package.Logic;

namespace IxbeVio.Package.Platform;

/// <summary>True when a domain controller for the domain answers.</summary>
internal sealed class WindowsDomainControllerProbe : IDomainControllerProbe
{
    internal const uint DsForceRediscovery = 0x00000001;
    internal const uint DsDirectoryServiceRequired = 0x00000010;
    internal const uint DsReturnDnsName = 0x40000000;
    internal const uint DsReturnFlatName = 0x80000000;

    public bool HasDomainController(string domain) =>
        Locate(domain, DsDirectoryServiceRequired | DsForceRediscovery, out _, out _) == 0;

    /// <summary>
    /// Asks DsGetDcName for a controller of <paramref name="domain"/>.
    /// </summary>
    /// <param name="controller">The controller's name with its leading <c>\\</c>, as the flags ask for it.</param>
    /// <param name="domainName">The domain's name, DNS or NetBIOS as the flags ask for it.</param>
    /// <returns>0, or the Win32 status DsGetDcName gave.</returns>
    internal static int Locate(string domain, uint flags, out string controller, out string domainName)
    {
        controller = domainName = string.Empty;
        var status = DsGetDcName(null, domain, IntPtr.Zero, null, flags, out var buffer);
        try
        {
            if (status != 0) return status;
            var info = Marshal.PtrToStructure<DomainControllerInfo>(buffer);
            controller = info.DomainControllerName ?? string.Empty;
            domainName = info.DomainName ?? string.Empty;
            return 0;
        }
        finally
        {
            if (buffer != IntPtr.Zero) NetApiBufferFree(buffer);
        }
    }

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "DsGetDcNameW")]
    private static extern int DsGetDcName(string? computerName, string domainName, IntPtr domainGuid, string? siteName,
        uint flags, out IntPtr domainControllerInfo);

    [DllImport("netapi32.dll")]
    private static extern int NetApiBufferFree(IntPtr buffer);

    // Member order is a contract with DOMAIN_CONTROLLER_INFOW.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DomainControllerInfo
    {
        public string? DomainControllerName;
        public string? DomainControllerAddress;
        public uint DomainControllerAddressType;
        public Guid DomainGuid;
        public string? DomainName;
        public string? DnsForestName;
        public uint Flags;
        public string? DcSiteName;
        public string? ClientSiteName;
    }
}
