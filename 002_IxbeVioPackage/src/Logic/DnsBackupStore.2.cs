using System;
using System.IO;
using System.Text.Json;
using IxbeVio.Core;

namespace IxbeVio.Package.Logic;

/// <summary>Atomic persistence of what the machine came with — the basis of a real rollback.</summary>
public sealed class DnsBackupStore(string pendingPath, string completedPath)
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private readonly string _pendingPath = pendingPath;
    private readonly string _completedPath = completedPath;

    public bool HasPending => File.Exists(_pendingPath);

    public void SavePending(DnsSnapshot snapshot)
    {
        // A backup that silently fails to persist also fails the promise that
        // partial state can be put back; the orchestrator must learn about it.
        try
        {
            var directory = Path.GetDirectoryName(_pendingPath);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            var temporary = _pendingPath + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(snapshot, Json));
            File.Move(temporary, _pendingPath, true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            throw new ClientErrorException(ClientError.DnsBackupFailed, error);
        }
    }

    public DnsSnapshot? LoadPending()
    {
        // A backup that cannot be read is reported as "nothing to restore"; a
        // corrupt file is treated the same on purpose (never act on state that
        // fails to load).
        try
        {
            if (!File.Exists(_pendingPath)) return null;
            var snapshot = JsonSerializer.Deserialize<DnsSnapshot>(File.ReadAllText(_pendingPath));
            return snapshot is null || snapshot.Interfaces is null ? null : snapshot;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    public void ClearPending()
    {
        // Best effort by design: a join that succeeded must never be reported as
        // failed because its leftover backup could not be deleted afterwards.
        try { File.Delete(_pendingPath); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    public void Complete()
    {
        // Same rationale as ClearPending: the work is done, archival of the
        // backup is cosmetic and must not fail the run.
        try
        {
            if (File.Exists(_pendingPath)) File.Move(_pendingPath, _completedPath, true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }
}
