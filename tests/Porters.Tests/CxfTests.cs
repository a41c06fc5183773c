/*
 * Feeds CxF and CGATS text through their importers and checks the measurements and metrics that
 * come out. WriteAndRead writes the text to a uniquely named temporary file without a byte order
 * mark, reads the bytes back and deletes the file in any case; the importers get only those bytes.
 * Value finds the one component with a given source id and reads its number with the invariant
 * culture. The tests compare the CIELAB values the importers compute from spectra with the known
 * results for flat spectra and with values given in the file.
 */
using System.Globalization;
using System.Text;
using Jalsavo.AppearanceElements.Porters.Cxf.Business;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.DataVault.Entities.Business.Tuples;

namespace Porters.Tests;

public sealed class CxfTests
{
    /// <summary>
    /// Single throws when the id is missing or repeated, so each lookup also checks for that.
    /// </summary>
    internal static double Value(MeasurementComponentMetaTuple tuple, string id) =>
        Convert.ToDouble(((SingleMeasurementData)tuple.Component.Components!.Single(c => c.SourceIdentifier == id).Data!).Value, CultureInfo.InvariantCulture);

    internal static byte[] WriteAndRead(string name, string text)
    {
        // The GUID keeps test runs from sharing a file, and the given name stays at the end so its
        // extension is kept.
        var path = Path.Combine(Path.GetTempPath(), $"porters-{Guid.NewGuid():N}-{name}");
        File.WriteAllText(path, text, new UTF8Encoding(false));
        try { return File.ReadAllBytes(path); }
        finally { File.Delete(path); }
    }

    [Fact]
    public async Task Cxf_spectrum_and_lab_import_as_measurements_with_metrics()
    {
        // 400-700 nm at 10 nm: dark blues, bright reds, so a* and b* come out positive.
        var spectrum = string.Join(" ", Enumerable.Range(0, 31).Select(i => i < 18 ? "5" : "80"));
        var data = WriteAndRead("sample.cxf", $"""
            <?xml version="1.0" encoding="utf-8"?>
            <cc:CxF xmlns:cc="http://colorexchangeformat.com/CxF3-core">
              <cc:Resources>
                <cc:ObjectCollection>
                  <cc:Object ObjectType="Standard" Name="Red" Id="o1">
                    <cc:ColorValues>
                      <cc:ReflectanceSpectrum ColorSpecification="cs1" StartWL="400">{spectrum}</cc:ReflectanceSpectrum>
                      <cc:ColorCIELab ColorSpecification="cs1"><cc:L>50</cc:L><cc:A>10</cc:A><cc:B>-5</cc:B></cc:ColorCIELab>
                    </cc:ColorValues>
                  </cc:Object>
                </cc:ObjectCollection>
                <cc:ColorSpecificationCollection>
                  <cc:ColorSpecification Id="cs1">
                    <cc:TristimulusSpec><cc:Illuminant>D65</cc:Illuminant><cc:Observer>10_Degree</cc:Observer></cc:TristimulusSpec>
                    <cc:MeasurementSpec><cc:WavelengthRange StartWL="400" Increment="10" /></cc:MeasurementSpec>
                  </cc:ColorSpecification>
                </cc:ColorSpecificationCollection>
              </cc:Resources>
            </cc:CxF>
            """);

        var payload = await new CxfFileImporter().ImportMeasurementsFromByteArray(data);

        Assert.All(payload.Results, result => Assert.True(result.Successful));
        // The one object yields two measurements, one from its spectrum and one from its stored
        // Lab, in that order.
        Assert.Equal(2, payload.Measurements.Count);
        var spectral = payload.Measurements[0];
        Assert.InRange(Value(spectral, "LAB_L"), 30, 70);
        Assert.True(Value(spectral, "LAB_A") > 20);
        Assert.True(Value(spectral, "LAB_B") > 10);
        // The Lab measurement keeps the file's a* of 10 exactly as given.
        Assert.Equal(10, Value(payload.Measurements[1], "LAB_A"));
        // 31 bands starting at 400 in steps of 10 end at 700, so index 30 is the last element
        // under the spectral parent.
        Assert.Contains(payload.Metrics, metric => metric.MetricId == "SPECTRAL_400_700_10[30]" && metric.Parent == "SPECTRAL_400_700_10");
    }

    [Fact]
    public async Task A_white_spectrum_is_lab_100_0_0()
    {
        // On this scale a flat spectrum of 100 is full reflectance, which gives L* 100 and a* and
        // b* 0 to six decimal places.
        var spectrum = string.Join(" ", Enumerable.Repeat("100", 31));
        var data = WriteAndRead("white.cxf", $"""
            <cc:CxF xmlns:cc="http://colorexchangeformat.com/CxF3-core"><cc:Resources><cc:ObjectCollection>
              <cc:Object Name="White" Id="w"><cc:ColorValues><cc:ReflectanceSpectrum StartWL="400">{spectrum}</cc:ReflectanceSpectrum></cc:ColorValues></cc:Object>
            </cc:ObjectCollection></cc:Resources></cc:CxF>
            """);

        var tuple = Assert.Single((await new CxfFileImporter().ImportMeasurementsFromByteArray(data)).Measurements);

        Assert.Equal(100, Value(tuple, "LAB_L"), 6);
        Assert.Equal(0, Value(tuple, "LAB_A"), 6);
        Assert.Equal(0, Value(tuple, "LAB_B"), 6);
    }

    [Fact]
    public async Task Cgats_spectral_block_imports_with_its_lab_and_fields()
    {
        // NM_400 through NM_700 make 31 fields; with SAMPLE_ID, SAMPLE_NAME and DENSITY that gives
        // the 33 the header declares.
        var fields = string.Join(" ", Enumerable.Range(0, 31).Select(i => $"NM_{400 + 10 * i}"));
        var row = string.Join(" ", Enumerable.Repeat("0.5", 31));
        var data = WriteAndRead("sample.txt", $"""
            CGATS.17
            ORIGINATOR "test"
            ILLUMINANT "D50"
            OBSERVER "2 degree"
            NUMBER_OF_FIELDS 33
            BEGIN_DATA_FORMAT
            SAMPLE_ID SAMPLE_NAME {fields} DENSITY
            END_DATA_FORMAT
            NUMBER_OF_SETS 1
            BEGIN_DATA
            1 Grey {row} 0.3
            END_DATA
            """);

        var payload = await new CgatsFileImporter().ImportMeasurementsFromByteArray(data);

        var tuple = Assert.Single(payload.Measurements);
        // Here a flat 0.5 is read as a fraction, so Y/Yn is 0.5 under any illuminant and L* = 116
        // * cbrt(0.5) - 16, about 76.07.
        Assert.Equal(116 * Math.Cbrt(0.5) - 16, Value(tuple, "LAB_L"), 3);
        // The extra DENSITY column becomes its own CGATS_DENSITY metric.
        Assert.Equal(0.3, Value(tuple, "CGATS_DENSITY"));
        Assert.Contains(payload.Metrics, metric => metric.MetricId == "CGATS_DENSITY");
    }
}
