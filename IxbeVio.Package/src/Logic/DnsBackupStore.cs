/*
 * Keeps the machine's original DNS settings on disk as JSON for as long as a join is in progress.
 * SavePending writes the snapshot before any DNS change and is the only member that throws; it
 * raises a ClientErrorException with DnsBackupFailed. Afterwards, exactly one of two calls ends
 * the pending state. After a restore, ClearPending deletes the file. After a successful join,
 * Complete moves it to the completed path. LoadPending and HasPending let the next start find a
 * run that never reached either call.
 */
using System.IO;
using System.Text.Json;

namespace IxbeVio.Package.Logic;

/// <summary>
/// Where the captured DNS lives between "we changed DNS" and "the join
/// succeeded". If the machine is switched off before the join finishes, the
/// pending file is what gets the user's old DNS back.
/// Writing it is the one step that may not fail quietly: without it nothing
/// is changed at all.
/// Atomic persistence of what the machine came with — the basis of a real rollback.
/// </summary>
public sealed class DnsBackupStore
{
    /// <summary>
    /// Used only when writing; LoadPending reads with default options.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private readonly string _pendingPath;
    private readonly string _completedPath;

    public DnsBackupStore(string pendingPath, string completedPath)
    {
        _pendingPath   = pendingPath;
        _completedPath = completedPath;
    }

    /// <summary>True until the completed join is cleared down. A session that
    /// starts and finds a pending file knows the last one never finished.</summary>
    public bool HasPending => File.Exists(_pendingPath);

    /// <summary>Save the <b>original</b> DNS only. Calling this again
    /// overwrites it.</summary>
    public void SavePending(DnsSnapshot snapshot)
    {
        // A backup that silently fails to persist also fails the promise that
        // partial state can be put back; the orchestrator must learn about it.
        try
        {
            string? directory = Path.GetDirectoryName(_pendingPath);
            // A bare file name gives an empty directory, so creation is skipped and the path is
            // used relative to the current directory.
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);
            string tmp = _pendingPath + ".tmp";   // write-then-rename so a cut power doesn't leave half a file
            File.WriteAllText(tmp, JsonSerializer.Serialize(snapshot, Json));
            // The rename replaces any earlier pending file, which is why a second SavePending
            // overwrites the first snapshot.
            File.Move(tmp, _pendingPath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Only these three exception kinds are wrapped; any other exception, such as one from
            // serialization, leaves unchanged.
            throw new ClientErrorException(ClientError.DnsBackupFailed, ex);
        }
    }

    /// <summary>What a previous run saved, for recovering one that was
    /// switched off before it could finish. Null if there is none, or the
    /// file is unreadable — a recovery that throws is no recovery.</summary>
    public DnsSnapshot? LoadPending()
    {
        // A backup that cannot be read is reported as "nothing to restore"; a
        // corrupt file is treated the same on purpose (never act on state that
        // fails to load).
        try
        {
            if (!File.Exists(_pendingPath)) return null;
            var loaded = JsonSerializer.Deserialize<DnsSnapshot>(File.ReadAllText(_pendingPath));
            // A file holding the JSON literal null, or an object without Interfaces, is treated as
            // no snapshot, so callers never receive a null interface list.
            return loaded is { Interfaces: not null } ? loaded : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Removes the saved original once it has been put back. Failure is
    /// ignored.
    /// </summary>
    public void ClearPending()
    {
        // Best effort by design: a join that succeeded must never be reported as
        // failed because its leftover backup could not be deleted afterwards.
        // File.Delete does not throw for a missing file, so calling this with nothing pending does
        // nothing.
        try { File.Delete(_pendingPath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public void Complete()
    {
        // Same rationale as ClearPending: the work is done, archival of the
        // backup is cosmetic and must not fail the run.
        try
        {
            // Moving rather than deleting keeps the snapshot as a receipt and makes HasPending
            // false; overwrite replaces the receipt of any earlier run.
            if (File.Exists(_pendingPath)) File.Move(_pendingPath, _completedPath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The join has already succeeded; failing to tidy the receipt must not undo it.
        }
    }
}
