using System.Diagnostics;
using System.Runtime.Versioning;
using DriverUpdater.Core.Models;

namespace DriverUpdater.Core.Services;

/// <summary>
/// <see cref="ISystemRestoreRunner"/> ning standart amalga oshirilishi: <c>Restore-Computer</c>
/// buyrug'ini <c>powershell.exe</c> orqali ishga tushiradi.
///
/// Buyruq tasdiqlash so'ramasdan (<c>-Confirm:$false</c>) bajariladi; natija (exit code, stdout,
/// stderr) chaqiruvchiga qaytariladi.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class PowerShellSystemRestoreRunner : ISystemRestoreRunner
{
    /// <summary>PowerShell ijrochisi fayli — Windows'ning o'rnatilgan vositasi.</summary>
    private const string PowerShellExecutable = "powershell.exe";

    /// <inheritdoc/>
    /// <remarks>
    /// <c>powershell.exe -NoProfile -NonInteractive -ExecutionPolicy Bypass -Command "Restore-Computer -RestorePoint &lt;N&gt; -Confirm:$false"</c>.
    /// </remarks>
    public async Task<RestoreRunResult> RunAsync(int sequenceNumber, CancellationToken cancellationToken = default)
    {
        // A token that is already cancelled stops the run before any process starts.
        cancellationToken.ThrowIfCancellationRequested();

        var startInfo = new ProcessStartInfo
        {
            FileName = PowerShellExecutable,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };

        // Argumentlar alohida ro'yxat sifatida beriladi — escaping'ni ProcessStartInfo o'zi bajaradi.
        startInfo.ArgumentList.Add("-NoProfile");
        startInfo.ArgumentList.Add("-NonInteractive");
        startInfo.ArgumentList.Add("-ExecutionPolicy");
        startInfo.ArgumentList.Add("Bypass");
        startInfo.ArgumentList.Add("-Command");
        // The sequence number is an int, so only digits and a minus sign can reach the command
        // text. -Confirm:$false stops the cmdlet from prompting, because with -NonInteractive a
        // prompt would fail.
        startInfo.ArgumentList.Add($"Restore-Computer -RestorePoint {sequenceNumber} -Confirm:$false");

        using var process = new Process { StartInfo = startInfo };

        try
        {
            process.Start();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("'powershell.exe' ishga tushirilmadi. Windows PowerShell topilmadi.", ex);
        }

        // Both streams are read at the same time, so a full pipe cannot block PowerShell.
        var stdoutTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var stderrTask = process.StandardError.ReadToEndAsync(cancellationToken);

        await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);

        var stdout = await stdoutTask.ConfigureAwait(false);
        var stderr = await stderrTask.ConfigureAwait(false);

        // A non-zero exit code is returned rather than thrown. The caller decides what counts as a
        // failure.
        return new RestoreRunResult
        {
            ExitCode = process.ExitCode,
            StandardOutput = stdout,
            StandardError = stderr,
        };
    }
}
