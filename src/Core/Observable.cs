/*
 * Base class for bindable objects: Set stores a new value and raises PropertyChanged only when the
 * value differs, and Raise announces a property (or a computed one) by name.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Fener.Core;

public abstract class Observable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Değer değiştiyse atar, bildirir ve true döner.</summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }

    protected void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
