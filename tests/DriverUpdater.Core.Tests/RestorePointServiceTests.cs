/*
 * Tests RestorePointService in two jobs: choosing which restore point undoes the last driver
 * change, and restoring to a point through an ISystemRestoreRunner. The choice is checked against
 * the points DriverService itself creates, so the description DriverService writes and the prefix
 * the finder matches must stay in step. The restore tests cover the argument check, exit-code
 * handling and how runner exceptions surface.
 */
using DriverUpdater.Core.Models;
using DriverUpdater.Core.Services;

namespace DriverUpdater.Core.Tests;

/// <summary>Job: roll back the last driver change by restoring the newest point this program made.</summary>
public class RestorePointServiceTests
{
    private const string Prefix = RestorePointService.DriverChangeDescriptionPrefix;

    [Fact]
    public void FindLatestDriverChangePoint_PicksTheHighestMatchingPoint()
    {
        // Point 12 has the highest number but its description lacks the prefix, and the null entry
        // must be skipped, so point 9 wins over point 3.
        var latest = new RestorePointInfo { SequenceNumber = 9, Description = Prefix + ": Realtek" };
        RestorePointInfo[] points =
        [
            new() { SequenceNumber = 3, Description = Prefix + ": Intel" },
            null!,
            latest,
            new() { SequenceNumber = 12, Description = "Windows Update" },
        ];

        Assert.Same(latest, RestorePointService.FindLatestDriverChangePoint(points));
        // When the only point does not match, the finder returns null rather than any point.
        Assert.Null(RestorePointService.FindLatestDriverChangePoint([points[3]]));
    }

    [Fact]
    public async Task FindLatestDriverChangePoint_FindsThePointDriverServiceMade()
    {
        var log = new List<string>();
        var restorePoints = new FakeRestorePoints(log);
        var service = new DriverService(new FakeSearcher([]), new FakeInstaller(log, new DriverInstallResult()), restorePoints);
        // The fake records the point the service makes, so listing afterwards returns exactly that
        // one.
        await service.InstallUpdateAsync(new DriverUpdateInfo { Title = "Intel Wi-Fi", UpdateId = "id-1" });

        // The window lists the points and picks one, as here.
        var points = await restorePoints.GetRestorePointsAsync();
        Assert.Same(points.Single(), RestorePointService.FindLatestDriverChangePoint(points));
    }

    [Fact]
    public async Task RestoreToPoint_NonPositiveNumberNeverReachesTheRunner()
    {
        var runner = new FakeRunner();

        // Zero counts as invalid, and the check happens before the runner is called.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => new RestorePointService(runner).RestoreToPointAsync(0));

        Assert.Empty(runner.Calls);
    }

    [Fact]
    public async Task RestoreToPoint_ZeroExitHandsTheNumberToTheRunner()
    {
        var runner = new FakeRunner(new RestoreRunResult { ExitCode = 0 });

        await new RestorePointService(runner).RestoreToPointAsync(7);

        // Exit code 0 means success: no exception is thrown, and the runner gets the number
        // unchanged.
        Assert.Equal([7], runner.Calls);
    }

    /// <summary>
    /// Each row gives stderr, stdout and a fragment of the expected message. A missing point is
    /// recognised in stderr, and a disabled System Restore is recognised in stdout when stderr is
    /// blank. Access-denied text wins over missing-point text in stdout. Unknown text yields a
    /// message with exit code 5 and the raw stderr.
    /// </summary>
    [Theory]
    [InlineData("Restore point 7 does not exist.", "", "Tiklash nuqtasi topilmadi")]
    [InlineData(" ", "System Restore is disabled on this drive.", "Tizim tiklash (System Restore) o'chirilgan")]
    [InlineData("Access is denied.", "restore point does not exist", "administrator huquqi kerak")]
    [InlineData("Unexpected failure", "", "(xato kodi 5). Tafsilot: Unexpected failure")]
    public async Task RestoreToPoint_NonZeroExitExplainsTheRunnerText(string stderr, string stdout, string expected)
    {
        var runner = new FakeRunner(new RestoreRunResult { ExitCode = 5, StandardError = stderr, StandardOutput = stdout });

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => new RestorePointService(runner).RestoreToPointAsync(7));

        Assert.Contains(expected, ex.Message);
    }

    [Fact]
    public async Task RestoreToPoint_RunnerExceptions()
    {
        var own = new InvalidOperationException("powershell");
        var other = new IOException("pipe");

        // An InvalidOperationException from the runner is passed on as the same instance. Any
        // other exception type is wrapped in one, with the original as its inner exception.
        var passed = await Assert.ThrowsAsync<InvalidOperationException>(
            () => new RestorePointService(new FakeRunner(failure: own)).RestoreToPointAsync(7));
        var wrapped = await Assert.ThrowsAsync<InvalidOperationException>(
            () => new RestorePointService(new FakeRunner(failure: other)).RestoreToPointAsync(7));

        Assert.Same(own, passed);
        Assert.Same(other, wrapped.InnerException);
    }
}
