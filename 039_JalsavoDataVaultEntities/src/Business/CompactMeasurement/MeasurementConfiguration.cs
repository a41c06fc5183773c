namespace Jalsavo.DataVault.Entities.Business.CompactMeasurement;

/// <summary>
/// A tolerance definition of a measurement group; <see cref="IsActive"/> marks the active one.
/// </summary>
public record StoredReferenceTolerance
{
  /// <summary>The tolerance definition's stable ID.</summary>
  public required string ToleranceId { get; set; }
  /// <summary>
  /// Nothing here limits a group to one active tolerance. New entries default to inactive.
  /// </summary>
  public bool IsActive { get; set; }
}

/// <summary>An <see cref="FormulaColumn"/> of a measurement group.</summary>
public record StoredFormulaColumn
{
  /// <summary>The FormulaColumn annotation's stable ID.</summary>
  public required string FormulaColumnId { get; set; }
  /// <summary>
  /// Defaults to false, so an added column stays inactive until this is set.
  /// </summary>
  public bool IsActive { get; set; }
}

/// <summary>A <see cref="FormulaRowRule"/> of a measurement group.</summary>
public record StoredFormulaRowRule
{
  /// <summary>The FormulaRowRule annotation's stable ID.</summary>
  public required string RowRuleId { get; set; }
  /// <summary>
  /// Defaults to false, as for formula columns.
  /// </summary>
  public bool IsActive { get; set; }
}

/// <summary>A prediction model of a measurement group.</summary>
public record StoredPredictionModel
{
  /// <summary>The PredictionModels annotation's stable ID.</summary>
  public required string PredictionModelId { get; set; }
  /// <summary>
  /// Defaults to false, as for formula columns.
  /// </summary>
  public bool IsActive { get; set; }
}

/// <summary>
/// One category default of a measurement group.
/// </summary>
public record StoredCategoryDefault
{
  /// <summary>The category annotation's stable ID.</summary>
  public required string CategoryId { get; set; }

  /// <summary>The default instance's stable ID.</summary>
  public required string InstanceId { get; set; }
}
