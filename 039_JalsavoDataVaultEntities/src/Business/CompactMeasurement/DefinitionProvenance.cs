using System;
using System.Collections.Generic;
using System.Linq;

namespace Jalsavo.DataVault.Entities.Business.CompactMeasurement;

/// <summary>
/// Who created and last modified a vault definition, plus the full
/// <see cref="History"/> of recorded modifications.
/// </summary>
public sealed class DefinitionProvenance
{
  /// <summary>Display name of the creator, or null.</summary>
  public string CreatedBy { get; set; }

  /// <summary>The stable key of the creator, or null.</summary>
  public string CreatedById { get; set; }

  /// <summary>UTC instant of creation, or null.</summary>
  public System.DateTime? CreatedAt { get; set; }

  /// <summary>Display name of the most recent modifier, or null.</summary>
  public string ModifiedBy { get; set; }

  /// <summary>The stable key of the most recent modifier, or null.</summary>
  public string ModifiedById { get; set; }

  /// <summary>UTC instant of the most recent modification, or null.</summary>
  public System.DateTime? ModifiedAt { get; set; }

  /// <summary>Append-only change log (newest last).</summary>
  public List<DefinitionChange> History { get; set; } = new();

  /// <summary>Stamps a fresh row for a first save; null when there is no person.</summary>
  public static DefinitionProvenance Created(ProvenancePerson person, DateTimeOffset at)
  {
    // No person means no provenance, so the caller gets null rather than an unattributed record.
    if (person == null) return null;
    return new DefinitionProvenance
    {
      CreatedBy = person.Name,
      CreatedById = person.Key,
      CreatedAt = at.UtcDateTime,
    };
  }

  /// <summary>
  /// Applies a modify to an existing row. When the save is unattributable or changed nothing,
  /// returns the stored provenance untouched; otherwise sets the modifier stamp and appends a
  /// change entry.
  /// </summary>
  public static DefinitionProvenance Modified(DefinitionProvenance stored, ProvenancePerson person,
    DateTimeOffset at, IReadOnlyCollection<string> changed)
  {
    // changed must not be null. Returns stored itself, possibly null, so an unattributed or no-op
    // save leaves history as it was.
    if (person == null || changed.Count == 0) return stored;

    // Works on a copy so the caller's stored instance and its History list stay untouched. With
    // nothing stored, the creator fields stay null.
    var prov = stored?.Clone() ?? new DefinitionProvenance();
    prov.ModifiedBy = person.Name;
    prov.ModifiedById = person.Key;
    prov.ModifiedAt = at.UtcDateTime;
    // The entry records Name, Subject and Issuer but not Key. Changed is copied, so later edits to
    // the caller's collection don't reach it.
    prov.History.Add(new DefinitionChange
    {
      At = at.UtcDateTime,
      By = person.Name,
      BySubject = person.Subject,
      ByIssuer = person.Issuer,
      Changed = changed.ToList(),
    });
    return prov;
  }

  /// <summary>Deep copy so a modify doesn't share the original's history list instance.</summary>
  public DefinitionProvenance Clone() => new()
  {
    CreatedBy = CreatedBy,
    CreatedById = CreatedById,
    CreatedAt = CreatedAt,
    ModifiedBy = ModifiedBy,
    ModifiedById = ModifiedById,
    ModifiedAt = ModifiedAt,
    History = History.ToList(),
  };
}

/// <summary>
/// One recorded modification: who made it and which fields changed.
/// </summary>
public sealed class DefinitionChange
{
  /// <summary>
  /// UTC, taken from the save's DateTimeOffset.
  /// </summary>
  public DateTime At { get; set; }
  public string By { get; set; } = "";
  public string BySubject { get; set; }
  public string ByIssuer { get; set; }
  public List<string> Changed { get; set; } = new();
}
