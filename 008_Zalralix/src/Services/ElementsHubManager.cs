/*
 * Defines immutable records for measurement triggers, measurement profiles with their licence
 * state, calibrations with parameter definitions and calibration status, plus event data carrying
 * one measurement with its device identifier and serial number.
 */
using OpenCvSharp;
using System.Text.Json;

namespace Zalralix.Services;

public record ElementsHubMeasurementTrigger(
    string Identifier,
    string Title,
    IReadOnlyList<ElementsHubParameterDefinition> Parameters,
    string? Category = null);

public record ElementsHubMeasurementProfile(
    string Identifier,
    string Title,
    string Description,
    string MeasurementKey,
    IReadOnlyList<string> MetricGroupKeys,
    string RequiredLicenceModuleId,
    bool IsLicensed,
    string LicenceStatus,
    DateTimeOffset? LicenceExpiresAt);

public record ElementsHubCalibration(
    string Identifier,
    string Title,
    string Description,
    IReadOnlyList<ElementsHubParameterDefinition> Parameters);

public record ElementsHubCalibrationStatus(
    string CalibrationKey,
    string Status,
    DateTimeOffset? LastCalibrationTime);

/// <summary>
/// Because all three properties are required and init-only, each instance must set them in its
/// object initializer, and they cannot change afterwards.
/// </summary>
public class ElementsHubMeasurementEventArgs : EventArgs
{
    public required string DeviceIdentifier { get; init; }
    public required string DeviceSerialNumber { get; init; }
    public required Jalsavo.DataVault.Entities.Business.Tuples.MeasurementComponentMetaTuple Measurement { get; init; }
}
