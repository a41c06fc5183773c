namespace Zalralix.Services.ImageLab;

using System.Text.Json;
using Zalralix.ImageLab;

/// <summary>
/// How a layer displayed: whether it drew, how opaquely, under what blend.
/// </summary>
public sealed class LayerSetting
{
    public bool Visible { get; set; } = true;

    public double Opacity { get; set; } = 1;

    public LayerBlendMode Blend { get; set; }

    public LayerDisplay ToDisplay() => new(Visible, Opacity, Blend);

    public static LayerSetting From(LayerDisplay display) => new()
    {
        Visible = display.Visible,
        Opacity = display.Opacity,
        Blend = display.Blend
    };
}

public sealed class LayerPreferences
{
    /// <summary>Per layer, by its name then</summary>
    public Dictionary<string, LayerSetting> Display { get; set; } = new();

    /// <summary>Bottom-up, as stored then; applied only where it still names a layer</summary>
    public List<string> Order { get; set; } = new();

    /// <summary>Old name to new, the script's own renames</summary>
    public Dictionary<string, string> Renames { get; set; } = new();

    /// <summary>The result layer's name, if the workspace had one</summary>
    public string? Result { get; set; }

    /// <summary>Further sources of the measurement the workspace loaded as layers</summary>
    public List<LayerSource> Sources { get; set; } = new();

    /// <summary>The layers a run hands on as its results, by name</summary>
    public List<string> Outputs { get; set; } = new();

    /// <summary>
    /// Empty means nothing would change on Apply.
    /// </summary>
    public bool IsEmpty => Display.Count == 0 && Order.Count == 0 && Renames.Count == 0 && Result is null;

    /// <summary>
    /// The preferences rebased onto a stack they were read alongside: renames first (so the rest
    /// find their layers), then placement, then appearance, then the result. A name the preferences
    /// speak of that the stack no longer holds is skipped rather than failing the restore.
    /// </summary>
    public LayerStack Apply(LayerStack stack)
    {
        var result = stack;
        foreach (var layer in stack.Layers)
        {
            var current = layer.Name;
            // A rename is skipped when the stored name is already taken, so two layers never end
            // up with the same name.
            if (Renames.TryGetValue(current, out var stored) && result.Find(stored) is null)
            {
                result = result.Rename(current, stored);
                current = stored;
            }
            // Display settings are looked up under the name after renaming, so they must be stored
            // under the renamed name.
            if (Display.TryGetValue(current, out var setting))
            {
                result = result.With(result.Find(current)! with { Display = setting.ToDisplay() });
            }
        }
        // Each stored name is moved to its stored index in turn; names no longer present are
        // skipped, so surviving layers may not keep their exact stored positions.
        for (var index = 0; index < Order.Count; index++)
        {
            if (result.Find(Order[index]) is not null)
            {
                result = result.Reorder(Order[index], index);
            }
        }
        // A stored result name that no longer matches a layer clears the result rather than
        // pointing at nothing.
        return result.WithResult(result.Find(Result) is not null ? Result : null);
    }

    /// <summary>The current order, for saving</summary>
    public void CaptureOrder(LayerStack stack)
    {
        Order.Clear();
        Order.AddRange(stack.Layers.Select(layer => layer.Name));
    }
}

/// <summary>A further source of the measurement loaded as a layer beside the base image, by its source id or label.</summary>
public sealed class LayerSource
{
    public string Source { get; set; } = "";

    /// <summary>The layer's name; the source's label when empty.</summary>
    public string? Name { get; set; }
}
