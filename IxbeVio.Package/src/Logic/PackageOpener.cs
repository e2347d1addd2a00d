using System.IO;
using System.Security.Cryptography;
using IxbeVio.Core;

namespace IxbeVio.Package.Logic;

/// <summary>
/// Two-phase package opening on top of <see cref="IxbeVioPackageReader"/>:
/// inspect (read + size + signature + expiry + used) then unlock (code + rate limiter).
/// Every failure is logged with a TD-1xx code only, never with payload, unlock code,
/// client secret or the work-file path.
/// </summary>
public sealed class PackageOpener
{
    /// <summary>Maximum package file size; bigger files are rejected without being read.</summary>
    public const long MaxFileBytes = 2 * 1024 * 1024;

    private readonly ECDsa _trustedKey;
    private readonly AttemptLimiter _limiter;
    private readonly UsedPackageRegistry _used;
    private readonly IJoinLog _log;
    private readonly TimeProvider _time;

    public PackageOpener(
        ECDsa trustedKey,
        AttemptLimiter limiter,
        UsedPackageRegistry used,
        IJoinLog log,
        TimeProvider? time = null)
    {
        _trustedKey = trustedKey;
        _limiter = limiter;
        _used = used;
        _log = log;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>
    /// Size check, read, integrity, expiry and used-package checks, in that order.
    /// </summary>
    public InspectedPackage Inspect(string path)
    {
        byte[] bytes;
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length > MaxFileBytes)
            {
                _log.Write(JoinStep.FileRejected, errorCode: ErrorCodes.Display(ClientError.FileUnreadable));
                throw new ClientErrorException(ClientError.FileUnreadable);
            }
            bytes = File.ReadAllBytes(path);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            _log.Write(JoinStep.FileRejected, errorCode: ErrorCodes.Display(ClientError.FileUnreadable));
            throw new ClientErrorException(ClientError.FileUnreadable, exception);
        }

        return Inspect(bytes);
    }

    /// <summary>In-memory overload; applies the size, integrity, expiry and used checks.</summary>
    public InspectedPackage Inspect(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);

        if (bytes.Length > MaxFileBytes)
        {
            _log.Write(JoinStep.FileRejected, errorCode: ErrorCodes.Display(ClientError.FileUnreadable));
            throw new ClientErrorException(ClientError.FileUnreadable);
        }

        IxbeVioPackageInfo info;
        try
        {
            info = IxbeVioPackageReader.VerifyAndInspect(bytes, _trustedKey);
        }
        catch (IxbeVioPackageException exception)
        {
            _log.Write(JoinStep.FileRejected, errorCode: exception.DisplayCode);
            throw;
        }

        if (info.IsExpiredAt(_time.GetUtcNow()))
        {
            var expired = new IxbeVioPackageException(IxbeVioError.Expired, "Package has expired.", null);
            _log.Write(JoinStep.PackageRejected, info.PackageId, expired.DisplayCode);
            throw expired;
        }

        if (_used.Contains(info.PackageId))
        {
            _log.Write(JoinStep.PackageRejected, info.PackageId, ErrorCodes.Display(ClientError.PackageAlreadyUsed));
            throw new ClientErrorException(ClientError.PackageAlreadyUsed);
        }

        _log.Write(JoinStep.PackageSelected, info.PackageId);
        return new InspectedPackage((byte[])bytes.Clone(), info);
    }

    /// <summary>
    /// Opens the payload with the unlock code. A wrong code bumps the rate limiter: TD-106
    /// until the lock, then TD-122. A locked limiter short-circuits to TD-122 before the code
    /// is tried; success resets the counter.
    /// </summary>
    public IxbeVioPayload Unlock(InspectedPackage package, string unlockCode)
    {
        ArgumentNullException.ThrowIfNull(package);

        if (_limiter.IsLocked(out _))
        {
            _log.Write(JoinStep.UnlockLocked, package.Info.PackageId, ErrorCodes.Display(ClientError.TooManyAttempts));
            throw new ClientErrorException(ClientError.TooManyAttempts);
        }

        IxbeVioPayload payload;
        try
        {
            payload = IxbeVioPackageReader.Open(package.Bytes, unlockCode, _trustedKey, _time.GetUtcNow());
        }
        catch (IxbeVioPackageException exception) when (exception.Error == IxbeVioError.WrongCode)
        {
            var locked = _limiter.RecordFailure();
            _log.Write(
                locked ? JoinStep.UnlockLockedAfterAttempts : JoinStep.UnlockFailed,
                package.Info.PackageId,
                exception.DisplayCode);
            if (locked)
            {
                throw new ClientErrorException(ClientError.TooManyAttempts, exception);
            }
            throw;
        }
        catch (IxbeVioPackageException exception)
        {
            _log.Write(JoinStep.UnlockFailed, package.Info.PackageId, exception.DisplayCode);
            throw;
        }

        _limiter.RecordSuccess();
        _log.Write(JoinStep.PackageOpened, package.Info.PackageId);
        return payload;
    }
}
