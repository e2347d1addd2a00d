/*
 * Builds every file and folder path the package uses from one root directory, and each path
 * property recombines Root with a fixed name on every read.
 */
using System;
using System.IO;

namespace IxbeVio.Package.Logic;

public sealed class AppPaths(string root)
{
    /// <summary>
    /// The root sits under the machine-wide application data folder, so every user of the machine
    /// shares the same files.
    /// </summary>
    public static AppPaths ForMachine() => new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DradeLor iT", "IxbeVio"));

    public string Root { get; } = root;
    public string LogFile => Path.Combine(Root, "join.log");
    public string AttemptStateFile => Path.Combine(Root, "incercari.state");
    public string UsedPackagesFile => Path.Combine(Root, "pachete-folosite.txt");
    public string DnsBackupFile => Path.Combine(Root, "dns-de-repus.json");
    public string DnsBeforeJoinFile => Path.Combine(Root, "dns-inainte-de-aderare.json");
    public string WorkDirectory => Path.Combine(Root, "lucru");
}
