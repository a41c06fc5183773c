namespace Jalsavo.ElementsHub.ControlPanel.Hub.Generated;

/// <summary>
/// The status of the loaded calibration(s) for the instrument.
/// </summary>
[System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.7.1.0 (NJsonSchema v11.6.1.0 (Newtonsoft.Json v13.0.0.0))")]
public enum CalibrationStatus
{
    [System.Runtime.Serialization.EnumMember(Value = "notCalibrated")]
    NotCalibrated = 0,
    [System.Runtime.Serialization.EnumMember(Value = "calibrationValid")]
    CalibrationValid = 1,
    [System.Runtime.Serialization.EnumMember(Value = "calibrationRecommended")]
    CalibrationRecommended = 2,
    [System.Runtime.Serialization.EnumMember(Value = "calibrationOverdue")]
    CalibrationOverdue = 3,
}

/// <summary>
/// The source type of the measurement data.
/// </summary>
[System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.7.1.0 (NJsonSchema v11.6.1.0 (Newtonsoft.Json v13.0.0.0))")]
public enum MeasurementTypes
{
    [System.Runtime.Serialization.EnumMember(Value = "single")]
    Single = 0,
    [System.Runtime.Serialization.EnumMember(Value = "composite")]
    Composite = 1,
    [System.Runtime.Serialization.EnumMember(Value = "continuous")]
    Continuous = 2,
    [System.Runtime.Serialization.EnumMember(Value = "graph")]
    Graph = 3,
    [System.Runtime.Serialization.EnumMember(Value = "file")]
    File = 4,
    [System.Runtime.Serialization.EnumMember(Value = "fileReference")]
    FileReference = 5,
    [System.Runtime.Serialization.EnumMember(Value = "array")]
    Array = 6,
}
