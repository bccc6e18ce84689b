using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DaldeVia.Core.UI;

/// <summary>
/// A tiny dependency-free stand-in for MVVM Toolkit's <c>ObservableObject</c>, so the
/// ported ViewModels keep their Kotlin shape (<c>INotifyPropertyChanged</c> + one
/// <c>SetProperty</c> helper) without taking a package.
/// </summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// An equal value returns false and raises no event; callers use the result to raise dependent
    /// properties.
    /// </summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }
}
