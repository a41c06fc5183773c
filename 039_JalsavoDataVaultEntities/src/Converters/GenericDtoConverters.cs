/*
 * Converts the vault's business entities to their generic DTO counterparts and back, using one
 * ToGenericDto/ToEntity extension pair per type. Most pairs copy properties one to one.
 * Measurement components are the exception: they recurse through their child components and their
 * metadata's Environment component, and they dispatch their polymorphic Data payload by runtime
 * type. Measurement payload values cross the boundary twice, once as the live object and once as a
 * serialized string tagged with its runtime type name. On the way back, ToEntity rebuilds the
 * value only from that string and type name, so both must survive transport.
 */
using System.Linq;
using Jalsavo.DataVault.Entities.Base;
using Jalsavo.DataVault.Entities.Base.Helpers;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.DataVault.Entities.Business.Meta;
using Jalsavo.DataVault.Entities.Business.Tuples;
using Jalsavo.DataVault.Entities.Business.Vaults;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace Jalsavo.DataVault.Entities.Converters;

/// <summary>
/// Holds stateless extension methods. They can be called in any order and from any thread, and they
/// share only the read-only serializer settings.
/// </summary>
public static class GenericDtoConverters
{
    #region General

    /// <summary>
    /// Shared settings for every payload serialization. Null members are omitted, while members
    /// equal to their default (0, false) are still written. When these settings are applied, enums
    /// are written as camel-cased names instead of numbers, so an enum member Celsius becomes
    /// "celsius".
    /// </summary>
    private static readonly JsonSerializerSettings _serializerSettings = new()
    {
        NullValueHandling = NullValueHandling.Ignore,
        DefaultValueHandling = DefaultValueHandling.Include,
        Converters = { new StringEnumConverter { NamingStrategy = new CamelCaseNamingStrategy() } }
    };

    /// <summary>
    /// Produces the serialized string and type tag that every data ToGenericDto stores beside the
    /// raw Value. The matching ToEntity later hands both back to
    /// TypeSerializationHelper.DeserializeValue.
    /// </summary>
    private static (string serializedValue, string? valueType) SerializeValue(object? value)
    {
        string? serializedValue = TypeSerializationHelper.SerializeValue(value, _serializerSettings);
        // Records the runtime type, not the declared type. A boxed 3.5 yields "System.Double", and
        // a null value yields a null type name.
        string? valueType = value?.GetType().FullName;

        return (serializedValue, valueType);
    }

    #endregion

    #region Vault

    /// <summary>
    /// Copies the five shared vault fields. No nested objects are involved, so no recursion or null
    /// handling is needed.
    /// </summary>
    public static VaultGenericDto ToGenericDto(this Vault vault)
    {
        return new()
        {
            Identifier = vault.Identifier,
            Version = vault.Version,
            SourceIdentifier = vault.SourceIdentifier,
            Owner = vault.Owner,
            Name = vault.Name
        };
    }

    public static Vault ToEntity(this VaultGenericDto dto)
    {
        return new()
        {
            Identifier = dto.Identifier,
            Version = dto.Version,
            SourceIdentifier = dto.SourceIdentifier,
            Owner = dto.Owner,
            Name = dto.Name
        };
    }

    #endregion

    #region MeasurementMeta

    /// <summary>
    /// Flat copy of every meta field. Collections such as Tags and CategoryAssignments are assigned
    /// as they are, with no per-element mapping.
    /// </summary>
    public static MeasurementMetaGenericDto ToGenericDto(this MeasurementMeta measurementMeta)
    {
        return new()
        {
            Identifier = measurementMeta.Identifier,
            Version = measurementMeta.Version,
            SourceIdentifier = measurementMeta.SourceIdentifier,
            MeasurementIdentifier = measurementMeta.MeasurementIdentifier,
            ModuleIdentifier = measurementMeta.ModuleIdentifier,
            MeasurementType = measurementMeta.MeasurementType,
            Timestamp = measurementMeta.Timestamp,
            SourceTimestamp = measurementMeta.SourceTimestamp,
            Index = measurementMeta.Index,
            Name = measurementMeta.Name,
            Project = measurementMeta.Project,
            Batch = measurementMeta.Batch,
            Customer = measurementMeta.Customer,
            Comments = measurementMeta.Comments,
            Tags = measurementMeta.Tags,
            GroupIdentifier = measurementMeta.GroupIdentifier,
            GroupLabel = measurementMeta.GroupLabel,
            SearchableText = measurementMeta.SearchableText,
            CategoryAssignments = measurementMeta.CategoryAssignments,
            CategoryNames = measurementMeta.CategoryNames
        };
    }

    /// <summary>
    /// Mirror of the meta ToGenericDto. Every field assigned there is assigned back here, so the
    /// two must be edited together when a field is added.
    /// </summary>
    public static MeasurementMeta ToEntity(this MeasurementMetaGenericDto dto)
    {
        return new()
        {
            Identifier = dto.Identifier,
            Version = dto.Version,
            SourceIdentifier = dto.SourceIdentifier,
            MeasurementIdentifier = dto.MeasurementIdentifier,
            ModuleIdentifier = dto.ModuleIdentifier,
            MeasurementType = dto.MeasurementType,
            Timestamp = dto.Timestamp,
            SourceTimestamp = dto.SourceTimestamp,
            Index = dto.Index,
            Name = dto.Name,
            Project = dto.Project,
            Batch = dto.Batch,
            Customer = dto.Customer,
            Comments = dto.Comments,
            Tags = dto.Tags,
            GroupIdentifier = dto.GroupIdentifier,
            GroupLabel = dto.GroupLabel,
            SearchableText = dto.SearchableText,
            CategoryAssignments = dto.CategoryAssignments,
            CategoryNames = dto.CategoryNames
        };
    }

    #endregion

    #region MeasurementComponent

    /// <summary>
    /// Maps a component tree depth first. Each child in Components, and the Environment inside
    /// Metadata, goes back through this same method. A null Components stays null, while an empty
    /// list yields a new empty list. Metadata and Source are kept only when they match the exact
    /// expected types; anything else, including null, becomes null.
    /// </summary>
    public static MeasurementComponentGenericDto ToGenericDto(this MeasurementComponent measurementComponent)
    {
        return new()
        {
            Identifier = measurementComponent.Identifier,
            Version = measurementComponent.Version,
            SourceIdentifier = measurementComponent.SourceIdentifier,
            Type = measurementComponent.Type,
            Name = measurementComponent.Name,
            Timestamp = measurementComponent.Timestamp,
            SourceTimestamp = measurementComponent.SourceTimestamp,
            SourceSignature = measurementComponent.SourceSignature,
            Signature = measurementComponent.Signature,
            Data = MapDataToDto(measurementComponent.Data),
            Metadata = measurementComponent.Metadata is Metadata<MeasurementComponent> m ? m.ToGenericDto() : null,
            Source = measurementComponent.Source is MeasurementSource s ? s.ToGenericDto() : null,
            Components = measurementComponent.Components?.Select(component => component.ToGenericDto()).ToList()
        };
    }

    /// <summary>
    /// Inverse of the component ToGenericDto, with the same recursion and the same rule that
    /// unmatched Metadata or Source becomes null. The Data payload is routed through
    /// MapDataToEntity.
    /// </summary>
    public static MeasurementComponent ToEntity(this MeasurementComponentGenericDto dto)
    {
        return new()
        {
            Identifier = dto.Identifier,
            Version = dto.Version,
            SourceIdentifier = dto.SourceIdentifier,
            Type = dto.Type,
            Name = dto.Name,
            Timestamp = dto.Timestamp,
            SourceTimestamp = dto.SourceTimestamp,
            SourceSignature = dto.SourceSignature,
            Signature = dto.Signature,
            Data = MapDataToEntity(dto.Data),
            Metadata = dto.Metadata is MetadataGenericDto<MeasurementComponentGenericDto> m ? m.ToEntity() : null,
            Source = dto.Source is MeasurementSourceGenericDto s ? s.ToEntity() : null,
            Components = dto.Components?.Select(component => component.ToEntity()).ToList()
        };
    }

    /// <summary>
    /// Picks the converter by runtime type, and the first matching arm wins. SingleMeasurementData
    /// must stay ahead of MeasurementData, which it derives from, or it would be converted as the
    /// base type. Null, or any IMeasurementData not listed here, yields null, so that payload is
    /// dropped from the DTO.
    /// </summary>
    private static IMeasurementData? MapDataToDto(IMeasurementData? data)
    {
        return data switch
        {
            FileBinaryData fileBinary => fileBinary.ToGenericDto(),
            FileReferenceData fileReference => fileReference.ToGenericDto(),
            SingleMeasurementData single => single.ToGenericDto(),
            MeasurementData measurementData => measurementData.ToGenericDto(),
            _ => null
        };
    }

    /// <summary>
    /// Mirror of MapDataToDto over the DTO types. A DTO type not listed here maps to null, which
    /// leaves the entity's Data empty.
    /// </summary>
    private static IMeasurementData? MapDataToEntity(IMeasurementData? dto)
    {
        return dto switch
        {
            FileBinaryDataGenericDto fileBinaryDto => fileBinaryDto.ToEntity(),
            FileReferenceDataGenericDto fileReferenceDto => fileReferenceDto.ToEntity(),
            SingleMeasurementDataGenericDto singleDto => singleDto.ToEntity(),
            MeasurementDataGenericDto measurementDataDto => measurementDataDto.ToEntity(),
            _ => null
        };
    }

    #endregion

    #region Metadata

    /// <summary>
    /// Converts the optional Environment component through the recursive component mapper, so
    /// metadata can nest whole component trees.
    /// </summary>
    public static MetadataGenericDto<MeasurementComponentGenericDto> ToGenericDto(this Metadata<MeasurementComponent> metadata)
    {
        return new()
        {
            Unit = metadata.Unit,
            Accuracy = metadata.Accuracy,
            Environment = metadata.Environment is MeasurementComponent component ? component.ToGenericDto() : null
        };
    }

    /// <summary>
    /// Reverse of the metadata ToGenericDto. A null or differently typed Environment becomes null.
    /// </summary>
    public static Metadata<MeasurementComponent> ToEntity(this MetadataGenericDto<MeasurementComponentGenericDto> dto)
    {
        return new()
        {
            Unit = dto.Unit,
            Accuracy = dto.Accuracy,
            Environment = dto.Environment is MeasurementComponentGenericDto component ? component.ToEntity() : null
        };
    }

    #endregion

    #region MeasurementSource

    /// <summary>
    /// Copies device and location fields, including the coordinates, unchanged.
    /// </summary>
    public static MeasurementSourceGenericDto ToGenericDto(this MeasurementSource source)
    {
        return new()
        {
            DeviceIdentifier = source.DeviceIdentifier,
            LocationName = source.LocationName,
            Latitude = source.Latitude,
            Longitude = source.Longitude
        };
    }

    public static MeasurementSource ToEntity(this MeasurementSourceGenericDto dto)
    {
        return new()
        {
            DeviceIdentifier = dto.DeviceIdentifier,
            LocationName = dto.LocationName,
            Latitude = dto.Latitude,
            Longitude = dto.Longitude
        };
    }

    #endregion

    #region MeasurementData

    /// <summary>
    /// Fills the DTO with both the live Value and its serialized form plus runtime type name.
    /// Receivers can then use whichever form their transport preserves.
    /// </summary>
    public static MeasurementDataGenericDto ToGenericDto(this MeasurementData measurementData)
    {
        (string serializedValue, string? valueType) = SerializeValue(measurementData.Value);

        return new()
        {
            ClassType = measurementData.ClassType,
            Version = measurementData.Version,
            ValueType = valueType,
            SerializedValue = serializedValue,
            Value = measurementData.Value
        };
    }

    /// <summary>
    /// Builds a SingleMeasurementData, returned as MeasurementData. Value is rebuilt only from
    /// SerializedValue and ValueType; dto.Value, ClassType and Version are not read.
    /// </summary>
    public static MeasurementData ToEntity(this MeasurementDataGenericDto dto)
    {
        return new SingleMeasurementData
        {
            Value = TypeSerializationHelper.DeserializeValue(dto.SerializedValue, dto.ValueType)
        };
    }

    #endregion

    #region SingleMeasurementData

    /// <summary>
    /// Same shape as the MeasurementData conversion: the raw Value, its serialized form and its
    /// runtime type name travel together.
    /// </summary>
    public static SingleMeasurementDataGenericDto ToGenericDto(this SingleMeasurementData single)
    {
        (string serializedValue, string? valueType) = SerializeValue(single.Value);

        return new()
        {
            ClassType = single.ClassType,
            Version = single.Version,
            ValueType = valueType,
            SerializedValue = serializedValue,
            Value = single.Value
        };
    }

    /// <summary>
    /// Value comes from deserializing SerializedValue with ValueType; the DTO's Value, ClassType
    /// and Version are not read.
    /// </summary>
    public static SingleMeasurementData ToEntity(this SingleMeasurementDataGenericDto dto)
    {
        return new()
        {
            Value = TypeSerializationHelper.DeserializeValue(dto.SerializedValue, dto.ValueType)
        };
    }

    #endregion

    #region File

    /// <summary>
    /// Copies the algorithm name and hash value as they are.
    /// </summary>
    public static HashDataGenericDto ToGenericDto(this HashData hashData)
    {
        return new()
        {
            Algorithm = hashData.Algorithm,
            Hash = hashData.Hash
        };
    }

    public static HashData ToEntity(this HashDataGenericDto dto)
    {
        return new()
        {
            Algorithm = dto.Algorithm,
            Hash = dto.Hash
        };
    }

    /// <summary>
    /// Image metadata is optional, so a null Image stays null.
    /// </summary>
    public static FileMetadataGenericDto ToGenericDto(this FileMetadata entity)
    {
        return new()
        {
            Author = entity.Author,
            Created = entity.Created,
            Image = entity.Image?.ToGenericDto()
        };
    }

    public static FileMetadata ToEntity(this FileMetadataGenericDto dto)
    {
        return new()
        {
            Author = dto.Author,
            Created = dto.Created,
            Image = dto.Image?.ToEntity()
        };
    }

    /// <summary>
    /// Each of the four image sub-records is optional and converted independently. A null one stays
    /// null without affecting the others.
    /// </summary>
    public static ImageMetadataGenericDto ToGenericDto(this ImageMetadata entity)
    {
        return new()
        {
            Region = entity.Region?.ToGenericDto(),
            LightSource = entity.LightSource?.ToGenericDto(),
            Scale = entity.Scale?.ToGenericDto(),
            Exposure = entity.Exposure?.ToGenericDto()
        };
    }

    /// <summary>
    /// Inverse of the image ToGenericDto, with the same per-member null handling.
    /// </summary>
    public static ImageMetadata ToEntity(this ImageMetadataGenericDto dto)
    {
        return new()
        {
            Region = dto.Region?.ToEntity(),
            LightSource = dto.LightSource?.ToEntity(),
            Scale = dto.Scale?.ToEntity(),
            Exposure = dto.Exposure?.ToEntity()
        };
    }

    /// <summary>
    /// Single-field copy of the millimetres-per-pixel scale.
    /// </summary>
    public static ImageScaleMetadataGenericDto ToGenericDto(this ImageScaleMetadata entity)
    {
        return new()
        {
            MillimetersPerPixel = entity.MillimetersPerPixel
        };
    }

    public static ImageScaleMetadata ToEntity(this ImageScaleMetadataGenericDto dto)
    {
        return new()
        {
            MillimetersPerPixel = dto.MillimetersPerPixel
        };
    }

    /// <summary>
    /// Single-field copy of the exposure time in microseconds.
    /// </summary>
    public static ImageExposureMetadataGenericDto ToGenericDto(this ImageExposureMetadata entity)
    {
        return new()
        {
            Microseconds = entity.Microseconds
        };
    }

    public static ImageExposureMetadata ToEntity(this ImageExposureMetadataGenericDto dto)
    {
        return new()
        {
            Microseconds = dto.Microseconds
        };
    }

    /// <summary>
    /// Copies the light-source angles in degrees.
    /// </summary>
    public static ImageLightSourceMetadataGenericDto ToGenericDto(this ImageLightSourceMetadata entity)
    {
        return new()
        {
            SlantDegrees = entity.SlantDegrees,
            TiltDegrees = entity.TiltDegrees
        };
    }

    public static ImageLightSourceMetadata ToEntity(this ImageLightSourceMetadataGenericDto dto)
    {
        return new()
        {
            SlantDegrees = dto.SlantDegrees,
            TiltDegrees = dto.TiltDegrees
        };
    }

    /// <summary>
    /// Copies the region rectangle together with the dimensions of the source image it was taken
    /// from.
    /// </summary>
    public static ImageRegionMetadataGenericDto ToGenericDto(this ImageRegionMetadata entity)
    {
        return new()
        {
            X = entity.X,
            Y = entity.Y,
            Width = entity.Width,
            Height = entity.Height,
            SourceWidth = entity.SourceWidth,
            SourceHeight = entity.SourceHeight
        };
    }

    /// <summary>
    /// Inverse of the region ToGenericDto, with all six dimensions copied back.
    /// </summary>
    public static ImageRegionMetadata ToEntity(this ImageRegionMetadataGenericDto dto)
    {
        return new()
        {
            X = dto.X,
            Y = dto.Y,
            Width = dto.Width,
            Height = dto.Height,
            SourceWidth = dto.SourceWidth,
            SourceHeight = dto.SourceHeight
        };
    }

    /// <summary>
    /// Adds file identity, name, MIME type, optional hash and optional metadata to the usual
    /// payload trio of Value, serialized value and type name.
    /// </summary>
    public static FileReferenceDataGenericDto ToGenericDto(this FileReferenceData entity)
    {
        (string serializedValue, string? valueType) = SerializeValue(entity.Value);

        return new()
        {
            ClassType = entity.ClassType,
            Version = entity.Version,
            ValueType = valueType,
            SerializedValue = serializedValue,
            Value = entity.Value,
            FileIdentifier = entity.FileIdentifier,
            Filename = entity.Filename,
            MimeType = entity.MimeType,
            HashData = entity.HashData?.ToGenericDto(),
            Metadata = entity.Metadata?.ToGenericDto()
        };
    }

    /// <summary>
    /// Value is rebuilt from the serialized form, as in the other data ToEntity methods. The
    /// optional hash and metadata stay null when they are absent.
    /// </summary>
    public static FileReferenceData ToEntity(this FileReferenceDataGenericDto dto)
    {
        return new()
        {
            Value = TypeSerializationHelper.DeserializeValue(dto.SerializedValue, dto.ValueType),
            FileIdentifier = dto.FileIdentifier,
            Filename = dto.Filename,
            MimeType = dto.MimeType,
            HashData = dto.HashData?.ToEntity(),
            Metadata = dto.Metadata?.ToEntity()
        };
    }

    /// <summary>
    /// Extends the file reference conversion with BinaryData, which is assigned directly rather
    /// than serialized through SerializeValue.
    /// </summary>
    public static FileBinaryDataGenericDto ToGenericDto(this FileBinaryData entity)
    {
        (string serializedValue, string? valueType) = SerializeValue(entity.Value);

        return new()
        {
            ClassType = entity.ClassType,
            Version = entity.Version,
            ValueType = valueType,
            SerializedValue = serializedValue,
            Value = entity.Value,
            FileIdentifier = entity.FileIdentifier,
            Filename = entity.Filename,
            MimeType = entity.MimeType,
            HashData = entity.HashData?.ToGenericDto(),
            Metadata = entity.Metadata?.ToGenericDto(),
            BinaryData = entity.BinaryData
        };
    }

    /// <summary>
    /// Same rebuild as the file reference ToEntity, plus BinaryData taken straight from the DTO.
    /// </summary>
    public static FileBinaryData ToEntity(this FileBinaryDataGenericDto dto)
    {
        return new()
        {
            Value = TypeSerializationHelper.DeserializeValue(dto.SerializedValue, dto.ValueType),
            FileIdentifier = dto.FileIdentifier,
            Filename = dto.Filename,
            MimeType = dto.MimeType,
            HashData = dto.HashData?.ToEntity(),
            Metadata = dto.Metadata?.ToEntity(),
            BinaryData = dto.BinaryData
        };
    }

    #endregion

    #region Tuples

    /// <summary>
    /// Both Meta and Component are needed. A null in either reaches a converter that reads its
    /// fields and throws NullReferenceException.
    /// </summary>
    public static MeasurementComponentMetaTupleGenericDto ToGenericDto(this MeasurementComponentMetaTuple tuple)
    {
        return new()
        {
            Meta = tuple.Meta.ToGenericDto(),
            Component = tuple.Component.ToGenericDto()
        };
    }

    /// <summary>
    /// Same requirement in reverse: a null Meta or Component in the DTO throws when its fields are
    /// read.
    /// </summary>
    public static MeasurementComponentMetaTuple ToEntity(this MeasurementComponentMetaTupleGenericDto dto)
    {
        return new()
        {
            Meta = dto.Meta.ToEntity(),
            Component = dto.Component.ToEntity()
        };
    }

    #endregion
}
