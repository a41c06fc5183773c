using Zalralix.Porters;

namespace Zalralix.Components.Export;

/// <summary>The format to export and, for hand-off formats, the target
/// porter (null for data formats).</summary>
public sealed record ExportChoice(ExportFormat Format, PorterTableExporter? Porter = null);
