/*
 * Base class for the state classes. Set stores a field and raises PropertyChanged only when the
 * default EqualityComparer reports a change. Raise is virtual so subclasses can move notifications
 * onto a UI context.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BelbeVio.State;

/// <summary>INotifyPropertyChanged alaposztály.</summary>
public abstract class Observable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Beállítja a mezőt; igaz, ha változott (és ekkor értesít).</summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }

    protected virtual void Raise(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
