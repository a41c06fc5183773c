/*
 * Code-behind for a modal that either sends one measurement trigger or lists a device's
 * calibrations with their status and runs them. In Trigger mode, initialization only seeds the
 * "remoteTrigger" value. In Calibration mode, it loads calibrations and statuses through
 * IElementsHubService. Entered parameter values live in dictionaries keyed by parameter key and
 * are turned into ElementsHubParameter lists only when executing. A successful trigger closes the
 * dialog through OnClose, while a successful calibration refreshes the statuses and keeps the
 * dialog open; service exceptions are shown as their message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Zalralix.Services;

namespace Zalralix.Components.ElementsHub;

/// <summary>
/// Modal dialog used for two purposes:
/// - Trigger one parameterized measurement (single call, no status display)
/// - List + execute calibrations including their persisted parameter values
/// </summary>
public partial class HubOperationDialog
{
    public enum DialogMode
    {
        Trigger,
        Calibration
    }

    [Parameter] public DialogMode Mode { get; set; }
    [Parameter] public ElementsHubDevice Device { get; set; } = null!;

    /// <summary>
    /// The trigger to execute (Mode = Trigger).
    /// </summary>
    [Parameter] public ElementsHubMeasurementTrigger? Trigger { get; set; }

    [Parameter] public EventCallback OnClose { get; set; }

    [Inject] private IStringLocalizer<Global> L { get; set; } = null!;
    [Inject] private IElementsHubService ElementsHub { get; set; } = null!;

    /// <summary>
    /// Holds the trigger form's values, keyed by parameter key; they reach the service only through
    /// ToParameters.
    /// </summary>
    private readonly Dictionary<string, object?> _triggerValues = new();
    /// <summary>
    /// Holds one value dictionary per calibration identifier, created on first use by
    /// GetCalibrationValues, so each calibration keeps its own entries while the dialog is open.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, object?>> _calibrationValues = new();
    /// <summary>
    /// Replaced as a whole on load and after each calibration. ToDictionary throws if two statuses
    /// share a CalibrationKey, which ends in the catch block and sets the error message.
    /// </summary>
    private Dictionary<string, ElementsHubCalibrationStatus> _statusByKey = new();
    private IReadOnlyList<ElementsHubCalibration> _calibrations = Array.Empty<ElementsHubCalibration>();

    private bool _loading;
    private bool _busy;
    private string? _runningCalibrationKey;
    private string? _errorMessage;
    private string? _successMessage;

    private string HeaderText => Mode == DialogMode.Trigger
        ? $"{L["Trigger Measurement"]} – {Device.SerialNumber}"
        : $"{L["Calibrations"]} – {Device.SerialNumber}";

    protected override async Task OnInitializedAsync()
    {
        // If Trigger is null this condition fails, so the calibration list is loaded even in
        // Trigger mode.
        if (Mode == DialogMode.Trigger && Trigger is not null)
        {
            // Default: trigger always remotely unless the user explicitly opted out.
            if (Trigger.Parameters.Any(parameter => parameter.Key == "remoteTrigger"))
            {
                // Set only when the trigger declares this parameter, so triggers without it send
                // no extra entry.
                _triggerValues["remoteTrigger"] = true;
            }

            return;
        }

        await LoadCalibrations();
    }

    private async Task LoadCalibrations()
    {
        _loading = true;
        _errorMessage = null;
        try
        {
            _calibrations = await ElementsHub.GetCalibrations(Device.Identifier);
            var statuses = await ElementsHub.GetCalibrationStatus(Device.Identifier);
            _statusByKey = statuses.ToDictionary(status => status.CalibrationKey, status => status);
        }
        catch (Exception exception)
        {
            _errorMessage = exception.Message;
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Repeated calls return the same dictionary instance, so the values edited for a calibration
    /// are the ones ExecuteCalibration later sends.
    /// </summary>
    private Dictionary<string, object?> GetCalibrationValues(string calibrationKey)
    {
        if (!_calibrationValues.TryGetValue(calibrationKey, out var values))
        {
            values = new Dictionary<string, object?>();
            _calibrationValues[calibrationKey] = values;
        }

        return values;
    }

    private async Task ExecuteTrigger()
    {
        if (Trigger is null) return;

        _busy = true;
        _errorMessage = null;
        try
        {
            await ElementsHub.TriggerMeasurement(Device.Identifier, Trigger.Identifier, ToParameters(_triggerValues));
            // Closing happens only after the service call returns; on an exception the dialog
            // stays open and shows the message.
            await Close();
        }
        catch (Exception exception)
        {
            _errorMessage = exception.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task ExecuteCalibration(ElementsHubCalibration calibration)
    {
        _busy = true;
        _runningCalibrationKey = calibration.Identifier;
        _errorMessage = null;
        _successMessage = null;
        // Renders before the first await so the busy state and the running calibration key are
        // visible while the call is in flight.
        StateHasChanged();

        try
        {
            var values = GetCalibrationValues(calibration.Identifier);
            await ElementsHub.ExecuteCalibration(Device.Identifier, calibration.Identifier, ToParameters(values));
            _successMessage = L["Calibration executed"];
            // Statuses are read again after success so the list reflects the calibration just
            // executed.
            var statuses = await ElementsHub.GetCalibrationStatus(Device.Identifier);
            _statusByKey = statuses.ToDictionary(status => status.CalibrationKey, status => status);
        }
        catch (Exception exception)
        {
            _errorMessage = exception.Message;
        }
        finally
        {
            _busy = false;
            _runningCalibrationKey = null;
        }
    }

    /// <summary>
    /// An empty dictionary yields null rather than an empty list, so a trigger with no entered
    /// values sends no parameters.
    /// </summary>
    private static IEnumerable<ElementsHubParameter>? ToParameters(Dictionary<string, object?> values)
    {
        if (values.Count == 0) return null;
        return values.Select(entry => new ElementsHubParameter(entry.Key, entry.Value)).ToList();
    }

    /// <summary>
    /// Maps the status string to a CSS class name; null or any unrecognized status maps to "none".
    /// </summary>
    private static string StatusClass(string? status)
    {
        return status switch
        {
            "calibrationValid" => "valid",
            "calibrationRecommended" => "recommended",
            "calibrationOverdue" => "overdue",
            _ => "none"
        };
    }

    private string StatusText(string? status)
    {
        return status switch
        {
            "calibrationValid" => L["Valid"],
            "calibrationRecommended" => L["Recommended"],
            "calibrationOverdue" => L["Overdue"],
            _ => L["Not calibrated"]
        };
    }

    private async Task Close()
    {
        await OnClose.InvokeAsync();
    }
}
