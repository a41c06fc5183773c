using Microsoft.AspNetCore.Components;
using Zalralix.Services.ImageLab.Parameters;

namespace Zalralix.Components;

/// <summary>
/// The context handed to a custom editor of a step parameter.
/// </summary>
/// <param name="Target">The inspected instance.</param>
/// <param name="Key">The parameter's name.</param>
/// <param name="Parameter">The parameter's descriptor.</param>
/// <param name="Changed">Raised when the editor's value changes.</param>
public sealed record StepCustomEditorContext(object Target, string Key, StepParameterDescriptor Parameter, EventCallback Changed);
