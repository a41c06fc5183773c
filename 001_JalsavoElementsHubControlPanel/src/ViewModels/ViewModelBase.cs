using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Jalsavo.ElementsHub.ControlPanel.ViewModels;

/// <summary>
/// Change notification for the view models.
/// </summary>
public abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Returns false, and raises nothing, when the value is unchanged.
    /// </summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;

        field = value;
        Raise(name);
        return true;
    }

    protected void Raise([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));

    /// <summary>
    /// An empty name tells bindings that every property may have changed.
    /// </summary>
    protected void RaiseAll() => Raise(string.Empty);
}
