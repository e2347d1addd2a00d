/*
 * Carries a domain sign-in from the join screen to the workflow and classifies what checking it
 * against the domain can return. DomainSignIn's constructor runs the name through
 * AccountName.Normalize and throws when that yields null. From then on the object owns its
 * SecureString. ReplacePassword swaps in a changed password, and Dispose destroys whichever one is
 * current.
 */
using System.Security;
using IxbeVio.Core;

namespace IxbeVio.Package.Logic;

/// <summary>
/// What the package screen hands to <c>JoinWorkflow.Apply</c> once the user
/// has decided to sign in, instead of a bare user name.
///
/// Disposes the password it holds.
/// </summary>
public sealed class DomainSignIn : IDisposable
{
    public DomainSignIn(string userName, SecureString password)
    {
        // The password is checked first, so a null password throws ArgumentNullException even when
        // the name is also invalid.
        ArgumentNullException.ThrowIfNull(password);
        // For example "CORP\jdoe" becomes "jdoe", while a blank or all-dots name gives null and
        // throws.
        UserName = AccountName.Normalize(userName)
            ?? throw new ArgumentException("Invalid account name.", nameof(userName));
        Password = password;
    }

    /// <summary>Normalised by the constructor — the form the engine receives,
    /// so nothing downstream normalises twice and gets two answers.</summary>
    public string UserName { get; }

    public SecureString Password { get; private set; }

    /// <summary>Replaces the password with a new one and destroys the old —
    /// so the sign-in that follows verifies the CHANGED password, not a stale
    /// value still held here.</summary>
    public void ReplacePassword(SecureString newPassword)
    {
        ArgumentNullException.ThrowIfNull(newPassword);
        SecureString old = Password;
        Password = newPassword;
        // The property is updated before the old value is disposed, so Password never returns a
        // disposed instance; the caller gives up ownership of newPassword.
        old.Dispose();
    }

    /// <summary>
    /// Only the current password needs disposing here; every earlier one was disposed by
    /// ReplacePassword.
    /// </summary>
    public void Dispose() => Password.Dispose();
}

/// <summary>How far a sign-in attempt against the domain's own logon server
/// got — the distinction the joiner's verification step turns into
/// <c>AccountRejected</c> versus <c>DomainControllerUnreachable</c>.</summary>
public enum AccountCheckStatus
{
    Valid,

    /// <summary>Offered by the logon protocol. The password is correct;
    /// <c>JoinWorkflow</c> acts on this by offering a change, not by
    /// reporting a failure.</summary>
    MustChangePassword,

    /// <summary>Anything else the protocol can say — wrong password, unknown
    /// user, disabled account.</summary>
    Rejected,

    /// <summary>The account could not be judged at all — no reply, or the
    /// reply itself could not be understood. A third answer, because
    /// folding it into <c>Rejected</c> would blame the user for a network
    /// fault they cannot correct.</summary>
    ServerUnreachable,
}

/// <summary>
/// A DOMAIN user name and the rules the join screen applies to it before
/// asking the computer anything.
///
/// A user name like <c>bbb@aaa</c> or <c>aaa\bbb</c> is NORMALISED to
/// <c>bbb</c> rather than sent on verbatim.
/// </summary>
public static class AccountName
{
    /// <summary>sAMAccountName is capped at 20 characters.</summary>
    public const int MaxLength = 20;

    /// <summary>
    /// This set includes '@' and '\', so both domain forms must be cut away before the character
    /// check runs.
    /// </summary>
    private const string Forbidden = "\"/\\[]:;|=,+*?<>@";

    /// <summary>Trimmed, with any domain part removed. Null when the name is
    /// empty, too long, or uses characters sAMAccountName rejects.</summary>
    public static string? Normalize(string? input)
    {
        if (string.IsNullOrWhiteSpace(input)) return null;

        string name = input.Trim();

        // A "DOMAIN\user" is lifted to its user part BEFORE the character set is
        // checked, since the check itself rejects '\'.
        int backslash = name.LastIndexOf('\\');
        // LastIndexOf takes the final segment, so "A\B\jdoe" gives "jdoe".
        if (backslash >= 0) name = name[(backslash + 1)..];
        int at = name.IndexOf('@');
        if (at >= 0) name = name[..at];

        // Trimmed again because "CORP\ jdoe" leaves a leading space after the cut.
        name = name.Trim();
        // Length is measured after stripping, so "CORP\" alone yields an empty name and null.
        if (name.Length is < 1 or > MaxLength) return null;
        if (name.Any(c => char.IsControl(c) || Forbidden.Contains(c))) return null;
        // "..." or ". ." give null, while "a.b" passes.
        if (name.All(c => c is ' ' or '.')) return null;  // sAMAccountName cannot be all dots or spaces

        return name;
    }
}
