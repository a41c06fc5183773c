namespace Zalralix.ImageLab;

/// <summary>What a step does with its result once it has written it.</summary>
public enum LayerOutput
{
    /// <summary>The input layer carries the result.</summary>
    ReplaceInput,

    /// <summary>The result is added as a layer of its own; the active layer stays as it was.</summary>
    AddLayer,

    /// <summary>The result is added as a layer of its own and made the active layer.</summary>
    AddAndActivate,

    /// <summary>The step adds no layer; it only reports values.</summary>
    None,

    /// <summary>The step's output joins the layer made by the step before it.</summary>
    AddToPreceding,
}
