using DriverUpdater.Core.Models;

namespace DriverUpdater.Core.Services;

/// <summary>
/// Windows Update darajasida mavjud (hali o'rnatilmagan) drayver yangilanishlarini izlaydi.
/// </summary>
public interface IWindowsUpdateDriverSearcher
{
    /// <summary>
    /// Returns only driver updates not yet installed.
    /// </summary>
    Task<IReadOnlyList<DriverUpdateInfo>> SearchAsync(
        CancellationToken cancellationToken = default);
}
