namespace Jalsavo.Sdk.Devices.Id.Models
{
    /// <summary>
    /// Index of each ID ROI in IdDevice.RoiLocations: four horizontal, then three vertical.
    /// </summary>
    public enum RoiDefinitions
    {
        H1,
        H2,
        H3,
        H4,
        V1,
        V2,
        V3
    }

    /// <summary>
    /// Index of each transmission ROI in IdDevice.TransmissionRoiLocations.
    /// </summary>
    public enum TransmissionRoiDefinitions
    {
        T0,
        T1,
        T2,
        T3,
        T4,
        T5,
        T6
    }

    /// <summary>
    /// Index of a coordinate inside one transmission ROI location.
    /// </summary>
    public enum TransmissionRoiCoordinateAxis
    {
        X,
        Y
    }

    /// <summary>
    /// Index of each value in IdDevice.MeasurementAreaSizeData.
    /// </summary>
    public enum MeasurementAreaSizeDefinitions
    {
        X,
        Y,
        Width,
        Height
    }
}
