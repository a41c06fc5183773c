/*
 * Renders the settings window as a sidebar of categories beside one content page, building the
 * whole render tree in C# rather than markup. The sidebar sets _selectedCategory, and
 * BuildCategory picks the matching Build…Section method on every render. Form fields are copied
 * from the injected services during initialization and edited locally. They go back to the
 * services only through explicit actions (apply, save, test, scan) or through handlers that pass a
 * choice straight on, such as theme, zoom, language and exit behavior. Each async action sets a
 * busy flag and a message/error pair that StatusCard turns into a card, service events trigger
 * re-renders through InvokeAsync, and Dispose detaches those events again.
 */
using CorUI;
using CorUI.Controls;
using CorUI.Services.Localization;
using Zalralix.Helpers;
using Zalralix.Services;
using Zalralix.Services.Ai;
using Zalralix.Services.Ai.Permissions;
using Zalralix.Services.Ai.Providers;
using CorUI.Services.Keychain;
using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.CodeAnalysis;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Localization;
using Jalsavo.SeltaVex.Logger;

namespace Zalralix.Pages;

[Route("/settings")]
public class Settings : ZalralixWindow, IDisposable
{
    /// <summary>
    /// One value per sidebar page. BuildCategory maps each value to its section builder, and
    /// BuildSidebar adds a button for a value only when the backing service is available (General,
    /// Appearance and AiAssistant always get one).
    /// </summary>
    private enum SettingsCategory { General, Appearance, Account, Devices, Licences, AiAssistant, McpServer }

    /// <summary>
    /// The indexer returns a LocalizedString. Render code casts it to string wherever it goes into
    /// an object-typed component parameter, and the overload with arguments fills {0} placeholders,
    /// as in the MCP and hub status messages.
    /// </summary>
    [Inject] private IStringLocalizer<Global> L { get; set; } = null!;
    [Inject] private ICultureSwitcher Culture { get; set; } = null!;
    [Inject] private IElementsHubService ElementsHub { get; set; } = null!;
    [Inject] private IMcpServerController Mcp { get; set; } = null!;
    [Inject] private IThemeService Theme { get; set; } = null!;
    [Inject] private IUiPreferencesService UiPreferences { get; set; } = null!;
    [Inject] private ICrashReportingSettings CrashReporting { get; set; } = null!;
    [Inject] private ISessionCoordinator Session { get; set; } = null!;
    [Inject] private Zalralix.Services.Legal.ITermsAcceptance Terms { get; set; } = null!;
    [Inject] private ILicenceManagerService LicenceService { get; set; } = null!;
    [Inject] private IUserAccountService UserAccounts { get; set; } = null!;
    /// <summary>
    /// The only injected service declared nullable. Every key read, store and delete below checks
    /// it for null first, so without it API keys are neither loaded nor written.
    /// </summary>
    [Inject] private IKeychainService? KeychainService { get; set; }
    [Inject] private AiSettingsStore AiSettings { get; set; } = null!;
    [Inject] private IChatClientFactory ChatClientFactory { get; set; } = null!;
    [Inject] private IAiPermissionStore AiPermissions { get; set; } = null!;

    override public int Width { get; set; } = 920;
    override public int Height { get; set; } = 700;

    /// <summary>
    /// Starts on General unless OnInitialized finds a pending MCP request, and changes only through
    /// SelectCategory.
    /// </summary>
    private SettingsCategory _selectedCategory = SettingsCategory.General;

    // Set by RequestMcpPage before the window opens; the next Settings window starts on the MCP page.
    private static bool _mcpPageRequested;

    /// <summary>
    /// Static, so the flag is shared by every Settings instance. OnInitialized clears it when it is
    /// consumed, so one request affects exactly one window.
    /// </summary>
    public static void RequestMcpPage() => _mcpPageRequested = true;
    /// <summary>
    /// Culture name shown as the language menu's Value. It is set from the active culture at start
    /// and from the menu afterwards.
    /// </summary>
    private string _currentCulture = string.Empty;
    /// <summary>
    /// Text of the key field. It is loaded from the keychain slot of the current provider, updated
    /// on every keystroke, and written back only by SaveAiSettings.
    /// </summary>
    private string _apiKey = string.Empty;
    private bool _showApiKey;
    private bool _isSavingApiKey;
    private string? _apiKeyMessage;
    private bool _apiKeyMessageIsError;
    /// <summary>
    /// Provider, model and endpoint are edited locally and persisted together by SaveAiSettings.
    /// Model and endpoint hold empty strings rather than null so the inputs always get a value.
    /// </summary>
    private AiProvider _aiProvider;
    private string _aiModel = string.Empty;
    private string _aiBaseUrl = string.Empty;
    private bool _aiTestBusy;
    private string? _aiTestMessage;
    private bool _aiTestMessageIsError;
    /// <summary>
    /// Snapshot of the permission store. It is re-read after every revoke instead of being edited
    /// in place, so the list shows what the store actually holds.
    /// </summary>
    private IReadOnlyCollection<string> _alwaysAllowedTools = Array.Empty<string>();
    private ElementsHubExitBehavior _hubExitBehavior;
    private string _hubUrl = string.Empty;
    /// <summary>
    /// Matches the port input's placeholder. OnInitialized replaces it with the service's port when
    /// the hub service is available.
    /// </summary>
    private int _hubPort = 42042;
    private string? _hubDeviceClass;
    private bool _hubBusy;
    private bool _hubScanning;
    private bool _hubScanCompleted;
    private string? _hubMessage;
    private bool _hubMessageIsError;
    /// <summary>
    /// Owned by this page. It is disposed before each new scan and in Dispose, and its two-minute
    /// timeout ends a scan that yields no final result.
    /// </summary>
    private CancellationTokenSource? _hubScanCancellation;
    /// <summary>
    /// Replaced with a new list at the start of each scan and for each scan batch. ConnectHubDevice
    /// removes entries from it in place.
    /// </summary>
    private List<ElementsHubDevice> _hubAvailableDevices = new();
    private bool _accountBusy;
    private string? _accountMessage;
    private bool _accountMessageIsError;
    /// <summary>
    /// While true, the account section shows the PinSetup component under the buttons. The toggle
    /// button, OnPinChanged, RemovePin and PinSetup's cancel callback all change it.
    /// </summary>
    private bool _changingPin;

    private bool _mcpEnabled;
    /// <summary>
    /// Remains 0 when the MCP controller is unavailable. Otherwise it is copied from Mcp.Port and
    /// then changed only by parsed input.
    /// </summary>
    private int _mcpPort;
    private bool _mcpReadTools;
    private bool _mcpMutatingTools;
    private bool _mcpBusy;
    private string? _mcpMessage;
    private bool _mcpMessageIsError;

    /// <summary>
    /// Awaits each service's Initialize before subscribing to its change event, then loads the
    /// permission allow-list and the saved AI settings. A null model or base URL becomes an empty
    /// string for the inputs. The API key comes from the keychain slot of the saved provider,
    /// because each provider has its own slot. With no keychain service the key field stays empty.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await Theme.Initialize();
        Theme.ModeChanged += OnThemeModeChanged;
        await UiPreferences.Initialize();
        UiPreferences.Changed += OnUiPreferencesChanged;
        _alwaysAllowedTools = await AiPermissions.ListAlwaysAllowed();

        var saved = AiSettings.Load();
        _aiProvider = saved.Provider;
        _aiModel = saved.Model ?? string.Empty;
        _aiBaseUrl = saved.BaseUrl ?? string.Empty;
        if (KeychainService != null)
        {
            var stored = await KeychainService.Retrieve(AiProviderDefaults.KeychainSlot(_aiProvider));
            _apiKey = stored ?? string.Empty;
        }
    }

    /// <summary>
    /// Synchronous setup: window title, the pending MCP request, the current culture, and snapshots
    /// of hub and MCP state. Hub and account events are subscribed only when the service reports it
    /// is available, and Dispose repeats the same checks when unsubscribing.
    /// </summary>
    protected override void OnInitialized()
    {
        Title = L["Settings"];
        if (_mcpPageRequested)
        {
            // Reset before switching pages so that later Settings windows open on General again.
            _mcpPageRequested = false;
            _selectedCategory = SettingsCategory.McpServer;
        }
        // The active culture name passes through UiCultures.Match before it becomes the language
        // menu's Value.
        _currentCulture = UiCultures.Match(Culture.CurrentCulture.Name);

        // These four values are copied once and then edited locally. Only the connected-devices
        // list is kept live, through the ConnectedDevicesChanged subscription.
        if (ElementsHub.IsAvailable)
        {
            _hubUrl = ElementsHub.HubUrl;
            _hubPort = ElementsHub.HubPort;
            _hubExitBehavior = ElementsHub.ExitBehavior;
            _hubDeviceClass = ElementsHub.DeviceClass;
            ElementsHub.ConnectedDevicesChanged += OnHubDevicesChanged;
        }

        if (UserAccounts.IsAvailable)
        {
            UserAccounts.StateChanged += OnUserAccountChanged;
        }

        // The MCP controller has no change event here, so its running state and port are read
        // again on each render. Any LastError it already holds appears as an error card as soon as
        // the page opens.
        if (Mcp.IsAvailable)
        {
            _mcpEnabled = Mcp.Enabled;
            _mcpPort = Mcp.Port;
            if (!string.IsNullOrEmpty(Mcp.LastError))
            {
                _mcpMessage = Mcp.LastError;
                _mcpMessageIsError = true;
            }
        }
    }

    /// <summary>
    /// Detaches each handler attached during initialization, guarded by the same IsAvailable checks
    /// so only events that were subscribed are removed. The scan source is cancelled before it is
    /// disposed, which ends a scan still in progress through the OperationCanceledException branch
    /// of ScanForHubDevices.
    /// </summary>
    public void Dispose()
    {
        Theme.ModeChanged -= OnThemeModeChanged;
        UiPreferences.Changed -= OnUiPreferencesChanged;
        if (UserAccounts.IsAvailable)
        {
            UserAccounts.StateChanged -= OnUserAccountChanged;
        }

        if (ElementsHub.IsAvailable)
        {
            ElementsHub.ConnectedDevicesChanged -= OnHubDevicesChanged;
        }

        _hubScanCancellation?.Cancel();
        _hubScanCancellation?.Dispose();
    }

    private void SelectCategory(SettingsCategory category)
    {
        _selectedCategory = category;
    }

    private async Task SetThemeMode(ThemeMode mode)
    {
        await Theme.SetMode(mode);
    }

    /// <summary>
    /// Service events can be raised outside the renderer's synchronization context, so the
    /// re-render is marshalled through InvokeAsync. The returned task is discarded because the
    /// handler has to stay void.
    /// </summary>
    private void OnThemeModeChanged()
    {
        _ = InvokeAsync(StateHasChanged);
    }

    private void OnUiPreferencesChanged()
    {
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Passes the choice straight to the preferences service. The segmented control reads
    /// UiPreferences.ExpertMode on each render, and the Changed subscription triggers the
    /// re-render.
    /// </summary>
    private Task SetExpertMode(bool expertMode)
    {
        return UiPreferences.SetExpertMode(expertMode);
    }

    /// <summary>
    /// Takes effect at once with no save step. The toggle's Checked value is read back from
    /// CrashReporting.SendReports on each render.
    /// </summary>
    private void SetSendErrorReports(bool sendReports)
    {
        CrashReporting.SetSendReports(sendReports);
    }

    private async Task ShowTerms()
    {
        // Opens the terms in their own window with ReadOnly set, so the same window type can only
        // be viewed from here.
        await CorWindow.Open<TermsWindow>(window => window.ReadOnly = true);
    }

    /// <summary>
    /// Removes the PIN for the given account subject, closes any open PIN editor and reports
    /// success through the account status card.
    /// </summary>
    private void RemovePin(string subject)
    {
        UserAccounts.RemovePin(subject);
        _changingPin = false;
        _accountMessage = L["The PIN has been removed."];
        _accountMessageIsError = false;
    }

    /// <summary>
    /// Called through PinSetup's OnCompleted. It closes the editor and shows a confirmation in the
    /// same status card used by sign-in and sign-out.
    /// </summary>
    private void OnPinChanged()
    {
        _changingPin = false;
        _accountMessage = L["The PIN has been saved."];
        _accountMessageIsError = false;
    }

    /// <summary>
    /// Converts a zoom factor to a whole percent for display and for the range input, e.g. 1.25
    /// gives 125, and 0.7 and 1.6 give the range limits 70 and 160.
    /// </summary>
    private static int ZoomPercent(double zoom)
    {
        return (int)Math.Round(zoom * 100);
    }

    private Task StepZoom(int direction)
    {
        // Moves the factor by five points per step: from 1.00, direction 1 asks for 1.05 and
        // direction -1 asks for 0.95. The step buttons are disabled at 0.7 and 1.6 in
        // BuildZoomControl.
        return UiPreferences.SetZoom(UiPreferences.Zoom + direction * 0.05);
    }

    /// <summary>
    /// The range input reports a percent string. Parsing with the invariant culture turns "125"
    /// into 1.25 whatever decimal separator the UI culture uses, and an unparsable value leaves the
    /// zoom unchanged.
    /// </summary>
    private Task OnZoomInput(ChangeEventArgs args)
    {
        if (double.TryParse(args.Value?.ToString(), System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var percent))
        {
            return UiPreferences.SetZoom(percent / 100.0);
        }

        return Task.CompletedTask;
    }

    private void OnLanguageChanged(string cultureName)
    {
        // A null selection falls back to en-US. The requested name is stored as it is, without the
        // UiCultures.Match step used at start-up.
        var request = cultureName ?? "en-US";
        Culture.SetCulture(request);
        _currentCulture = request;
    }

    private async Task OpenLicenceManager()
    {
        // OpenOrShow, unlike the Open used for the terms window, is used to bring up the licence
        // manager.
        await CorWindow.OpenOrShow<LicenceManager>();
    }

    private void OnUserAccountChanged()
    {
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// The busy flag disables the sign-in button and changes its label to "Waiting for browser..."
    /// until the call returns. Failures are logged and turned into a localized message by
    /// SignInMessages. On success the message stays null, and the account section changes through
    /// the StateChanged subscription.
    /// </summary>
    private async Task SignInAccount()
    {
        _accountBusy = true;
        _accountMessage = null;
        try
        {
            await UserAccounts.SignInAsync();
        }
        catch (Exception exception)
        {
            RLog.Warning(exception, "Sign-in from the settings failed");
            _accountMessage = Components.Account.SignInMessages.For(exception, L);
            _accountMessageIsError = true;
        }
        finally
        {
            _accountBusy = false;
        }
    }

    /// <summary>
    /// Uses the same busy and message fields as sign-in. A failure shows the exception's own
    /// message and is not logged.
    /// </summary>
    private async Task SignOutAccount()
    {
        _accountBusy = true;
        _accountMessage = null;
        try
        {
            await Session.SignOut();
        }
        catch (Exception exception)
        {
            _accountMessage = exception.Message;
            _accountMessageIsError = true;
        }
        finally
        {
            _accountBusy = false;
        }
    }

    private void OnMcpPortChanged(string value)
    {
        // Non-numeric input keeps the previous port. The 1024–65535 range is enforced later by
        // ApplyMcpSettings, not here as it is for the hub port.
        if (int.TryParse(value, out var parsed))
        {
            _mcpPort = parsed;
        }
    }

    private async Task ApplyMcpSettings()
    {
        // Ports are checked only when the server is being enabled, so turning it off works with
        // any value in the field. The bounds are inclusive: 1024 and 65535 pass, 1023 is rejected
        // without calling the controller.
        if (_mcpEnabled && (_mcpPort < 1024 || _mcpPort > 65535))
        {
            _mcpMessage = L["Please enter a port between 1024 and 65535."];
            _mcpMessageIsError = true;
            return;
        }

        _mcpBusy = true;
        _mcpMessage = null;
        try
        {
            await Mcp.ApplyAsync(_mcpEnabled, _mcpPort);
            // A failure that the controller records in LastError without throwing takes precedence
            // over the running or stopped status.
            if (!string.IsNullOrEmpty(Mcp.LastError))
            {
                _mcpMessage = Mcp.LastError;
                _mcpMessageIsError = true;
            }
            else
            {
                // The message reports Mcp.Port, the port the controller holds after applying,
                // rather than the typed _mcpPort.
                _mcpMessage = Mcp.IsRunning
                    ? L["MCP server is running on port {0}.", Mcp.Port].Value
                    : L["MCP server is stopped."].Value;
                _mcpMessageIsError = false;
            }
        }
        catch (Exception exception)
        {
            _mcpMessage = exception.Message;
            _mcpMessageIsError = true;
        }
        finally
        {
            _mcpBusy = false;
        }
    }

    private void OnHubDevicesChanged(object? sender, EventArgs e)
    {
        _ = InvokeAsync(StateHasChanged);
    }

    private void OnHubExitBehaviorChanged(ElementsHubExitBehavior value)
    {
        _hubExitBehavior = value;
        // The exit behavior goes to the service immediately. The port, URL and device class wait
        // for PersistHubSettings, which runs only on test or scan.
        ElementsHub.ExitBehavior = value;
    }

    private string ExitBehaviorLabel(ElementsHubExitBehavior behavior)
    {
        // The default branch supplies the Stop label, so Stop and any value not listed share that
        // text.
        return behavior switch
        {
            ElementsHubExitBehavior.Ask => L["Ask when exiting"],
            ElementsHubExitBehavior.KeepRunning => L["Keep Elements Hub running"],
            _ => L["Stop Elements Hub automatically"]
        };
    }

    private void OnHubPortChanged(string value)
    {
        // Input that is not numeric or falls outside 1024–65535 is ignored, so both the field and
        // the URL keep their old values.
        if (!int.TryParse(value, out var port) || port < 1024 || port > 65535)
        {
            return;
        }

        _hubPort = port;
        // Keep the URL's port in step with a locally managed hub.
        if (Uri.TryCreate(_hubUrl, UriKind.Absolute, out var current)
            && (current.IsLoopback || current.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase)))
        {
            _hubUrl = $"http://localhost:{port}";
        }
    }

    /// <summary>
    /// Writes each hub setting only when it differs from the service's value. An empty or
    /// whitespace URL or device class leaves the service's value untouched. The URL is trimmed and
    /// then read back, so the field shows whatever the service stores.
    /// </summary>
    private void PersistHubSettings()
    {
        if (ElementsHub.HubPort != _hubPort)
        {
            ElementsHub.HubPort = _hubPort;
        }

        if (!string.Equals(ElementsHub.HubUrl, _hubUrl, StringComparison.Ordinal)
            && !string.IsNullOrWhiteSpace(_hubUrl))
        {
            ElementsHub.HubUrl = _hubUrl.Trim();
            _hubUrl = ElementsHub.HubUrl;
        }

        if (!string.Equals(ElementsHub.DeviceClass, _hubDeviceClass, StringComparison.Ordinal)
            && !string.IsNullOrWhiteSpace(_hubDeviceClass))
        {
            ElementsHub.DeviceClass = _hubDeviceClass!;
        }
    }

    /// <summary>
    /// Persists first so the check uses the values being edited. A null version counts as
    /// unreachable, and the error text names ElementsHub.HubUrl, which is the saved URL by then.
    /// </summary>
    private async Task TestHubConnection()
    {
        _hubBusy = true;
        _hubMessage = null;

        try
        {
            PersistHubSettings();
            var version = await ElementsHub.CheckConnection();
            if (version != null)
            {
                _hubMessage = L["Connected to Elements Hub (version {0})", version].Value;
                _hubMessageIsError = false;
            }
            else
            {
                _hubMessage = L["Elements Hub is not reachable at {0}", ElementsHub.HubUrl].Value;
                _hubMessageIsError = true;
            }
        }
        finally
        {
            _hubBusy = false;
        }
    }

    private async Task ScanForHubDevices()
    {
        // Clears the previous results and hides the result list until this scan finishes. The Scan
        // button is disabled through _hubBusy for the duration.
        _hubBusy = true;
        _hubScanning = true;
        _hubScanCompleted = false;
        _hubMessage = null;
        _hubAvailableDevices = new();

        try
        {
            PersistHubSettings();
            // The previous source is disposed before it is replaced so that repeated scans do not
            // leave sources behind.
            _hubScanCancellation?.Dispose();
            _hubScanCancellation = new CancellationTokenSource(TimeSpan.FromMinutes(2));

            // Falls back to the service's device class when none is selected. Each yielded item is
            // treated as a complete set of devices that replaces the list rather than adding to
            // it.
            await foreach (var devices in ElementsHub.ScanForDevices(_hubDeviceClass ?? ElementsHub.DeviceClass, _hubScanCancellation.Token))
            {
                // Devices that are already connected are left out of the available list.
                var connectedIds = ElementsHub.ConnectedDevices
                    .Select(device => device.Identifier)
                    .ToHashSet();
                // Worked case: if the hub reports devices A, B and C while A is already connected,
                // the list becomes B and C. The connected IDs are read again for every batch
                // because connections can change during the scan.
                _hubAvailableDevices = devices
                    .Where(device => !connectedIds.Contains(device.Identifier))
                    .ToList();
                // Re-renders after each batch. The available-devices section only appears once
                // _hubScanCompleted is set, so these renders update the rest of the section while
                // the scan runs.
                StateHasChanged();
            }

            _hubScanCompleted = true;
        }
        catch (OperationCanceledException)
        {
            // The two-minute timeout and the cancellation in Dispose both land here, and both
            // count as a finished scan with whatever devices were found.
            _hubScanCompleted = true;
        }
        catch (Exception exception)
        {
            // Other failures are logged and mapped by HubMessages to a localized text.
            // _hubScanCompleted stays false, so no result list is shown.
            RLog.Warning(exception, "Elements Hub action failed");
            _hubMessage = HubMessages.For(exception, ElementsHub.HubUrl, L);
            _hubMessageIsError = true;
        }
        finally
        {
            _hubBusy = false;
            _hubScanning = false;
            // Renders once more with the busy and scanning flags cleared, which restores the Scan
            // button label.
            StateHasChanged();
        }
    }

    private async Task ConnectHubDevice(ElementsHubDevice device)
    {
        _hubBusy = true;
        _hubMessage = null;

        try
        {
            await ElementsHub.ConnectDevice(device.Identifier);
            // On success the device is removed from the available list by identifier so it does
            // not appear in both lists. The connected list is read from the service on render and
            // refreshed through ConnectedDevicesChanged.
            _hubAvailableDevices.RemoveAll(available => available.Identifier == device.Identifier);
        }
        catch (Exception exception)
        {
            RLog.Warning(exception, "Elements Hub action failed");
            _hubMessage = HubMessages.For(exception, ElementsHub.HubUrl, L);
            _hubMessageIsError = true;
        }
        finally
        {
            _hubBusy = false;
        }
    }

    private async Task DisconnectHubDevice(ElementsHubDevice device)
    {
        _hubBusy = true;
        _hubMessage = null;

        try
        {
            // A disconnected device is not added back to the available list; it reappears there
            // only after the next scan.
            await ElementsHub.DisconnectDevice(device.Identifier);
        }
        catch (Exception exception)
        {
            RLog.Warning(exception, "Elements Hub action failed");
            _hubMessage = HubMessages.For(exception, ElementsHub.HubUrl, L);
            _hubMessageIsError = true;
        }
        finally
        {
            _hubBusy = false;
        }
    }

    private async Task RevokePermission(string toolName)
    {
        // Clears the tool's flag in the store, then reloads the whole list from the store.
        await AiPermissions.SetAlwaysAllowed(toolName, false);
        _alwaysAllowedTools = await AiPermissions.ListAlwaysAllowed();
    }

    private async Task RevokeAllPermissions()
    {
        // Clears every stored permission and reloads the list, which should now be empty and show
        // the "No action is allowed permanently." text.
        await AiPermissions.Clear();
        _alwaysAllowedTools = await AiPermissions.ListAlwaysAllowed();
    }

    private void ToggleApiKeyVisibility()
    {
        _showApiKey = !_showApiKey;
    }

    private async Task OnAiProviderChanged(AiProvider provider)
    {
        // Switching provider clears both status messages, because they described the previous
        // provider.
        _aiProvider = provider;
        _apiKeyMessage = null;
        _aiTestMessage = null;

        // Each provider keeps its own key; show the one that was stored for it.
        if (KeychainService != null)
        {
            var stored = await KeychainService.Retrieve(AiProviderDefaults.KeychainSlot(provider));
            _apiKey = stored ?? string.Empty;
        }
    }

    /// <summary>
    /// Clears the old messages, then rejects an empty key only for providers that require one. The
    /// non-secret settings are saved next, and the key is stored and read back last. If storing the
    /// key fails, the provider, model and endpoint have still been saved. TestAiConnection relies
    /// on _apiKeyMessageIsError to tell whether this call succeeded.
    /// </summary>
    private async Task SaveAiSettings()
    {
        _apiKeyMessage = null;
        _apiKeyMessageIsError = false;
        _aiTestMessage = null;

        // Cloud providers cannot work without a key; a local server needs none.
        if (AiProviderDefaults.RequiresApiKey(_aiProvider) && string.IsNullOrWhiteSpace(_apiKey))
        {
            _apiKeyMessage = L["API key cannot be empty."];
            _apiKeyMessageIsError = true;
            return;
        }

        try
        {
            _isSavingApiKey = true;

            // Model and endpoint are not secrets and are not kept in the keychain.
            AiSettings.Save(new AiSettings
            {
                Provider = _aiProvider,
                Model = string.IsNullOrWhiteSpace(_aiModel) ? null : _aiModel.Trim(),
                BaseUrl = string.IsNullOrWhiteSpace(_aiBaseUrl) ? null : _aiBaseUrl.Trim()
            });

            // Leaving the key field empty keeps the stored key and just saves the
            // remaining settings.
            if (!string.IsNullOrWhiteSpace(_apiKey))
            {
                // Returning here still runs the finally block, so the busy flag is cleared.
                if (KeychainService == null)
                {
                    _apiKeyMessage = L["Keychain service is not available."];
                    _apiKeyMessageIsError = true;
                    return;
                }

                var slot = AiProviderDefaults.KeychainSlot(_aiProvider);
                await KeychainService.Store(slot, _apiKey);

                // Reads the slot back after storing. An empty result is reported as a failed save
                // even though Store did not throw.
                var verifiedKey = await KeychainService.Retrieve(slot);
                if (string.IsNullOrWhiteSpace(verifiedKey))
                {
                    _apiKeyMessage = L["Failed to save API key. Please try again."];
                    _apiKeyMessageIsError = true;
                    return;
                }
            }

            _apiKeyMessage = L["AI settings saved."];
            _apiKeyMessageIsError = false;
        }
        catch (Exception exception)
        {
            // Any exception from saving the settings or the key ends here, with its message
            // embedded in the localized error.
            _apiKeyMessage = L["Failed to save API key: {0}", exception.Message].Value;
            _apiKeyMessageIsError = true;
        }
        finally
        {
            _isSavingApiKey = false;
        }
    }

    private async Task TestAiConnection()
    {
        // Saves first so the client is built from the values on screen. If saving reports an
        // error, no test is made.
        await SaveAiSettings();
        if (_apiKeyMessageIsError)
        {
            return;
        }

        _aiTestBusy = true;
        _aiTestMessage = null;
        _aiTestMessageIsError = false;
        // Renders right away so the "Testing..." label and the disabled buttons appear before the
        // possibly slow request.
        StateHasChanged();

        try
        {
            // Sixty seconds covers creating the client and the first part of the streamed reply.
            // Expiry throws and is reported by the catch below.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            var client = await ChatClientFactory.RequireClient();
            var probe = new ChatOptions { Instructions = "You are a connectivity test. Reply with a single short word." };

            // Sends a single "ping" and stops at the first update that carries text. Any non-empty
            // reply counts as a working connection, whatever its content.
            await foreach (var update in client.GetStreamingResponseAsync(
                new[] { new ChatMessage(ChatRole.User, "ping") }, probe, timeout.Token))
            {
                if (!string.IsNullOrEmpty(update.Text))
                {
                    break;
                }
            }

            // The success message names the provider as the factory reports it, not as chosen in
            // the menu.
            var status = await ChatClientFactory.GetStatus();
            _aiTestMessage = L["Connection to {0} works.", status.DisplayName].Value;
            _aiTestMessageIsError = false;
        }
        catch (Exception exception)
        {
            _aiTestMessage = L["Connection test failed: {0}", exception.Message].Value;
            _aiTestMessageIsError = true;
        }
        finally
        {
            _aiTestBusy = false;
        }
    }

    /// <summary>
    /// Deletes only the selected provider's slot, then empties the field. Without a keychain
    /// service nothing is deleted, but the field is still cleared and success is reported.
    /// </summary>
    private async Task ClearApiKey()
    {
        try
        {
            _isSavingApiKey = true;
            _apiKeyMessage = null;

            // Only the key of the selected provider is removed; others stay stored.
            if (KeychainService != null)
            {
                await KeychainService.Delete(AiProviderDefaults.KeychainSlot(_aiProvider));
            }

            _apiKey = string.Empty;
            _apiKeyMessage = L["API key cleared successfully."];
            _apiKeyMessageIsError = false;
        }
        catch (Exception exception)
        {
            _apiKeyMessage = L["Failed to clear API key: {0}", exception.Message].Value;
            _apiKeyMessageIsError = true;
        }
        finally
        {
            _isSavingApiKey = false;
        }
    }

    /// <summary>
    /// Returns null when there is no message, and adding a null fragment renders nothing, so
    /// callers can place the card unconditionally. The message and error flag are captured when the
    /// fragment is created, during the render.
    /// </summary>
    private RenderFragment? StatusCard(string? message, bool isError)
    {
        if (string.IsNullOrEmpty(message))
        {
            return null;
        }

        return builder =>
        {
            builder.OpenComponent<Card>(0);
            builder.AddComponentParameter(1, "Severity", isError ? Card.CardSeverity.Error : Card.CardSeverity.Normal);
            builder.AddComponentParameter(2, "Content", (RenderFragment)(content => content.AddContent(0, message)));
            builder.CloseComponent();
        };
    }

    /// <summary>
    /// The tree is built by hand. Sequence numbers must be literal, unchanging numbers for each
    /// position, because Blazor's diffing matches elements by sequence number. Helper methods take
    /// a base number and use base+1 onward, so call sites space their bases far enough apart
    /// (mostly by ten) that no two positions collide. Values passed to AddComponentParameter are
    /// boxed, so they are cast to the exact parameter types, e.g. string instead of
    /// LocalizedString.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<NavigationSplitView>(0);
        builder.AddComponentParameter(1, "PrimarySidebarLabel", (string)L["Show or hide the sidebar"]);
        builder.AddComponentParameter(2, "SecondarySidebarLabel", (string)L["Show or hide the sidebar"]);
        builder.AddComponentParameter(3, "PrimaryStorageKey", "SettingsSidebar");
        // Cast to float? so the boxed value matches a nullable float parameter. The plain numbers
        // for the min and max widths are written as float literals for the same reason.
        builder.AddComponentParameter(4, "PrimarySidebarInitialWidth", (float?)220);
        builder.AddComponentParameter(5, "PrimarySidebarMinWidth", 170f);
        builder.AddComponentParameter(6, "PrimarySidebarMaxWidth", 340f);
        builder.AddComponentParameter(7, "PrimarySidebar", (RenderFragment)BuildSidebar);
        builder.AddComponentParameter(8, "Content", (RenderFragment)BuildPage);
        builder.CloseComponent();

        // The update notification sits beside the split view with its own sequence number, outside
        // the sidebar and the page content.
        builder.OpenComponent<Components.UpdateNotification>(9);
        builder.CloseComponent();
    }

    /// <summary>
    /// General, Appearance and AI Assistant always appear. The other buttons depend on their
    /// service's IsAvailable, and each base is ten apart because AddNavigationButton uses base
    /// through base+3.
    /// </summary>
    private void BuildSidebar(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "nav");
        builder.AddAttribute(1, "class", "settings-nav");
        AddNavigationButton(builder, 10, SettingsCategory.General, LucideGlyph("sliders-horizontal", 16), L["General"]);
        AddNavigationButton(builder, 20, SettingsCategory.Appearance, LucideGlyph("sun-moon", 16), L["Appearance"]);
        if (UserAccounts.IsAvailable)
        {
            AddNavigationButton(builder, 30, SettingsCategory.Account, LucideGlyph("circle-user-round", 16), L["Account"]);
        }

        if (ElementsHub.IsAvailable)
        {
            AddNavigationButton(builder, 40, SettingsCategory.Devices, LucideGlyph("cable", 16), L["Elements Hub"]);
        }

        if (LicenceService.IsAvailable)
        {
            AddNavigationButton(builder, 50, SettingsCategory.Licences, LucideGlyph("key-round", 16), L["Licences"]);
        }

        AddNavigationButton(builder, 60, SettingsCategory.AiAssistant, AssistantGlyph, L["AI Assistant"]);
        if (Mcp.IsAvailable)
        {
            AddNavigationButton(builder, 70, SettingsCategory.McpServer, LucideGlyph("server", 16), L["MCP Server"]);
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Marks the button active when it matches _selectedCategory. The click lambda captures this
    /// call's category, so each button selects its own page.
    /// </summary>
    private void AddNavigationButton(RenderTreeBuilder builder, int sequence, SettingsCategory category, RenderFragment icon, string label)
    {
        builder.OpenComponent<NavigationButton>(sequence);
        builder.AddComponentParameter(sequence + 1, "Active", _selectedCategory == category);
        builder.AddComponentParameter(sequence + 2, "Click", EventCallback.Factory.Create(this, () => SelectCategory(category)));
        builder.AddComponentParameter(sequence + 3, "ChildContent", (RenderFragment)(content =>
        {
            content.AddContent(0, icon);
            content.OpenElement(1, "span");
            content.AddContent(2, label);
            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// A static method with the RenderFragment signature, so it can be passed as a method group
    /// wherever an icon fragment is expected.
    /// </summary>
    private static void AssistantGlyph(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Components.Ai.AiGlyph>(0);
        builder.AddComponentParameter(1, "Size", 16);
        builder.AddComponentParameter(2, "Filled", false);
        builder.CloseComponent();
    }

    /// <summary>
    /// Returns a new fragment for each call, capturing the icon name and size given.
    /// </summary>
    private static RenderFragment LucideGlyph(string name, int size) => builder =>
    {
        builder.OpenComponent<LucideIcon>(0);
        builder.AddComponentParameter(1, "Name", name);
        builder.AddComponentParameter(2, "Size", size);
        builder.CloseComponent();
    };

    private void BuildPage(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Page>(0);
        builder.AddComponentParameter(1, "Title", (string)L["Settings"]);
        builder.AddComponentParameter(2, "TitleIcon", "settings");
        // The page's content is BuildCategory, so switching category re-renders only this part of
        // the content.
        builder.AddComponentParameter(3, "Content", (RenderFragment)BuildCategory);
        builder.CloseComponent();
    }

    private void BuildCategory(RenderTreeBuilder builder)
    {
        // The default case yields null for values without a section, which leaves an empty content
        // container.
        RenderFragment? section = _selectedCategory switch
        {
            SettingsCategory.General => BuildGeneralSection,
            SettingsCategory.Appearance => BuildAppearanceSection,
            SettingsCategory.Account => BuildAccountSection,
            SettingsCategory.Devices => BuildDevicesSection,
            SettingsCategory.Licences => BuildLicencesSection,
            SettingsCategory.AiAssistant => BuildAiAssistantSection,
            SettingsCategory.McpServer => BuildMcpServerSection,
            _ => null
        };

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "settings-content");
        builder.AddContent(2, section);
        builder.CloseElement();
    }

    /// <summary>
    /// The crash-reporting description is added only when that service is available, below the list
    /// that holds the matching toggle.
    /// </summary>
    private void BuildGeneralSection(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        AddHeading(builder, 1, "h3", L["General"]);
        AddDescription(builder, 10, L["Language, the level of detail of the measurement view and the size of the interface."]);

        builder.OpenComponent<List>(20);
        builder.AddComponentParameter(21, "InsetStyle", true);
        builder.AddComponentParameter(22, "ChildContent", (RenderFragment)BuildGeneralItems);
        builder.CloseComponent();

        if (CrashReporting.IsAvailable)
        {
            AddDescription(builder, 30, L["Error reports contain the log files of the session, including the computer name, the Windows user name and the company. They help Jalsavo find the cause of the error."]);
        }

        builder.CloseElement();
    }

    private void BuildGeneralItems(RenderTreeBuilder builder)
    {
        // One template serves both the menu items and the selected value, so each culture name
        // appears as its native name in both places.
        RenderFragment<string> cultureTemplate = culture => text => text.AddContent(0, UiCultures.NativeName(culture));

        builder.OpenComponent<ListItem>(0);
        builder.AddComponentParameter(1, "Title", (string)L["Language"]);
        builder.AddComponentParameter(2, "Trailing", (RenderFragment)(trailing =>
        {
            trailing.OpenComponent<OptionMenu<string>>(0);
            trailing.AddComponentParameter(1, "Items", (IEnumerable<string>)UiCultures.Supported);
            trailing.AddComponentParameter(2, "Value", _currentCulture);
            trailing.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<string>(this, OnLanguageChanged));
            trailing.AddComponentParameter(4, "ItemTemplate", cultureTemplate);
            trailing.AddComponentParameter(5, "SelectedTemplate", cultureTemplate);
            trailing.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<ListItem>(10);
        builder.AddComponentParameter(11, "Title", (string)L["Mode"]);
        builder.AddComponentParameter(12, "Trailing", (RenderFragment)(trailing =>
        {
            // A two-segment bool control: false shows Basic and true shows Expert. Its value comes
            // from UiPreferences.ExpertMode on each render.
            trailing.OpenComponent<SegmentedControl<bool>>(0);
            trailing.AddComponentParameter(1, "Value", UiPreferences.ExpertMode);
            trailing.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<bool>(this, SetExpertMode));
            trailing.AddComponentParameter(3, "ChildContent", (RenderFragment)(items =>
            {
                AddSegment(items, 0, false, L["Basic"]);
                AddSegment(items, 10, true, L["Expert"]);
            }));
            trailing.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<ListItem>(20);
        builder.AddComponentParameter(21, "Title", (string)L["Interface size"]);
        builder.AddComponentParameter(22, "Trailing", (RenderFragment)BuildZoomControl);
        builder.CloseComponent();

        // Each action item uses sequence base through base+7 (AddActionItem plus the nested
        // button), so the bases 30 and 40 leave room.
        if (Terms.IsAvailable)
        {
            AddActionItem(builder, 30, L["Terms of use"], L["Licence agreement and data notice."], L["Show"], ShowTerms);
        }

        if (Session.IsAvailable)
        {
            // Session.RunSetupAgain is passed as the button's action, so it runs directly on click
            // without a wrapper on this page.
            AddActionItem(builder, 40, L["Setup assistant"], L["Language, terms of use, account, basic settings and first measurements."], L["Run again"], Session.RunSetupAgain);
        }

        if (CrashReporting.IsAvailable)
        {
            builder.OpenComponent<ListItem>(50);
            builder.AddComponentParameter(51, "Title", (string)L["Send error reports"]);
            builder.AddComponentParameter(52, "Subtitle", (string)L["Sends the log files to Jalsavo after an unexpected error."]);
            builder.AddComponentParameter(53, "Trailing", (RenderFragment)(trailing =>
            {
                trailing.OpenComponent<Toggle>(0);
                trailing.AddComponentParameter(1, "AriaLabel", (string)L["Send error reports"]);
                trailing.AddComponentParameter(2, "Checked", CrashReporting.SendReports);
                trailing.AddComponentParameter(3, "CheckedChanged", EventCallback.Factory.Create<bool>(this, SetSendErrorReports));
                trailing.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Shows a minus button, a range slider in percent, a plus button, the current percentage and a
    /// reset button. All of them read UiPreferences.Zoom on each render and refresh through the
    /// Changed subscription.
    /// </summary>
    private void BuildZoomControl(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "zoom-control");

        // Disabled at the limits: at 0.7 the minus button is off and at 1.6 the plus button is
        // off. The factor still comes from the service, so a value set elsewhere is respected.
        AddZoomButton(builder, 10, L["Smaller"], UiPreferences.Zoom <= 0.7, () => StepZoom(-1), "minus");

        builder.OpenElement(20, "input");
        builder.AddAttribute(21, "type", "range");
        builder.AddAttribute(22, "min", ZoomPercent(0.7));
        builder.AddAttribute(23, "max", ZoomPercent(1.6));
        builder.AddAttribute(24, "step", "5");
        // The slider moves in steps of 5 between 70 and 160, and its value is the rounded
        // percentage of the current zoom.
        builder.AddAttribute(25, "value", ZoomPercent(UiPreferences.Zoom));
        // Bound to the HTML change event, which fires when the slider is released, so dragging
        // does not set the zoom repeatedly.
        builder.AddAttribute(26, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnZoomInput));
        builder.CloseElement();

        AddZoomButton(builder, 30, L["Larger"], UiPreferences.Zoom >= 1.6, () => StepZoom(1), "plus");

        builder.OpenElement(40, "span");
        builder.AddAttribute(41, "class", "zoom-value");
        builder.AddContent(42, ZoomPercent(UiPreferences.Zoom));
        builder.AddContent(43, " %");
        builder.CloseElement();

        // The tolerance is needed because stepping adds 0.05 in floating point: going from 0.95 up
        // one step may land just off 1.0, and an exact comparison would leave reset enabled.
        AddZoomButton(builder, 50, L["Reset"], Math.Abs(UiPreferences.Zoom - 1) < 0.001, () => UiPreferences.SetZoom(1), "rotate-ccw");

        builder.CloseElement();
    }

    /// <summary>
    /// Uses sequence base through base+5, so call sites place these buttons ten apart. The icon is
    /// rendered at size 15, smaller than the 16 used in the sidebar.
    /// </summary>
    private void AddZoomButton(RenderTreeBuilder builder, int sequence, string title, bool disabled, Func<Task> onClick, string icon)
    {
        builder.OpenElement(sequence, "button");
        builder.AddAttribute(sequence + 1, "class", "icon small");
        builder.AddAttribute(sequence + 2, "title", title);
        builder.AddAttribute(sequence + 3, "disabled", disabled);
        builder.AddAttribute(sequence + 4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddContent(sequence + 5, LucideGlyph(icon, 15));
        builder.CloseElement();
    }

    /// <summary>
    /// Builds a list row with a title, subtitle and a small button that runs the given action.
    /// Through the nested button it uses base through base+3 of the row.
    /// </summary>
    private void AddActionItem(RenderTreeBuilder builder, int sequence, string title, string subtitle, string buttonText, Func<Task> action)
    {
        builder.OpenComponent<ListItem>(sequence);
        builder.AddComponentParameter(sequence + 1, "Title", title);
        builder.AddComponentParameter(sequence + 2, "Subtitle", subtitle);
        builder.AddComponentParameter(sequence + 3, "Trailing", (RenderFragment)(trailing =>
            AddButton(trailing, 0, "small", EventCallback.Factory.Create<MouseEventArgs>(this, action), false, buttonText)));
        builder.CloseComponent();
    }

    private void BuildAppearanceSection(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        AddHeading(builder, 1, "h3", L["Appearance"]);
        AddDescription(builder, 10, L["Choose how Zalralix looks. System follows the appearance of your operating system."]);

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "theme-options");
        // Each theme option uses base through base+6, so the bases 30, 40 and 50 do not overlap.
        AddThemeOption(builder, 30, ThemeMode.Light, MiniWindow("light"), L["Light"]);
        AddThemeOption(builder, 40, ThemeMode.Dark, MiniWindow("dark"), L["Dark"]);
        AddThemeOption(builder, 50, ThemeMode.System, SystemPreview, L["Appearance System"]);
        builder.CloseElement();

        builder.CloseElement();
    }

    private void AddThemeOption(RenderTreeBuilder builder, int sequence, ThemeMode mode, RenderFragment preview, string label)
    {
        builder.OpenElement(sequence, "button");
        // Adds "selected" only for the active mode. Otherwise the class is "theme-option " with a
        // trailing space, which browsers treat as the same single class.
        builder.AddAttribute(sequence + 1, "class", "theme-option " + (Theme.Mode == mode ? "selected" : null));
        builder.AddAttribute(sequence + 2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetThemeMode(mode)));
        builder.AddContent(sequence + 3, preview);
        builder.OpenElement(sequence + 4, "span");
        builder.AddAttribute(sequence + 5, "class", "theme-label");
        builder.AddContent(sequence + 6, label);
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Previews the System option as a light and a dark mini window side by side.
    /// </summary>
    private static void SystemPreview(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "system-preview");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "system-half");
        builder.AddContent(4, MiniWindow("light"));
        builder.CloseElement();
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "system-half right");
        builder.AddContent(7, MiniWindow("dark"));
        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildAccountSection(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        AddHeading(builder, 1, "h3", L["Account"]);

        // A null profile means no one is signed in, and the section shows the sign-in and
        // registration buttons instead of the profile.
        var profile = UserAccounts.CurrentUser;
        if (profile != null)
        {
            AddDescription(builder, 10, L["Manage the profile, e-mail address, password and security settings in the browser."]);

            builder.OpenComponent<List>(20);
            builder.AddComponentParameter(21, "InsetStyle", true);
            builder.AddComponentParameter(22, "ChildContent", (RenderFragment)(items =>
            {
                items.OpenComponent<ListItem>(0);
                items.AddComponentParameter(1, "Title", profile.DisplayName);
                items.AddComponentParameter(2, "Subtitle", AccountLabels.SecondaryEmail(profile.DisplayName, profile.Email));
                items.CloseComponent();
            }));
            builder.CloseComponent();

            builder.AddContent(30, StatusCard(_accountMessage, _accountMessageIsError));

            // Checked on every render, so the PIN button labels follow changes made through
            // PinSetup or RemovePin.
            var hasPin = UserAccounts.HasPin(profile.Subject);
            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "input-row");
            AddButton(builder, 50, "primary", EventCallback.Factory.Create<MouseEventArgs>(this, UserAccounts.OpenAccountPortal), false, L["Manage profile"]);
            // Toggles the inline editor, so a second click closes it again without saving.
            AddButton(builder, 60, null, EventCallback.Factory.Create<MouseEventArgs>(this, () => _changingPin = !_changingPin), false,
                hasPin ? L["Change PIN"] : L["Set PIN"]);
            if (hasPin)
            {
                AddButton(builder, 70, null, EventCallback.Factory.Create<MouseEventArgs>(this, () => RemovePin(profile.Subject)), false, L["Remove PIN"]);
            }

            AddButton(builder, 80, null, EventCallback.Factory.Create<MouseEventArgs>(this, Session.SwitchUser), false, L["Switch user"]);
            // Only sign-out is disabled while an account action is busy; the other buttons stay
            // enabled.
            AddButton(builder, 90, "danger", EventCallback.Factory.Create<MouseEventArgs>(this, SignOutAccount), _accountBusy, L["Sign out"]);
            builder.CloseElement();

            if (_changingPin)
            {
                // The editor gets the profile's subject and reports back through OnPinChanged when
                // finished or clears _changingPin when cancelled.
                builder.OpenComponent<Components.Account.PinSetup>(100);
                builder.AddComponentParameter(101, "Subject", profile.Subject);
                builder.AddComponentParameter(102, "OnCompleted", EventCallback.Factory.Create(this, OnPinChanged));
                builder.AddComponentParameter(103, "OnCancelled", EventCallback.Factory.Create(this, () => _changingPin = false));
                builder.CloseComponent();
            }

            AddDescription(builder, 110, L["The PIN is optional: without one, anyone at this computer can switch to your account with a click. Signing out removes the account from this computer, switch user keeps it."]);
        }
        else
        {
            AddDescription(builder, 120, L["Sign in with your Jalsavo account to use cloud features and manage your profile."]);
            builder.AddContent(130, StatusCard(_accountMessage, _accountMessageIsError));

            builder.OpenElement(140, "div");
            builder.AddAttribute(141, "class", "input-row");
            AddButton(builder, 150, "primary", EventCallback.Factory.Create<MouseEventArgs>(this, SignInAccount), _accountBusy,
                _accountBusy ? L["Waiting for browser..."] : L["Sign in"]);
            AddButton(builder, 160, null, EventCallback.Factory.Create<MouseEventArgs>(this, UserAccounts.OpenRegistration), false, L["Create account"]);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void BuildDevicesSection(RenderTreeBuilder builder)
    {
        // Labels come from ExitBehaviorLabel, used for both the list items and the selected value.
        RenderFragment<ElementsHubExitBehavior> exitTemplate = behavior => text => text.AddContent(0, ExitBehaviorLabel(behavior));

        builder.OpenElement(0, "section");
        AddHeading(builder, 1, "h3", L["Elements Hub"]);
        AddDescription(builder, 10, L["Connect measurement devices through the locally installed Jalsavo Elements Hub."]);

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "input-row");
        // AddPortInput goes through AddInputGroup and uses 22 to 24, which keeps it clear of the
        // URL input at 30.
        AddPortInput(builder, 22, _hubPort, OnHubPortChanged, "42042");
        // A URL edit only updates the field. The service receives it through PersistHubSettings
        // when testing or scanning.
        AddTextInput(builder, 30, "text", "http://localhost:42042", _hubUrl, value => _hubUrl = value);
        AddButton(builder, 40, "primary", EventCallback.Factory.Create<MouseEventArgs>(this, TestHubConnection), _hubBusy, L["Test Connection"]);
        builder.CloseElement();

        builder.AddContent(50, StatusCard(_hubMessage, _hubMessageIsError));

        builder.OpenElement(60, "div");
        builder.AddAttribute(61, "class", "input-row");
        AddInputGroup(builder, 62, L["When Zalralix exits"], menu =>
        {
            menu.OpenComponent<OptionMenu<ElementsHubExitBehavior>>(0);
            // The menu lists Stop, Ask and KeepRunning in that order, matching the branches of
            // ExitBehaviorLabel.
            menu.AddComponentParameter(1, "Items", new List<ElementsHubExitBehavior>
            {
                ElementsHubExitBehavior.Stop,
                ElementsHubExitBehavior.Ask,
                ElementsHubExitBehavior.KeepRunning
            });
            menu.AddComponentParameter(2, "Value", _hubExitBehavior);
            menu.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<ElementsHubExitBehavior>(this, OnHubExitBehaviorChanged));
            menu.AddComponentParameter(4, "ItemTemplate", exitTemplate);
            menu.AddComponentParameter(5, "SelectedTemplate", exitTemplate);
            menu.CloseComponent();
        });
        builder.CloseElement();

        AddDescription(builder, 70, L["Applies to an Elements Hub that Zalralix started itself."]);

        builder.OpenElement(80, "div");
        builder.AddAttribute(81, "class", "input-row");
        AddInputGroup(builder, 82, L["Device Class"], menu =>
        {
            menu.OpenComponent<OptionMenu<string>>(0);
            menu.AddComponentParameter(1, "Items", (IEnumerable<string>)ElementsHub.KnownDeviceClasses);
            menu.AddComponentParameter(2, "Value", _hubDeviceClass);
            // A device-class choice changes only the field. The scan uses it directly, and
            // PersistHubSettings stores it in the service.
            menu.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _hubDeviceClass = value));
            menu.CloseComponent();
        });
        builder.OpenComponent<Spacer>(90);
        builder.CloseComponent();

        builder.OpenElement(91, "button");
        builder.AddAttribute(92, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ScanForHubDevices));
        builder.AddAttribute(93, "disabled", _hubBusy);
        // While scanning, the button shows a spinner and "Scanning..."; _hubBusy keeps it
        // disabled.
        if (_hubScanning)
        {
            builder.OpenComponent<Spinner>(94);
            builder.CloseComponent();
            builder.AddContent(95, (string)L["Scanning..."]);
        }
        else
        {
            builder.AddContent(96, (string)L["Scan for Devices"]);
        }

        builder.CloseElement();
        builder.CloseElement();

        // Shown only once a scan has finished or timed out. An empty result is shown as text
        // instead of an empty list.
        if (_hubScanCompleted)
        {
            AddHeading(builder, 100, "h4", L["Available Devices"]);
            if (_hubAvailableDevices.Count == 0)
            {
                AddDescription(builder, 110, L["No devices found"]);
            }
            else
            {
                builder.AddContent(120, DeviceList(_hubAvailableDevices, "primary small", ConnectHubDevice, L["Connect"]));
            }
        }

        // Read from the service on every render, so devices connected outside this page appear
        // here as well.
        if (ElementsHub.ConnectedDevices.Count > 0)
        {
            AddHeading(builder, 130, "h4", L["Connected Devices"]);
            builder.AddContent(140, DeviceList(ElementsHub.ConnectedDevices, "danger small", DisconnectHubDevice, L["Disconnect"]));
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Builds one row per device with its serial number, device class and one action button. All
    /// buttons are disabled while any hub action is busy.
    /// </summary>
    private RenderFragment DeviceList(IEnumerable<ElementsHubDevice> devices, string buttonClass, Func<ElementsHubDevice, Task> action, string buttonText) => builder =>
    {
        builder.OpenComponent<List>(0);
        builder.AddComponentParameter(1, "InsetStyle", true);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(items =>
        {
            foreach (var device in devices)
            {
                items.OpenComponent<ListItem>(0);
                items.AddComponentParameter(1, "Title", device.SerialNumber);
                items.AddComponentParameter(2, "Subtitle", device.DeviceClass);
                items.AddComponentParameter(3, "Trailing", (RenderFragment)(trailing =>
                    AddButton(trailing, 0, buttonClass, EventCallback.Factory.Create<MouseEventArgs>(this, () => action(device)), _hubBusy, buttonText)));
                items.CloseComponent();
            }
        }));
        builder.CloseComponent();
    };

    private void BuildLicencesSection(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        AddHeading(builder, 1, "h3", L["Licences"]);
        AddDescription(builder, 10, L["Install and manage licences for Zalralix and connected devices."]);

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "input-row");
        AddButton(builder, 30, "primary", EventCallback.Factory.Create<MouseEventArgs>(this, OpenLicenceManager), false, L["Open Licence Manager"]);
        builder.CloseElement();

        builder.CloseElement();
    }

    private void BuildAiAssistantSection(RenderTreeBuilder builder)
    {
        // Provider names come from AiProviderDefaults.DisplayName for both menu items and the
        // selected value.
        RenderFragment<AiProvider> providerTemplate = provider => text => text.AddContent(0, AiProviderDefaults.DisplayName(provider));

        builder.OpenElement(0, "section");
        AddHeading(builder, 1, "h3", L["AI Assistant"]);
        AddDescription(builder, 10, L["The model provider used by the assistant and the AI-powered helpers (formulas, Image Lab, AI Lab). Cloud providers need an API key; Ollama, LM Studio and any other OpenAI-compatible endpoint run locally without one."]);

        AddInputGroup(builder, 20, L["Provider"], menu =>
        {
            menu.OpenComponent<OptionMenu<AiProvider>>(0);
            menu.AddComponentParameter(1, "Items", (IEnumerable<AiProvider>)AiProviderDefaults.All);
            menu.AddComponentParameter(2, "Value", _aiProvider);
            menu.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<AiProvider>(this, OnAiProviderChanged));
            menu.AddComponentParameter(4, "ItemTemplate", providerTemplate);
            menu.AddComponentParameter(5, "SelectedTemplate", providerTemplate);
            menu.CloseComponent();
        });

        // The placeholder shows the provider's default model. The field itself stays empty until
        // the user types a model name.
        AddInputGroup(builder, 30, L["Model"], input =>
            AddTextInput(input, 0, null, AiProviderDefaults.DefaultModel(_aiProvider), _aiModel, value => _aiModel = value));

        // The endpoint field appears only for providers that accept a base URL. When the provider
        // has no default URL, a generic pattern is shown as the placeholder.
        if (AiProviderDefaults.SupportsBaseUrl(_aiProvider))
        {
            AddInputGroup(builder, 40, L["Endpoint"], input =>
                AddTextInput(input, 0, null, AiProviderDefaults.DefaultBaseUrl(_aiProvider) ?? "https://…/v1", _aiBaseUrl, value => _aiBaseUrl = value));
        }

        // The heading marks the key as optional for providers that do not require one, matching
        // the check in SaveAiSettings.
        AddHeading(builder, 50, "h3", AiProviderDefaults.RequiresApiKey(_aiProvider) ? L["API Key"] : L["API Key (optional)"]);

        builder.OpenElement(60, "div");
        builder.AddAttribute(61, "class", "input-row");
        builder.OpenElement(62, "input");
        // Rendered as a password field unless the user has chosen to show the key.
        builder.AddAttribute(63, "type", _showApiKey ? "text" : "password");
        builder.AddAttribute(64, "class", "api-key-input");
        builder.AddAttribute(65, "placeholder", AiProviderDefaults.ApiKeyHint(_aiProvider) ?? "…");
        builder.AddAttribute(66, "disabled", _isSavingApiKey);
        builder.AddAttribute(67, "value", _apiKey);
        // Bound to oninput so _apiKey follows every keystroke. The text inputs built by
        // AddTextInput update only on change.
        builder.AddAttribute(68, "oninput", EventCallback.Factory.CreateBinder(this, value => _apiKey = value, _apiKey));
        // Tells the renderer that this handler updates the value attribute, so the DOM value and
        // the field stay in step during re-renders.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        builder.OpenElement(70, "button");
        builder.AddAttribute(71, "class", "icon-button");
        builder.AddAttribute(72, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleApiKeyVisibility));
        builder.AddAttribute(73, "title", (string)L["Show or hide the API key"]);
        builder.AddContent(74, LucideGlyph(_showApiKey ? "eye-off" : "eye", 16));
        builder.CloseElement();
        builder.CloseElement();

        builder.AddContent(80, StatusCard(_apiKeyMessage, _apiKeyMessageIsError));

        // Saving and testing share one busy state because testing calls SaveAiSettings first. All
        // three buttons are disabled while either is running.
        var aiBusy = _isSavingApiKey || _aiTestBusy;
        builder.OpenElement(90, "div");
        builder.AddAttribute(91, "class", "input-row");
        AddButton(builder, 100, "primary", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAiSettings), aiBusy,
            _isSavingApiKey ? L["Saving..."] : L["Save"]);
        AddButton(builder, 110, null, EventCallback.Factory.Create<MouseEventArgs>(this, TestAiConnection), aiBusy,
            _aiTestBusy ? L["Testing..."] : L["Test Connection"]);
        AddButton(builder, 120, "danger", EventCallback.Factory.Create<MouseEventArgs>(this, ClearApiKey), aiBusy, L["Clear key"]);
        builder.CloseElement();

        builder.AddContent(130, StatusCard(_aiTestMessage, _aiTestMessageIsError));

        AddSecurityNote(builder, 140, L["Security Note"], L["The API key is stored in the operating system's credential store and never leaves this device except to authenticate with the selected provider."]);

        AddHeading(builder, 150, "h3", L["Assistant permissions"]);
        AddDescription(builder, 160, L["Actions that change the interface ask for permission in the chat. Actions you marked as \"always allow\" are listed here and can be revoked at any time."]);

        if (_alwaysAllowedTools.Count == 0)
        {
            AddDescription(builder, 170, L["No action is allowed permanently."]);
        }
        else
        {
            builder.OpenElement(180, "ul");
            builder.AddAttribute(181, "class", "permission-list");
            // The row sequence numbers repeat for each tool, which Blazor accepts inside a loop.
            // Each Revoke button captures its own tool name.
            foreach (var tool in _alwaysAllowedTools)
            {
                builder.OpenElement(182, "li");
                builder.OpenElement(183, "code");
                builder.AddContent(184, tool);
                builder.CloseElement();
                AddButton(builder, 185, "small", EventCallback.Factory.Create<MouseEventArgs>(this, () => RevokePermission(tool)), false, L["Revoke"]);
                builder.CloseElement();
            }

            builder.CloseElement();

            builder.OpenElement(190, "div");
            builder.AddAttribute(191, "class", "input-row");
            AddButton(builder, 192, "danger", EventCallback.Factory.Create<MouseEventArgs>(this, RevokeAllPermissions), false, L["Revoke all"]);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void BuildMcpServerSection(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        AddHeading(builder, 1, "h3", L["MCP Server"]);
        AddDescription(builder, 10, L["Expose Zalralix to external AI assistants over a local Model Context Protocol server. Listens on localhost only and is off by default."]);

        // The toggles and the port field change only local fields. Nothing reaches the controller
        // until Apply.
        AddToggle(builder, 20, L["Enable MCP server"], _mcpEnabled, value => _mcpEnabled = value);
        AddPortInput(builder, 30, _mcpPort, OnMcpPortChanged, "42043");
        AddToggle(builder, 40, L["Allow read tools (measurements, device discovery, showing views)"], _mcpReadTools, value => _mcpReadTools = value);
        AddToggle(builder, 50, L["Allow actions that change something (import, connect, measure, calibrate)"], _mcpMutatingTools, value => _mcpMutatingTools = value);

        AddSecurityNote(builder, 60, L["Security Note"], L["The local server is unauthenticated. Zalralix asks you in its window before each action that changes something."]);

        builder.AddContent(70, StatusCard(_mcpMessage, _mcpMessageIsError));

        builder.OpenElement(80, "div");
        builder.AddAttribute(81, "class", "input-row");
        AddButton(builder, 82, "primary", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyMcpSettings), _mcpBusy,
            _mcpBusy ? L["Applying..."] : L["Apply"]);
        // The status is read from the controller on each render, so it reflects the last apply,
        // not the toggle's current position.
        if (Mcp.IsRunning)
        {
            builder.OpenElement(90, "span");
            builder.AddAttribute(91, "class", "mcp-status running");
            // Markup content is used for the status bullet. The fixed text contains no user input.
            builder.AddMarkupContent(92, "● ");
            builder.AddContent(93, (string)L["Running on"]);
            builder.AddContent(94, " http://127.0.0.1:");
            builder.AddContent(95, Mcp.Port);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(100, "span");
            builder.AddAttribute(101, "class", "mcp-status");
            builder.AddMarkupContent(102, "○ ");
            builder.AddContent(103, (string)L["Stopped"]);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    private static void AddHeading(RenderTreeBuilder builder, int sequence, string tag, string text)
    {
        builder.OpenElement(sequence, tag);
        builder.AddContent(sequence + 1, text);
        builder.CloseElement();
    }

    private static void AddDescription(RenderTreeBuilder builder, int sequence, string text)
    {
        builder.OpenElement(sequence, "p");
        builder.AddAttribute(sequence + 1, "class", "description");
        builder.AddContent(sequence + 2, text);
        builder.CloseElement();
    }

    /// <summary>
    /// Blazor leaves out an attribute whose value is null or false, so a null cssClass renders no
    /// class and a false flag renders no disabled attribute. Uses base through base+4.
    /// </summary>
    private static void AddButton(RenderTreeBuilder builder, int sequence, string? cssClass, EventCallback<MouseEventArgs> onClick, bool disabled, string text)
    {
        builder.OpenElement(sequence, "button");
        builder.AddAttribute(sequence + 1, "class", cssClass);
        builder.AddAttribute(sequence + 2, "onclick", onClick);
        builder.AddAttribute(sequence + 3, "disabled", disabled);
        builder.AddContent(sequence + 4, text);
        builder.CloseElement();
    }

    private static void AddSegment(RenderTreeBuilder builder, int sequence, bool value, string label)
    {
        builder.OpenComponent<SegmentedItem<bool>>(sequence);
        builder.AddComponentParameter(sequence + 1, "Value", value);
        builder.AddComponentParameter(sequence + 2, "ChildContent", (RenderFragment)(content => content.AddContent(0, label)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Wraps the given content in an InputGroup with a title, using base through base+2.
    /// </summary>
    private static void AddInputGroup(RenderTreeBuilder builder, int sequence, string title, RenderFragment content)
    {
        builder.OpenComponent<InputGroup>(sequence);
        builder.AddComponentParameter(sequence + 1, "Title", title);
        builder.AddComponentParameter(sequence + 2, "ChildContent", content);
        builder.CloseComponent();
    }

    /// <summary>
    /// Bound to onchange, so the field updates when the input is committed rather than on every
    /// keystroke. A null type or placeholder leaves the attribute out.
    /// </summary>
    private void AddTextInput(RenderTreeBuilder builder, int sequence, string? type, string? placeholder, string value, Action<string> setter)
    {
        builder.OpenElement(sequence, "input");
        builder.AddAttribute(sequence + 1, "type", type);
        builder.AddAttribute(sequence + 2, "placeholder", placeholder);
        builder.AddAttribute(sequence + 3, "value", value);
        builder.AddAttribute(sequence + 4, "onchange", EventCallback.Factory.CreateBinder(this, setter, value));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
    }

    /// <summary>
    /// The NumberInput gets the port as text and limits it to whole numbers. The string it reports
    /// is passed to the caller's handler, which does its own parsing and range checks.
    /// </summary>
    private void AddPortInput(RenderTreeBuilder builder, int sequence, int port, Action<string> changed, string placeholder)
    {
        AddInputGroup(builder, sequence, L["Port"], content =>
        {
            content.OpenComponent<NumberInput>(0);
            content.AddComponentParameter(1, "Class", "port-input");
            content.AddComponentParameter(2, "Value", port.ToString());
            content.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<string>(this, changed));
            content.AddComponentParameter(4, "MaxDecimals", (int?)0);
            content.AddComponentParameter(5, "Placeholder", placeholder);
            content.CloseComponent();
        });
    }

    /// <summary>
    /// A titled switch whose changes go straight to the given setter. The new value is only local
    /// until the section's own apply step runs.
    /// </summary>
    private void AddToggle(RenderTreeBuilder builder, int sequence, string title, bool value, Action<bool> changed)
    {
        builder.OpenComponent<Toggle>(sequence);
        builder.AddComponentParameter(sequence + 1, "Title", title);
        builder.AddComponentParameter(sequence + 2, "Checked", value);
        builder.AddComponentParameter(sequence + 3, "CheckedChanged", EventCallback.Factory.Create<bool>(this, changed));
        builder.CloseComponent();
    }

    /// <summary>
    /// A warning-level card with a title and a body, used for the security notes of the AI and MCP
    /// sections.
    /// </summary>
    private static void AddSecurityNote(RenderTreeBuilder builder, int sequence, string title, string text)
    {
        builder.OpenComponent<Card>(sequence);
        builder.AddComponentParameter(sequence + 1, "Severity", Card.CardSeverity.Warning);
        builder.AddComponentParameter(sequence + 2, "Title", (RenderFragment)(content => content.AddContent(0, title)));
        builder.AddComponentParameter(sequence + 3, "Content", (RenderFragment)(content => content.AddContent(0, text)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds a fixed mini window made of divs. The theme class passed in (light or dark) selects
    /// the preview's colors.
    /// </summary>
    private static RenderFragment MiniWindow(string themeClass) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "theme-preview " + themeClass);
        builder.AddMarkupContent(2,
            "<div class=\"preview-titlebar\">" +
            "<span class=\"traffic-light red\"></span>" +
            "<span class=\"traffic-light yellow\"></span>" +
            "<span class=\"traffic-light green\"></span>" +
            "</div>");
        builder.AddMarkupContent(3,
            "<div class=\"preview-body\">" +
            "<div class=\"preview-sidebar\"><div class=\"preview-nav\"></div><div class=\"preview-nav\"></div></div>" +
            "<div class=\"preview-content\"><div class=\"preview-line\"></div><div class=\"preview-line short\"></div></div>" +
            "</div>");
        builder.CloseElement();
    };
}
