/*
 * Searches Windows Update through late-bound COM for driver updates that are not yet installed,
 * and maps each one to a DriverUpdateInfo. SearchAsync runs the blocking search on a thread-pool
 * task. Every property read is guarded, so a failing COM property yields empty or zero rather than
 * aborting the search.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using DriverUpdater.Core.Models;

namespace DriverUpdater.Core.Services;

/// <summary>
/// Windows Update darajasida mavjud (hali o'rnatilmagan) drayver yangilanishlarini izlaydi.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsUpdateDriverSearcher : IWindowsUpdateDriverSearcher
{
    /// <summary>
    /// Windows Update query: updates of type Driver whose IsInstalled flag is 0.
    /// </summary>
    private const string SearchCriteria = "IsInstalled=0 and Type='Driver'";

    /// <summary>
    /// The token also goes to Task.Run, so a token that is already cancelled gives a cancelled task
    /// without starting Search.
    /// </summary>
    public Task<IReadOnlyList<DriverUpdateInfo>> SearchAsync(
        CancellationToken cancellationToken = default)
        => Task.Run(() => Search(cancellationToken), cancellationToken);

    private static IReadOnlyList<DriverUpdateInfo> Search(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // A null result means the ProgID isn't registered; this throw sits outside the try, so it
        // keeps its own message.
        var sessionType = Type.GetTypeFromProgID("Microsoft.Update.Session");
        if (sessionType is null)
        {
            throw new InvalidOperationException(
                "Windows Update xizmati (Microsoft.Update.Session) bu tizimda mavjud emas.");
        }

        try
        {
            dynamic session = Activator.CreateInstance(sessionType)!;
            dynamic searcher = session.CreateUpdateSearcher();

            // Setting Online may throw; the failure is ignored and the search runs with the
            // searcher's default mode.
            try
            {
                searcher.Online = true;
            }
            catch
            {
                // Online rejim majburiy emas — sozlanmagan muhitlarda yengil holatda davom etamiz.
            }

            dynamic searchResult = searcher.Search(SearchCriteria);
            dynamic updates = searchResult.Updates;

            int count = updates.Count;
            var list = new List<DriverUpdateInfo>(count);
            for (int i = 0; i < count; i++)
            {
                // Cancellation is checked between items, not during the blocking Search call.
                cancellationToken.ThrowIfCancellationRequested();
                object update = updates.Item(i);
                list.Add(MapUpdate(update));
            }

            return list;
        }
        catch (OperationCanceledException)
        {
            // Rethrown unchanged so that callers see a cancellation, not the wrapped error below.
            throw;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                "Windows Update orqali drayver yangilanishlarini tekshirishda xatolik yuz berdi. " +
                "Internet aloqasi va Windows Update xizmati ishlayotganiga ishonch hosil qiling.", ex);
        }
    }

    /// <summary>
    /// Publisher prefers DriverManufacturer and falls back to DriverProvider when the first is
    /// blank.
    /// </summary>
    private static DriverUpdateInfo MapUpdate(object update)
        => new()
        {
            Title = SafeString(() => ((dynamic)update).Title),
            UpdateId = SafeString(() => ((dynamic)update).Identity.UpdateID),
            Publisher = FirstNonEmpty(
                SafeString(() => ((dynamic)update).DriverManufacturer),
                SafeString(() => ((dynamic)update).DriverProvider)),
            SizeInBytes = SafeLong(() => ((dynamic)update).MaxDownloadSize),
            Description = SafeString(() => ((dynamic)update).Description),
        };

    /// <summary>
    /// Returns the trimmed text, or empty when the getter throws or yields null.
    /// </summary>
    private static string SafeString(Func<object?> getter)
    {
        try
        {
            var value = getter();
            return value?.ToString()?.Trim() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Uses the invariant culture; a null value, a failing getter or an unconvertible value gives
    /// 0.
    /// </summary>
    private static long SafeLong(Func<object?> getter)
    {
        try
        {
            object? value = getter();
            return value is null ? 0L : Convert.ToInt64(value, CultureInfo.InvariantCulture);
        }
        catch
        {
            return 0L;
        }
    }

    /// <summary>
    /// Returns the first value that isn't blank, e.g. ("  ", "Vendor") gives "Vendor"; returns
    /// empty if none qualifies.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
        => Array.Find(values, v => !string.IsNullOrWhiteSpace(v)) ?? string.Empty;
}
