/*
 * Immutable description of one installed driver, filled once through init properties; every string
 * property except PublishedInfName defaults to empty rather than null.
 */
namespace DriverUpdater.Core.Models;

/// <summary>
/// Tizimda o'rnatilgan bitta drayver haqida ma'lumot.
/// </summary>
public sealed class DriverInfo
{
    public string Name { get; init; } = string.Empty;
    public string Provider { get; init; } = string.Empty;
    public string ClassName { get; init; } = string.Empty;
    public string ClassGuid { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    public DateTime? InstalledOn { get; init; }
    public string SignerName { get; init; } = string.Empty;
    /// <summary>
    /// Unlike the other strings, this one can be null.
    /// </summary>
    public string? PublishedInfName { get; init; }
}
