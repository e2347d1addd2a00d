/*
 * Appends one line per join step to a text file. Each line holds a culture-independent UTC
 * timestamp, the step, an optional TD-1xx code and an optional package id. A malformed code throws
 * before anything is formatted. Rollover, directory creation and the append happen under one lock,
 * and I/O or access errors are swallowed.
 */
using System.Globalization;
using System.IO;
using System.Text;

namespace IxbeVio.Package.Logic;

/// <summary>
/// The join log, on disk.
///
/// Its own type because a log has three rules that are easy to break one at a
/// time — only TD-1xx codes, a rollover past <see cref="MaxBytes"/>, and never
/// failing a join over an I/O error — and must be testable without running a
/// join.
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
    /// <remarks>
    /// 1 MiB, that is 1,048,576 bytes.
    /// </remarks>
    public const long MaxBytes = 1 * 1024 * 1024;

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
        // A caller error, so unlike I/O failures it is thrown rather than swallowed.
        if (errorCode != null && !IsErrorCode(errorCode))
            throw new ArgumentException("Only TD-1xx codes may be logged.", nameof(errorCode));

        var sb = new StringBuilder();
        sb.Append(_time.GetUtcNow().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture));
        sb.Append(' ').Append(step);
        if (errorCode != null) sb.Append(' ').Append(errorCode);
        if (packageId is { } id) sb.Append(" pachet=").Append(id.ToString("D"));
        sb.Append(Environment.NewLine);

        lock (_gate)
        {
            try
            {
                string? directory = Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(directory))
                    Directory.CreateDirectory(directory);
                var info = new FileInfo(_path);
                // The size is checked before appending, so the file can pass MaxBytes by one line.
                // Only one older file is kept, and the rename overwrites any previous ".1".
                if (info.Exists && info.Length > MaxBytes)
                    File.Move(_path, _path + ".1", overwrite: true);

                File.AppendAllText(_path, sb.ToString(), Encoding.UTF8);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>True if <paramref name="code"/> is a TD-1xx client code.</summary>
    /// <remarks>
    /// "TD-101" passes; "TD-1a1", "TD-200" and the seven-character "TD-1001" fail.
    /// </remarks>
    internal static bool IsErrorCode(string code) =>
        code.Length == 6 && code.StartsWith("TD-1", StringComparison.Ordinal)
        && char.IsAsciiDigit(code[4]) && char.IsAsciiDigit(code[5]);
}
