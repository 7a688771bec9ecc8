/*
 * Finds one not-yet-installed driver update by its update ID through the Windows Update COM
 * automation objects, then downloads it if needed and installs it on a worker thread. InstallAsync
 * validates the ID and hands off to Install. Install opens a session and calls FindUpdate. It
 * wraps the match in a one-item collection, so that the downloader and the installer each act on
 * only that update. ThrowIfOperationFailed turns a non-success result code into an exception. The
 * Safe* helpers read late-bound COM properties and fall back to empty, zero or false when a read
 * fails.
 */
using System;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using DriverUpdater.Core.Models;

namespace DriverUpdater.Core.Services;

/// <summary>
/// Windows Update orqali qidirilgan drayverni COM IUpdateSession interfeysi
/// orqali topib, yuklab oladi va o'rnatadi.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsUpdateDriverInstaller : IWindowsUpdateDriverInstaller
{
    /// <summary>
    /// Limits the search to driver updates that are not installed, so an update that is already
    /// installed is never found and FindUpdate reports it as missing.
    /// </summary>
    private const string SearchCriteria = "IsInstalled=0 and Type='Driver'";

    public Task<DriverInstallResult> InstallAsync(
        string updateId,
        IProgress<InstallProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The check runs before Task.Run, so a blank ID throws straight from the call instead of
        // faulting the returned task.
        if (string.IsNullOrWhiteSpace(updateId))
        {
            throw new ArgumentException("UpdateID bo'sh bo'lishi mumkin emas.", nameof(updateId));
        }

        // A token that is already cancelled leaves the task cancelled without running Install.
        return Task.Run(() => Install(updateId, progress, cancellationToken), cancellationToken);
    }

    private static DriverInstallResult Install(
        string updateId,
        IProgress<InstallProgress>? progress,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // A missing ProgID throws here, outside the try, so it propagates unwrapped.
        Type sessionType = Type.GetTypeFromProgID("Microsoft.Update.Session")
            ?? throw new InvalidOperationException(
                "Windows Update xizmati (Microsoft.Update.Session) bu tizimda mavjud emas.");

        dynamic session;
        try
        {
            session = Activator.CreateInstance(sessionType)!;

            progress?.Report(new InstallProgress(InstallStage.Preparing, "Yangilanish Windows Update katalogida qidirilmoqda..."));
            dynamic update = FindUpdate(session, updateId, cancellationToken);

            // Faqat shu bitta yangilanishdan iborat kolleksiya yaratamiz.
            dynamic single = NewUpdateCollection();
            single.Add(update);

            cancellationToken.ThrowIfCancellationRequested();

            // A failed read counts as not downloaded, so the download is attempted rather than
            // skipped.
            if (!SafeBool(() => update.IsDownloaded))
            {
                progress?.Report(new InstallProgress(InstallStage.Downloading, "Yangilanish yuklab olinmoqda..."));

                dynamic downloader = session.CreateUpdateDownloader();
                downloader.Updates = single;
                // Download and Install are blocking calls, and the token is checked only between
                // steps. A cancellation during either call takes effect only after it returns.
                dynamic downloadResult = downloader.Download();
                ThrowIfOperationFailed(downloadResult, "Yuklab olish");
            }

            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(new InstallProgress(InstallStage.Installing, "Yangilanish o'rnatilmoqda..."));

            dynamic installer = session.CreateUpdateInstaller();
            installer.Updates = single;
            dynamic installResult = installer.Install();
            ThrowIfOperationFailed(installResult, "O'rnatish");

            // Missing or unreadable values fall back to false and an empty title, so a completed
            // install still returns success.
            bool rebootRequired = SafeBool(() => installResult.RebootRequired);
            string title = SafeString(() => update.Title);

            progress?.Report(new InstallProgress(
                InstallStage.Completed,
                rebootRequired
                    ? "O'rnatildi. O'zgarishlar to'liq kuchga kirishi uchun kompyuterni qayta ishga tushiring."
                    : "O'rnatildi.",
                100));

            return new DriverInstallResult
            {
                Success = true,
                RebootRequired = rebootRequired,
                Message = string.IsNullOrEmpty(title)
                    ? "Yangilanish o'rnatildi."
                    : $"'{title}' o'rnatildi."
            };
        }
        catch (OperationCanceledException)
        {
            // Cancellation and this class's own InvalidOperationException messages pass through
            // unchanged. Only other failures, such as COM or binder errors, are wrapped with the
            // general hint below.
            throw;
        }
        catch (InvalidOperationException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                "Drayver yangilanishini o'rnatishda xatolik yuz berdi. " +
                "Internet aloqasi va Windows Update xizmati ishlayotganiga, ilova administrator huquqi bilan " +
                "ishga tushirilganiga ishonch hosil qiling.",
                ex);
        }
    }

    private static dynamic FindUpdate(dynamic session, string updateId, CancellationToken cancellationToken)
    {
        dynamic searcher = session.CreateUpdateSearcher();

        // Onlayn qidiruvni majburiy yoqamiz.
        try
        {
            // Some searcher implementations may reject this property, so a failure here is
            // swallowed and the search runs with its default setting.
            searcher.Online = true;
        }
        catch
        {
            // Bu xususiyatni o'rnatib bo'lmasa, e'tiborsiz qoldiriladi.
        }

        dynamic searchResult = searcher.Search(SearchCriteria);
        dynamic updates = searchResult.Updates;

        int count = updates.Count;
        for (int i = 0; i < count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The COM collection is indexed from zero to Count minus one.
            dynamic candidate = updates.Item(i);

            // An unreadable ID becomes an empty string, which never equals the non-blank updateId,
            // so that candidate is skipped. The first case-insensitive match wins.
            bool matches = string.Equals(
                SafeString(() => candidate.Identity.UpdateID),
                updateId,
                StringComparison.OrdinalIgnoreCase);

            if (matches)
            {
                return candidate;
            }
        }

        throw new InvalidOperationException(
            "Tanlangan yangilanish Windows Update katalogida topilmadi. U allaqachon o'rnatilgan yoki mavjud emas bo'lishi mumkin. " +
            "Ro'yxatni yangilab qayta urinib ko'ring.");
    }

    private static dynamic NewUpdateCollection()
    {
        Type collType = Type.GetTypeFromProgID("Microsoft.Update.UpdateColl")
            ?? throw new InvalidOperationException(
                "Windows Update komponenti (Microsoft.Update.UpdateColl) bu tizimda mavjud emas.");

        return Activator.CreateInstance(collType)!;
    }

    private static void ThrowIfOperationFailed(dynamic result, string operationName)
    {
        // If ResultCode cannot be read, it becomes 0, which is not the success code, so the error
        // is reported as an unknown state with code 0.
        int resultCode = (int)SafeLong(() => result.ResultCode);

        const int OperationSucceeded = 2;
        if (resultCode == OperationSucceeded)
        {
            return;
        }

        // The long is truncated to int, and X8 prints its two's-complement bits. For example, -1
        // appears as FFFFFFFF.
        int hResult = (int)SafeLong(() => result.HResult);
        string codeDescription = resultCode switch
        {
            3 => "qisman bajarildi (ba'zi qismlar o'rnatilmadi)",
            4 => "muvaffaqiyatsiz tugadi",
            5 => "bekor qilindi",
            _ => $"noma'lum holat (kod {resultCode})"
        };

        throw new InvalidOperationException(
            $"{operationName} {codeDescription}. (HRESULT: 0x{hResult:X8})");
    }

    private static string SafeString(Func<object?> getter)
    {
        try
        {
            // Null results and exceptions from the getter both become an empty string, and
            // non-null text is trimmed.
            return getter()?.ToString()?.Trim() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    private static long SafeLong(Func<object?> getter)
    {
        try
        {
            object? value = getter();
            // Values that Convert.ToInt64 cannot handle throw and land in the catch, which returns
            // 0.
            return value is null ? 0L : Convert.ToInt64(value);
        }
        catch
        {
            return 0L;
        }
    }

    private static bool SafeBool(Func<object?> getter)
    {
        try
        {
            object? value = getter();
            // Null gives false, and a value that cannot be converted throws into the catch, which
            // also returns false.
            return value is not null && Convert.ToBoolean(value);
        }
        catch
        {
            return false;
        }
    }
}
