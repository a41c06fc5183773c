/*
 * Builds an ID inline device through the hub's device factory, with no camera attached, and
 * imports configuration JSON into it through DeviceConfigurations, whose folder setting points at
 * a temporary folder removed on dispose. The first import is accepted; the second, whose
 * correction points the test name says break the ASTM rules, must throw InvalidDataException.
 */
using Microsoft.Extensions.Configuration;
using Jalsavo.ElementsHub.Business.Devices;
using Jalsavo.Sdk.Devices.Business.Services.Devices;
using Jalsavo.Sdk.Devices.Id.Business;

namespace Hub.Tests;

/// <summary>
/// The hub's configuration job on an ID device, created by the device factory as the hub creates it
/// (no camera is connected).
/// </summary>
public sealed class IdConfigurationTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("id-configuration-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task An_id_device_takes_its_configuration_and_refuses_points_that_break_the_astm_rules()
    {
        var factory = new DevicesFactory(null!);
        factory.Register<IdDevice>("id-inline");
        var device = (IdDevice)factory.CreateDevice("id-inline");
        device.DeviceClass = "id-inline";
        device.SerialNumber = "ID-7";
        var configurations = new DeviceConfigurations(new ConfigurationBuilder()
            .AddInMemoryCollection([new(DeviceConfigurations.FolderSetting, _folder)]).Build(), null!);

        await configurations.Import(device, """{"version":1,"darkValue":12,"astmCorrectionPoints":[[0,3],[50,48],[100,100]]}""");
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            configurations.Import(device, """{"version":1,"darkValue":99,"astmCorrectionPoints":[[0,3],[100,90]]}"""));

        // The rejected import would have set darkValue to 99; 12 remaining shows that a refused
        // import does not replace the stored configuration.
        Assert.True(device.RequiresConfiguration && device.HasConfiguration);
        Assert.Equal(12, device.DarkValue);
        // The stored text has a space after each colon, which the match on "darkValue": 12 depends
        // on.
        Assert.Contains("\"darkValue\": 12", device.GetConfiguration());
    }
}
