using System.Globalization;
using System.Text;

namespace IxbeVio.Package.Logic;

/// <summary>
/// Plain-UTF-8 append-only log. Never creates temp files.
/// Rotates once the file passes 1 MiB: join.log is renamed to join.log.1 (replaced if present).
/// </summary>
/// <remarks>
/// I/O failures are swallowed on purpose: logging is diagnostic, and a locked log file must never
/// fail or abort an enrollment.
/// </remarks>
public sealed class FileJoinLog : IJoinLog
{
    /// <summary>Size at which the log is rotated.</summary>
    public const long MaxBytes = 1024 * 1024;

    private readonly string _path;
    private readonly TimeProvider _time;
    private readonly object _gate = new();

    public FileJoinLog(string path, TimeProvider? time = null)
    {
        _path = path;
        _time = time ?? TimeProvider.System;
    }

    public void Write(JoinStep step, Guid? packageId = null, string? errorCode = null)
    {
        if (errorCode is not null && !IsErrorCode(errorCode))
        {
            throw new ArgumentException("Only TD-1xx codes may be logged.", nameof(errorCode));
        }

        var line = new StringBuilder();
        line.Append(_time.GetUtcNow().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture));
        line.Append(' ').Append(step);
        if (errorCode is not null)
        {
            line.Append(' ').Append(errorCode);
        }
        if (packageId is { } id)
        {
            line.Append(" pachet=").Append(id.ToString("D"));
        }
        line.Append(Environment.NewLine);

        lock (_gate)
        {
            try
            {
                var directory = Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                var info = new FileInfo(_path);
                if (info.Exists && info.Length > MaxBytes)
                {
                    File.Move(_path, _path + ".1", overwrite: true);
                }

                File.AppendAllText(_path, line.ToString(), Encoding.UTF8);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>True if <paramref name="code"/> is a TD-1xx client code.</summary>
    internal static bool IsErrorCode(string code) =>
        code.Length == 6
        && code.StartsWith("TD-1", StringComparison.Ordinal)
        && char.IsAsciiDigit(code[4])
        && char.IsAsciiDigit(code[5]);
}
