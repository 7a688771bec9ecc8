namespace DriverUpdater.Core.Models;

/// <summary>
/// Tizim tiklash nuqtasi haqida ma'lumot.
/// </summary>
public sealed class RestorePointInfo
{
    /// <summary>
    /// Identifies the point passed to RestoreToPointAsync.
    /// </summary>
    public int SequenceNumber { get; init; }
    public string Description { get; init; } = string.Empty;
    public DateTime CreationTime { get; init; }
}
