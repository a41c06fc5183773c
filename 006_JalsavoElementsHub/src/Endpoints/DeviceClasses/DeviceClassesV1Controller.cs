/*
 * Serves a versioned GET that lists the device classes the scan service reports, sorted
 * case-insensitively. Each class becomes a DTO with a display title, a mock flag and its
 * capabilities. Titles come from a fixed table. Identifiers ending in "-mock" reuse their base
 * title with " (Mock)" appended. Unknown identifiers are title-cased from their hyphen-separated
 * parts.
 */
using Asp.Versioning;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Jalsavo.ElementsHub.Base.Aspects;
using Jalsavo.ElementsHub.Business.Core;
using Jalsavo.ElementsHub.Endpoints.DeviceClasses.Satellite;
using Jalsavo.Sdk.Devices.Business.Services.DevicesScan;
using System.Linq;

namespace Jalsavo.ElementsHub.Endpoints.DeviceClasses;

/// <summary>
/// Expone el catálogo de device classes registradas en el runtime.
/// </summary>
[ApiController]
[ApiVersion("1.0")]
[Route("v{version:apiVersion}/device-classes")]
[Tags("DeviceClasses")]
public class DeviceClassesV1Controller : ControllerBase
{
    // i18n-ignore
    private static readonly Dictionary<string, string> Titles = new(StringComparer.OrdinalIgnoreCase)
    {
        ["aesthetix"] = "Aesthetix",
        ["aido"] = "AIDO",
        ["id-inline"] = "ID Inline",
        ["id-core"] = "ID Core",
        ["glossmeter"] = "Glossmeter",
        ["spectrophotometer"] = "Spectrophotometer",
        ["colorflex-l2"] = "HunterLab ColorFlex L2",
        ["microscope-uvc"] = "Microscope (UVC camera)",
    };

    private IDevicesScanService devicesScanService;

    public DeviceClassesV1Controller(IDevicesScanService devicesScanService)
    {
        this.devicesScanService = devicesScanService;
    }

    [HttpGet]
    [Log]
    [ProducesResponseType(typeof(IEnumerable<DeviceClassV1Dto>), StatusCodes.Status200OK, "application/json")]
    public ActionResult<IEnumerable<DeviceClassV1Dto>> GetDeviceClasses()
    {
        // The sort ignores case, matching the case-insensitive title table, so "AIDO" and "aido"
        // sort together.
        var identifiers = devicesScanService.GetRegisteredDeviceClasses()
            .OrderBy(identifier => identifier, StringComparer.OrdinalIgnoreCase);

        // Select is deferred, so titles and capabilities are computed when the response is
        // serialized, not here.
        var result = identifiers.Select(identifier => new DeviceClassV1Dto
        {
            Identifier = identifier,
            Title = ResolveTitle(identifier),
            IsMock = identifier.EndsWith("-mock", StringComparison.OrdinalIgnoreCase),
            ImageUrl = null,
            Capabilities = DeviceClassCapabilities.Of(identifier),
        });

        return Ok(result);
    }

    private static string ResolveTitle(string identifier)
    {
        // An exact match wins first, so an identifier ending in "-mock" with its own entry keeps
        // that title unchanged.
        if (Titles.TryGetValue(identifier, out var title))
        {
            return title;
        }

        var isMock = identifier.EndsWith("-mock", StringComparison.OrdinalIgnoreCase);
        // Example: "glossmeter-mock" becomes baseId "glossmeter", which yields "Glossmeter
        // (Mock)".
        var baseId = isMock
            ? identifier[..^"-mock".Length]
            : identifier;

        if (!Titles.TryGetValue(baseId, out var baseTitle))
        {
            // Example: "color-sensor" becomes "Color Sensor". RemoveEmptyEntries drops the blanks
            // left by doubled or edge hyphens, so part[0] always exists. Only each first letter is
            // changed.
            baseTitle = string.Join(' ', baseId
                .Split('-', StringSplitOptions.RemoveEmptyEntries)
                .Select(part => char.ToUpperInvariant(part[0]) + part[1..]));
        }

        return isMock ? $"{baseTitle} (Mock)" : baseTitle;
    }
}
