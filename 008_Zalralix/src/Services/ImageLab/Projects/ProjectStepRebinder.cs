using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Zalralix.ImageLab;

namespace Zalralix.Services.ImageLab.Projects;

/// <summary>
/// Replaces registered steps with fresh instances from the registry when the registered type has changed,
/// carrying their parameters and enabled state over.
/// </summary>
public static class ProjectStepRebinder
{
    /// <summary>
    /// Replace makes collection parameters take the serialized values instead of appending to the
    /// new step's default items.
    /// </summary>
    private static readonly JsonSerializerSettings Settings = new()
    {
        ObjectCreationHandling = ObjectCreationHandling.Replace
    };

    /// <summary>Returns a map from each replaced step's old instance id to its new one.</summary>
    public static Dictionary<string, string> Rebind(IList<ImageLabStep> steps, ImageLabStepRegistry registry)
    {
        var idMap = new Dictionary<string, string>();
        for (int index = 0; index < steps.Count; index++)
        {
            ImageLabStep oldStep = steps[index];
            // Steps without a registration are left in place untouched.
            if (oldStep.Registration == null)
                continue;

            ImageLabStep newStep = registry.CreateStep(oldStep.TypeId);
            // Skips when the registry has nothing for this id or returns the same type, so only
            // changed types are swapped.
            if (newStep == null || newStep.GetType() == oldStep.GetType())
                continue;

            try
            {
                // Copies parameters by a JSON round trip, so only members both types serialize
                // carry over; matching is by member name.
                JsonConvert.PopulateObject(JsonConvert.SerializeObject(oldStep, Settings), newStep, Settings);
            }
            catch (Exception)
            {
                // Parameters that fail to copy keep their defaults.
            }

            // Enabled is set after the copy so the old value wins even if serialization skipped or
            // failed on it.
            newStep.Enabled = oldStep.Enabled;
            // Callers use this map to repoint anything that referenced the old instance id.
            idMap[oldStep.InstanceId] = newStep.InstanceId;
            steps[index] = newStep;
        }
        return idMap;
    }
}
