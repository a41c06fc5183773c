namespace Jalsavo.DataVault.SyntheticData;

/// <summary>
/// How many training and holdout samples per class, their size in pixels, the seed, and whether
/// the heightmap measurements leave out the roughness Sa value.
/// </summary>
public sealed record GenerationOptions(int Count, int HoldoutCount, int Size, int Seed, bool WithoutSa);
