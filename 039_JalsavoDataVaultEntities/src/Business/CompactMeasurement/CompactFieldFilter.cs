using System.Collections.Generic;

namespace Jalsavo.DataVault.Entities.Business.CompactMeasurement;

/// <summary>
/// Compact-mode field filter. Field identified by its primary path (<see cref="FieldKey"/>).
/// <para>
/// Two modes, mutually exclusive on the wire:
/// <list type="bullet">
///   <item><description><b>Simple</b> — <see cref="Value"/> holds a single substring / regex
///   string.</description></item>
///   <item><description><b>Rich</b> — <see cref="SelectedValues"/> and/or <see cref="Conditions"/>
///   are populated.</description></item>
/// </list>
/// </para>
/// </summary>
/// <param name="FieldKey">Compact (or wizard-mode primary) key for the field.</param>
/// <param name="Value">Simple-mode only: substring / regex predicate. Empty in rich mode.</param>
/// <param name="IncludeMissing">When true, rows lacking the field still pass.</param>
public record CompactFieldFilter(
    string FieldKey,
    string Value,
    bool IncludeMissing)
{
    /// <summary>
    /// Discriminator for the typed (rich) branch — which value column the filter targets.
    /// </summary>
    public CompactFieldValueType ValueType { get; init; }

    /// <summary>
    /// Rich mode: distinct-value match. Empty means "no value filter".
    /// </summary>
    public IReadOnlyList<string>? SelectedValues { get; init; }

    /// <summary>
    /// When true, the blank token was among the picked values; combines with
    /// <see cref="SelectedValues"/>.
    /// </summary>
    public bool IncludeBlanks { get; init; }

    /// <summary>
    /// Rich mode: comparison conditions. Null or empty means no comparison clauses.
    /// </summary>
    public IReadOnlyList<FieldCondition>? Conditions { get; init; }

    /// <summary>
    /// How <see cref="SelectedValues"/> and <see cref="Conditions"/> combine when both are
    /// present. True = OR; false = AND.
    /// </summary>
    public bool ConditionsUseOr { get; init; }

    /// <summary>
    /// Fields to search for the substring match. Null / empty falls back to
    /// the single-field substring path via <see cref="Value"/>.
    /// </summary>
    public IReadOnlyList<string>? FullTextFields { get; init; }
}
