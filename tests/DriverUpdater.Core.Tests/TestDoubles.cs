/*
 * Fakes of the searcher, installer, restore point service and system restore runner, plus a
 * progress recorder, let the service tests run without Windows. Each fake answers with values
 * fixed at construction: the searcher returns its list, the installer its result, the restore
 * point fake sequence 42 or a given exception, and the runner its result or exception. FakeRunner
 * keeps its own Calls list instead of the shared log.
 */
using DriverUpdater.Core.Models;
using DriverUpdater.Core.Services;

namespace DriverUpdater.Core.Tests;

/// <summary>
/// Test doubles for the Windows-only layers; the installer and restore points record their calls
/// in a shared log, so their order can be checked.
/// </summary>
internal sealed class FakeSearcher(IReadOnlyList<DriverUpdateInfo> updates) : IWindowsUpdateDriverSearcher
{
    public Task<IReadOnlyList<DriverUpdateInfo>> SearchAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(updates);
}

internal sealed class FakeInstaller(List<string> log, DriverInstallResult result) : IWindowsUpdateDriverInstaller
{
    public Task<DriverInstallResult> InstallAsync(string updateId, IProgress<InstallProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // The fake logs before returning and ignores progress and the token, so it sends no
        // install stage to a ProgressLog.
        log.Add("install " + updateId);
        return Task.FromResult(result);
    }
}

internal sealed class FakeRestorePoints(List<string> log, Exception? failure = null) : IRestorePointService
{
    private readonly List<RestorePointInfo> _made = [];

    public Task<RestorePointInfo> CreateRestorePointAsync(string description, CancellationToken cancellationToken = default)
    {
        // The call is logged before the failure is thrown, so a failed attempt still shows in the
        // log.
        log.Add("restore point " + description);
        if (failure is not null)
        {
            throw failure;
        }

        // Every created point gets 42, the number DriverServiceTests expects in the result.
        var point = new RestorePointInfo { SequenceNumber = 42, Description = description };
        _made.Add(point);
        return Task.FromResult(point);
    }

    /// <summary>
    /// This returns the _made list itself, so points created later show up in the same list.
    /// </summary>
    public Task<IReadOnlyList<RestorePointInfo>> GetRestorePointsAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<RestorePointInfo>>(_made);

    /// <summary>
    /// Calling this throws. No test that uses this fake restores a point.
    /// </summary>
    public Task RestoreToPointAsync(int sequenceNumber, CancellationToken cancellationToken = default)
        => throw new NotSupportedException();
}

internal sealed class FakeRunner(RestoreRunResult? result = null, Exception? failure = null) : ISystemRestoreRunner
{
    public List<int> Calls { get; } = [];

    public Task<RestoreRunResult> RunAsync(int sequenceNumber, CancellationToken cancellationToken = default)
    {
        // The number is recorded even when a failure follows. When no result was given, a default
        // RestoreRunResult is returned.
        Calls.Add(sequenceNumber);
        if (failure is not null)
        {
            throw failure;
        }

        return Task.FromResult(result ?? new RestoreRunResult());
    }
}

/// <summary>Records progress reports synchronously, unlike Progress&lt;T&gt;.</summary>
internal sealed class ProgressLog : IProgress<InstallProgress>
{
    public List<InstallStage> Stages { get; } = [];

    /// <summary>
    /// Only the stage of each report is kept.
    /// </summary>
    public void Report(InstallProgress value) => Stages.Add(value.Stage);
}
