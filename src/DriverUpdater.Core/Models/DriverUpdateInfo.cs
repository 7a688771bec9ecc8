namespace DriverUpdater.Core.Models;

/// <summary>
/// Windows Update orqali topilgan drayver yangilanishi haqida ma'lumot.
/// </summary>
public sealed class DriverUpdateInfo
{
    /// <summary>
    /// Strings default to empty and never hold null.
    /// </summary>
    public string Title { get; init; } = string.Empty;
    public string UpdateId { get; init; } = string.Empty;
    public string Publisher { get; init; } = string.Empty;
    /// <summary>
    /// Comes from MaxDownloadSize; 0 when unknown.
    /// </summary>
    public long SizeInBytes { get; init; }
    public string Description { get; init; } = string.Empty;
}
