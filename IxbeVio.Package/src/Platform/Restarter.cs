/*
 * Asks Windows to restart shortly, through shutdown.exe, when the person chooses Restart now
 * after a successful join. The machine never restarts on its own.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace IxbeVio.Package.Platform;

internal static class Restarter
{
    private const string DelaySeconds = "10";

    /// <exception cref="Win32Exception">shutdown.exe could not be started.</exception>
    /// <exception cref="InvalidOperationException">Windows refused the restart.</exception>
    public static void RestartSoon()
    {
        var startInfo = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "shutdown.exe"))
        {
            UseShellExecute = false, CreateNoWindow = true
        };
        foreach (var argument in new[] { "/r", "/t", DelaySeconds }) startInfo.ArgumentList.Add(argument);

        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("shutdown did not start.");
        if (!process.WaitForExit(TimeSpan.FromSeconds(30)) || process.ExitCode != 0)
            throw new InvalidOperationException("Windows did not accept the restart.");
    }
}
