using System.Collections.ObjectModel;
using System.Globalization;
using Jalsavo.ElementsHub.ControlPanel.Hub;
using Jalsavo.ElementsHub.ControlPanel.Localization;

namespace Jalsavo.ElementsHub.ControlPanel.ViewModels;

/// <summary>
/// View model for the devices screen: the devices the running hub reports.
/// </summary>
public sealed class DevicesViewModel : ViewModelBase
{
    private bool _isOnline;

    public DevicesViewModel() => Loc.LanguageChanged += RaiseAll;

    public ObservableCollection<DeviceItemViewModel> VisibleDevices { get; } = [];

    public bool IsEmptyNotScanning => !_isOnline && VisibleDevices.Count == 0;

    public bool IsEmptyTabActive => _isOnline && VisibleDevices.Count == 0;

    public bool IsNotEmpty => VisibleDevices.Count > 0;

    /// <summary>
    /// A null list means the hub did not answer: the devices are then unknown and cleared.
    /// </summary>
    public void Update(IReadOnlyList<DeviceInfo>? devices)
    {
        _isOnline = devices is not null;
        IReadOnlyList<DeviceInfo> list = devices ?? [];

        // Rows are only replaced when the reported list changed, so the view does not flicker.
        if (!list.SequenceEqual(VisibleDevices.Select(d => d.Info)))
        {
            VisibleDevices.Clear();
            foreach (DeviceInfo device in list)
                VisibleDevices.Add(new(device));
        }

        RaiseAll();
    }
}

/// <summary>
/// One connected device.
/// </summary>
public sealed class DeviceItemViewModel(DeviceInfo info) : ViewModelBase
{
    public DeviceInfo Info { get; } = info;

    public string Name => Info.DeviceClass ?? Info.Identifier ?? "?";

    /// <summary>
    /// The hub's mock device classes end in "-mock".
    /// </summary>
    public bool IsSimulated => Info.DeviceClass?.EndsWith("mock", StringComparison.OrdinalIgnoreCase) ?? false;

    public string SerialNumber => Info.SerialNumber ?? "–";

    public string Firmware => Info.FirmwareVersion ?? "–";

    public FluentIcons.Common.Icon Icon => IsSimulated ? FluentIcons.Common.Icon.Beaker : FluentIcons.Common.Icon.Scan;

    /// <summary>
    /// The hub reports the connect time in UTC; it is shown in local time.
    /// </summary>
    public string ConnectedTimeFormatted =>
        DateTimeOffset.TryParse(Info.ConnectTime, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset time)
            ? time.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)
            : Info.ConnectTime ?? "–";
}
