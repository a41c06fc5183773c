using System.Collections.Concurrent;
using System.IO.Compression;
using CorUI.Controls;
using CorUI.Diagnostics;
using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Zalralix.Components.AI;
using Zalralix.Components.Buttons;
using Zalralix.Components.ComparisonOptions;
using Zalralix.Components.DataTable;
using Zalralix.Components.RenameDialog;
using Zalralix.Components.Licences;
using Zalralix.Components.ModelManager;
using Zalralix.Components.Reports;
using Zalralix.Components.Open;
using Zalralix.Components.Updates;
using Zalralix.ExportTypes.PDF;
using Zalralix.ExportTypes.CSV;
using InfiniLore.Lucide;
using Microsoft.Extensions.Logging;
using QuestPDF.Infrastructure;
using Jalsavo.DataVault.Entities.Business.Categories;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Schemas;
using Jalsavo.DataVault.Business.Schema;

namespace Zalralix.Pages;

/// <summary> Main entry page of Zalralix, providing access to measurement bundles and their content.</summary>
[Route("/measurement/{BundleId}/{SelectMeasurementId?}")]
public partial class Measurement : ZalralixWindow, IDisposable
{
    #region Properties

    /// <summary>Measurement ID to be shown. Combined with the route makes this a deep link.</summary>
    [Parameter]
    public string? SelectMeasurementId { get; set; } = null;

    #endregion
}
