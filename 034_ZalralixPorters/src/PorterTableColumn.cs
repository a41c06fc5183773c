namespace Zalralix.Porters;

/// <summary>One column of a <see cref="PorterTable"/>. <see cref="Id"/> is stable, case-sensitive and distinct from
/// <see cref="Name"/> so a Porter's registration (which columns to include, in what order) keeps working even
/// when a later run renames things. <see cref="IsMeta"/> marks the synthetic prefix columns — the Duplicate,
/// ID and Timestamp defaults — that are not instrument output but are conventionally shown first; exporters
/// still let the registration include/exclude/reorder them like any other column.</summary>
public sealed record PorterTableColumn(string Id, string Name, string Unit, bool IsMeta);
