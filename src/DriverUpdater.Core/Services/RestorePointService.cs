using System.Management;
using System.Runtime.Versioning;
using Microsoft.Win32;
using DriverUpdater.Core.Models;

namespace DriverUpdater.Core.Services;

/// <summary>
/// <see cref="IRestorePointService"/> ning standart amalga oshirilishi: WMI'ning
/// <c>SystemRestore</c> sinfi (<c>root\default</c>) va Windows'ning <c>SystemRestore</c>
/// registry kaliti orqali.
///
/// <para>
/// Tiklash nuqtasi <c>SystemRestore.CreateRestorePoint()</c> WMI usuli bilan yaratiladi —
/// administrator huquqi va yoqilgan System Restore talab qilinadi.
/// </para>
///
/// <para>
/// Tiklash (rollback) <see cref="ISystemRestoreRunner"/> orqali bajariladi; standart ijrochi —
/// <see cref="PowerShellSystemRestoreRunner"/>.
/// </para>
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RestorePointService : IRestorePointService
{
    /// <summary>WMI ulanish yo'li: tiklash nuqtalari shu namespace'da saqlanadi.</summary>
    private const string WmiScope = @"\\.\root\default";

    /// <summary>WMI'dagi SystemRestore sinfi.</summary>
    private const string SystemRestoreClass = "SystemRestore";

    private readonly ISystemRestoreRunner _restoreRunner;

    /// <summary>
    /// Drayver o'rnatilishidan oldin yaratiladigan qaytarish nuqtasining tavsif prefiksi. Shu prefiks
    /// bilan boshlanuvchi nuqtalardan — "shu ilova tomonidan yaratilgan eng oxirgisi" — rollback'da
    /// avtomatik topiladi.
    /// </summary>
    public const string DriverChangeDescriptionPrefix = "Drayver yangilanishidan oldin";

    /// <summary>RestorePointType: APPLICATION_INSTALL.</summary>
    private const uint RestorePointTypeApplicationInstall = 0u;

    /// <summary>EventType: BEGIN_SYSTEM_CHANGE.</summary>
    private const uint EventTypeBeginSystemChange = 100u;

    /// <summary>System Restore sozlamalari saqlanadigan HKLM kaliti.</summary>
    private const string SrRegistryKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore";

    /// <summary>Tiklash nuqtalari yaratish chastotasi qiymatining nomi.</summary>
    private const string FrequencyValueName = "SystemRestorePointCreationFrequency";

    /// <summary>PowerShell asosidagi <see cref="ISystemRestoreRunner"/> — standart dastur.</summary>
    public RestorePointService()
        : this(new PowerShellSystemRestoreRunner())
    {
    }

    /// <summary>Sinov (test) uchun: tiklash ijrochisi injeksiya.</summary>
    public RestorePointService(ISystemRestoreRunner restoreRunner)
    {
        _restoreRunner = restoreRunner ?? throw new ArgumentNullException(nameof(restoreRunner));
    }

    /// <inheritdoc/>
    public Task<RestorePointInfo> CreateRestorePointAsync(string description, CancellationToken cancellationToken = default)
    {
        // The description must not be blank, because rollback finds points by their description
        // prefix.
        if (string.IsNullOrWhiteSpace(description))
        {
            throw new ArgumentException("Tiklash nuqtasi tavsifi bo'sh bo'lishi mumkin emas.", nameof(description));
        }

        // The WMI calls block, so they run on the thread pool. A token that is already cancelled
        // means the work never starts.
        return Task.Run(() => CreateRestorePoint(description, cancellationToken), cancellationToken);
    }

    /// <inheritdoc/>
    public Task<IReadOnlyList<RestorePointInfo>> GetRestorePointsAsync(CancellationToken cancellationToken = default)
        => Task.Run(() => GetRestorePoints(cancellationToken), cancellationToken);

    /// <inheritdoc/>
    public async Task RestoreToPointAsync(int sequenceNumber, CancellationToken cancellationToken = default)
    {
        // Zero and negative numbers are rejected before PowerShell is started. ReadInt returns 0
        // when it fails, so 0 never names a real point here.
        if (sequenceNumber <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sequenceNumber), "Tiklash nuqtasi raqami musbat butun son bo'lishi kerak.");
        }

        cancellationToken.ThrowIfCancellationRequested();

        RestoreRunResult result;
        try
        {
            result = await _restoreRunner.RunAsync(sequenceNumber, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Bekor qilish — foydalanuvchi tanlovi, boshqa xatolar bilan aralashtirilmaydi
            throw;
        }
        catch (InvalidOperationException)
        {
            // Ijrochi o'zi aniq xabar bergan (masalan, powershell topilmadi) — o'zgarishsiz uzatiladi
            throw;
        }
        catch (Exception ex)
        {
            // Any other runner exception is wrapped with a hint about administrator rights.
            throw new InvalidOperationException(
                "Tizimni tiklash amalini boshlab bo'lmadi. Ilova administrator huquqi bilan ishlayotganini tekshiring.", ex);
        }

        // The restore counts as failed only when the exit code is non-zero. The output text is
        // used only to explain the failure.
        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException(DescribeRestoreFailure(result));
        }
    }

    /// <summary>
    /// Shu ilova drayver o'rnatishdan oldin yaratgan (<see cref="DriverChangeDescriptionPrefix"/> bilan
    /// boshlanuvchi) eng oxirgi tiklash nuqtasini topadi; topilmasa <c>null</c>.
    /// </summary>
    public static RestorePointInfo? FindLatestDriverChangePoint(IEnumerable<RestorePointInfo> points)
    {
        ArgumentNullException.ThrowIfNull(points);

        // Tavsif prefiksi mos kelgan nuqtalar orasidan eng YUQORI SequenceNumber tanlanadi.
        RestorePointInfo? latest = null;
        foreach (var point in points)
        {
            // The match is ordinal and case-sensitive, so it must match the exact prefix that
            // DriverService writes. Null entries are skipped.
            if (point is not null && point.Description.StartsWith(DriverChangeDescriptionPrefix, StringComparison.Ordinal))
            {
                if (latest is null || point.SequenceNumber > latest.SequenceNumber)
                {
                    latest = point;
                }
            }
        }

        return latest;
    }

    /// <summary>
    /// <c>SystemRestore.CreateRestorePoint(Description, RestorePointType, EventType)</c>ni chaqiradi.
    /// Muvaffaqiyatli yaratilgach — <c>GetRestorePoints</c> orqali eng yangi nuqtani o'qib qaytaradi.
    /// </summary>
    private static RestorePointInfo CreateRestorePoint(string description, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Qisqa vaqt ichida bir nechta nuqta yaratish rad etilmasligi uchun
        // registry orqali yaratish chastotasi 0 ga tushiriladi.
        TrySetCreationFrequencyToZero();

        try
        {
            var scope = new ManagementScope(WmiScope);
            using var sysRestoreClass = new ManagementClass(scope, new ManagementPath(SystemRestoreClass), null);

            using var inParams = sysRestoreClass.GetMethodParameters("CreateRestorePoint");
            inParams["Description"] = description;
            inParams["RestorePointType"] = RestorePointTypeApplicationInstall;
            inParams["EventType"] = EventTypeBeginSystemChange;

            cancellationToken.ThrowIfCancellationRequested();

            using var outParams = sysRestoreClass.InvokeMethod("CreateRestorePoint", inParams, null);
            var returnValue = Convert.ToUInt32(outParams["ReturnValue"]);

            // Any code other than zero throws, and the code is mapped to a message. The
            // InvalidOperationException handler below rethrows it unchanged.
            if (returnValue != CreateRestorePointSuccess)
            {
                throw new InvalidOperationException(DescribeFailure(returnValue));
            }

            // Muvaffaqiyatli yaratildi — yaratilgan nuqtani topish uchun oxirgi (eng yangi) nuqta o'qiladi
            return GetMostRecentPoint(description);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (InvalidOperationException)
        {
            throw;
        }
        catch (ManagementException ex)
        {
            throw new InvalidOperationException(
                "Tizim tiklash nuqtasini yaratib bo'lmadi. Tizim tiklash (System Restore) o'chirilgan yoki ilova administrator huquqisiz ishlayotgan bo'lishi mumkin.", ex);
        }
        catch (UnauthorizedAccessException ex)
        {
            throw new InvalidOperationException("Tizim tiklash nuqtasini yaratish uchun administrator huquqi kerak.", ex);
        }
    }

    /// <summary>Eng yangi tiklash nuqtasini qaytaradi; o'qib bo'lmasa — berilgan tavsif bilan zaxira yozuv.</summary>
    private static RestorePointInfo GetMostRecentPoint(string fallbackDescription)
    {
        try
        {
            // Reading uses CancellationToken.None, because the point already exists, and a cancel
            // here would hide that it was created.
            var points = GetRestorePoints(CancellationToken.None);
            RestorePointInfo? latest = null;
            foreach (var p in points)
            {
                // The point with the highest SequenceNumber is taken as the one just created. A
                // point made by another process in between would be picked instead.
                if (latest is null || p.SequenceNumber > latest.SequenceNumber)
                {
                    latest = p;
                }
            }

            if (latest is not null)
            {
                return latest;
            }
        }
        catch
        {
            // O'qib bo'lmasa ham tiklash nuqtasi allaqachon yaratilgan — zaxira yozuv qaytariladi.
        }

        // This fallback entry has the default SequenceNumber, because the real number is not
        // known.
        return new RestorePointInfo { Description = fallbackDescription, CreationTime = DateTime.Now };
    }

    /// <summary>WMI orqali mavjud tiklash nuqtalari ro'yxatini o'qiydi.</summary>
    private static IReadOnlyList<RestorePointInfo> GetRestorePoints(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var result = new List<RestorePointInfo>();

        try
        {
            var scope = new ManagementScope(WmiScope);
            var query = new ObjectQuery($"SELECT SequenceNumber, Description, CreationTime FROM {SystemRestoreClass}");
            using var searcher = new ManagementObjectSearcher(scope, query);
            using var results = searcher.Get();

            foreach (var mo in results)
            {
                // Each WMI object is disposed right after it is read, also when cancellation
                // throws partway through.
                using (mo)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    result.Add(new RestorePointInfo
                    {
                        SequenceNumber = ReadInt(mo, "SequenceNumber"),
                        Description = mo["Description"]?.ToString() ?? string.Empty,
                        CreationTime = ParseWmiDate(mo["CreationTime"]?.ToString()),
                    });
                }
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (ManagementException ex)
        {
            throw new InvalidOperationException(
                "Tiklash nuqtalari ro'yxatini o'qib bo'lmadi. Tizim tiklash o'chirilgan yoki administrator huquqi yo'q bo'lishi mumkin.", ex);
        }

        return result;
    }

    private static int ReadInt(ManagementBaseObject obj, string name)
    {
        try
        {
            // A missing or unconvertible property becomes 0, so an unreadable entry never stops
            // the whole list.
            return Convert.ToInt32(obj[name]);
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>CreateRestorePoint natija kodini tushunarli xabarga aylantiradi.</summary>
    private static string DescribeFailure(uint code) => code switch
    {
        // 1058: System Restore xizmati o'chirilgan.
        1058 => "Tizim tiklash (System Restore) xizmati o'chirilgan. Uni yoqing va qayta urinib ko'ring.",
        // 1460: kutish vaqti tugadi (timeout).
        1460 => "Tizim tiklash nuqtasini yaratish vaqti tugadi (timeout). Qayta urinib ko'ring.",
        _ => $"Tizim tiklash nuqtasini yaratib bo'lmadi (xato kodi {code}). O'rnatish bekor qilindi.",
    };

    /// <summary>Tiklash natijasi (exit code) tushunarli xabarga aylantiradi.</summary>
    private static string DescribeRestoreFailure(RestoreRunResult result)
    {
        // Stderr is preferred, and stdout is used when stderr is blank. The text is lowercased
        // with ToLowerInvariant so that the English substring checks below do not depend on case.
        var detail = string.IsNullOrWhiteSpace(result.StandardError) ? result.StandardOutput : result.StandardError;
        detail = detail?.Trim() ?? string.Empty;

        // The checks are made in order, and the first match wins. So "not found" is reported as a
        // missing point even when the text also mentions an administrator.
        var lower = detail.ToLowerInvariant();

        if (lower.Contains("does not exist") || lower.Contains("cannot find") || lower.Contains("not found") || lower.Contains("no restore point"))
        {
            return "Tiklash nuqtasi topilmadi — u muddati o'tgani yoki o'chirilgani sababli endi mavjud emas. Bekor qilib bo'lmadi.";
        }

        if (lower.Contains("disabled") || lower.Contains("turned off") || lower.Contains("is not enabled") || lower.Contains("system restore is off"))
        {
            return "Tizim tiklash (System Restore) o'chirilgan — tiklashni bajarib bo'lmadi. Uni yoqib, qayta urinib ko'ring.";
        }

        if (lower.Contains("access is denied") || lower.Contains("access denied") || lower.Contains("administrator") || lower.Contains("elevated"))
        {
            return "Tizimni tiklash uchun administrator huquqi kerak. Ilovani administrator sifatida ishga tushiring.";
        }

        var extra = string.IsNullOrWhiteSpace(detail) ? string.Empty : " Tafsilot: " + detail;
        return $"Tizimni tiklab bo'lmadi (xato kodi {result.ExitCode}).{extra}";
    }

    /// <summary>CreateRestorePoint muvaffaqiyat kodi.</summary>
    private const uint CreateRestorePointSuccess = 0;

    /// <summary>
    /// HKLM registry'dagi tiklash nuqtasi yaratish chastotasini 0 ga o'rnatishga urinadi.
    /// </summary>
    private static void TrySetCreationFrequencyToZero()
    {
        try
        {
            // When the key does not exist, OpenSubKey returns null and nothing is written. Errors
            // such as a lack of write access are swallowed.
            using var key = Registry.LocalMachine.OpenSubKey(SrRegistryKey, writable: true);
            key?.SetValue(FrequencyValueName, 0, RegistryValueKind.DWord);
        }
        catch
        {
            // Registry'ga yozish huquqi bo'lmasa — e'tiborsiz qoldiriladi; yaratish xatosi keyin aniqlanadi.
        }
    }

    /// <summary>WMI <c>yyyyMMddHHmmss.ffffff+UUU</c> ko'rinishidagi sanani <see cref="DateTime"/>ga o'tkazadi; xato — <see cref="DateTime.MinValue"/>.</summary>
    private static DateTime ParseWmiDate(string? value)
    {
        // Any text shorter than 14 characters cannot hold a full yyyyMMddHHmmss stamp, so it maps
        // straight to MinValue without calling the converter.
        if (string.IsNullOrWhiteSpace(value) || value.Length < 14)
        {
            return DateTime.MinValue;
        }

        try
        {
            return ManagementDateTimeConverter.ToDateTime(value);
        }
        catch
        {
            return DateTime.MinValue;
        }
    }
}

/// <summary>
/// Ilova administrator huquqi bilan ishlayotganini aniqlaydi — tiklash nuqtasi yaratish/tiklash
/// uchun zarur. Jarayon tokenidagi <c>WindowsBuiltInRole.Administrator</c> rolidan foydalanadi.
/// </summary>
[SupportedOSPlatform("windows")]
public static class WindowsElevation
{
    /// <summary>Ilova administrator (elevated) huquqida ishlayotganini aniqlaydi.</summary>
    public static bool IsElevated()
    {
        try
        {
            // Any failure is treated as not elevated, so callers can block elevated actions
            // instead of crashing.
            using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            return new System.Security.Principal.WindowsPrincipal(identity)
                .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }
}
