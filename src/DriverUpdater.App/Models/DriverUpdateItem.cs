/*
 * Wraps one DriverUpdateInfo as a grid row. It adds an IsSelected flag that raises
 * PropertyChanged, so a bound checkbox and changes made in code stay in sync. The other properties
 * pass through the update's fields, with the size turned into readable text.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using DriverUpdater.Core.Models;

namespace DriverUpdater.App.Models;

public sealed class DriverUpdateItem : INotifyPropertyChanged
{
    private bool _isSelected;

    public DriverUpdateItem(DriverUpdateInfo update)
    {
        Update = update;
    }

    public DriverUpdateInfo Update { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // The event fires only on a real change, so setting the same value raises nothing.
            if (_isSelected != value)
            {
                _isSelected = value;
                OnPropertyChanged();
            }
        }
    }

    public string Title => Update.Title;
    public string Publisher => Update.Publisher;
    public string Description => Update.Description;
    public string SizeDisplay => FormatSize(Update.SizeInBytes);

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the unit reaches TB. For example, 1536
    /// becomes 1.5 and shows as "1.5 KB", and 1048576 shows as "1 MB". Zero or a negative size
    /// shows a dash.
    /// </summary>
    private static string FormatSize(long bytes)
    {
        if (bytes <= 0)
        {
            return "—";
        }

        string[] suffixes = { "B", "KB", "MB", "GB", "TB" };
        var value = (double)bytes;
        var i = 0;
        while (value >= 1024 && i < suffixes.Length - 1)
        {
            value /= 1024;
            i++;
        }

        return $"{value:0.#} {suffixes[i]}";
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
