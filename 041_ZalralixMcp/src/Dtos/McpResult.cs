using System;
using System.Collections.Generic;

namespace Zalralix.Mcp.Dtos;

/// <summary>Describes a single named parameter of a trigger.</summary>
public sealed record ParameterDefinitionDto(string Key, string Type, string Description);

/// <summary>Describes a trigger: id, title and its parameters.</summary>
public sealed record TriggerDefinitionDto(string Id, string Title, IReadOnlyList<ParameterDefinitionDto> Parameters);

/// <summary>Describes a measurement profile.</summary>
public sealed record MeasurementProfileDto(string Id, string Title, string Description, string MeasurementKey,
    bool IsLicensed, bool IsPreferred);

/// <summary>Describes a calibration: id, title and the parameters it requests.</summary>
public sealed record CalibrationDto(string Id, string Title, string Description,
    IReadOnlyList<ParameterDefinitionDto> Parameters);

/// <summary>Status of one calibration on a device.</summary>
public sealed record CalibrationStatusDto(string CalibrationKey, string Status, DateTimeOffset? LastCalibrationTime);

/// <summary>One device's outcome from a trigger call.</summary>
public sealed record TriggerResultDto(string BundleId, string MeasurementId, int Index, string DeviceSerialNumber,
    string Message);

/// <summary>A generic success/failure result for an operation.</summary>
public sealed record OperationResultDto(bool Success, string Message);
