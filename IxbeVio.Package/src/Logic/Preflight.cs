/*
 * Turns the facts gathered about the computer into a list of five checks, always in the order
 * edition, not-in-domain, administrator, network and application signature. Each check is marked
 * passed or failed, and blocking or not. PreflightResult then decides whether the wizard may go on
 * and which error to show. FirstBlockingError takes the first failing blocking item, so this order
 * picks the reported error when several checks fail.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxbeVio.Package.Logic;

public enum PreflightCheck
{
    Edition,
    NotInDomain,
    Administrator,
    Network,
    ApplicationSignature,
}

public enum SelfSignatureState
{
    Valid,
    Unsigned,
    Invalid,
    Unknown,
}

public sealed record PreflightItem(
    PreflightCheck Check,
    bool Passed,
    bool Blocking,
    ClientError? Error);

public sealed record PreflightResult(IReadOnlyList<PreflightItem> Items)
{
    /// <summary>
    /// True when every failed item is non-blocking. An empty list also gives true. An unsigned or
    /// unknown signature fails without blocking, so on its own it never stops the run.
    /// </summary>
    public bool CanContinue => Items.All(i => i.Passed || !i.Blocking);

    public ClientError? FirstBlockingError =>
        Items.FirstOrDefault(i => !i.Passed && i.Blocking)?.Error;
}

public static class Preflight
{
    public const bool RequireSignedApplication = false;

    public static PreflightResult Evaluate(SystemFacts facts)
    {
        ArgumentNullException.ThrowIfNull(facts);

        var items = new List<PreflightItem>();

        // A missing edition value is reported as SystemCheckFailed rather than guessed. Otherwise
        // WindowsEdition decides: "CoreSingleLanguage" starts with "Core" and fails with
        // UnsupportedEdition, while "Professional" passes.
        items.Add(facts.EditionId is null
            ? new PreflightItem(PreflightCheck.Edition, false, true, ClientError.SystemCheckFailed)
            : new PreflightItem(PreflightCheck.Edition, !WindowsEdition.IsHome(facts.EditionId), true, ClientError.UnsupportedEdition));

        // Passes only for a known false. An unknown join state (null) fails as SystemCheckFailed
        // instead of AlreadyInDomain.
        items.Add(facts.IsDomainJoined is bool joined
            ? new PreflightItem(PreflightCheck.NotInDomain, joined == false, true, ClientError.AlreadyInDomain)
            : new PreflightItem(PreflightCheck.NotInDomain, false, true, ClientError.SystemCheckFailed));

        items.Add(new PreflightItem(PreflightCheck.Administrator, facts.IsAdministrator, true, ClientError.NotAdministrator));
        items.Add(new PreflightItem(PreflightCheck.Network, facts.HasActiveNetwork, true, ClientError.NoNetwork));
        items.Add(SignatureItem(facts.SelfSignature));

        return new PreflightResult(items);
    }

    /// <summary>
    /// Only Invalid blocks. Valid passes with no error, and Unknown, Unsigned and any other state
    /// fail without blocking.
    /// </summary>
    private static PreflightItem SignatureItem(SelfSignatureState state) => state switch
    {
        SelfSignatureState.Valid => new PreflightItem(PreflightCheck.ApplicationSignature, true, false, null),
        SelfSignatureState.Invalid => new PreflightItem(PreflightCheck.ApplicationSignature, false, true, ClientError.ApplicationTampered),
        SelfSignatureState.Unknown => new PreflightItem(PreflightCheck.ApplicationSignature, false, false, ClientError.ApplicationTampered),
        _ => new PreflightItem(PreflightCheck.ApplicationSignature, false, false, ClientError.ApplicationTampered),
    };
}
