/*
 * Static extension methods that turn device entities into the V1 response records and turn
 * incoming parameter records back into entities. There is no shared state and no required call
 * order. The command and calibration definition mappers both reuse the parameter-definition mapper
 * for their parameter lists, and the calibration-info mapper delegates its status to the enum
 * switch at the end.
 */
using Jalsavo.ElementsHub.Base.Factories;
using Jalsavo.ElementsHub.Business.Entities;
using Jalsavo.ElementsHub.Endpoints.ConnectedDevices.Satellite.Definitions;
using Jalsavo.SeltaVex.Helpers;
using Jalsavo.Sdk.Devices.Business.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Jalsavo.ElementsHub.Endpoints.ConnectedDevices.Satellite;

public static class ConnectedDeviceMapper
{
    public static ConnectedDeviceV1Dto ToV1Dto(this ConnectedDevice device)
    {
        // When SerialNumbers is null, the list falls back to a one-element array holding
        // SerialNumber, so clients always get a populated list.
        return new()
        {
            Identifier = device.Identifier,
            DeviceClass = device.DeviceClass,
            SerialNumber = device.SerialNumber,
            SerialNumbers = device.SerialNumbers?.ToArray() ?? [device.SerialNumber],
            ModelName = device.ModelName,
            HardwareVersion = device.HardwareVersion,
            FirmwareVersion = device.FirmwareVersion,
            SoftwareVersion = device.SoftwareVersion,
            ComponentVersions = device.ComponentVersions.ToArray(),
            ConnectTime = UtcDateTimeOffsetConverter.Format(device.ConnectTime),
        };
    }

    /// <summary>
    /// A null Parameters list stays null in the result rather than becoming an empty list.
    /// </summary>
    public static DeviceCommandDefinitionV1Dto ToV1Dto(this DeviceCommandDefinition command)
    {
        return new DeviceCommandDefinitionV1Dto
        {
            Identifier = command.Identifier,
            Title = command.Title,
            Category = command.Category,
            Parameters = command.Parameters?.Select(ToV1Dto).ToList(),
        };
    }

    public static DeviceCalibrationDefinitionV1Dto ToV1Dto(this DeviceCalibrationDefinition calibration)
    {
        return new DeviceCalibrationDefinitionV1Dto
        {
            Identifier = calibration.Identifier,
            Title = calibration.Title,
            Description = calibration.Description,
            Category = calibration.Category,
            Parameters = calibration.Parameters?.Select(ToV1Dto).ToList(),
        };
    }

    /// <summary>
    /// This produces the command parameter record type, which calibration definitions also use for
    /// their parameters.
    /// </summary>
    public static DeviceCommandParameterDefinitionV1Dto ToV1Dto(this DeviceOperationParameterDefinition parameter)
    {
        return new DeviceCommandParameterDefinitionV1Dto
        {
            Key = parameter.Key,
            Type = parameter.Type.ToLowerCamelCase(),
            Description = parameter.Description,
            Unit = parameter.Unit,
        };
    }

    /// <summary>
    /// The record's Value is an untyped object, and it is passed through
    /// JsonElementToObjectConverter before it is stored on the entity.
    /// </summary>
    public static DeviceOperationParameter ToEntity(this DeviceOperationParameterV1Dto parameter)
    {
        return new DeviceOperationParameter
        {
            Key = parameter.Key,
            Value = JsonElementToObjectConverter.Convert(parameter.Value),
        };
    }

    /// <summary>
    /// A null sequence returns null, not an empty list; otherwise each element goes through
    /// ToEntity.
    /// </summary>
    public static List<DeviceOperationParameter>? ToEntities(this IEnumerable<DeviceOperationParameterV1Dto>? parameters)
    {
        return parameters?.Select(ToEntity).ToList();
    }

    /// <summary>
    /// Intervals become whole seconds, for example seven days gives 604800. Convert.ToInt32 rounds
    /// fractional seconds to the nearest even number, so 90.5 gives 90. It throws OverflowException
    /// for spans beyond about 68 years. A null interval stays null.
    /// </summary>
    public static CalibrationInfoV1Dto ToV1Dto(this CalibrationInfo info)
    {
        return new CalibrationInfoV1Dto
        {
            CalibrationKey = info.CalibrationKey,
            LastCalibrationTime = info.LastCalibrationTime,
            RecommendedIntervalSeconds = info.RecommendedInterval == null ? null : Convert.ToInt32(info.RecommendedInterval.Value.TotalSeconds),
            OverdueIntervalDaysSeconds = info.OverdueInterval == null ? null : Convert.ToInt32(info.OverdueInterval.Value.TotalSeconds),
            Status = info.Status.ToV1Dto(),
        };
    }

    /// <summary>
    /// Each known status maps to the value of the same name. Any other value, such as an undefined
    /// integer cast to the enum, throws ArgumentOutOfRangeException.
    /// </summary>
    public static CalibrationStatusV1Dto ToV1Dto(this CalibrationStatus status)
    {
        return status switch
        {
            CalibrationStatus.NotCalibrated => CalibrationStatusV1Dto.NotCalibrated,
            CalibrationStatus.CalibrationValid => CalibrationStatusV1Dto.CalibrationValid,
            CalibrationStatus.CalibrationRecommended => CalibrationStatusV1Dto.CalibrationRecommended,
            CalibrationStatus.CalibrationOverdue => CalibrationStatusV1Dto.CalibrationOverdue,
            CalibrationStatus.Unknown => CalibrationStatusV1Dto.Unknown,
            _ => throw new ArgumentOutOfRangeException(nameof(status), status, "Calibration status without an API value."),
        };
    }
}
