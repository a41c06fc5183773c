using System;
using System.Globalization;

namespace CorUI.Services.Localization
{
    /// <summary>
    /// Changes the app culture at runtime: updates CurrentCulture/CurrentUICulture and notifies components.
    /// </summary>
    public interface ICultureSwitcher
    {
        CultureInfo CurrentCulture { get; }
        event Action? Changed;
        /// <summary>
        /// Switches culture by name and raises Changed.
        /// </summary>
        void SetCulture(string cultureName);
        /// <summary>
        /// Applies the current culture to the calling thread, for threads started before a switch.
        /// </summary>
        void ApplyToCurrentThread();
    }
}
