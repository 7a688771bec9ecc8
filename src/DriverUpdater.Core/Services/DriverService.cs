using System.Diagnostics;
using DriverUpdater.Core.Models;

namespace DriverUpdater.Core.Services;

/// <summary>
/// <see cref="IDriverService"/> interfeysining amalga oshirilishi.
///
/// Bu sinf drayverlarni boshqarishning ikki mustaqil qatlamini ajratadi:
/// <list type="bullet">
///   <item><description>
///     <b>Mahalliy qatlam</b> — o'rnatilgan drayverlar <see cref="GetInstalledDriversAsync"/> orqali
///     <c>pnputil /enum-drivers</c> (read-only) buyrug'i bilan olinadi. Bu
///     ma'lumot <b>internet talab qilmaydi</b>.
///   </description></item>
///   <item><description>
///     <b>Tarmoq qatlami</b> — yangilanishlarni tekshirish va o'rnatish faqat
///     <see cref="IWindowsUpdateDriverSearcher"/> / <see cref="IWindowsUpdateDriverInstaller"/>
///     orqali bajariladi.
///   </description></item>
/// </list>
/// O'rnatishdan oldin har doim <see cref="IRestorePointService"/> orqali tizim tiklash nuqtasi yaratiladi.
/// </summary>
public sealed class DriverService : IDriverService
{
    /// <summary>Mahalliy drayver ro'yxatini olish uchun ishlatiladigan drayver vositasi: <c>pnputil.exe</c>.</summary>
    private const string PnpUtilExecutable = "pnputil.exe";

    private readonly IWindowsUpdateDriverSearcher _updateSearcher;
    private readonly IWindowsUpdateDriverInstaller _updateInstaller;
    private readonly IRestorePointService _restorePointService;

    /// <summary>Standart sozlashlar bilan <see cref="DriverService"/> yaratadi.</summary>
    public DriverService()
        : this(new WindowsUpdateDriverSearcher(), new WindowsUpdateDriverInstaller(), new RestorePointService())
    {
    }

    /// <summary>Sinov (test) uchun: qidiruv, o'rnatish va tiklash nuqtasi qatlamlari inject qilinadi.</summary>
    public DriverService(IWindowsUpdateDriverSearcher updateSearcher, IWindowsUpdateDriverInstaller updateInstaller, IRestorePointService restorePointService)
    {
        _updateSearcher = updateSearcher ?? throw new ArgumentNullException(nameof(updateSearcher));
        _updateInstaller = updateInstaller ?? throw new ArgumentNullException(nameof(updateInstaller));
        _restorePointService = restorePointService ?? throw new ArgumentNullException(nameof(restorePointService));
    }

    /// <inheritdoc/>
    /// <remarks>Bu usul faqat mahalliy <c>pnputil /enum-drivers</c>ni chaqiradi — read-only, internet kerak emas.</remarks>
    public async Task<IReadOnlyList<DriverInfo>> GetInstalledDriversAsync(CancellationToken cancellationToken = default)
    {
        var output = await RunPnpUtilAsync("/enum-drivers", cancellationToken).ConfigureAwait(false);
        return PnpUtilParser.ParseEnumDrivers(output);
    }

    /// <inheritdoc/>
    public Task<IReadOnlyList<DriverUpdateInfo>> CheckForUpdatesAsync(CancellationToken cancellationToken = default)
        => _updateSearcher.SearchAsync(cancellationToken);

    /// <inheritdoc/>
    public async Task<DriverInstallResult> InstallUpdateAsync(DriverUpdateInfo update, IProgress<InstallProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(update);

        // A null or whitespace UpdateId is rejected before any restore point is made, so a bad
        // argument never leaves behind a restore point with no install after it.
        if (string.IsNullOrWhiteSpace(update.UpdateId))
        {
            throw new ArgumentException("Yangilanish identifikatori (UpdateID) bo'sh — o'rnatib bo'lmaydi.", nameof(update));
        }

        // Cancellation is checked before any progress report or system change, so a token that is
        // already cancelled leaves no trace at all.
        cancellationToken.ThrowIfCancellationRequested();

        progress?.Report(new InstallProgress(InstallStage.Preparing, "O'rnatishga tayyorlanmoqda..."));

        // 1-QADAM — TIZIM TIKLASH NUQTASI, o'rnatishdan AVVAL: tiklash nuqtasi yaratilmasa, hech
        // qanday o'zgarish bajarilMAYDI (o'rnatish umuman boshlanmaydi).
        progress?.Report(new InstallProgress(InstallStage.CreatingRestorePoint, "Tizim tiklash nuqtasi yaratilmoqda..."));

        RestorePointInfo restorePoint;
        try
        {
            // The description always starts with the literal that
            // RestorePointService.DriverChangeDescriptionPrefix holds, so the point can be found
            // again for rollback. Changing this text without changing that constant means rollback
            // can no longer find these points.
            var description = string.IsNullOrWhiteSpace(update.Title)
                ? "Drayver yangilanishidan oldin"
                : "Drayver yangilanishidan oldin: " + update.Title;
            // The installer is reached only when this call returns. Any failure here throws before
            // the install, so no driver change ever happens without a restore point.
            restorePoint = await _restorePointService.CreateRestorePointAsync(description, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown as it is, so callers can tell a user cancel apart from a
            // failure. It does not report the Failed stage.
            throw;
        }
        catch (Exception ex)
        {
            // The Failed stage is reported before the throw, so a progress UI shows why nothing
            // was installed.
            progress?.Report(new InstallProgress(InstallStage.Failed, "Tizim tiklash nuqtasi yaratilmadi — o'rnatish bekor qilindi."));
            // The original exception stays as the inner exception, and its message is appended.
            // For example, the administrator-rights message from RestorePointService reaches the
            // user.
            throw new InvalidOperationException(
                "Xavfsizlik uchun o'rnatishdan oldin tizim tiklash nuqtasi yaratilishi shart edi, lekin yaratib bo'lmadi. O'rnatish bekor qilindi. " + ex.Message, ex);
        }

        // 2-QADAM — faqat tiklash nuqtasi muvaffaqiyatli yaratilgach o'rnatiladi.
        var installResult = await _updateInstaller.InstallAsync(update.UpdateId, progress, cancellationToken).ConfigureAwait(false);

        // RestorePointSequenceNumber comes from the created point, which lets the caller offer a
        // rollback to it. When the point list could not be read afterwards, this value is the
        // default.
        return new DriverInstallResult
        {
            Success = installResult.Success,
            RebootRequired = installResult.RebootRequired,
            Message = installResult.Message,
            RestorePointSequenceNumber = restorePoint.SequenceNumber,
        };
    }

    /// <summary>
    /// <see cref="PnpUtilExecutable"/>ni ishga tushiradi va standart chiqishini qaytaradi.
    /// Read-only buyruq — drayver o'rnatilmaydi.
    /// </summary>
    private static async Task<string> RunPnpUtilAsync(string arguments, CancellationToken cancellationToken)
    {
        // The output is redirected and read as text, with no shell and no window, so the parser
        // gets the full pnputil output.
        var startInfo = new ProcessStartInfo
        {
            FileName = PnpUtilExecutable,
            Arguments = arguments,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };

        using var process = new Process { StartInfo = startInfo };

        try
        {
            process.Start();
        }
        catch (Exception ex)
        {
            // pnputil topilmasa — ma'lumotli xato
            throw new InvalidOperationException("'pnputil.exe' ishga tushirilmadi. Windows drayver vositasi topilmadi.", ex);
        }

        // Ikkala oqimni bir vaqtda o'qish — pnputil bloklanmaydi (deadlock yo'q)
        var stdoutTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
        // Both pipes are drained at once. If stderr were left unread, its buffer could fill and
        // block pnputil, and WaitForExitAsync would then never finish.
        var stderrTask = process.StandardError.ReadToEndAsync(cancellationToken);

        // When the token is cancelled, the wait throws, but the child process is not killed here.
        await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);

        // The reads are awaited only after the process exits, which is when both streams have hit
        // end of file.
        var stdout = await stdoutTask.ConfigureAwait(false);
        var stderr = await stderrTask.ConfigureAwait(false);

        // A non-zero exit throws instead of returning partial output, so the parser never sees an
        // error text as if it were a driver list.
        if (process.ExitCode != 0)
        {
            // Stderr is preferred. When it is blank, stdout is used, because pnputil may print its
            // error text there.
            var detail = string.IsNullOrWhiteSpace(stderr) ? stdout : stderr;
            throw new InvalidOperationException($"'{PnpUtilExecutable} {arguments}' xatolik bilan tugadi (kod {process.ExitCode}). {detail}".Trim());
        }

        return stdout;
    }
}

/// <summary>
/// <c>pnputil /enum-drivers</c> chiqishini typed <see cref="DriverInfo"/> ro'yxatiga aylantiradi.
///
/// <para>
/// <b>Parse strategiyasi (locale'ga bog'liq bo'lmagan):</b> chiqish satr-bloklarga bo'linadi (bo'sh
/// satr — blok ajratgich). Har bir blok satrining QIYMAT qismi (kalit: qiymat) olinadi va qiymatlar
/// pozitsiya bo'yicha o'qiladi:
/// </para>
/// <list type="number">
///   <item><description>0 — Published Name (oemNN.inf)</description></item>
///   <item><description>1 — Original Name</description></item>
///   <item><description>2 — Provider Name</description></item>
///   <item><description>3 — Class Name</description></item>
///   <item><description>4 — Class GUID</description></item>
///   <item><description>5 — Driver Version (sana + versiya)</description></item>
///   <item><description>6 — Signer Name</description></item>
/// </list>
/// <para>
/// Yettidan ortiq qiymatli blokda (masalan, kengaytma drayverning Extension ID qatori) ortiqcha
/// qatorlar versiyadan oldin keladi; versiya va imzolovchi shuncha o'ringa siljiydi.
/// </para>
/// <para>
/// Birinchi qiymati oemNN.inf ko'rinishida bo'lmagan bloklar (masalan, sarlavha) o'tkazib yuboriladi.
/// </para>
/// </summary>
public static class PnpUtilParser
{
    /// <summary>
    /// <c>pnputil /enum-drivers</c> chiqishini typed DriverInfo ro'yxatiga o'tkazadi.
    /// Parse xatolarida istisno tashlanmaydi — noto'g'ri bloklar o'tkazib yuboriladi.
    /// </summary>
    public static IReadOnlyList<DriverInfo> ParseEnumDrivers(string output)
    {
        var result = new List<DriverInfo>();

        // A null, empty or whitespace output gives an empty list and no exception.
        if (string.IsNullOrWhiteSpace(output))
        {
            return result;
        }

        // CRLF is turned into LF first, and only then are lone CRs turned into LF. Doing it the
        // other way round would make every CRLF two newlines and add an empty line to each one.
        var normalized = output
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n');

        var lines = normalized.Split('\n');
        var block = new List<string>();

        foreach (var line in lines)
        {
            // A blank or whitespace-only line closes the current block. Several blank lines in a
            // row are harmless, because an empty block is ignored.
            if (string.IsNullOrWhiteSpace(line))
            {
                TryAddBlock(block, result);
                block.Clear();
                continue;
            }

            block.Add(line);
        }

        // The last block is flushed here, because output that does not end in a blank line would
        // otherwise lose its final driver.
        TryAddBlock(block, result);
        return result;
    }

    /// <summary>Bitta qator blokidan (kalit: qiymat) <see cref="DriverInfo"/>ni aylantiradi; noto'g'ri blok — o'tkazib yuboriladi.</summary>
    private static void TryAddBlock(List<string> block, List<DriverInfo> result)
    {
        if (block.Count == 0)
        {
            return;
        }

        var values = new List<string>(block.Count);
        foreach (var rawLine in block)
        {
            // The split is at the first colon only, so values that contain colons stay whole. A
            // line with no colon keeps its whole trimmed text as the value.
            var colon = rawLine.IndexOf(':', StringComparison.Ordinal);
            values.Add(colon >= 0 ? rawLine[(colon + 1)..].Trim() : rawLine.Trim());
        }

        // 1-qiymat — published name oemNN.inf ko'rinishida bo'ladi; raqam cheklanmaydi.
        if (values.Count < 6 || !PublishedInfPattern.IsMatch(values[0]))
        {
            // At least six values are needed, because the version is read from index 5 or later.
            // Blocks whose first value is not an oemNN.inf name are skipped, such as a header block.
            return; // header yoki kutilmagan blok
        }

        // Lines beyond the seven (such as an extension driver's Extension ID) come before the
        // version line, so they move the version and the signer down by as many places.
        var shift = Math.Max(0, values.Count - 7);
        var (installedOn, version) = ParseDriverVersion(values[5 + shift]);

        result.Add(new DriverInfo
        {
            PublishedInfName = values[0],
            Name = ValueAt(values, 1),
            Provider = ValueAt(values, 2),
            ClassName = ValueAt(values, 3),
            ClassGuid = ValueAt(values, 4),
            Version = version,
            InstalledOn = installedOn,
            SignerName = ValueAt(values, 6 + shift),
        });
    }

    /// <summary>
    /// Missing trailing fields become empty strings. For example, a 6-value block gives an empty
    /// SignerName.
    /// </summary>
    private static string ValueAt(IReadOnlyList<string> values, int index)
        => index < values.Count ? values[index] : string.Empty;

    /// <summary>
    /// <c>Driver Version</c> qiymatidan sana va versiya raqamini ajratadi, masalan
    /// <c>"6/21/2006 10.0.26100.1848"</c>. So'nggi token — versiya; undan oldingilari — sana.
    /// Sanani parse qilib bo'lmasa, <c>null</c> qaytadi, versiya esa saqlanadi.
    /// </summary>
    private static (DateTime? InstalledOn, string Version) ParseDriverVersion(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return (null, string.Empty);
        }

        // A null separator array splits on any whitespace, and empty entries are dropped. So
        // "6/21/2006  10.0.26100.1848" gives two tokens.
        var tokens = value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length == 0)
        {
            return (null, string.Empty);
        }

        // So'nggi token — driver versiyasi. Undan oldingi token(lar) — sana.
        string versionToken = tokens[^1];
        // Everything before the last token is rejoined with single spaces. A value with only one
        // token has no date, and InstalledOn becomes null.
        string datePart = tokens.Length > 1 ? string.Join(' ', tokens[..^1]) : string.Empty;

        return (TryParseDate(datePart), versionToken);
    }

    /// <summary>
    /// Drayver sanasini <see cref="DateTime"/> sifatida parse qilishga urinadi. Muvaffaqiyatsiz
    /// bo'lsa <c>null</c> qaytadi.
    /// </summary>
    private static DateTime? TryParseDate(string datePart)
    {
        if (string.IsNullOrWhiteSpace(datePart))
        {
            return null;
        }

        // Avval tizim madaniyatida urinib ko'ramiz. Muvaffaqiyatsiz bo'lsa — aniq namunalar orqali.
        if (DateTime.TryParse(datePart, System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out var dt))
        {
            return dt;
        }

        // Muqobil aniq namunalar (invariant): M/d/yyyy, d/M/yyyy, dd/MM/yyyy, yyyy-MM-dd ...
        // Oxirida invariant madaniyatda umumiy parse; undan keyin null.
        string[] patterns = ["MM/dd/yyyy", "M/d/yyyy", "dd/MM/yyyy", "d/M/yyyy", "yyyy-MM-dd", "dd.MM.yyyy"];
        // The exact patterns are tried in order, and the first match wins. So an ambiguous
        // "03/04/2020" is read month-first, as 4 March.
        if (DateTime.TryParseExact(datePart, patterns, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dateExact))
        {
            return dateExact;
        }

        if (DateTime.TryParse(datePart, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dateInvariant))
        {
            return dateInvariant;
        }

        return null;
    }

    /// <summary>
    /// pnputil "Published Name" qiymatining oemNN.inf ko'rinishi — raqamlar soni cheklanmaydi.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex PublishedInfPattern = new(
        @"^oem\d+\.inf$",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
}
