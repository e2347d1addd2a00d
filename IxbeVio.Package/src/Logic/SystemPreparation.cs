namespace IxbeVio.Package.Logic;

/// <summary>DNS state of one network interface.</summary>
/// <param name="InterfaceId">Registry key name of the interface (a GUID).</param>
/// <param name="InterfaceIndex">Interface index.</param>
/// <param name="Ipv4Static">Static IPv4 DNS addresses; empty means DHCP/automatic for IPv4.</param>
/// <param name="Ipv6Static">Static IPv6 DNS addresses; empty means DHCP/automatic for IPv6.</param>
public sealed record InterfaceDns(
    string InterfaceId,
    int InterfaceIndex,
    IReadOnlyList<string> Ipv4Static,
    IReadOnlyList<string> Ipv6Static);

/// <summary>
/// Persisted shape of the pending snapshot: every interface of the active adapter set.
/// </summary>
public sealed record DnsSnapshot(IReadOnlyList<InterfaceDns> Interfaces);

/// <summary>Startup facts about the computer.</summary>
/// <param name="EditionId">Windows edition identifier.</param>
/// <param name="IsDomainJoined">Null when unknown.</param>
/// <param name="IsAdministrator">True when the process runs with administrator rights.</param>
/// <param name="HasActiveNetwork">True when an active network is available.</param>
public sealed record SystemFacts(
    string EditionId,
    bool? IsDomainJoined,
    bool IsAdministrator,
    bool HasActiveNetwork,
    SelfSignatureState SelfSignature);
