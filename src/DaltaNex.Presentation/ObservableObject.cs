/*
 * Base class for view models. Property setters call SetProperty, which stores the value and raises
 * PropertyChanged only when the value changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DaltaNex.Presentation;

// Framework-free INotifyPropertyChanged.
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // An equal value returns false without raising the event, so redundant assignments send no
        // notification.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
