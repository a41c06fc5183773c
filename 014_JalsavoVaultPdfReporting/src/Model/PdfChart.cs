namespace Jalsavo.Vault.PdfReporting.Model;

/// <summary>
/// A chart rendered by Highcharts from a host-supplied options JSON object.
/// <para>
/// Example option JSON:
/// <code>
/// {"chart":{"type":"line"},"title":{"text":"Column VED"},
///  "xAxis":{"title":{"text":"Position mm"}},
///  "yAxis":{"title":{"text":"VED kJ/m"}},
///  "series":[{"name":"Actual","data":[[50.1,240.9],[49.9,240.1]]},{"name":"Limit","data":[[50.1,308.6],[49.9,309.0]]}],
///  "legend":{"enabled":true},
///  "exporting":{"enabled":false},
///  "credits":{"enabled":false}}
/// </code>
/// </para>
/// </summary>
public record PdfChart(string Title, string OptionsJson, double HeightMm = 75.0);
