using DriverUpdater.Core.Models;

namespace DriverUpdater.Core.Services;

/// <summary>
/// Tanlangan tiklash nuqtasiga tizimni qaytarish jarayonini ishga tushiradi.
/// </summary>
public interface ISystemRestoreRunner
{
    /// <summary>
    /// Exit code and output are returned rather than thrown.
    /// </summary>
    Task<RestoreRunResult> RunAsync(
        int sequenceNumber,
        CancellationToken cancellationToken = default);
}
