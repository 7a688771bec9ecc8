/*
 * Contract for creating, listing and returning to system restore points, each identified by the
 * sequence number that RestoreToPointAsync takes.
 */
using DriverUpdater.Core.Models;

namespace DriverUpdater.Core.Services;

/// <summary>
/// Windows tizim tiklash nuqtalarini boshqarish.
/// </summary>
public interface IRestorePointService
{
    Task<RestorePointInfo> CreateRestorePointAsync(
        string description,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<RestorePointInfo>> GetRestorePointsAsync(
        CancellationToken cancellationToken = default);

    Task RestoreToPointAsync(
        int sequenceNumber,
        CancellationToken cancellationToken = default);
}
