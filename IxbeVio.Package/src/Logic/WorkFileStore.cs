/*
 * Keeps the djoin blob on disk only for as long as djoin.exe needs it. Write creates the work
 * folder and a new file with a random name, so no earlier file is reused or guessed. Destroy
 * overwrites the content with zeros before deleting the file.
 */
using System.IO;
using System.Security.Cryptography;

namespace IxbeVio.Package.Logic;

/// <summary>The work files of <see cref="JoinWorkflow"/>, in one folder.</summary>
public sealed class WorkFileStore(string directory) : IWorkFileStore
{
    private readonly string _directory = directory;

    public string Write(ReadOnlySpan<byte> content)
    {
        Directory.CreateDirectory(_directory);
        var path = Path.Combine(_directory, Convert.ToHexString(RandomNumberGenerator.GetBytes(16)) + ".bin");
        // CreateNew refuses a file that is already there instead of writing into it.
        using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        file.Write(content);
        file.Flush(flushToDisk: true);
        return path;
    }

    public void Destroy(string path)
    {
        using (var file = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None))
        {
            file.Write(new byte[file.Length]);
            file.Flush(flushToDisk: true);
        }
        File.Delete(path);
    }
}
