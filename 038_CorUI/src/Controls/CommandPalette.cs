namespace CorUI.Controls;

/// <summary>A single actionable row inside a <see cref="CommandPaletteGroup"/>.</summary>
public sealed class CommandPaletteItem
{
    /// <summary>Visible text and search target.</summary>
    public required string Label { get; init; }

    /// <summary>Optional lucide icon name rendered before <see cref="Label"/>.</summary>
    public string? Icon { get; init; }

    /// <summary>Optional shortcut text or small descriptive suffix.</summary>
    public string? Hint { get; init; }

    /// <summary>Native browser tooltip for rows whose shortened label needs explanation.</summary>
    public string? Tooltip { get; init; }

    /// <summary>When true, the row stays visible and does not run <see cref="Action"/>.</summary>
    public bool Disabled { get; init; }

    /// <summary>Asynchronous command callback, run after the palette has closed.</summary>
    public required Func<Task> Action { get; init; }
}

/// <summary>A heading-delimited set of command items.</summary>
public sealed class CommandPaletteGroup
{
    /// <summary>
    /// Group heading, shown only while the group has at least one visible item.
    /// </summary>
    public required string Label { get; init; }
    /// <summary>
    /// Display order of the rows; index positions are flattened across groups for keyboard
    /// traversal.
    /// </summary>
    public required IReadOnlyList<CommandPaletteItem> Items { get; init; }
}
