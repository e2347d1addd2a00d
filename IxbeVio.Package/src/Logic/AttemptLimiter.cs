/*
 * Counts failed join attempts in a small text file and blocks further attempts for LockDuration
 * once MaxFailures is reached. Each public member reloads the file, so the file holds the state
 * rather than the object, and every change goes back through Save. A missing file means a clean
 * start, while a missing or out-of-range line starts a lock. Read and write errors surface as
 * ClientErrorException with AttemptStateUnavailable.
 */
using System;
using System.Globalization;
using System.IO;

namespace IxbeVio.Package.Logic;

/// <summary>Local join-attempt accounting with a persistent lock.</summary>
public sealed class AttemptLimiter
{
    public static readonly TimeSpan LockDuration = TimeSpan.FromMinutes(15);
    public const int MaxFailures = 5;

    private readonly string _path;
    private readonly System.TimeProvider _time;

    public AttemptLimiter(string stateFile, System.TimeProvider? time = null)
    {
        _path = stateFile;
        _time = time ?? System.TimeProvider.System;
    }

    public int RemainingAttempts
    {
        get
        {
            var state = Load();
            // Example: two stored failures and no active lock leave 5 - 2 = 3 attempts.
            return IsLocked(state, out _) ? 0 : MaxFailures - state.Failures;
        }
    }

    public bool IsLocked(out TimeSpan remaining) => IsLocked(Load(), out remaining);

    public bool RecordFailure()
    {
        var state = Load();
        // A failure during an active lock is not counted and does not extend the lock.
        if (IsLocked(state, out _)) return true;
        var failures = state.Failures + 1;
        // Example: four stored failures plus this one reach 5, so the count resets to 0 and the
        // lock runs until now plus 15 minutes; once it expires, all five attempts are available
        // again.
        if (failures >= MaxFailures)
        {
            Save(new State(0, _time.GetUtcNow().Add(LockDuration)));
            return true;
        }
        Save(new State(failures, null));
        return false;
    }

    public void RecordSuccess() => Save(new State(0, null));

    private bool IsLocked(State state, out TimeSpan remaining)
    {
        remaining = TimeSpan.Zero;
        if (state.LockedUntil is not { } until) return false;
        var now = _time.GetUtcNow();
        // Once the stored end has passed, the lock lapses without any write; while it lasts,
        // remaining is capped, e.g. an end 40 minutes away reports 15 minutes and still returns
        // true.
        if (now >= until) return false;

        // The stored value is the only clock the gate relies on; a date set far
        // in the future must not hold the machine hostage.
        remaining = until - now > LockDuration ? LockDuration : until - now;
        return true;
    }

    private State Load()
    {
        string[] lines;
        try
        {
            if (!File.Exists(_path)) return new State(0, null);
            lines = File.ReadAllLines(_path);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            throw new ClientErrorException(ClientError.AttemptStateUnavailable, error);
        }

        // Invariant-culture numbers only, so the user's locale never changes
        // how the gate parses its state. Unknown lines are ignored.
        int? failures = null;
        long? lockedUntilUnix = null;
        foreach (var line in lines)
        {
            // Offset 9 is the length of "failures=" and offset 12 below is the length of
            // "lockedUntil="; NumberStyles.None rejects signs and whitespace, and a count of 5 or
            // more fails the range check.
            if (line.StartsWith("failures=", StringComparison.Ordinal) &&
                int.TryParse(line.AsSpan(9), NumberStyles.None, CultureInfo.InvariantCulture, out var failureValue) &&
                failureValue >= 0 && failureValue < MaxFailures)
            {
                failures = failureValue;
            }
            else if (line.StartsWith("lockedUntil=", StringComparison.Ordinal) &&
                     long.TryParse(line.AsSpan(12), NumberStyles.None, CultureInfo.InvariantCulture, out var lockValue))
            {
                lockedUntilUnix = lockValue;
            }
        }

        if (failures is not { } count || lockedUntilUnix is not { } seconds)
        {
            // Corrupt state must not become an unlimited-attempt door. Put the
            // machine straight in the lock.
            var locked = new State(0, _time.GetUtcNow().Add(LockDuration));
            Save(locked);
            return locked;
        }

        // 0 is the value Save writes when there is no lock.
        DateTimeOffset? until = seconds == 0 ? null : DateTimeOffset.FromUnixTimeSeconds(seconds);
        return new State(count, until);
    }

    private void Save(State state)
    {
        try
        {
            var directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            // Stored as whole Unix seconds, so the lock end loses its sub-second part.
            var seconds = state.LockedUntil?.ToUnixTimeSeconds() ?? 0;
            var content = string.Create(CultureInfo.InvariantCulture, $"failures={state.Failures}\nlockedUntil={seconds}\n");
            // The content goes to a sibling .tmp file first and is then moved over the state file,
            // so the state file is never the target of a partial write.
            var temporary = _path + ".tmp";
            File.WriteAllText(temporary, content);
            File.Move(temporary, _path, true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            throw new ClientErrorException(ClientError.AttemptStateUnavailable, error);
        }
    }

    private sealed record State(int Failures, DateTimeOffset? LockedUntil);
}
