/*
 * Supplies every user-facing string of the wizard in Romanian or English, with the language fixed
 * when the instance is built. Each property or method hands both wordings to T, which returns the
 * Romanian one only for a Romanian instance, so showing the other language needs a new Texts, the
 * object IScreen.ApplyTexts takes. Switch-based helpers map preflight checks, apply stages, wizard
 * steps and error values to text. StepTitle has its own titles for 1 to 3 and gives the step-4
 * title for any other number, such as 0 or 7. Message gives the generic unexpected-error sentence
 * for ClientError.Unexpected and for any value it does not list.
 */
using System;
using System.Globalization;

namespace IxbeVio.Package.Logic;

/// <summary>
/// Only two languages exist. Texts treats any value other than Romanian as English, including an
/// undefined numeric value.
/// </summary>
public enum UiLanguage
{
    Romanian,
    English,
}

public sealed class Texts
{
    /// <summary>
    /// Fixed for the lifetime of the instance because it is readonly and has no setter. A language
    /// change therefore means a new Texts object, not a mutation.
    /// </summary>
    private readonly bool _ro;

    public Texts(UiLanguage language)
    {
        Language = language;
        // Language stays available through the public property, while _ro alone drives which
        // wording T returns.
        _ro = language == UiLanguage.Romanian;
    }

    public UiLanguage Language { get; }

    /// <summary>
    /// Only a culture whose two-letter code is "en" selects English. Every other culture, including
    /// "fr" or the invariant culture ("iv"), falls back to Romanian.
    /// </summary>
    public static UiLanguage DefaultFor(CultureInfo culture) =>
        culture.TwoLetterISOLanguageName == "en"
            ? UiLanguage.English
            : UiLanguage.Romanian;

    /// <summary>
    /// Every call site passes the Romanian wording first and the English one second. Swapping them
    /// would show the wrong language without any error.
    /// </summary>
    private string T(string ro, string en) => _ro ? ro : en;

    // ------------------------------------------------------------ chrome

    public string WindowTitle => "IxbeVio · DradeLor iT®";
    /// <summary>
    /// The window title and this slogan are the same in both languages and do not go through T.
    /// </summary>
    public string Slogan => "Securitate iT ca Fundație, nu ca Reacție.";
    /// <summary>
    /// Labels the switch button with the language it switches to: a Romanian screen shows "English"
    /// and an English screen shows "Română".
    /// </summary>
    public string SwitchLanguage => T("English", "Română");

    public string Continue => T("Continuă", "Continue");
    public string Back => T("Înapoi", "Back");
    public string Close => T("Închide", "Close");
    public string TryAgain => T("Încearcă din nou", "Try again");
    public string Cancel => T("Anulează", "Cancel");

    /// <summary>
    /// The code is inserted unchanged into both wordings, so its format is decided by the caller.
    /// </summary>
    public string ErrorCodeLabel(string code) =>
        T($"Cod de eroare: {code}", $"Error code: {code}");
    public string TellTechnician =>
        T("Spune acest cod tehnicianului DradeLor iT.", "Give this code to your DradeLor iT technician.");

    public string About => T("Despre aplicație", "About this app");
    /// <summary>
    /// Builds a multi-line block: product and version, the key fingerprint, and the log location. A
    /// null fingerprint is shown as the word for missing in the current language. The %ProgramData%
    /// token is literal text here and is not expanded.
    /// </summary>
    public string AboutText(string version, string? keyFingerprint) =>
        T($"IxbeVio · DradeLor iT® {version}\nAmprenta cheii DradeLor iT de verificare (SHA-256):\n{keyFingerprint ?? "lipsește"}\n\nJurnal: %ProgramData%\\DradeLor iT\\IxbeVio\\join.log",
          $"IxbeVio · DradeLor iT® {version}\nDradeLor iT verification key fingerprint (SHA-256):\n{keyFingerprint ?? "missing"}\n\nLog: %ProgramData%\\DradeLor iT\\IxbeVio\\join.log");

    // ------------------------------------------------------------ journal

    public string InterruptedRunRestored =>
        T("Aplicația s-a oprit data trecută în timpul aplicării. Am repus setarea DNS cum era.",
          "The app stopped during the last run. DNS settings were restored.");
    /// <summary>
    /// Counterpart to InterruptedRunRestored, used when DNS left over from an earlier interrupted
    /// run could not be put back.
    /// </summary>
    public string InterruptedRunNotRestored =>
        T("Aplicația s-a oprit data trecută în timpul aplicării și nu am putut repune setarea DNS. Sună tehnicianul DradeLor iT.",
          "The app stopped during the last run and DNS settings could not be restored. Call your DradeLor iT technician.");

    // ---------------------------------------------------------- wizard path

    public string StepTitle(int step) => step switch
    {
        1 => T("1. Verificare", "1. Check"),
        2 => T("2. Pachet și cod", "2. Package and code"),
        3 => T("3. Confirmare", "3. Confirm"),
        _ => T("4. Aplicare", "4. Apply"),
    };

    // -------------------------------------------------------------- check

    public string CheckingTitle => T("Verific calculatorul…", "Checking this computer…");
    public string CheckingDone => T("Calculatorul poate intra în domeniu.", "This computer can join a domain.");
    /// <summary>
    /// CheckingDone and CheckingBlocked are the two summary lines for the check step. This class
    /// does not choose between them.
    /// </summary>
    public string CheckingBlocked => T("Calculatorul nu poate intra în domeniu acum.", "This computer cannot join a domain right now.");

    /// <summary>
    /// Each PreflightCheck has its own label. The default arm covers ApplicationSignature, the only
    /// value not listed, and any undefined numeric value.
    /// </summary>
    public string CheckName(PreflightCheck check) => check switch
    {
        PreflightCheck.Edition => T("Ediția Windows permite intrarea în domeniu", "Windows edition supports domain join"),
        PreflightCheck.NotInDomain => T("Calculatorul nu e deja într-un domeniu", "Computer is not already in a domain"),
        PreflightCheck.Administrator => T("Aplicația are drepturi de administrator", "App is running as administrator"),
        PreflightCheck.Network => T("Rețeaua e activă", "Network is active"),
        _ => T("Aplicația e semnată de DradeLor iT", "App is signed by DradeLor iT"),
    };

    /// <summary>
    /// Wording for running without a valid signature. It advises caution but carries no error code,
    /// matching the non-blocking signature states.
    /// </summary>
    public string UnsignedWarning => T(
        "Atenție: această versiune a aplicației nu este încă semnată. Folosește-o doar dacă ai primit-o direct de la tehnicianul DradeLor iT.",
        "Warning: this version of the app is not signed yet. Use it only if you got it directly from your DradeLor iT technician.");

    // ------------------------------------------------------------ package

    public string PackageTitle => T("Alege pachetul și scrie codul", "Choose the package and enter the code");
    public string PackageIntro => T(
        "Tehnicianul ți-a trimis un fișier .ixbevio (pe email sau prin link) și îți dictează codul la telefon.",
        "Your technician sent you a .ixbevio file (by email or link) and reads you the code over the phone.");

    public string ChooseFile => T("Alege fișierul…", "Choose file…");
    /// <summary>
    /// Uses the file dialog filter syntax "description|pattern". Only the description is
    /// translated; the *.ixbevio pattern is identical in both languages.
    /// </summary>
    public string FileDialogFilter => T("Pachet DradeLor iT (*.ixbevio)|*.ixbevio", "DradeLor iT package (*.ixbevio)|*.ixbevio");
    public string NoFileYet => T("Niciun fișier ales.", "No file chosen.");
    /// <summary>
    /// Converts the expiry to the machine's local time zone before formatting. Romanian uses the
    /// pattern dd.MM.yyyy and English uses yyyy-MM-dd, both followed by HH:mm in 24-hour form.
    /// </summary>
    public string PackageVerified(DateTimeOffset expiresAt) =>
        T($"Semnătura DradeLor iT e corectă. Pachetul e valabil până la {expiresAt.ToLocalTime():dd.MM.yyyy HH:mm}.",
          $"DradeLor iT signature is valid. Package is valid until {expiresAt.ToLocalTime():yyyy-MM-dd HH:mm}.");

    public string CodeLabel => T("Codul primit la telefon (12 caractere):", "Code from the phone call (12 characters):");
    /// <summary>
    /// The placeholder is the same in both languages; its three groups of four characters match the
    /// 12 characters named in CodeLabel.
    /// </summary>
    public string CodeHint => "XXXX-XXXX-XXXX";

    public string OpenPackage => T("Deschide pachetul", "Open package");
    public string Opening => T("Verific codul…", "Checking the code…");
    /// <summary>
    /// Exactly 1 gets the singular sentence. Every other count, including 0 or a negative number,
    /// uses the plural form; for example, 3 gives "3 attempts left."
    /// </summary>
    public string AttemptsLeft(int left) => left == 1
        ? T("Mai ai o singură încercare.", "One attempt left.")
        : T($"Mai ai {left} încercări.", $"{left} attempts left.");
    public string LockedFor(TimeSpan remaining)
    {
        // Rounds up to whole minutes, with a floor of 1. For example, 90 seconds is 1.5 minutes
        // and becomes 2, and 14 minutes 1 second becomes 15. Zero or a negative remaining time
        // still reads 1 minute, so the message never says 0.
        var minutes = Math.Max(1, (int)Math.Ceiling(remaining.TotalMinutes));
        return T($"Prea multe coduri greșite. Poți încerca din nou peste {minutes} minute.",
                 $"Too many wrong codes. You can try again in {minutes} minutes.");
    }

    // ------------------------------------------------------------ confirm

    public string ConfirmTitle => T("Confirmă", "Confirm");
    /// <summary>
    /// Computer name and domain are inserted as given, with no quoting or validation.
    /// </summary>
    public string ConfirmSentence(string computerName, string domain) =>
        T($"Calculatorul va deveni {computerName} în domeniul {domain}.",
          $"This computer will become {computerName} in the domain {domain}.");
    public string ConfirmDetails => T(
        "Ce urmează: setez DNS-ul pe serverele firmei, verific că domeniul se vede, aplic pachetul și îți cer să repornești. Dacă ceva nu merge, pun DNS-ul înapoi cum era și nu schimb nimic.",
        "Next: I point DNS to your company servers, check that the domain is reachable, apply the package and ask you to restart. If anything fails, I put DNS back as it was and change nothing.");
    /// <summary>
    /// Joins the server strings with a comma and a space in their given order. An empty sequence
    /// leaves only the label.
    /// </summary>
    public string ConfirmDnsServers(System.Collections.Generic.IEnumerable<string> servers) =>
        T("Servere DNS: " + string.Join(", ", servers),
          "DNS servers: " + string.Join(", ", servers));

    public string AccountTitle => T("Contul tău de domeniu", "Your domain account");
    public string AccountLabel => T("Numele contului (de exemplu ion.popescu):", "Account name (for example john.smith):");
    public string PasswordLabel => T("Parola:", "Password:");
    public string AccountNote => T(
        "Contul și parola sunt verificate la domeniu și nu sunt salvate nicăieri. După repornire te conectezi cu acest cont.",
        "The account and password are checked with the domain and are not saved anywhere. After restart you sign in with this account.");
    /// <summary>
    /// Only states the account-name rule (at most 20 characters, none of the listed symbols). Texts
    /// does not check any name itself.
    /// </summary>
    public string AccountInvalidName => T(
        "Numele contului are cel mult 20 de caractere și nu poate conține \" / \\ [ ] : ; | = , + * ? < > @.",
        "The account name has at most 20 characters and cannot contain \" / \\ [ ] : ; | = , + * ? < > @.");

    // ------------------------------------------------------- new password

    public string NewPasswordTitle => T("Alege o parolă nouă", "Choose a new password");
    public string NewPasswordIntro => T(
        "Domeniul cere ca parola contului să fie schimbată înainte de prima conectare.",
        "The domain requires the account's password to be changed before the first sign-in.");
    public string NewPasswordLabel => T("Parola nouă:", "New password:");
    public string NewPasswordAgainLabel => T("Scrie din nou parola nouă:", "Type the new password again:");
    public string NewPasswordMismatch => T("Cele două parole nu sunt la fel.", "The two passwords do not match.");
    /// <summary>
    /// Says "usually" because the real password policy belongs to the domain. A rejected password
    /// is reported through ClientError.PasswordChangeFailed.
    /// </summary>
    public string NewPasswordRules => T(
        "Parola trebuie să respecte regulile firmei: de obicei cel puțin 8 caractere, cu litere mari, litere mici și cifre.",
        "The password must meet company rules: usually at least 8 characters, with upper-case letters, lower-case letters and digits.");
    public string ChangePassword => T("Schimbă parola", "Change password");

    // -------------------------------------------------------------- apply

    public string ApplyTitle => T("Aplic pachetul…", "Applying the package…");
    /// <summary>
    /// RestoringDns is the only ApplyStage not listed, so it and any undefined value fall to the
    /// restoring-DNS text.
    /// </summary>
    public string Stage(ApplyStage stage) => stage switch
    {
        ApplyStage.SavingDns => T("Salvez setarea DNS actuală…", "Saving current DNS settings…"),
        ApplyStage.SettingDns => T("Setez DNS-ul pe serverele firmei…", "Pointing DNS to company servers…"),
        ApplyStage.FindingDomainController => T("Caut controlerul de domeniu…", "Looking for the domain controller…"),
        ApplyStage.VerifyingAccount => T("Verific contul de domeniu…", "Checking the domain account…"),
        ApplyStage.ApplyingPackage => T("Aplic pachetul de domeniu…", "Applying the domain package…"),
        ApplyStage.Finishing => T("Termin…", "Finishing…"),
        _ => T("Repun DNS-ul vechi…", "Restoring previous DNS…"),
    };

    /// <summary>
    /// Explains that the join completes after restart, once the company network is reachable,
    /// rather than at this moment.
    /// </summary>
    public string ApplySucceeded => T(
        "Gata. După repornire, calculatorul intră în domeniu la prima legătură cu rețeaua firmei (în birou sau prin VPN).",
        "Done. After restart, the computer joins the domain the first time it reaches the company network (office or VPN).");
    public string RestartQuestion => T("Repornesc acum?", "Restart now?");
    public string RestartNow => T("Repornește acum", "Restart now");
    public string RestartLater => T("Mai târziu", "Later");

    /// <summary>
    /// States that nothing changed. DnsWasRestored and DnsNotRestored below report the outcome of
    /// putting DNS back as a separate line.
    /// </summary>
    public string ApplyFailed => T("Nu am putut aplica pachetul. Nu s-a schimbat nimic.", "Could not apply the package. Nothing was changed.");
    public string DnsWasRestored => T("Setarea DNS a fost repusă cum era.", "DNS settings were restored.");
    /// <summary>
    /// Tells the user that a retry happens on the next start. Texts only promises this and performs
    /// no retry.
    /// </summary>
    public string DnsNotRestored => T(
        "Atenție: setarea DNS veche nu a putut fi repusă automat. Aplicația încearcă din nou la următoarea pornire; sună tehnicianul.",
        "Warning: previous DNS settings could not be restored automatically. The app will retry on next start; call your technician.");

    // ------------------------------------------------------------ errors

    public string Message(ClientError error) => error switch
    {
        ClientError.UnsupportedEdition => T("Windows Home nu poate intra într-un domeniu. E nevoie de Windows Pro, Enterprise sau Education.",
                                            "Windows Home cannot join a domain. Windows Pro, Enterprise or Education is required."),
        ClientError.AlreadyInDomain => T("Calculatorul e deja într-un domeniu.", "This computer is already in a domain."),
        ClientError.NotAdministrator => T("Pornește aplicația cu „Executare ca administrator”.", "Start the app with “Run as administrator”."),
        ClientError.NoNetwork => T("Nu găsesc o rețea activă. Conectează calculatorul la internet sau la rețeaua firmei.",
                                   "No active network found. Connect the computer to the internet or the company network."),
        ClientError.SystemCheckFailed => T("Nu am putut verifica starea calculatorului.", "Could not check this computer."),
        ClientError.ApplicationTampered => T("Aplicația a fost modificată sau semnătura ei nu e validă. Nu o folosi; cere-i tehnicianului una nouă.",
                                             "The app was modified or its signature is not valid. Do not use it; ask your technician for a new copy."),
        ClientError.TrustedKeyMissing => T("Aplicația nu are cheia DradeLor iT de verificare. Cere-i tehnicianului o versiune corectă.",
                                           "The app is missing the DradeLor iT verification key. Ask your technician for a correct version."),
        ClientError.AlreadyRunning => T("Aplicația e deja deschisă.", "The app is already open."),
        ClientError.FileUnreadable => T("Fișierul nu poate fi citit sau nu e un pachet DradeLor iT.", "The file cannot be read or is not a DradeLor iT package."),
        ClientError.PackageAlreadyUsed => T("Acest pachet a fost deja folosit pe acest calculator. Cere-i tehnicianului unul nou.",
                                            "This package was already used on this computer. Ask your technician for a new one."),
        ClientError.TooManyAttempts => T("Prea multe coduri greșite. Așteaptă 15 minute.", "Too many wrong codes. Wait 15 minutes."),
        ClientError.AttemptStateUnavailable => T("Nu pot verifica numărul de încercări.", "Cannot check the number of attempts."),
        ClientError.DnsBackupFailed => T("Nu am putut salva setarea DNS actuală, așa că nu am schimbat nimic.",
                                         "Could not save current DNS settings, so nothing was changed."),
        ClientError.DnsSetFailed => T("Nu am putut seta DNS-ul pe serverele firmei.", "Could not point DNS to company servers."),
        ClientError.DomainControllerNotFound => T("Nu găsesc controlerul de domeniu. Verifică dacă ești în rețeaua firmei sau pe VPN.",
                                                  "Cannot find the domain controller. Check that you are on the company network or VPN."),
        ClientError.WorkFileFailed => T("Nu am putut pregăti fișierul temporar.", "Could not prepare the temporary file."),
        ClientError.DjoinFailed => T("Windows a refuzat pachetul de domeniu.", "Windows rejected the domain package."),
        ClientError.DnsRestoreFailed => T("Setarea DNS veche nu a putut fi repusă.", "Previous DNS settings could not be restored."),
        ClientError.MarkUsedFailed => T("Aderarea a reușit, dar nu am putut nota pachetul ca folosit. Spune-i tehnicianului.",
                                        "Join succeeded, but the package could not be marked as used. Tell your technician."),
        ClientError.AccountRequired => T("Pachetul nu conține datele de aderare, așa că e nevoie de contul tău de domeniu.",
                                         "The package carries no join data, so your domain account is needed."),
        ClientError.AccountRejected => T("Domeniul nu a acceptat contul sau parola. Verifică-le și încearcă din nou.",
                                         "The domain did not accept the account or password. Check them and try again."),
        ClientError.DomainControllerUnreachable => T("Controlerul de domeniu nu a răspuns la verificarea contului. Verifică rețeaua sau VPN-ul.",
                                                     "The domain controller did not answer the account check. Check the network or VPN."),
        ClientError.AccountMustChangePassword => T("Parola contului trebuie schimbată înainte de aderare, iar schimbarea a fost anulată.",
                                                   "The account's password must be changed before joining, and the change was cancelled."),
        ClientError.PasswordChangeFailed => T("Domeniul nu a acceptat parola nouă. Alege alta, după regulile firmei.",
                                              "The domain did not accept the new password. Choose another one that meets company rules."),
        ClientError.OnlineJoinFailed => T("Windows nu a putut intra în domeniu cu acest cont.", "Windows could not join the domain with this account."),
        ClientError.MachineAccountQuotaExceeded => T("Contul a adăugat deja câte calculatoare îi permite domeniul. Sună tehnicianul.",
                                                     "This account has already added as many computers as the domain allows. Call your technician."),
        ClientError.LogonUserNotSet => T("Aderarea a reușit, dar nu am putut pune contul de domeniu pe ecranul de conectare.",
                                         "Join succeeded, but the domain account could not be set on the sign-in screen."),
        ClientError.LocalAccountNotHidden => T("Aderarea a reușit, dar nu am putut ascunde contul local de pe ecranul de conectare.",
                                               "Join succeeded, but the local account could not be hidden from the sign-in screen."),
        _ => T("A apărut o eroare neprevăzută.", "An unexpected error occurred."),
    };

    public string Message(IxbeVio.Core.IxbeVioError error) => error switch
    {
        IxbeVio.Core.IxbeVioError.InvalidFormat => T("Fișierul nu e un pachet DradeLor iT valid.", "The file is not a valid DradeLor iT package."),
        IxbeVio.Core.IxbeVioError.UnsupportedVersion => T("Pachetul e făcut pentru o versiune mai nouă a aplicației.", "The package needs a newer version of the app."),
        IxbeVio.Core.IxbeVioError.InvalidSignature => T("Pachetul nu are semnătura DradeLor iT sau a fost modificat. Nu îl folosi.",
                                                      "The package does not have the DradeLor iT signature or was modified. Do not use it."),
        IxbeVio.Core.IxbeVioError.Expired => T("Pachetul a expirat. Cere-i tehnicianului unul nou.", "The package has expired. Ask your technician for a new one."),
        IxbeVio.Core.IxbeVioError.InvalidCodeFormat => T("Codul are 12 caractere, din litere și cifre (fără 0, 1, I și O).",
                                                       "The code has 12 characters, letters and digits (no 0, 1, I or O)."),
        IxbeVio.Core.IxbeVioError.WrongCode => T("Codul nu deschide acest pachet.", "The code does not open this package."),
        _ => T("Conținutul pachetului nu e valid.", "The package content is not valid."),
    };
}
