/*
 * Exercises DriverService through fakes. Checking returns the searcher's updates, which the test
 * wraps in DriverUpdateItem rows for display. Installing must log a restore point before the
 * installer runs. The fake installer and the fake restore points append to the same _log list, so
 * a test can read the order of their calls from it, while ProgressLog collects the stages the
 * service reports.
 */
using DriverUpdater.App.Models;
using DriverUpdater.Core.Models;
using DriverUpdater.Core.Services;

namespace DriverUpdater.Core.Tests;

/// <summary>Jobs: check for updates, and install a ticked update behind a restore point.</summary>
public class DriverServiceTests
{
    /// <summary>
    /// Both fakes built in CreateService share this list. xUnit makes a new class instance per
    /// test, so each test starts with an empty log.
    /// </summary>
    private readonly List<string> _log = [];

    /// <summary>
    /// The installer always succeeds, with a reboot and the message "ok". Passing
    /// restorePointFailure makes the fake restore point step log its call and then throw that
    /// exception.
    /// </summary>
    private DriverService CreateService(Exception? restorePointFailure = null, IReadOnlyList<DriverUpdateInfo>? updates = null)
        => new(
            new FakeSearcher(updates ?? []),
            new FakeInstaller(_log, new DriverInstallResult { Success = true, RebootRequired = true, Message = "ok" }),
            new FakeRestorePoints(_log, restorePointFailure));

    private static DriverUpdateInfo Update(long size = 0)
        => new() { Title = "Intel Wi-Fi", UpdateId = "id-1", Publisher = "Intel", SizeInBytes = size };

    [Fact]
    public async Task CheckForUpdates_RowsShowTheSearcherUpdates()
    {
        // The sizes cover zero, 1572864 bytes (1.5 × 1024 × 1024, so 1.5 MB) and 2048 × 1024⁴
        // bytes, which the test expects to stay as 2048 TB.
        var service = CreateService(updates: [Update(0), Update(1572864), Update(2048L * 1024 * 1024 * 1024 * 1024)]);

        var rows = (await service.CheckForUpdatesAsync()).Select(u => new DriverUpdateItem(u)).ToList();

        Assert.Equal("Intel Wi-Fi", rows[0].Title);
        Assert.Equal("Intel", rows[0].Publisher);
        Assert.Equal("—", rows[0].SizeDisplay);
        // The expected text is formatted under the current culture, so it follows that culture's
        // decimal separator.
        Assert.Equal($"{1.5:0.#} MB", rows[1].SizeDisplay);
        Assert.Equal("2048 TB", rows[2].SizeDisplay);
    }

    [Fact]
    public void UpdateRow_IsSelectedNotifiesOnlyOnRealChange()
    {
        var row = new DriverUpdateItem(Update());
        var changed = new List<string?>();
        row.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        row.IsSelected = true;
        // The second set repeats the same value, so only one notification may be recorded.
        row.IsSelected = true;

        Assert.Equal([nameof(DriverUpdateItem.IsSelected)], changed);
    }

    [Fact]
    public async Task InstallUpdate_MakesTheRestorePointBeforeInstalling()
    {
        var progress = new ProgressLog();

        var result = await CreateService().InstallUpdateAsync(Update(), progress);

        // The log order proves the restore point comes first. Its description is the prefix, then
        // a colon, then the update title.
        Assert.Equal(["restore point " + RestorePointService.DriverChangeDescriptionPrefix + ": Intel Wi-Fi", "install id-1"], _log);
        Assert.True(result.Success);
        Assert.True(result.RebootRequired);
        Assert.Equal("ok", result.Message);
        // 42 is the sequence number the fake restore point service hands back.
        Assert.Equal(42, result.RestorePointSequenceNumber);
        // The fake installer reports nothing, so these are the only stages the service itself
        // reports on success.
        Assert.Equal([InstallStage.Preparing, InstallStage.CreatingRestorePoint], progress.Stages);
    }

    [Fact]
    public async Task InstallUpdate_RestorePointFailureStopsTheInstall()
    {
        var failure = new IOException("WMI");
        var progress = new ProgressLog();

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(
            () => CreateService(failure).InstallUpdateAsync(Update(), progress));

        // The service wraps the IOException rather than passing it on, and the install is never
        // attempted.
        Assert.Same(failure, ex.InnerException);
        Assert.DoesNotContain(_log, call => call.StartsWith("install"));
        Assert.Equal(InstallStage.Failed, progress.Stages[^1]);
    }

    [Fact]
    public async Task InstallUpdate_CancelledRestorePointIsNotReportedAsFailure()
    {
        var progress = new ProgressLog();

        // Cancellation must surface unwrapped and must not be recorded as a Failed stage.
        await Assert.ThrowsAsync<OperationCanceledException>(
            () => CreateService(new OperationCanceledException()).InstallUpdateAsync(Update(), progress));

        Assert.DoesNotContain(InstallStage.Failed, progress.Stages);
        Assert.DoesNotContain(_log, call => call.StartsWith("install"));
    }

    [Fact]
    public async Task InstallUpdate_BlankUpdateIdIsRejectedBeforeAnyRestorePoint()
    {
        // A whitespace-only UpdateId is rejected before the restore point step logs anything. No
        // progress sink is passed here.
        await Assert.ThrowsAsync<ArgumentException>(
            () => CreateService().InstallUpdateAsync(new DriverUpdateInfo { Title = "x", UpdateId = " " }));

        Assert.Empty(_log);
    }
}
