/*
 * Holds the licence sources shown on the licences screen and rebuilds them from the list the shell
 * passes to Update. A null list sets the offline flag. The item list is replaced only when the
 * incoming entries differ from those held, compared in order with each item's Info. A language
 * change re-raises every property on this view model and on its items, so the localised status
 * texts are read again.
 */
using System.Collections.ObjectModel;
using Jalsavo.ElementsHub.ControlPanel.Hub;
using Jalsavo.ElementsHub.ControlPanel.Localization;

namespace Jalsavo.ElementsHub.ControlPanel.ViewModels;

/// <summary>
/// View model for the licences screen: the licence sources the running hub watches.
/// </summary>
public sealed class LicencesViewModel : ViewModelBase
{
    /// <summary>
    /// Starts true so the screen reads as offline, not empty, until the first Update.
    /// </summary>
    private bool _isOffline = true;

    public LicencesViewModel()
    {
        Loc.LanguageChanged += () =>
        {
            RaiseAll();
            foreach (LicenceSourceItemViewModel source in Sources)
                source.Refresh();
        };
    }

    public ObservableCollection<LicenceSourceItemViewModel> Sources { get; } = [];

    public bool IsOffline => _isOffline;

    /// <summary>
    /// IsEmpty and HasSources are both false while offline, so at most one of offline, empty and
    /// listed holds at once.
    /// </summary>
    public bool IsEmpty => !_isOffline && Sources.Count == 0;

    public bool HasSources => !_isOffline && Sources.Count > 0;

    /// <summary>
    /// A null list means the hub did not answer.
    /// </summary>
    public void Update(IReadOnlyList<LicenceSourceInfo>? sources)
    {
        _isOffline = sources is null;

        // An unchanged list keeps the existing items, so a refresh every few seconds does not
        // rebuild the bound list. A null list compares as empty.
        if (!(sources ?? []).SequenceEqual(Sources.Select(s => s.Info)))
        {
            Sources.Clear();
            foreach (LicenceSourceInfo source in sources ?? [])
                Sources.Add(new(source));
        }

        // Raised even when the items are kept, since IsOffline may have changed.
        RaiseAll();
    }
}

/// <summary>
/// One licence source.
/// </summary>
public sealed class LicenceSourceItemViewModel(LicenceSourceInfo info) : ViewModelBase
{
    public LicenceSourceInfo Info { get; } = info;

    public string? Path => Info.Path;

    public bool IsMissing => !Info.Exists;

    public string StatusText => IsMissing ? Loc.T("Licences.Missing") : Loc.F("Licences.Tokens", Info.TokenCount);

    public void Refresh() => RaiseAll();
}
