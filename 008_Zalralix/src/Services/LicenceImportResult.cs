namespace Zalralix.Services;

/// <summary>
/// Outcome of a batch licence import. Duplicates and rejected tokens are reported rather than treated
/// as failures.
/// </summary>
/// <param name="Imported">Number of tokens newly installed.</param>
/// <param name="Duplicates">Number of tokens already present.</param>
/// <param name="Rejected">Number of tokens rejected.</param>
/// <param name="Errors">Per-file error strings.</param>
public record LicenceImportResult(int Imported, int Duplicates, int Rejected, IReadOnlyList<string> Errors);
