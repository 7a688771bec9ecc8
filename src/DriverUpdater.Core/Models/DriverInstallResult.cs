/*
 * Immutable outcome of one driver install: success, reboot need, a message and a restore point
 * sequence number.
 */
namespace DriverUpdater.Core.Models;

/// <summary>
/// Drayver yangilanishini o'rnatish natijasi.
/// </summary>
public sealed class DriverInstallResult
{
    public bool Success { get; init; }
    public bool RebootRequired { get; init; }
    public string Message { get; init; } = string.Empty;
    public int RestorePointSequenceNumber { get; init; }
}
