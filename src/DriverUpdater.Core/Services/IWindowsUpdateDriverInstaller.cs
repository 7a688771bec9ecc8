using DriverUpdater.Core.Models;

namespace DriverUpdater.Core.Services;

/// <summary>
/// Windows Update API orqali drayver yangilanishini yuklab olib o'rnatadi.
/// </summary>
public interface IWindowsUpdateDriverInstaller
{
    /// <summary>
    /// updateId matches DriverUpdateInfo.UpdateId; progress may be null.
    /// </summary>
    Task<DriverInstallResult> InstallAsync(
        string updateId,
        IProgress<InstallProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
