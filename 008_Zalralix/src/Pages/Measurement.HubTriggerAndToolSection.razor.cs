/*
 * Starts a hub measurement for a device and wraps a single tuple as an async sequence. The trigger
 * method guards against overlapping runs with _isTriggeringHubMeasurement and re-renders on entry
 * and exit. It picks a trigger key from the device's default trigger, or from its default profile
 * when the trigger takes metric group keys. It then claims HubReceiver for this page and sends the
 * trigger through ElementsHubService.
 */
using System.Runtime.CompilerServices;


using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.AI;

using Newtonsoft.Json;

using Jalsavo.DataVault.Entities.Business.Categories;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Tuples;

using Zalralix.Components;
using Zalralix.Services;


namespace Zalralix.Pages;

public partial class Measurement : ZalralixWindow, IDisposable
{
    /// <summary>One hub measurement as the sequence AppendMeasurementTuples takes.</summary>
    private static async IAsyncEnumerable<MeasurementComponentMetaTuple> SingleTuple(MeasurementComponentMetaTuple tuple)
    {
        yield return tuple;
        // Gives the iterator an await so it stays an async iterator yielding exactly one item.
        await Task.CompletedTask;
    }

    private async Task TriggerHubMeasurementCoreAsync(ElementsHubDevice hubDevice)
    {
        // Returns quietly when the hub service is missing or unavailable, or while an earlier
        // trigger is still running.
        if (ElementsHubService is not { IsAvailable: true } || _isTriggeringHubMeasurement)
            return;

        _isTriggeringHubMeasurement = true;
        // Re-renders now so the busy state shows during the awaits below.
        StateHasChanged();

        try
        {
            var trigger        = await GetDefaultHubTrigger(hubDevice);
            // With no default trigger, the key falls back to "measure" and no parameters are sent.
            var triggerKey     = trigger?.Identifier ?? "measure";
            List<ElementsHubParameter>? triggerParameters = null;

            // Sends remoteTrigger = true only if the trigger declares that parameter.
            if (trigger?.Parameters.Any(parameter => parameter.Key == "remoteTrigger") == true)
                triggerParameters = [new("remoteTrigger", true)];

            string? measurementProfileIdentifier = null;
            // A trigger that takes metricGroupKeys needs a profile, so the profile's
            // MeasurementKey replaces the trigger key and its Identifier goes as profileId.
            if (trigger?.Parameters.Any(parameter => parameter.Key == "metricGroupKeys") == true)
            {
                var defaultProfile = await GetDefaultHubProfile(hubDevice);

                if (defaultProfile == null)
                {
                    await AlertService.ShowError(
                        L["Measurement failed"],
                        L["No licensed measurement profile is available for this device."]);
                    // This early return still runs the finally block, so the busy flag is cleared.
                    return;
                }

                measurementProfileIdentifier = defaultProfile.Identifier;
                triggerKey = defaultProfile.MeasurementKey;
            }

            // HubReceiver is claimed for this page before the trigger is sent.
            HubReceiver.Claim(this);
            await ElementsHubService.TriggerMeasurement(hubDevice.Identifier, triggerKey, triggerParameters,
                cancellationToken: default,
                profileId: measurementProfileIdentifier);
        }
        catch (Exception ex)
        {
            // Any failure from the lookups or the trigger is shown as an error alert with the
            // exception message, not rethrown.
            await AlertService.ShowError(L["Measurement failed"], ex.Message);
        }
        finally
        {
            _isTriggeringHubMeasurement = false;
            StateHasChanged();
        }
    }

    private enum ToolSection
    {
        Table,
        Comparisons,
        Formulas,
        Models,
        ImageLab,
        Schema,
        CategoryBrowser,
        CategoryManager,
        Licences,
    }
}
