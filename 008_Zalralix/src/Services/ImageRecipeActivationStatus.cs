namespace Zalralix.Services;

/// <summary>What a host tested the active recipe versions to.</summary>
public sealed record ImageRecipeActivationStatus(
    int Computed,
    int Failed,
    string? MostFrequentError,
    bool RecipeDeleted,
    bool Stale,
    bool CalibrationChanged = false);
