/*
 * Hands the work file to Windows' own offline-join tool:
 * %SystemRoot%\System32\djoin.exe /requestODJ /loadfile <file> /windowspath %SystemRoot% /localos
 * The tool runs hidden, and one that does not finish in time is ended and reported as a failure.
 */
using IxbeVio.Package.Logic;

namespace IxbeVio.Package.Platform;

/// <summary>Runs djoin.exe on a work file and returns its exit code.</summary>
internal sealed class WindowsDjoinRunner : IDjoinRunner
{
    private static readonly TimeSpan DjoinTimeout = TimeSpan.FromMinutes(2);

    public int RequestOfflineJoin(string blobFile) => WindowsDnsConfigurator.RunHidden("djoin.exe", DjoinTimeout,
        "/requestODJ", "/loadfile", blobFile,
        "/windowspath", Environment.GetFolderPath(Environment.SpecialFolder.Windows), "/localos");
}
