/*
 * Drives the main window: it lists installed drivers, checks for driver updates, installs the ones
 * the user ticks, and rolls back to the latest driver-change restore point. Two observable
 * collections back the two grids, so clearing them and adding to them updates the grids directly.
 * Each button handler awaits a Task method that disables the related buttons, reports into
 * StatusText, and turns the buttons back on in a finally block. Installation reports progress
 * through a Progress<InstallProgress>. Once anything installs, the update check runs again so the
 * list shows what remains.
 */
using System.Collections.ObjectModel;
using System.Windows;
using DriverUpdater.App.Models;
using DriverUpdater.Core.Models;
using DriverUpdater.Core.Services;

namespace DriverUpdater.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Both services are built here and live as long as the window.
    /// </summary>
    private readonly IDriverService _driverService = new DriverService();
    private readonly IRestorePointService _restorePointService = new RestorePointService();
    /// <summary>
    /// The constructor binds these to the grids. Because they are ObservableCollections, the Clear
    /// and Add calls in the load methods refresh the grids without rebinding.
    /// </summary>
    private readonly ObservableCollection<DriverInfo> _drivers = [];
    private readonly ObservableCollection<DriverUpdateItem> _updates = [];

    public MainWindow()
    {
        InitializeComponent();
        DriversGrid.ItemsSource = _drivers;
        UpdatesGrid.ItemsSource = _updates;
        ConfigureAdminBanner();
        // Loading waits for Loaded, so the controls exist, and the async lambda lets the
        // constructor return at once. LoadDriversAsync catches its own exceptions.
        Loaded += async (_, _) => await LoadDriversAsync();
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await LoadDriversAsync();
    }

    /// <summary>
    /// Refresh is disabled while this runs, so a second click cannot interleave two loads into the
    /// same collection.
    /// </summary>
    private async System.Threading.Tasks.Task LoadDriversAsync()
    {
        RefreshButton.IsEnabled = false;
        StatusText.Text = "Drayverlar yuklanmoqda...";
        // The list is cleared before the query, so a failed query leaves the grid empty instead of
        // showing old rows.
        _drivers.Clear();

        try
        {
            var drivers = await _driverService.GetInstalledDriversAsync();
            foreach (var driver in drivers)
            {
                _drivers.Add(driver);
            }

            StatusText.Text = _drivers.Count == 0
                ? "Drayver topilmadi."
                : $"{_drivers.Count} ta drayver topildi.";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Xatolik: " + ex.Message;
        }
        finally
        {
            // This sits in finally so Refresh comes back even when the service throws.
            RefreshButton.IsEnabled = true;
        }
    }

    private async void CheckUpdatesButton_Click(object sender, RoutedEventArgs e)
    {
        await CheckForUpdatesAsync();
    }

    /// <summary>
    /// The Check Updates button calls this, and so does InstallSelectedAsync, which runs it after a
    /// successful install to rebuild the list.
    /// </summary>
    private async System.Threading.Tasks.Task CheckForUpdatesAsync()
    {
        CheckUpdatesButton.IsEnabled = false;
        StatusText.Text = "Windows Update orqali yangilanishlar tekshirilmoqda... (biroz vaqt olishi mumkin)";
        _updates.Clear();

        try
        {
            var updates = await _driverService.CheckForUpdatesAsync();
            foreach (var update in updates)
            {
                // Each result is wrapped so the grid gets a row with an IsSelected checkbox that
                // raises change notifications.
                _updates.Add(new DriverUpdateItem(update));
            }

            StatusText.Text = _updates.Count == 0
                ? "Mavjud drayver yangilanishlari topilmadi."
                : $"{_updates.Count} ta drayver yangilanishi topildi. O'rnatish uchun belgilang.";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Xatolik: " + ex.Message;
        }
        finally
        {
            CheckUpdatesButton.IsEnabled = true;
            // Install is enabled only when rows exist. After an exception it counts only the rows
            // added before the failure.
            InstallButton.IsEnabled = _updates.Count > 0;
        }
    }

    private async void InstallButton_Click(object sender, RoutedEventArgs e)
    {
        await InstallSelectedAsync();
    }

    /// <summary>
    /// Installs the ticked items one after another, never in parallel. Failures are collected per
    /// item, so one bad update does not stop the rest.
    /// </summary>
    private async System.Threading.Tasks.Task InstallSelectedAsync()
    {
        // ToList takes a snapshot, so changes made to IsSelected during the loop do not change
        // which items the loop visits.
        var selected = _updates.Where(u => u.IsSelected).ToList();
        if (selected.Count == 0)
        {
            StatusText.Text = "O'rnatish uchun avval kamida bitta yangilanishni belgilang.";
            return;
        }

        var confirm = MessageBox.Show(
            $"{selected.Count} ta drayver yangilanishi o'rnatiladi.\n\n" +
            "Har o'rnatishdan oldin tizim tiklash nuqtasi avtomatik yaratiladi. Davom etilsinmi?",
            "O'rnatishni tasdiqlang",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        SetInstallUiBusy(true);
        InstallProgressPanel.Visibility = Visibility.Visible;
        // A Progress<T> created on the UI thread posts its callbacks back to that thread, so
        // ReportInstallProgress can touch controls directly.
        var progress = new Progress<InstallProgress>(ReportInstallProgress);

        var installed = 0;
        var rebootNeeded = false;
        var failures = new List<string>();

        try
        {
            foreach (var item in selected)
            {
                StatusText.Text = "O'rnatilmoqda: " + item.Title;
                // A failed result and a thrown exception both become a failure entry that carries
                // the update title.
                try
                {
                    var result = await _driverService.InstallUpdateAsync(item.Update, progress);
                    if (result.Success)
                    {
                        installed++;
                        // The flags are ORed together, so one update that needs a reboot is enough
                        // to add the reboot note to the summary.
                        rebootNeeded |= result.RebootRequired;
                        // Succeeded items are unticked, so pressing Install again after a partial
                        // failure retries only the rest.
                        item.IsSelected = false;
                    }
                    else
                    {
                        failures.Add($"{item.Title}: {result.Message}");
                    }
                }
                catch (Exception ex)
                {
                    failures.Add($"{item.Title}: {ex.Message}");
                }
            }

            // Example: with 3 selected, 2 installed and 1 failed, this reads "2/3" and then gets a
            // failure count of 1 appended.
            var summary = $"{installed}/{selected.Count} ta yangilanish o'rnatildi.";
            if (rebootNeeded)
            {
                summary += " Kompyuterni qayta ishga tushirish tavsiya etiladi.";
            }
            if (failures.Count > 0)
            {
                summary += $" {failures.Count} tasida xatolik.";
                MessageBox.Show(string.Join("\n\n", failures), "O'rnatishda xatoliklar",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            StatusText.Text = summary;
        }
        finally
        {
            // Hides the progress panel and turns the buttons back on even if building the summary
            // or showing the warning dialog throws.
            InstallProgressPanel.Visibility = Visibility.Collapsed;
            SetInstallUiBusy(false);
        }

        // The re-check runs after the busy state is cleared, because CheckForUpdatesAsync manages
        // its own buttons. It also clears _updates, so the rows installed here drop out of the
        // list.
        if (installed > 0)
        {
            await CheckForUpdatesAsync();
        }
    }

    /// <summary>
    /// A null Percent makes the bar indeterminate; a number makes it determinate at that value.
    /// </summary>
    private void ReportInstallProgress(InstallProgress progress)
    {
        InstallStageText.Text = progress.Message;
        if (progress.Percent is int p)
        {
            InstallProgressBar.IsIndeterminate = false;
            InstallProgressBar.Value = p;
        }
        else
        {
            InstallProgressBar.IsIndeterminate = true;
        }
    }

    /// <summary>
    /// Turns all four action buttons on or off during install and rollback. Install stays off when
    /// there are no rows to install.
    /// </summary>
    private void SetInstallUiBusy(bool busy)
    {
        InstallButton.IsEnabled = !busy && _updates.Count > 0;
        CheckUpdatesButton.IsEnabled = !busy;
        RefreshButton.IsEnabled = !busy;
        RollbackButton.IsEnabled = !busy;
    }

    private async void RollbackButton_Click(object sender, RoutedEventArgs e)
    {
        await RollbackLastDriverChangeAsync();
    }

    /// <summary>
    /// Finds the newest point chosen by FindLatestDriverChangePoint, asks for confirmation, then
    /// restores to it by its sequence number.
    /// </summary>
    private async System.Threading.Tasks.Task RollbackLastDriverChangeAsync()
    {
        SetInstallUiBusy(true);
        StatusText.Text = "Oxirgi drayver o'zgarishi (tiklash nuqtasi) qidirilmoqda...";

        try
        {
            var points = await _restorePointService.GetRestorePointsAsync();
            var last = RestorePointService.FindLatestDriverChangePoint(points);
            if (last is null)
            {
                StatusText.Text = "Bekor qilinadigan avtomatik drayver tiklash nuqtasi topilmadi.";
                MessageBox.Show(
                    "Ushbu ilova yaratgan tizim tiklash nuqtasi topilmadi. " +
                    "Bekor qilish uchun avval shu ilova orqali drayver o'rnatilgan bo'lishi kerak.",
                    "Tiklash nuqtasi yo'q", MessageBoxButton.OK, MessageBoxImage.Information);
                // Early returns inside try still reach finally, so the buttons are turned back on.
                return;
            }

            var confirm = MessageBox.Show(
                $"Kompyuter quyidagi tizim tiklash nuqtasiga qaytariladi:\n\n" +
                $"    «{last.Description}»\n" +
                $"    Yaratilgan: {last.CreationTime:yyyy-MM-dd HH:mm}\n\n" +
                "DIQQAT: bu amal kompyuterni QAYTA ISHGA TUSHIRADI va tiklashni bajaradi. Barcha ochiq ishlaringizni saqlang. Davom etilsinmi?",
                "Oxirgi o'zgarishni bekor qilish",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes)
            {
                StatusText.Text = "Bekor qilish to'xtatildi.";
                return;
            }

            StatusText.Text = "Tizim tiklanmoqda — kompyuter tez orada qayta ishga tushadi...";
            await _restorePointService.RestoreToPointAsync(last.SequenceNumber);
            // This line is reached only if RestoreToPointAsync returns instead of throwing.
            StatusText.Text = "Tiklash boshlandi. Kompyuter qayta ishga tushishi kutilmoqda.";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Bekor qilishda xatolik: " + ex.Message;
            MessageBox.Show(ex.Message, "Bekor qilib bo'lmadi",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            SetInstallUiBusy(false);
        }
    }

    /// <summary>
    /// Chooses the banner text and colours from the elevation check. This runs once, from the
    /// constructor.
    /// </summary>
    private void ConfigureAdminBanner()
    {
        if (WindowsElevation.IsElevated())
        {
            AdminBannerText.Text =
                "Administrator huquqi bilan ishlamoqda — topilgan yangilanishlarni o'rnatish mumkin. Har o'rnatishdan oldin tizim tiklash nuqtasi avtomatik yaratiladi.";
            AdminBanner.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE6, 0xF4, 0xEA));
            AdminBanner.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xB7, 0xDF, 0xC2));
            AdminBannerText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x1E, 0x4C, 0x2E));
        }
        else
        {
            AdminBannerText.Text =
                "Diqqat: yangilanishlarni o'rnatish uchun ilovani administrator sifatida ishga tushirish kerak bo'ladi. Hozircha faqat tekshirish mumkin.";
            AdminBanner.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0xF4, 0xE5));
            AdminBanner.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF0, 0xD0, 0x9B));
            AdminBannerText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x7A, 0x4F, 0x01));
        }
    }
}
