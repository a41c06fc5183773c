using System.Globalization;

namespace CorUI.Services.Localization;

/// <summary>
/// Holds the current culture and persists changes via an <see cref="ICulturePersistence"/>
/// (optional). Pushes the culture to <see cref="CultureInfo.DefaultThreadCurrentCulture"/>
/// so that `@Localizer["key"]` formats numbers/dates using it, and notifies
/// subscribers on change.
/// </summary>
public sealed class CultureSwitcher : ICultureSwitcher
{
    private readonly ICulturePersistence? _persistence;

    public CultureSwitcher(ICulturePersistence? persistence = null)
    {
        _persistence = persistence;
        // Starts from the default UI culture when one has been set, otherwise the current
        // thread's, then pins date/time patterns on a clone.
        CurrentCulture = WithFixedDateTimePatterns(
            CultureInfo.DefaultThreadCurrentUICulture ?? CultureInfo.CurrentUICulture);
        CultureInfo.DefaultThreadCurrentCulture = CurrentCulture;
        CultureInfo.DefaultThreadCurrentUICulture = CurrentCulture;
    }

    public CultureInfo CurrentCulture { get; private set; }

    public event Action? Changed;

    /// <summary>
    /// Returns a clone of <paramref name="source"/> with its date/time patterns
    /// pinned to <c>yyyy-MM-dd</c> / <c>HH:mm</c>. The clone is mutable.
    /// </summary>
    private static CultureInfo WithFixedDateTimePatterns(CultureInfo source)
    {
        var culture = (CultureInfo)source.Clone();
        var dtf = culture.DateTimeFormat;
        dtf.ShortDatePattern = "yyyy-MM-dd";
        dtf.ShortTimePattern = "HH:mm";
        dtf.LongTimePattern = "HH:mm";
        dtf.DateSeparator = "-";
        dtf.TimeSeparator = ":";
        return culture;
    }

    public void SetCulture(string cultureName)
    {
        if (string.IsNullOrWhiteSpace(cultureName)) return;

        CultureInfo newCulture;
        try
        {
            newCulture = WithFixedDateTimePatterns(new CultureInfo(cultureName));
        }
        catch (CultureNotFoundException)
        {
            return;
        }

        // Comparison is by name, so re-selecting the active culture neither persists nor raises
        // Changed.
        if (newCulture.Name == CurrentCulture.Name) return;

        // Defaults cover threads created later; the Current* setters cover the calling thread,
        // which already has its own culture.
        CultureInfo.DefaultThreadCurrentCulture = newCulture;
        CultureInfo.DefaultThreadCurrentUICulture = newCulture;
        CultureInfo.CurrentCulture = newCulture;
        CultureInfo.CurrentUICulture = newCulture;
        CurrentCulture = newCulture;

        // Persisted and notified only after all culture state is updated, so handlers see the new
        // culture.
        _persistence?.SaveCulture(newCulture.Name);

        Changed?.Invoke();
    }

    /// <inheritdoc />
    public void ApplyToCurrentThread()
    {
        // Reference comparison keeps the common case cheap; a different instance with the same
        // name still gets replaced by the pinned clone.
        if (!ReferenceEquals(CultureInfo.CurrentUICulture, CurrentCulture))
        {
            CultureInfo.CurrentCulture = CurrentCulture;
            CultureInfo.CurrentUICulture = CurrentCulture;
        }
    }
}
