using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jalsavo.DataVault.Entities.Business.Schemas;
using Jalsavo.DataVault.Entities.Business;

namespace Zalralix.Services
{
    /// <summary>
    /// The file an importer must be chosen for, the importers on offer,
    /// and whether the user was asked.
    /// </summary>
    public record ImporterChoiceContext(string FileName, IReadOnlyList<ImporterOption> Options, bool UserAsked)
    {
        /// <summary>
        /// These declarations take the place of the properties the record would generate from its
        /// parameters, so each stays init-only and can still be changed with a with expression;
        /// Deconstruct reads these same properties.
        /// </summary>
        public string FileName { get; init; }= FileName;
        public IReadOnlyList<ImporterOption> Options { get; init; }= Options;
        public bool UserAsked { get; init; }= UserAsked;
    }

    /// <summary>A single stored measurement that a re-import would change.</summary>
    public record ReimportChange(string MetricId, string MetricName, string StoredValue, string NewValue);

    /// <summary>
    /// A measurement set whose incoming file differs from an already-stored one,
    /// sharing the same source fingerprint — the same source data carrying
    /// different results.
    /// </summary>
    public record ReimportConflict(
        string SourceIdentifier,
        string Name,
        IReadOnlyList<ReimportChange> Changes);

    /// <summary>A batch of import conflicts awaiting a take-new-or-keep decision.</summary>
    public record ReimportContext(
        string FileName,
        IReadOnlyList<ReimportConflict> Conflicts);

    /// <summary>
    /// The user's decision on a <see cref="ReimportContext"/>: the source
    /// fingerprints whose incoming records are taken over the stored ones.
    /// Every other conflicting source keeps its stored records.
    /// </summary>
    public record ReimportResolution(IReadOnlySet<string> TakeNew)
    {
        /// <summary>Keeps every stored record — the safe default.</summary>
        public static ReimportResolution KeepAll { get; } =
            new(new HashSet<string>());

        /// <summary>Takes every incoming record.</summary>
        public static ReimportResolution TakeAll(ReimportContext context) =>
            new(context.Conflicts.Select(conflict => conflict.SourceIdentifier)
                .ToHashSet(StringComparer.Ordinal));
    }


    /// <summary>
    /// A headless [ISchemaImportInteraction] that never resolves anything:
    /// unknown device schemas are left unresolved.
    /// </summary>
    public class NoOpSchemaImportInteraction : ISchemaImportInteraction
    {
        /// <inheritdoc />
        public Task<DeviceSchema?> HandleUnknownSchema(UnknownSchemaContext context) =>
            Task.FromResult<DeviceSchema?>(null);
    }
    /// <summary>
    /// A coordinator for contexts with no live, signed-in session to wait on
    /// — i.e. headless console use, where the same paths must run straight
    /// through. Every wait completes immediately.
    /// </summary>
    public sealed class NoOpSessionCoordinator : ISessionCoordinator
    {
        /// <inheritdoc />
        public bool IsAvailable => false;

        /// <inheritdoc />
        public Task WaitUntilSignedIn(CancellationToken cancellationToken = default) =>
            Task.CompletedTask;

        /// <inheritdoc />
        public Task WaitUntilApplicationOpen(CancellationToken cancellationToken = default) =>
            Task.CompletedTask;

        /// <inheritdoc />
        public Task EnterApplication(string? bundleId = null, string? bundleName = null) =>
            Task.CompletedTask;

        /// <inheritdoc />
        public Task ContinueToApplication() =>
            Task.CompletedTask;

        /// <inheritdoc />
        public Task SwitchUser() =>
            Task.CompletedTask;

        /// <inheritdoc />
        public Task SignOut() =>
            Task.CompletedTask;

        /// <inheritdoc />
        public Task RunSetupAgain() =>
            Task.CompletedTask;
    }

    /// <summary>
    /// Where the current vault lives and how much disk it is using — the
    /// data path's footprint on the host.
    /// </summary>
    public record VaultStorageOverview
    {
        /// <summary>
        /// Required, so an overview cannot be created without saying which vault path it describes.
        /// </summary>
        public required string VaultPath { get; init; }

        /// <summary>Combined database + attachment size in bytes.</summary>
        public long TotalBytes { get; init; }
        /// <summary>
        /// TotalBytes is stored, not computed, so whoever builds this record has to keep it equal
        /// to DatabaseBytes plus AttachmentBytes, for example 40,000,000 + 10,000,000 = 50,000,000.
        /// </summary>
        public long DatabaseBytes { get; init; }
        /// <summary>
        /// Attachment bytes are counted apart from the database file so the two parts of the
        /// footprint can be reported separately.
        /// </summary>
        public long AttachmentBytes { get; init; }
        /// <summary>The drive the vault lives on, its size and free space; zero when unknown.</summary>
        public string? DriveName { get; init; }
        public long DriveTotalBytes { get; init; }
        public long DriveFreeBytes { get; init; }
    }

    /// <summary>
    /// Measured weight of one bundle's documents and files.
    /// </summary>
    /// <remarks>
    /// <see cref="AnalyzedCount"/> says how many documents contributed.
    /// </remarks>
    public record BundleSizeSummary
    {
        /// <summary>
        /// Required, so every summary names the bundle it measured.
        /// </summary>
        public required string BundleId { get; init; }
        /// <summary>
        /// A count of zero means no documents contributed, and the byte figures then describe
        /// nothing measured rather than an empty bundle.
        /// </summary>
        public int AnalyzedCount { get; init; }
        public long DocumentBytes { get; init; }
        public long FileBytes { get; init; }
        /// <summary>
        /// FileCount is set independently of FileBytes, so a nonzero count with zero bytes is
        /// possible and readers should not infer one from the other.
        /// </summary>
        public int FileCount { get; init; }
        /// <summary>
        /// Computed on every read from the two parts, so it can never drift from them, for example
        /// 1,200 + 3,800 = 5,000. The addition follows the default unchecked context and would wrap
        /// rather than throw if the sum passed long.MaxValue.
        /// </summary>
        public long TotalBytes => DocumentBytes + FileBytes;
    }
}
