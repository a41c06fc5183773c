using System;
using System.Collections.Generic;

namespace Jalsavo.DataVault.Entities.Business.CompactMeasurement;

/// <summary>
/// A table column computed from other columns with a formula.
/// </summary>
public class FormulaColumn
{
  /// <summary>Stable slug used in the metric name — Formula_{Identifier}.</summary>
  public string Identifier { get; set; }

  /// <summary>The metric MetricId surfaced in measurements (Formula_{Identifier}).</summary>
  public string MetricId => "Formula_" + Identifier;

  /// <summary>Display name of the column.</summary>
  public string Name { get; set; } = "";

  /// <summary>Formula text.</summary>
  public string Formula { get; set; } = "";

  /// <summary>
  /// Optional result-based color rules. Empty by default.
  /// </summary>
  public List<FormulaColorRule> ColorRules { get; set; } = new();

  /// <summary>
  /// Result presentation the column computes into.
  /// </summary>
  public FormulaResultType ResultType { get; set; }

  /// <summary>
  /// Explicit unit for the formula metric.
  /// </summary>
  public string Unit { get; set; }

  /// <summary>
  /// Optional display precision; null = full precision.
  /// </summary>
  public int? DecimalPlaces { get; set; }

  /// <summary>AI formula expressions retained for provenance; Formula is the authored value.</summary>
  public List<FormulaAiPrompt> AiPrompts { get; set; } = new();

  /// <summary>
  /// Null until a save by an identified person, because DefinitionProvenance.Created returns null
  /// without one.
  /// </summary>
  public DefinitionProvenance Provenance { get; set; }
}

/// <summary>
/// One AI generation: the prompt and the formula it produced. This Formula need not equal the
/// column's Formula, which is the authored value.
/// </summary>
public class FormulaAiPrompt
{
  public string Prompt { get; set; } = "";
  public string Formula { get; set; } = "";
  public DateTime At { get; set; }
  public string Model { get; set; }
  public string By { get; set; }
}

/// <summary>A result-based color rule over a <see cref="FormulaColumn"/>'s computed value.</summary>
public class FormulaColorRule
{
  /// <summary>Condition over the computed value.</summary>
  public string Condition { get; set; } = "";

  /// <summary>
  /// Color painted on a matching cell.
  /// </summary>
  public string Color { get; set; } = "";
}

/// <summary>A condition-based color rule applied to a set of target columns.</summary>
public class FormulaRowRule
{
  /// <summary>
  /// No MetricId is derived from this Identifier, unlike FormulaColumn's Formula_ prefix.
  /// </summary>
  public string Identifier { get; set; }

  public string Name { get; set; } = "";

  public string Condition { get; set; } = "";

  public string Color { get; set; } = "";

  /// <summary>
  /// Starts empty rather than null.
  /// </summary>
  public List<string> TargetColumnIds { get; set; } = new();

  /// <summary>
  /// Null until saved by an identified person, as for FormulaColumn.
  /// </summary>
  public DefinitionProvenance Provenance { get; set; }
}
