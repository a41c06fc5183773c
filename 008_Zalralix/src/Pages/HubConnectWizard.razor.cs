/*
 * Drives a three-step window for attaching Elements Hub devices: it first confirms that the hub
 * answers, starting the hub when the service allows it, then loads the hub's device classes, then
 * streams scan results for the chosen class and lets the user connect or disconnect devices. The
 * private _step field picks which of three render methods fills the page, and the handlers update
 * the state fields and re-render. Hub calls share one lifetime cancellation source that Dispose
 * cancels, and each scan uses a second source linked to it, so Stop, Back or disposal all end a
 * scan. The hub address and device class chosen here are written back to the service, and the
 * window re-renders whenever the service reports a change in connected devices.
 */
namespace Zalralix.Pages
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    using CorUI.Controls;
    using CorUI.Services.Window;

    using InfiniLore.Lucide;

    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Rendering;
    using Microsoft.AspNetCore.Components.Web;
    using Microsoft.Extensions.Localization;

    using Zalralix.Services;

    /// <summary>
    /// Connects Elements Hub devices by checking the hub connection, selecting a device class
    /// and scanning for devices of that class.
    /// </summary>
    [Route("/hub-connect")]
    public class HubConnectWizard : ZalralixWindow, IDisposable
    {
        /// <inheritdoc />
        public override bool CanMaximize { get; set; }

        /// <summary>
        /// Window title.
        /// </summary>
        public override string Title { get; set; } = "";

        /// <summary>
        /// Window width.
        /// </summary>
        public override int Width { get; set; } = 600;

        /// <summary>
        /// Window Height.
        /// </summary>
        public override int Height { get; set; } = 640;

        /// <inheritdoc />
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Everything sits inside a Page component whose Content fragment holds the step
            // indicator plus the body of the current step. Blazor matches nodes between renders by
            // these sequence numbers, so each call site keeps one constant number; a number
            // repeating inside a loop is expected.
            builder.OpenComponent<Page>(0);
            builder.AddComponentParameter(1, "Title", this.L["Connect Device"].Value);
            builder.AddComponentParameter(2, "TitleIcon", "cable");
            builder.AddAttribute(3, "Content", (RenderFragment)(content =>
            {
                content.OpenElement(4, "div");
                content.AddAttribute(5, "class", "wizard");
                content.AddAttribute(6, CssScope);
                this.RenderSteps(content);

                // The else branch covers WizardStep.Scan, the only remaining value of the enum.
                if (this._step == WizardStep.Connection)
                {
                    this.RenderConnectionStep(content);
                }
                else if (this._step == WizardStep.DeviceClass)
                {
                    this.RenderDeviceClassStep(content);
                }
                else
                {
                    this.RenderScanStep(content);
                }

                content.CloseElement();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Step header: each of the three spans gets an extra class from StepClass, so earlier
        /// steps read as done and the current one as active.
        /// </summary>
        private void RenderSteps(RenderTreeBuilder builder)
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "steps");
            builder.AddAttribute(9, CssScope);

            builder.OpenElement(10, "span");
            builder.AddAttribute(11, "class", "step " + this.StepClass(WizardStep.Connection));
            builder.AddAttribute(12, CssScope);
            builder.AddContent(13, "1. ");
            builder.AddContent(14, this.L["Hub"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(15, "\n");

            builder.OpenElement(16, "span");
            builder.AddAttribute(17, "class", "step " + this.StepClass(WizardStep.DeviceClass));
            builder.AddAttribute(18, CssScope);
            builder.AddContent(19, "2. ");
            builder.AddContent(20, this.L["Device Class"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(21, "\n");

            builder.OpenElement(22, "span");
            builder.AddAttribute(23, "class", "step " + this.StepClass(WizardStep.Scan));
            builder.AddAttribute(24, CssScope);
            builder.AddContent(25, "3. ");
            builder.AddContent(26, this.L["Devices"].Value);
            builder.CloseElement();

            builder.CloseElement();
        }

        private void RenderConnectionStep(RenderTreeBuilder builder)
        {
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "content centered");
            builder.AddAttribute(29, CssScope);

            // _startingHub is tested before _checkingConnection because CheckConnection keeps both
            // true while the hub is being started, and this order shows the more specific message.
            if (this._startingHub)
            {
                builder.OpenComponent<Spinner>(30);
                builder.CloseComponent();
                builder.AddMarkupContent(31, "\n");
                builder.OpenElement(32, "p");
                builder.AddAttribute(33, CssScope);
                builder.AddContent(34, this.L["Starting Elements Hub..."].Value);
                builder.CloseElement();
            }
            else if (this._checkingConnection)
            {
                builder.OpenComponent<Spinner>(35);
                builder.CloseComponent();
                builder.AddMarkupContent(36, "\n");
                builder.OpenElement(37, "p");
                builder.AddAttribute(38, CssScope);
                builder.AddContent(39, this.L["Checking Elements Hub connection..."].Value);
                builder.CloseElement();
            }
            else
            {
                // Reached only after CheckConnection finished without getting a version, so the
                // hub is treated as unreachable and the user may edit the address and retry.
                builder.OpenComponent<LucideIcon>(40);
                builder.AddComponentParameter(41, "Name", "plug-zap");
                builder.AddComponentParameter(42, "Size", 42);
                builder.CloseComponent();
                builder.AddMarkupContent(43, "\n");

                builder.OpenElement(44, "p");
                builder.AddAttribute(45, "class", "error-text");
                builder.AddAttribute(46, CssScope);
                // Shows the address the service currently holds, not an unsaved edit in the input
                // below.
                builder.AddContent(47, this.L["Elements Hub is not reachable at {0}", this.ElementsHub.HubUrl].Value);
                builder.CloseElement();

                builder.OpenElement(48, "label");
                builder.AddAttribute(49, "class", "field");
                builder.AddAttribute(50, CssScope);
                builder.OpenElement(51, "span");
                builder.AddAttribute(52, CssScope);
                builder.AddContent(53, this.L["Hub address"].Value);
                builder.CloseElement();
                builder.AddMarkupContent(54, "\n");
                builder.OpenElement(55, "input");
                builder.AddAttribute(56, "type", "text");
                builder.AddAttribute(57, "placeholder", "http://localhost:42042");
                builder.AddAttribute(58, "value", BindConverter.FormatValue(this._hubUrl));
                // Binds on change: the input's text is written to _hubUrl, with null becoming
                // empty, and it reaches the service only when Retry runs CheckConnection.
                builder.AddAttribute(59, "onchange", EventCallback.Factory.CreateBinder(
                    this,
                    value => this._hubUrl = value ?? string.Empty,
                    this._hubUrl));
                builder.SetUpdatesAttributeName("value");
                builder.AddAttribute(60, CssScope);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(61, "button");
                builder.AddAttribute(62, "class", "primary");
                // Retry reruns the whole check, including the optional hub start and the move to
                // the device-class step on success.
                builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, this.CheckConnection));
                builder.AddAttribute(64, CssScope);
                builder.AddContent(65, this.L["Retry"].Value);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        private void RenderDeviceClassStep(RenderTreeBuilder builder)
        {
            builder.OpenElement(66, "div");
            builder.AddAttribute(67, "class", "content");
            builder.AddAttribute(68, CssScope);

            builder.OpenElement(69, "h3");
            builder.AddAttribute(70, CssScope);
            builder.AddContent(71, this.L["Select device class"].Value);
            builder.CloseElement();

            // A spinner shows while ShowDeviceClasses awaits the hub; the card grid replaces it
            // once the list has arrived.
            if (this._loadingDeviceClasses)
            {
                builder.OpenElement(72, "div");
                builder.AddAttribute(73, "class", "centered");
                builder.AddAttribute(74, CssScope);
                builder.OpenComponent<Spinner>(75);
                builder.CloseComponent();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(76, "div");
                builder.AddAttribute(77, "class", "cards");
                builder.AddAttribute(78, CssScope);

                // Each foreach iteration has its own deviceClass variable, so every card's click
                // handler selects the class that card was rendered for.
                foreach (var deviceClass in this._deviceClasses)
                {
                    builder.OpenElement(79, "button");
                    // Unselected cards get the class string "card " since concatenating null adds
                    // nothing.
                    builder.AddAttribute(80, "class",
                        "card " + (deviceClass.Identifier == this._selectedDeviceClass ? "selected" : null));
                    builder.AddAttribute(81, "onclick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => this.SelectDeviceClass(deviceClass)));
                    builder.AddAttribute(82, CssScope);

                    // A class image is served by the hub itself: ImageUrl is appended to the hub
                    // address, so it is treated as a path under that address; without one, IconFor
                    // supplies a generic icon.
                    if (!string.IsNullOrEmpty(deviceClass.ImageUrl))
                    {
                        builder.OpenElement(83, "img");
                        builder.AddAttribute(84, "src", this.ElementsHub.HubUrl + deviceClass.ImageUrl);
                        builder.AddAttribute(85, "alt", deviceClass.Title);
                        builder.AddAttribute(86, CssScope);
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenComponent<LucideIcon>(87);
                        builder.AddComponentParameter(88, "Name", IconFor(deviceClass.Identifier));
                        builder.AddComponentParameter(89, "Size", 36);
                        builder.CloseComponent();
                    }

                    builder.OpenElement(90, "span");
                    builder.AddAttribute(91, "class", "title");
                    builder.AddAttribute(92, CssScope);
                    builder.AddContent(93, deviceClass.Title);
                    builder.CloseElement();
                    builder.AddMarkupContent(94, "\n");
                    builder.OpenElement(95, "span");
                    builder.AddAttribute(96, "class", "subtitle");
                    builder.AddAttribute(97, CssScope);
                    builder.AddContent(98, deviceClass.Identifier);
                    builder.CloseElement();

                    // Mock classes get a fixed badge written as raw markup, which carries the
                    // scope attribute itself so the scoped styles still apply.
                    if (deviceClass.IsMock)
                    {
                        builder.AddMarkupContent(99, "<span class=\"badge\" " + CssScope + ">Mock</span>");
                    }

                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            builder.CloseElement();
        }

        /// <summary>
        /// Scan body: a status line, the found devices that can still be connected, the devices the
        /// service reports as connected and any error, followed by a footer with the navigation
        /// buttons.
        /// </summary>
        private void RenderScanStep(RenderTreeBuilder builder)
        {
            builder.OpenElement(100, "div");
            builder.AddAttribute(101, "class", "content");
            builder.AddAttribute(102, CssScope);

            builder.OpenElement(103, "h3");
            builder.AddAttribute(104, CssScope);
            builder.AddContent(105, this.L["Available Devices"].Value);
            builder.CloseElement();

            if (this._scanning)
            {
                builder.OpenElement(106, "div");
                builder.AddAttribute(107, "class", "scan-state");
                builder.AddAttribute(108, CssScope);
                builder.OpenComponent<Spinner>(109);
                builder.CloseComponent();
                builder.AddMarkupContent(110, "\n");
                builder.OpenElement(111, "span");
                builder.AddAttribute(112, CssScope);
                builder.AddContent(113, this.L["Scanning..."].Value);
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (this._scanCompleted && this._foundDevices.Count == 0)
            {
                // "No devices found" needs a finished scan; a failed scan leaves _scanCompleted
                // false and shows the error text instead, and before any scan nothing is shown
                // here.
                builder.OpenElement(114, "p");
                builder.AddAttribute(115, "class", "muted");
                builder.AddAttribute(116, CssScope);
                builder.AddContent(117, this.L["No devices found"].Value);
                builder.CloseElement();
            }

            // Found devices stay visible while the scan continues, since each result batch
            // replaces the list as it arrives.
            if (this._foundDevices.Count > 0)
            {
                builder.OpenComponent<List>(118);
                builder.AddComponentParameter(119, "InsetStyle", true);
                builder.AddAttribute(120, "ChildContent", (RenderFragment)(items =>
                {
                    foreach (var device in this._foundDevices)
                    {
                        items.OpenComponent<ListItem>(121);
                        items.AddComponentParameter(122, "Title", device.SerialNumber);
                        items.AddComponentParameter(123, "Subtitle", device.DeviceClass);
                        items.AddAttribute(124, "Leading", (RenderFragment)(leading =>
                        {
                            leading.OpenComponent<LucideIcon>(125);
                            leading.AddComponentParameter(126, "Name", IconFor(device.DeviceClass));
                            leading.CloseComponent();
                        }));
                        items.AddAttribute(127, "Trailing", (RenderFragment)(trailing =>
                        {
                            trailing.OpenElement(128, "button");
                            trailing.AddAttribute(129, "class", "primary small");
                            // _busy disables every Connect and Disconnect button while one hub
                            // request is pending.
                            trailing.AddAttribute(130, "disabled", this._busy);
                            trailing.AddAttribute(131, "onclick",
                                EventCallback.Factory.Create<MouseEventArgs>(this, () => this.ConnectDevice(device)));
                            trailing.AddAttribute(132, CssScope);
                            trailing.AddContent(133, this.L["Connect"].Value);
                            trailing.CloseElement();
                        }));
                        items.CloseComponent();
                    }
                }));
                builder.CloseComponent();
            }

            // This list reads the service directly, so a device connected here moves into it on
            // the next render, which OnConnectedDevicesChanged triggers.
            if (this.ElementsHub.ConnectedDevices.Count > 0)
            {
                builder.OpenElement(134, "h3");
                builder.AddAttribute(135, "class", "connected-heading");
                builder.AddAttribute(136, CssScope);
                builder.AddContent(137, this.L["Connected Devices"].Value);
                builder.CloseElement();
                builder.AddMarkupContent(138, "\n");

                builder.OpenComponent<List>(139);
                builder.AddComponentParameter(140, "InsetStyle", true);
                builder.AddAttribute(141, "ChildContent", (RenderFragment)(items =>
                {
                    foreach (var device in this.ElementsHub.ConnectedDevices)
                    {
                        items.OpenComponent<ListItem>(142);
                        items.AddComponentParameter(143, "Title", device.SerialNumber);
                        items.AddComponentParameter(144, "Subtitle", device.DeviceClass);
                        items.AddAttribute(145, "Leading", (RenderFragment)(leading =>
                        {
                            leading.OpenComponent<LucideIcon>(146);
                            leading.AddComponentParameter(147, "Name", "circle-check");
                            leading.CloseComponent();
                        }));
                        items.AddAttribute(148, "Trailing", (RenderFragment)(trailing =>
                        {
                            trailing.OpenElement(149, "button");
                            trailing.AddAttribute(150, "class", "danger small");
                            trailing.AddAttribute(151, "disabled", this._busy);
                            trailing.AddAttribute(152, "onclick",
                                EventCallback.Factory.Create<MouseEventArgs>(this, () => this.DisconnectDevice(device)));
                            trailing.AddAttribute(153, CssScope);
                            trailing.AddContent(154, this.L["Disconnect"].Value);
                            trailing.CloseElement();
                        }));
                        items.CloseComponent();
                    }
                }));
                builder.CloseComponent();
            }

            // _errorMessage is only ever set while on this step, by StartScan, ConnectDevice or
            // DisconnectDevice.
            if (!string.IsNullOrEmpty(this._errorMessage))
            {
                builder.OpenElement(155, "p");
                builder.AddAttribute(156, "class", "error-text");
                builder.AddAttribute(157, CssScope);
                builder.AddContent(158, this._errorMessage);
                builder.CloseElement();
            }

            builder.CloseElement();

            builder.OpenElement(159, "div");
            builder.AddAttribute(160, "class", "footer");
            builder.AddAttribute(161, CssScope);

            builder.OpenElement(162, "button");
            // Back also cancels a running scan; see GoBackToDeviceClasses.
            builder.AddAttribute(163, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, this.GoBackToDeviceClasses));
            builder.AddAttribute(164, CssScope);
            builder.AddContent(165, this.L["Back"].Value);
            builder.CloseElement();

            // One slot swaps between stopping and restarting the scan, so Search again is never
            // offered while _scanning is true, a case StartScan also guards against.
            if (this._scanning)
            {
                builder.OpenElement(166, "button");
                builder.AddAttribute(167, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, this.StopScan));
                builder.AddAttribute(168, CssScope);
                builder.AddContent(169, this.L["Stop search"].Value);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(170, "button");
                builder.AddAttribute(171, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, this.StartScan));
                builder.AddAttribute(172, CssScope);
                builder.AddContent(173, this.L["Search again"].Value);
                builder.CloseElement();
            }

            builder.OpenComponent<Spacer>(174);
            builder.CloseComponent();
            builder.AddMarkupContent(175, "\n");

            // Done closes the window through the injected window context without disconnecting any
            // device.
            builder.OpenElement(176, "button");
            builder.AddAttribute(177, "class", "primary");
            builder.AddAttribute(178, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, this.CloseWizard));
            builder.AddAttribute(179, CssScope);
            builder.AddContent(180, this.L["Done"].Value);
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <inheritdoc />
        protected override async Task OnInitializedAsync()
        {
            // The title is set here rather than in its initializer because it needs the injected
            // localizer, which is only assigned after construction.
            this.Title = L["Connect Device"];
            // Seeds the address field and the highlighted class from the service, which
            // CheckConnection and SelectDeviceClass write back to, so a reopened wizard starts
            // from those values.
            this._hubUrl = ElementsHub.HubUrl;
            this._selectedDeviceClass = ElementsHub.DeviceClass;
            // Subscribed before the first check; Dispose removes the handler so the service stops
            // calling into a discarded component.
            ElementsHub.ConnectedDevicesChanged += this.OnConnectedDevicesChanged;

            // The first render already shows the checking spinner because _checkingConnection
            // starts as true.
            await this.CheckConnection();
        }

        /// <inheritdoc />
        public void Dispose()
        {
            // Cancelling the scan source ends a running scan, and cancelling the lifetime source
            // then aborts any pending hub call that was given its token.
            ElementsHub.ConnectedDevicesChanged -= this.OnConnectedDevicesChanged;
            this._scanCancellation?.Cancel();
            this._scanCancellation?.Dispose();
            this._lifetimeCancellation.Cancel();
            this._lifetimeCancellation.Dispose();
        }

        /// <summary>
        /// InvokeAsync runs StateHasChanged on the component's dispatcher, whichever thread raised
        /// the event; the returned task is discarded.
        /// </summary>
        private void OnConnectedDevicesChanged(object? sender, EventArgs e)
            => _ = this.InvokeAsync(this.StateHasChanged);

        /// <summary>
        /// Relies on the enum's declared order Connection &lt; DeviceClass &lt; Scan. With _step at
        /// DeviceClass, Connection yields "done", DeviceClass "active" and Scan an empty string.
        /// </summary>
        private string StepClass(WizardStep step)
            => step == this._step ? "active" : step < this._step ? "done" : "";

        /// <summary>
        /// Maps a class identifier to a Lucide icon name, ignoring case. For example "Aido-MOCK"
        /// loses its last five characters to "Aido", lowercases to "aido" and gives "aperture"; any
        /// unlisted identifier gives "cpu".
        /// </summary>
        private static string IconFor(string identifier)
        {
            // "<identifier>-mock" gets the icon of "<identifier>".
            var connectionType = identifier.EndsWith("-mock", StringComparison.OrdinalIgnoreCase)
                ? identifier[..^"-mock".Length]
                : identifier;

            return connectionType.ToLowerInvariant() switch
            {
                "glossmeter" => "gauge",
                "aesthetix" or "aido" or "aesthetix-inline" => "aperture",
                "id-inline" => "scan-line",
                _ => "cpu",
            };
        }

        /// <summary>
        /// Connection step: applies an edited address, asks the hub for its version, optionally
        /// starts the hub and asks again, and moves on only when a version came back. Exceptions
        /// from the service are not caught here, but the finally still clears the flag and
        /// re-renders.
        /// </summary>
        private async Task CheckConnection()
        {
            this._checkingConnection = true;
            this.StateHasChanged();
            try
            {
                // Blank input is ignored and an unchanged address is not written again; the
                // current address typed with surrounding spaces trims to an equal string and
                // causes no write.
                if (!string.IsNullOrWhiteSpace(this._hubUrl) &&
                    !string.Equals(this._hubUrl.Trim(), ElementsHub.HubUrl, StringComparison.Ordinal))
                {
                    ElementsHub.HubUrl = this._hubUrl.Trim();
                    // The field is then read back from the service so it shows the value the
                    // service kept.
                    this._hubUrl = ElementsHub.HubUrl;
                }

                var version = await ElementsHub.CheckConnection(this._lifetimeCancellation.Token);
                // A null version means the hub did not answer; a start is attempted only when the
                // service says it can start the hub, and the version is asked again only if
                // StartHub reported success.
                if (version is null && ElementsHub.CanStartHub)
                {
                    this._startingHub = true;
                    this.StateHasChanged();
                    try
                    {
                        if (await ElementsHub.StartHub(this._lifetimeCancellation.Token))
                        {
                            version = await ElementsHub.CheckConnection(this._lifetimeCancellation.Token);
                        }
                    }
                    finally
                    {
                        // Cleared in a finally so a failed or thrown start never leaves the
                        // starting spinner up.
                        this._startingHub = false;
                    }
                }

                // With no version the wizard stays on the connection step, where the cleared flags
                // expose the address field and Retry.
                if (version is not null)
                {
                    await this.ShowDeviceClasses();
                }
            }
            finally
            {
                this._checkingConnection = false;
                this.StateHasChanged();
            }
        }

        /// <summary>
        /// Switches to the class step before loading so its spinner shows during the request; if
        /// the request throws, the step stays switched and keeps the list held before, empty on a
        /// first load.
        /// </summary>
        private async Task ShowDeviceClasses()
        {
            this._step = WizardStep.DeviceClass;
            this._loadingDeviceClasses = true;
            this.StateHasChanged();
            try
            {
                this._deviceClasses = await ElementsHub.GetDeviceClasses(this._lifetimeCancellation.Token);
            }
            finally
            {
                this._loadingDeviceClasses = false;
                this.StateHasChanged();
            }
        }

        /// <summary>
        /// The choice is stored locally, for card highlighting and scanning, and in the service,
        /// which OnInitializedAsync reads back when the wizard opens again.
        /// </summary>
        private async Task SelectDeviceClass(ElementsHubDeviceClass deviceClass)
        {
            this._selectedDeviceClass = deviceClass.Identifier;
            ElementsHub.DeviceClass = deviceClass.Identifier;
            this._step = WizardStep.Scan;
            await this.StartScan();
        }

        /// <summary>
        /// StopScan only requests cancellation; the running StartScan then ends in its own catch
        /// and finally, clearing _scanning after this method has returned.
        /// </summary>
        private void GoBackToDeviceClasses()
        {
            this.StopScan();
            this._step = WizardStep.DeviceClass;
            this._foundDevices = [];
            this._scanCompleted = false;
            this._errorMessage = null;
        }

        /// <summary>
        /// Scans the selected class, replacing _foundDevices with each batch the service streams.
        /// Returns at once without a selected class or while a scan is running, so repeated clicks
        /// never start a second enumeration.
        /// </summary>
        private async Task StartScan()
        {
            if (this._selectedDeviceClass is null || this._scanning)
            {
                return;
            }

            this._scanning = true;
            this._scanCompleted = false;
            this._errorMessage = null;
            this._foundDevices = [];
            // The previous source is disposed before being replaced, and the new one is linked to
            // the lifetime source so both StopScan and Dispose cancel it.
            this._scanCancellation?.Dispose();
            this._scanCancellation = CancellationTokenSource.CreateLinkedTokenSource(this._lifetimeCancellation.Token);
            this.StateHasChanged();
            try
            {
                await foreach (var found in ElementsHub.ScanForDevices(
                    this._selectedDeviceClass,
                    this._scanCancellation.Token))
                {
                    // Each streamed item is taken as the complete current result, not an
                    // increment: the list is rebuilt from it minus devices the service already has
                    // connected. Connected IDs are re-read per batch, so a device connected
                    // mid-scan drops out with the next batch; a batch of A, B and C with B
                    // connected shows A and C.
                    var connectedIds = new HashSet<string>(
                        ElementsHub.ConnectedDevices.Select(device => device.Identifier));
                    this._foundDevices = found.Where(device => !connectedIds.Contains(device.Identifier)).ToList();
                    this.StateHasChanged();
                }

                // Reached when the stream ends by itself.
                this._scanCompleted = true;
            }
            catch (OperationCanceledException)
            {
                // A stopped or cancelled scan also counts as completed, so an empty result then
                // reads "No devices found".
                this._scanCompleted = true;
            }
            catch (Exception ex)
            {
                // Any other failure shows its message and leaves _scanCompleted false.
                this._errorMessage = ex.Message;
            }
            finally
            {
                // Runs on every exit, so the footer always switches back to Search again.
                this._scanning = false;
                this.StateHasChanged();
            }
        }

        /// <summary>
        /// _scanCancellation is null before the first scan, in which case nothing happens.
        /// </summary>
        private void StopScan()
            => this._scanCancellation?.Cancel();

        /// <summary>
        /// Connects one found device; on success it is removed from the found list by identifier,
        /// while the connected list updates through the service's event. On failure the device
        /// stays listed and the message appears below the lists. The re-render after this handler
        /// comes from the event callback that invoked it.
        /// </summary>
        private async Task ConnectDevice(ElementsHubDevice device)
        {
            this._busy = true;
            this._errorMessage = null;
            try
            {
                await ElementsHub.ConnectDevice(device.Identifier, this._lifetimeCancellation.Token);
                this._foundDevices.RemoveAll(found => found.Identifier == device.Identifier);
            }
            catch (Exception ex)
            {
                this._errorMessage = ex.Message;
            }
            finally
            {
                this._busy = false;
            }
        }

        /// <summary>
        /// Disconnecting does not put the device back into the found list; it reappears only when a
        /// later scan batch includes it.
        /// </summary>
        private async Task DisconnectDevice(ElementsHubDevice device)
        {
            this._busy = true;
            this._errorMessage = null;
            try
            {
                await ElementsHub.DisconnectDevice(device.Identifier, this._lifetimeCancellation.Token);
            }
            catch (Exception ex)
            {
                this._errorMessage = ex.Message;
            }
            finally
            {
                this._busy = false;
            }
        }

        /// <summary>
        /// Used by the Done button.
        /// </summary>
        private async Task CloseWizard()
            => await this.WindowContext.CloseAsync();

        /// <summary>
        /// Declaration order matters: StepClass compares values with &lt;, and the default value,
        /// Connection, is the step a new instance starts on.
        /// </summary>
        private enum WizardStep
        {
            Connection,
            DeviceClass,
            Scan
        }

        // Scoped CSS attribute of this component's markup.
        private const string CssScope = "b-e43ynwvqmx";

        // State
        private bool _checkingConnection = true;
        /// <summary>
        /// Defaults to Connection, the first enum value.
        /// </summary>
        private WizardStep _step;
        /// <summary>
        /// Text of the address input; pushed to the service only by CheckConnection.
        /// </summary>
        private string _hubUrl = string.Empty;
        private bool _loadingDeviceClasses;
        private bool _scanning;
        private bool _scanCompleted;
        /// <summary>
        /// True while ConnectDevice or DisconnectDevice awaits the hub.
        /// </summary>
        private bool _busy;
        private bool _startingHub;
        /// <summary>
        /// Empty until ShowDeviceClasses has loaded the list.
        /// </summary>
        private IReadOnlyList<ElementsHubDeviceClass> _deviceClasses = [];
        /// <summary>
        /// Found devices not yet connected; ConnectDevice removes entries in place, while StartScan
        /// replaces the whole list.
        /// </summary>
        private List<ElementsHubDevice> _foundDevices = [];
        /// <summary>
        /// Identifier of the chosen class; while it is null StartScan does nothing.
        /// </summary>
        private string? _selectedDeviceClass;
        private string? _errorMessage;
        /// <summary>
        /// Created per scan by StartScan and disposed when replaced or in Dispose.
        /// </summary>
        private CancellationTokenSource? _scanCancellation;

        // Lifecycle
        private readonly CancellationTokenSource _lifetimeCancellation = new();

        // Services
        [Inject] private IWindowContext WindowContext { get; set; } = null!;
        /// <summary>
        /// Keys containing {0} are filled from the extra indexer arguments, as with the
        /// unreachable-hub message.
        /// </summary>
        [Inject] private IStringLocalizer<Global> L { get; set; } = null!;
        /// <summary>
        /// Every hub request, device event and stored setting in this window goes through this
        /// service.
        /// </summary>
        [Inject] private IElementsHubService ElementsHub { get; set; } = null!;
    }
}
