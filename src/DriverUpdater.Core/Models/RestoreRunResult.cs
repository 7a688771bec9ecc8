namespace DriverUpdater.Core.Models;

/// <summary>
/// Tizimni tiklash jarayonini ishga tushirish natijasi.
/// </summary>
public sealed class RestoreRunResult
{
    /// <summary>
    /// Exit code of the restore process; its output streams are captured as text.
    /// </summary>
    public int ExitCode { get; init; }
    public string StandardOutput { get; init; } = string.Empty;
    public string StandardError { get; init; } = string.Empty;
}
