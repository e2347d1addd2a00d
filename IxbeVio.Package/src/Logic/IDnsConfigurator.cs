using System.Collections.Generic;
using System.Net;

namespace IxbeVio.Package.Logic;

/// <summary>
/// Per-interface DNS configuration.
/// </summary>
public interface IDnsConfigurator
{
    /// <summary>Capture the current DNS configuration before changing it.</summary>
    DnsSnapshot Capture();

    /// <summary>Point the captured interfaces at the given servers.</summary>
    void Apply(IReadOnlyList<IPAddress> servers, DnsSnapshot onInterfaces);

    /// <summary>Restore exactly what Capture saw.</summary>
    void Restore(DnsSnapshot snapshot);
}
