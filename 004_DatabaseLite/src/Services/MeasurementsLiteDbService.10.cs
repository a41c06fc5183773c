using Database.Lite.Entities;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.DataVault.Entities.Converters;
using Jalsavo.DataVault.Entities.Enums;
using Jalsavo.Schema;
using Jalsavo.Vault.Database;
using Jalsavo.Vault.Database.Contracts;
using Jalsavo.Vault.Database.Exceptions;
using LiteDB;
using LiteDB.Async;

namespace Database.Lite.Services;

/// <summary>
/// Embedded key/value database based on LiteDb. Use the Async API.
/// </summary>
public partial class MeasurementsLiteDbService : IMeasurementsDbService
{
    #region Support Methods

    /// <summary>
    /// Walks the components tree (recursively), persisting any FileBinaryData through the file storage
    /// and rewriting the entry as a <see cref="FileReferenceData"/> pointing at the stored file.
    /// </summary>
    /// <param name="vaultId">The vault id.</param>
    /// <param name="dto">The component with its sub-components.</param>
    /// <returns>Identifiers of the FileReferenceData entries created for the direct sub-components.</returns>
    private async Task<List<string>> StoreFiles(string vaultId, MeasurementComponentGenericDto dto)
    {
        // No sub-components means nothing to store, so an empty list is returned and the component
        // is left untouched.
        if (dto.Components == null || dto.Components.Count == 0)
            return new List<string>();

        var createdIdentifiers = new List<string>();
        // Replacements go into a new list because the loop is still enumerating dto.Components,
        // which cannot be modified until the loop finishes.
        var newComponents = new List<MeasurementComponentGenericDto>();

        foreach (var component in dto.Components)
        {
            if (component.Data is FileBinaryDataGenericDto fb)
            {
                // A missing MIME type falls back to application/octet-stream. Only the first item
                // of the returned tuple is used.
                var stored = (await iy.StoreFile(vaultId, fb.BinaryData, fb.MimeType ?? "application/octet-stream")).Item1;

                var reference = new FileReferenceData
                {
                    FileIdentifier = stored.Identifier,
                    Filename = fb.Filename,
                    MimeType = stored.MimeType,
                    Metadata = fb.Metadata?.ToEntity(),
                };
                reference.HashData = stored.Hash;
                var referenceDto = reference.ToGenericDto();

                // The record is copied with `with`, so the original component object stays
                // unchanged and only its slot in the list is replaced.
                newComponents.Add(component with { Type = MeasurementTypes.FileReference, Data = referenceDto });
                createdIdentifiers.Add(reference.FileIdentifier);
            }
            else
            {
                newComponents.Add(component);
            }

            // The copy made by `with` shares this Components list, so the in-place rewrite of the
            // child's list shows through both the original and the copy.
            if (component.Components?.Count > 0)
            {
                await StoreFiles(vaultId, component);
            }
        }

        // Clear then AddRange keeps the same list instance, so anyone else holding that list sees
        // the rewritten components.
        dto.Components.Clear();
        dto.Components.AddRange(newComponents);
        return createdIdentifiers;
    }

    #endregion

    #region Lifecycle Methods
    #endregion

    #region Interface Methods
    #endregion
}
