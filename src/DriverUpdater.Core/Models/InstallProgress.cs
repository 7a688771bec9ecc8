/*
 * Names the install stages and defines a progress message that pairs a stage with text and an
 * optional percentage, built by initializer or constructor.
 */
namespace DriverUpdater.Core.Models;

public enum InstallStage
{
    Preparing,
    CreatingRestorePoint,
    Downloading,
    Installing,
    Completed,
    Failed
}

/// <summary>
/// O'rnatish/yuklab olish jarayoni haqida progress xabari.
/// </summary>
public sealed class InstallProgress
{
    public InstallStage Stage { get; init; }
    public string Message { get; init; } = string.Empty;
    /// <summary>
    /// Null unless a percentage is supplied.
    /// </summary>
    public int? Percent { get; init; }

    public InstallProgress()
    {
    }

    public InstallProgress(InstallStage stage, string message, int? percent = null)
    {
        Stage = stage;
        Message = message;
        Percent = percent;
    }
}
