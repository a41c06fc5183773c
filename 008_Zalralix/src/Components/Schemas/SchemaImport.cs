/*
 * Imports a schema file read through the schema service, returning null when nothing is read. If a
 * user-defined schema shares fingerprints with it, a confirm dialog decides whether that schema
 * goes to ImportSchema as the one to replace.
 */
using CorUI.Services.Alert;
using Microsoft.Extensions.Localization;
using Zalralix.Services;
using Jalsavo.DataVault.Entities.Business.Schemas;

namespace Zalralix.Components.Schemas;

public static class SchemaImport
{
    public static async Task<DeviceSchema?> Run(ISchemaService schemas, IAlertService alerts, IStringLocalizer localizer)
    {
        var imported = await schemas.ReadSchemaFile();
        if (imported is null)
        {
            return null;
        }

        // Built-in schemas are skipped, so only the first non-built-in match can be offered for
        // replacement.
        var holder = (await schemas.SchemasSharingFingerprints(imported))
            .FirstOrDefault(schema => schema.IsBuiltIn == false);
        // The && short-circuits, so with no match no dialog is shown and null is passed on.
        var replaceHolder = holder is not null && await alerts.ShowConfirm(
            localizer["Replace schema?"],
            localizer["\"{0}\" is for the same files as \"{1}\". Replace \"{1}\" with it? Otherwise it is added without those files, which keep using \"{1}\".", imported.Name, holder.Name],
            new AlertConfirmOptions
            {
                ConfirmButton = localizer["Replace"],
                CancelButton = localizer["Keep both"],
            });
        return await schemas.ImportSchema(imported, replaceHolder ? holder : null);
    }
}
