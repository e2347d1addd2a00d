/*
 * Hands the work file to Windows' own offline-join tool:
 * %SystemRoot%\System32\djoin.exe /requestODJ /loadfile <file> /windowspath %SystemRoot% /localos
 * The tool runs hidden, and one that does not finish in time is ended and reported as a failure.
 */
using System.Diagnostics;
using System.IO;
using IxbeVio.Package.Logic;

namespace IxbeVio.Package.Platform;

/// <summary>Runs djoin.exe on a work file and returns its exit code.</summary>
internal sealed class WindowsDjoinRunner : IDjoinRunner
{
    private static readonly TimeSpan DjoinTimeout = TimeSpan.FromMinutes(2);

    public int RequestOfflineJoin(string blobFile)
    {
        var startInfo = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "djoin.exe"))
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true
        };
        foreach (var argument in new[]
                 {
                     "/requestODJ", "/loadfile", blobFile,
                     "/windowspath", Environment.GetFolderPath(Environment.SpecialFolder.Windows), "/localos"
                 })
            startInfo.ArgumentList.Add(argument);

        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("djoin did not start.");
        _ = process.StandardOutput.ReadToEndAsync();
        _ = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(DjoinTimeout))
        {
            process.Kill(true);
            throw new TimeoutException("djoin timed out.");
        }
        return process.ExitCode;
    }
}
