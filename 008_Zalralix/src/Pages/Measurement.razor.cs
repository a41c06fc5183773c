using System.Collections.Concurrent;
using System.IO.Compression;
using CorUI.Controls;
using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Zalralix.Components.ComparisonOptions;
using Zalralix.Components.DataTable;
using Zalralix.Components.Open;
using InfiniLore.Lucide;
using Microsoft.Extensions.Logging;
using Jalsavo.DataVault.Entities.Business.Categories;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Schemas;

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
