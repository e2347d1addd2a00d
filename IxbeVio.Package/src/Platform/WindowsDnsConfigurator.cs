/*
 * Captures, applies and restores the static DNS servers of the machine's active interfaces.
 * Capture reads each interface's IPv4 and IPv6 NameServer registry values into a DnsSnapshot
 * holding the interface ID and index. Apply and Restore change those interfaces through netsh by
 * index, then read the registry back and throw on any mismatch. An empty server list stands for no
 * static servers, which Restore turns back into DHCP. RunHidden and ActiveInterfaces are also used
 * outside this class.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using IxbeVio.Package.Logic;

namespace IxbeVio.Package.Platform;

/// <summary>
/// DNS through netsh, the system's own tool. Static servers are read back
/// from the registry.
/// </summary>
internal sealed class WindowsDnsConfigurator : IDnsConfigurator
{
    private const string Ipv4Interfaces = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\";
    private const string Ipv6Interfaces = @"SYSTEM\CurrentControlSet\Services\Tcpip6\Parameters\Interfaces\";
    private static readonly TimeSpan NetshTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The interfaces that currently provide the active network: operational,
    /// not loopback/tunnel, and carrying a real gateway. Shared by snapshotting,
    /// repair and the network-presence check so they agree on what DNS applies
    /// to.
    /// </summary>
    internal static IEnumerable<NetworkInterface> ActiveInterfaces() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(nic => nic.OperationalStatus == OperationalStatus.Up
                && nic.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                && nic.GetIPProperties().GatewayAddresses
                    .Any(g => !g.Address.Equals(IPAddress.Any) && !g.Address.Equals(IPAddress.IPv6Any)));

    public DnsSnapshot Capture()
    {
        var interfaces = new List<InterfaceDns>();
        foreach (var nic in ActiveInterfaces())
        {
            // An interface without a usable index cannot be addressed through netsh, so it is left
            // out of the snapshot and never touched by Apply or Restore.
            if (InterfaceIndex(nic) is not { } interfaceIndex) continue;

            interfaces.Add(new InterfaceDns(nic.Id, interfaceIndex,
                ReadStatic(Ipv4Interfaces, nic.Id),
                ReadStatic(Ipv6Interfaces, nic.Id)));
        }
        return new DnsSnapshot(interfaces);
    }

    public void Apply(IReadOnlyList<IPAddress> servers, DnsSnapshot onInterfaces)
    {
        // Servers are split by family because netsh sets the IPv4 and IPv6 lists separately, and a
        // family with no servers is set to static "none".
        var v4 = servers.Where(s => s.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            .Select(s => s.ToString()).ToArray();
        var v6 = servers.Where(s => s.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
            .Select(s => s.ToString()).ToArray();

        foreach (var nic in onInterfaces.Interfaces)
        {
            SetStatic("ipv4", nic.InterfaceIndex, v4);
            SetStatic("ipv6", nic.InterfaceIndex, v6);
            // The first mismatch throws and ends the loop, so later interfaces keep their settings
            // and the cache is not flushed.
            Verify(Ipv4Interfaces, nic.InterfaceId, v4);
            Verify(Ipv6Interfaces, nic.InterfaceId, v6);
        }
        FlushResolverCache();
    }

    public void Restore(DnsSnapshot snapshot)
    {
        List<Exception>? errors = null;
        foreach (var nic in snapshot.Interfaces)
        {
            foreach (var (family, root, servers) in new[]
            {
                ("ipv4", Ipv4Interfaces, nic.Ipv4Static),
                ("ipv6", Ipv6Interfaces, nic.Ipv6Static)
            })
            {
                // Each family of each interface is restored on its own; errors are collected so
                // one failure does not stop the rest, and all are thrown together after the flush.
                try
                {
                    // An empty saved list means no static servers, so the family returns to DHCP,
                    // and Verify then expects an empty NameServer value.
                    if (servers.Count == 0)
                        RunNetsh("interface", family, "set", "dnsservers", Name(nic.InterfaceIndex), "source=dhcp");
                    else
                        SetStatic(family, nic.InterfaceIndex, servers);
                    Verify(root, nic.InterfaceId, servers);
                }
                catch (Exception error)
                {
                    (errors ??= new List<Exception>()).Add(error);
                }
            }
        }
        FlushResolverCache();
        if (errors is not null) throw new AggregateException("DNS restore failed.", errors);
    }

    private static void SetStatic(string family, int index, IReadOnlyList<string> servers)
    {
        if (servers.Count == 0)
        {
            RunNetsh("interface", family, "set", "dnsservers", Name(index), "source=static", "address=none");
            return;
        }
        // Example: servers a, b, c run "set" with a as primary, then "add" b with index=2 and c
        // with index=3, since netsh positions start at 1; validate=no skips netsh's own check of
        // each server.
        RunNetsh("interface", family, "set", "dnsservers", Name(index), "source=static",
            "address=" + servers[0], "register=primary", "validate=no");
        for (var position = 1; position < servers.Count; position++)
            RunNetsh("interface", family, "add", "dnsservers", Name(index), "address=" + servers[position],
                "index=" + (position + 1), "validate=no");
    }

    /// <summary>
    /// The netsh <c>name=</c> argument, formatted with the invariant culture so
    /// the user's locale never affects it.
    /// </summary>
    private static string Name(int index) => "name=" + index.ToString(CultureInfo.InvariantCulture);

    private static void RunNetsh(params string[] arguments)
    {
        var exitCode = RunHidden("netsh.exe", NetshTimeout, arguments);
        if (exitCode != 0) throw new InvalidOperationException($"netsh exit code {exitCode}.");
    }

    /// <summary>
    /// Runs a System32 tool with no window and returns its exit code. A tool still running after
    /// <paramref name="timeout"/> is ended and reported as a <see cref="TimeoutException"/>.
    /// </summary>
    internal static int RunHidden(string tool, TimeSpan timeout, params string[] arguments)
    {
        // The tool is started by its full System32 path rather than by name lookup, and
        // ArgumentList passes each argument separately.
        var startInfo = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, tool))
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true
        };
        foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);

        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException($"{tool} did not start.");
        // Both redirected streams are drained in the background, so a tool that writes a lot
        // cannot stall on a full pipe before the wait ends.
        _ = process.StandardOutput.ReadToEndAsync();
        _ = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(timeout))
        {
            // Kill(true) also ends any child processes of the tool.
            process.Kill(true);
            throw new TimeoutException($"{tool} timed out.");
        }
        return process.ExitCode;
    }

    /// <summary>
    /// The interface index netsh's <c>name=</c> argument is built from.
    /// Adapters whose IPv4 record cannot be read fall back to the IPv6 record.
    /// </summary>
    private static int? InterfaceIndex(NetworkInterface nic)
    {
        var properties = nic.GetIPProperties();
        try
        {
            // A null IPv4 record returns null without trying IPv6; only a
            // NetworkInformationException leads to the IPv6 fallback.
            return properties.GetIPv4Properties()?.Index;
        }
        catch (NetworkInformationException)
        {
            try
            {
                return properties.GetIPv6Properties()?.Index;
            }
            catch (NetworkInformationException)
            {
                return null;
            }
        }
    }

    private static IReadOnlyList<string> ReadStatic(string root, string interfaceId)
    {
        using var key = Registry.LocalMachine.OpenSubKey(root + interfaceId);
        if (key?.GetValue("NameServer") is not string joined || string.IsNullOrWhiteSpace(joined))
            return Array.Empty<string>();

        // NameServer may separate addresses with commas or spaces, and tokens that do not parse as
        // IP addresses are dropped.
        return joined.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(s => IPAddress.TryParse(s, out _)).ToArray();
    }

    private static void Verify(string root, string interfaceId, IReadOnlyList<string> expected)
    {
        // Normalizing through IPAddress lets two spellings of one address compare equal, e.g.
        // 0:0:0:0:0:0:0:1 and ::1, but order still matters because SequenceEqual compares by
        // position.
        static string Normalize(string address) => IPAddress.Parse(address).ToString();
        var actual = ReadStatic(root, interfaceId);
        if (!expected.Select(Normalize).ToArray().SequenceEqual(actual.Select(Normalize).ToArray()))
            throw new InvalidOperationException("DNS setting was not applied.");
    }

    private static void FlushResolverCache()
    {
        // The native return value is ignored, and a missing DLL or entry point is swallowed.
        try { DnsFlushResolverCache(); }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException)
        {
            // Flushing the resolver cache is best effort.
        }
    }

    [DllImport("dnsapi.dll", SetLastError = false)]
    private static extern int DnsFlushResolverCache();
}
