/*
 * Contract for listing installed drivers, checking for available updates and installing one
 * update; every call is asynchronous and cancellable, and installation can report progress.
 */
using DriverUpdater.Core.Models;

namespace DriverUpdater.Core.Services;

/// <summary>
/// Drayverlar bilan ishlash uchun asosiy xizmat interfeysi.
/// </summary>
public interface IDriverService
{
    Task<IReadOnlyList<DriverInfo>> GetInstalledDriversAsync(
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<DriverUpdateInfo>> CheckForUpdatesAsync(
        CancellationToken cancellationToken = default);

    Task<DriverInstallResult> InstallUpdateAsync(
        DriverUpdateInfo update,
        IProgress<InstallProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
