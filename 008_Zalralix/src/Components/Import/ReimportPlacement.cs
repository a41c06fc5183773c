namespace Zalralix.Components.Import;

/// <summary>What happens to measurements of the imported file that are already rows of other tables.</summary>
public enum ReimportPlacement
{
    /// <summary>Nothing is imported.</summary>
    Cancel,
    /// <summary>They leave their table and become rows of the target table.</summary>
    Move,
    /// <summary>They stay where they are; the target table gets copies.</summary>
    Copy
}
