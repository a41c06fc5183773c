namespace Zalralix.Components.About;

using System.Globalization;
using System.Text;

using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

using Zalralix.Services;
using Zalralix.Services.About;

using CorUI.Controls;

/// <summary>
/// The About page - product version, bundled components and system details.
/// </summary>
public partial class AboutSection
{
    [Inject]
    ProductInfoService ProductInfo { get; set; }

    [Inject]
    IElementsHubService ElementsHub { get; set; }

    [Inject]
    ILicenceManagerService Licences { get; set; }

    [Inject]
    IStringLocalizer<Zalralix.Global> L { get; set; }

    [Inject]
    CorUI.Services.IExternalLinkService Links { get; set; }

    /// <summary>
    /// Empty placeholder so the markup can render before the real info arrives; an empty Components
    /// list shows the no-hub note until then.
    /// </summary>
    ProductInfo _info = new("", null, null, null, null, "", "", "", Array.Empty<BundledComponent>());

    /// <summary>
    /// The version of the Elements Hub the app is talking to right now - which
    /// may not be the one that ships with it. Null when no hub answers.
    /// </summary>
    string _runningHubVersion;

    /// <summary>
    /// This installation's licence host ID. Null if it could not be read.
    /// </summary>
    string _hostId;

    /// <summary>
    /// True for a moment after the details were copied, so the button can say so.
    /// </summary>
    bool _copied;

    /// <summary>
    /// Where the bundled third-party component notices file sits in the
    /// installation, or null where the installation does not ship one.
    /// </summary>
    readonly string _noticesPath = File.Exists(Path.Combine(AppContext.BaseDirectory, "THIRD-PARTY-NOTICES.txt")) ? Path.Combine(AppContext.BaseDirectory, "THIRD-PARTY-NOTICES.txt") : null;

    /// <summary>
    /// The product info and host ID are shown first, and the hub check runs only after that render,
    /// so a slow hub never holds the page blank.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Reading the product info is kept off the UI.
        _info = await Task.Run(ProductInfo.Read);

        _hostId = await Licences.GetHostId();
        // Repaints with the product info and host ID before the hub check, which can take up to
        // three seconds.
        StateHasChanged();

        if(ElementsHub.IsAvailable)
        {
            // The hub gets three seconds to answer; after that the page carries on without a
            // running version.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));

            try
            {
                // Left null when the hub does not answer in time, which hides the "in use" row and
                // line.
                _runningHubVersion = await ElementsHub.CheckConnection(timeout.Token);
            }
            catch(OperationCanceledException)
            {
                // A hub that did not answer in time is simply not there now - the page
                // is not to wait on it.
            }
        }
    }

    /// <summary>
    /// Opens the bundled third-party notices file. A no-op where there is no
    /// notices file to read.
    /// </summary>
    private Task OpenNotices()
        => _noticesPath == null ? Task.CompletedTask : Links.OpenAsync(new Uri(_noticesPath).AbsoluteUri);

    // The bare version - the full one carries a build-metadata suffix, which
    // belongs beside it rather than filling the banner.
    private static string ShortVersion(string version) => version.Split('+')[0];

    /// <summary>
    /// Whether a running Elements Hub is the same version as one Zalralix ships
    /// with. Build metadata is ignored.
    /// </summary>
    private static bool SameVersion(string running, string bundled)
        => bundled != null && ShortVersion(running) == ShortVersion(bundled);

    /// <summary>
    /// What a component's release channel is called to read, or null for a
    /// release. An unknown channel is shown as it was reported.
    /// </summary>
    private string ChannelLabel(string category)
        => category?.ToLowerInvariant() switch
        {
            null or "" or "release" => null,
            "rc" => L["Release candidate"],
            "beta" => L["Beta"],
            "develop" or "devmachine" => L["Development build"],
            "feature" => L["Feature build"],
            _ => category,
        };

    /// <summary>
    /// A component's one-line subtitle. Kept out of the markup because it joins
    /// a varying handful of fragments.
    /// </summary>
    string ComponentSubtitle(BundledComponent component)
    {
        // The first fragment is always present, so the subtitle is never empty.
        var parts = new List<string> { component.IsBundled ? L["Included in Zalralix"] : L["Installed separately"] };

        if(component.BuildTime is { } built)
            parts.Add(L["built {0}", Time(built)]);

        if(ChannelLabel(component.Category) is { } channel)
            parts.Add(channel);

        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Shown in local time with a fixed pattern, so the page reads the same in every UI culture,
    /// e.g. "2024-03-05 14:07".
    /// </summary>
    static string Time(DateTimeOffset time) => time.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// The same details the page shows, as plain text to paste into a bug report.
    /// </summary>
    private async Task CopyDetails()
    {
        var text = new StringBuilder();
        // Invariant culture keeps the pasted report identical whatever language the app runs in.
        text.AppendLine(CultureInfo.InvariantCulture, $"Zalralix {_info.Version}");
        if(_info.BuildTime is { } built)
            text.AppendLine(CultureInfo.InvariantCulture, $"Build time: {built.ToUniversalTime():yyyy-MM-dd HH:mm} UTC");
        if(_info.Commit is not null || _info.BuildNumber is not null)
            text.AppendLine(string.Join(" ", new[] { "Build:", _info.BuildNumber, _info.Commit }.OfType<string>()));

        foreach(var component in _info.Components)
            text.AppendLine(CultureInfo.InvariantCulture, $"{component.Name}: {component.Version}{(component.IsBundled ? "" : " (installed separately)")}");

        if(_runningHubVersion is not null)
            text.AppendLine(CultureInfo.InvariantCulture, $"Elements Hub in use: {_runningHubVersion}");

        text.AppendLine(CultureInfo.InvariantCulture, $"OS: {_info.OperatingSystem} ({_info.Architecture})");
        text.AppendLine(CultureInfo.InvariantCulture, $"Runtime: {_info.Runtime}");
        if(_hostId is not null)
            text.AppendLine(CultureInfo.InvariantCulture, $"Host ID: {_hostId}");

        // The copied text is in English on purpose, unlike the localized page.
        await TextCopy.ClipboardService.SetTextAsync(text.ToString());
        // Flips the button to "Copied" for 1.5 seconds. No repaint follows the reset, so the label
        // changes back on the next render.
        _copied = true;
        StateHasChanged();
        await Task.Delay(1500);
        _copied = false;
    }
}
