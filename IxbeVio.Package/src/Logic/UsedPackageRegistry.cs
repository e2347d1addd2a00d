/*
 * Records which package ids have been applied on this computer in a plain text file at the given
 * path, one hyphenated GUID per line. MarkUsed appends a line and Contains scans every line.
 */
using System;
using System.IO;

namespace IxbeVio.Package.Logic;

public sealed class UsedPackageRegistry(string path)
{
    private readonly string _path = path;

    public bool Contains(Guid packageId)
    {
        try
        {
            // No file yet means no package has been used, so this is not treated as an error.
            if (!File.Exists(_path))
            {
                return false;
            }

            foreach (var line in File.ReadLines(_path))
            {
                // Each line is trimmed, and any line that is not a "D"-format GUID is skipped
                // rather than failing the lookup.
                if (Guid.TryParseExact(line.Trim(), "D", out var id) && id == packageId)
                {
                    return true;
                }
            }

            return false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new ClientErrorException(ClientError.FileUnreadable, ex);
        }
    }

    public void MarkUsed(Guid packageId)
    {
        try
        {
            var directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // There is no duplicate check: marking the same id twice writes two lines, and
            // Contains still simply finds it.
            File.AppendAllText(_path, packageId.ToString("D") + Environment.NewLine);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new ClientErrorException(ClientError.MarkUsedFailed, ex);
        }
    }
}
