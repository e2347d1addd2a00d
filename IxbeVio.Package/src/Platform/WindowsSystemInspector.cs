/*
 * Collects read-only facts into one SystemFacts record: the edition ID from the registry, domain
 * membership from NetGetJoinInformation, Administrators membership of the current token, network
 * presence, and the signature state of the running executable. ReadEditionId, ReadIsDomainJoined
 * and HasActiveNetwork report null or false for the failures they anticipate instead of throwing.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;
using IxbeVio.Package.Logic;

namespace IxbeVio.Package.Platform;

/// <summary>
/// Machine facts the package orchestrates from. Detection only — it never
/// changes the system.
/// </summary>
internal sealed class WindowsSystemInspector : ISystemInspector
{
    public SystemFacts Inspect()
    {
        return new SystemFacts(
            EditionId: ReadEditionId(),
            IsDomainJoined: ReadIsDomainJoined(),
            IsAdministrator: IsAdministrator(),
            HasActiveNetwork: HasActiveNetwork(),
            SelfSignature: SelfSignature.Check(Environment.ProcessPath));
    }

    private static string? ReadEditionId()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            return key?.GetValue("EditionID") as string;
        }
        catch (Exception error) when (error is System.Security.SecurityException or UnauthorizedAccessException
                                           or System.IO.IOException)
        {
            return null;
        }
    }

    private static bool? ReadIsDomainJoined()
    {
        // Whenever a buffer was returned, it is freed in finally, whether or not the call
        // succeeded.
        var result = NativeMethods.NetGetJoinInformation(null, out var buffer, out var status);
        try
        {
            // A failed probe leaves the membership unknown.
            if (result != 0) return null;
            // Only a domain join counts; workgroup and unjoined states give false.
            return status == NativeMethods.NetJoinStatus.NetSetupDomainName;
        }
        finally
        {
            if (buffer != IntPtr.Zero) NativeMethods.NetApiBufferFree(buffer);
        }
    }

    private static bool IsAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        // Under UAC, an unelevated process's filtered token is not in the Administrators role, so
        // this returns false unless the process runs elevated.
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    internal static bool HasActiveNetwork()
    {
        try
        {
            // Requires both the system's availability flag and at least one interface that
            // ActiveInterfaces accepts, so this check and the DNS code agree.
            return NetworkInterface.GetIsNetworkAvailable() &&
                   WindowsDnsConfigurator.ActiveInterfaces().Any();
        }
        catch (NetworkInformationException)
        {
            return false;
        }
    }

    private static class NativeMethods
    {
        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        internal static extern int NetGetJoinInformation(string? server, out IntPtr nameBuffer, out NetJoinStatus status);

        [DllImport("netapi32.dll")]
        internal static extern int NetApiBufferFree(IntPtr buffer);

        /// <summary>
        /// Members take the values 0 to 3 in declaration order, which must match the native status
        /// values.
        /// </summary>
        internal enum NetJoinStatus
        {
            NetSetupUnknownStatus,
            NetSetupUnjoined,
            NetSetupWorkgroupName,
            NetSetupDomainName
        }
    }
}
