/*
 * Gives view models change notification: SetProperty stores a new value and raises PropertyChanged
 * only when it differs from the old one, and OnPropertyChanged raises it for any property name.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TelraTor.Handkasse.Backoffice.Infrastructure;

/// <summary>
/// Base class of the view models: raises PropertyChanged for the bindings.
/// </summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;

        field = value;
        // The field is set before the event, so handlers that read the property already see the
        // new value.
        OnPropertyChanged(propertyName);
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
