/*
 * Converts between a reflected result DTO and the stored measurement form, which is a
 * MeasurementMeta plus a tree of MeasurementComponent, using IResultMetadataAdapter to look up
 * each property's storage descriptor. On write, metadata-flagged properties are copied onto
 * MeasurementMeta properties named by DbLocationName, and the other properties become leaf
 * components keyed by DbLocationId under a composite root, with container-typed properties turned
 * into nested composites. On read, meta values are copied back, the component tree is flattened to
 * its non-composite leaves and expanded by MeasurementComponentMigration, and each leaf is matched
 * by SourceIdentifier to a property, including properties of container objects. Point values are
 * stored as PointInt and coerced back to the property's point type when read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Text;
using System.Drawing;
using System.Linq.Expressions;
using System.Runtime.Loader;
using Jalsavo.Sdk.Devices.Business.Models;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.DataVault.Entities.Business.Meta;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Jalsavo.SeltaVex.Logger;
using Jalsavo.SolneLia.Entities;

namespace Jalsavo.Sdk.Devices.Business.Converters;

/// <summary>
/// TResult must have a parameterless constructor because ConvertToResult builds a fresh instance
/// before filling it; all mapping is driven by the property descriptors that the metadata adapter
/// returns.
/// </summary>
public abstract class MeasurementComponentToResultConverterBase<TResult> : IMeasurementResultConverter<TResult> where TResult : class, IResultDto, new()
{
    /// <summary>
    /// Supplies the per-property descriptors (DbLocationId, DbLocationName, IsMetaData, containers,
    /// MIME type) that every reflection pass here depends on.
    /// </summary>
    readonly IResultMetadataAdapter _metadata;

    protected MeasurementComponentToResultConverterBase(IResultMetadataAdapter metadata)
    {
        _metadata = metadata;
    }

    /// <summary>
    /// The non-short-circuit &amp;= means the component pass still runs after a failed meta pass,
    /// but any failure discards the whole result and returns null: a duplicate meta property name,
    /// or a root component whose Components is null.
    /// </summary>
    public virtual TResult ConvertToResult(MeasurementMeta meta, MeasurementComponent component, bool includeFiles = true)
    {
        var result = new TResult();
        var success = PopulateResultFromMeasurementMeta(meta, result);
        success &= PopulateResultFromMeasurementComponents(component, result, includeFiles: includeFiles);
        return success ? result : null;
    }

    /// <summary>
    /// Fills a caller-supplied instance instead, ignores both success flags, always includes files,
    /// and leaves metadata-flagged properties to the meta pass because includingMeta keeps its
    /// default of false.
    /// </summary>
    public virtual void ConvertToResult(MeasurementMeta meta, MeasurementComponent component, TResult resultIn)
    {
        PopulateResultFromMeasurementMeta(meta, resultIn);
        PopulateResultFromMeasurementComponents(component, resultIn, includeFiles: true);
    }

    /// <summary>
    /// Only properties whose descriptor is flagged IsMetaData and whose value is non-null are
    /// copied, so a null DTO value leaves the MeasurementMeta default in place.
    /// </summary>
    public virtual MeasurementMeta ConvertToMeasurementMeta(TResult result)
    {
        var rMeta = new MeasurementMeta
        {
           SourceTimestamp = result.DateCreated.ToUniversalTime()
        };

        var resultProperties = result.GetType().GetProperties();

        foreach (var property in resultProperties)
        {
            if (!_metadata.TryGetDbInfo(property, out var dbInfo) || !dbInfo.IsMetaData) continue;

            var value = property.GetValue(result);
            if (value == null) continue;

            // A DbLocationName that names no MeasurementMeta property is skipped silently; a
            // property that exists but has an incompatible type makes SetValue throw.
            var metaProperty = rMeta.GetType().GetProperty(dbInfo.DbLocationName);
            metaProperty?.SetValue(rMeta, value);
        }

        return rMeta;
    }


    /// <summary>
    /// The root is always a composite that carries the DTO's SourceId and UTC timestamp; every
    /// stored value ends up somewhere beneath it.
    /// </summary>
    public virtual MeasurementComponent ConvertToMeasurementComponent(TResult result)
    {

        var parentComponent = new MeasurementComponent()
        {
            Type = MeasurementTypes.Composite,
            SourceIdentifier = result.SourceId,
            SourceTimestamp = result.DateCreated.ToUniversalTime()
        };

        var results = result.GetType().GetProperties();

        ProcessPropertiesIntoComponents(parentComponent, result, results);

        return parentComponent;
    }

    /// <summary>
    /// Null property values produce no component at all. A property with a container name is
    /// checked before its DbInfo descriptor, so container properties recurse into their runtime
    /// value's properties instead of being stored as a single value.
    /// </summary>
    void ProcessPropertiesIntoComponents(
        MeasurementComponent parentComponent,
        object sourceObject,
        PropertyInfo[] properties)
    {
        foreach (var property in properties)
        {
            var propertyValue = property.GetValue(sourceObject);

            // If this property is the container object, we need to create a component and call this method recursively to populate it's properties.
            if (propertyValue != null)
            {
                if (_metadata.TryGetDbContainerName(property, out var containerName))
                {
                    // Reuses a child composite that already has the container name, so two
                    // container properties with the same name merge their values under one node.
                    var containerComponent = GetOrCreateHierarchicalComponent(
                        parentComponent,
                        new[] { containerName }
                    );
                    ProcessPropertiesIntoComponents(containerComponent, propertyValue,
                        propertyValue.GetType().GetProperties());
                }
                else if (_metadata.TryGetDbInfo(property, out var dbInfo))
                {
                    ProcessDbInfoProperty(parentComponent, dbInfo, property, sourceObject);
                }
            }
        }
    }

    /// <summary>
    /// Throws ApplicationException when DbLocationId is blank, because reading matches components
    /// to properties only through that identifier. With HierarchicalContainers ["A","B"], the value
    /// lands under parent/A/B, and those composites are created only if they are missing.
    /// </summary>
    void ProcessDbInfoProperty(
        MeasurementComponent parentComponent,
        DbInfoDescriptor dbInfo,
        PropertyInfo property,
        object sourceObject)
    {
        if (string.IsNullOrWhiteSpace(dbInfo.DbLocationId))
        {
            throw new ApplicationException("DbLocationId cannot be null or the database will fail.");
        }
        var component = parentComponent;
        if (dbInfo.HierarchicalContainers is { Length: > 0 })
        {
           
            component = GetOrCreateHierarchicalComponent(parentComponent, dbInfo.HierarchicalContainers);
        }

        AddValue(component, dbInfo, property, sourceObject);
    }

    /// <summary>
    /// Matches each component to at most one property through its SourceIdentifier.
    /// Metadata-flagged properties are written only when includingMeta is true, while non-meta
    /// properties are always written.
    /// </summary>
    void PopulatePropertiesFromComponents(object targetObject,
        List<PropertyInfo> properties,
        List<MeasurementComponent> components,
        MeasurementComponentMigration migration,
        bool includingMeta,
        bool includeFiles)
    {
        foreach (var component in components)
        {
            // When a migration is given, it runs on each component before matching so that older
            // identifiers can line up with current DbLocationIds.
            migration?.Migrate(component);

            // A component with an empty SourceIdentifier, such as a named container or a
            // file-array child, matches nothing and is ignored.
            var posibleProperties = string.IsNullOrEmpty(component.SourceIdentifier)
                ? []
                : GetViableProperties(properties, component.SourceIdentifier);

            // An identifier that matches several properties, including matches found inside
            // container types, is ambiguous; it is logged as fatal and that component is skipped
            // rather than written to an arbitrary property.
            if (posibleProperties.Count > 1)
            {
                RLog.Fatal("DbLocationId cannot be set to the same for more than one property or the database will fail.");
                continue;
            }

            var property = posibleProperties.FirstOrDefault();

            if (property != null && _metadata.TryGetDbInfo(property, out var dbInfo) &&
                (!dbInfo.IsMetaData || dbInfo.IsMetaData == includingMeta))
            {
                // The value is written through a property looked up by name on targetObject, so a
                // match that lives in a container type is written here only if targetObject
                // declares a property with that name; the container pass writes it into the
                // container object.
                SetPropertyValueFromComponent(targetObject, property, component, includeFiles);
            }
            else if (property == null && migration != null)
            {
                RLog.Error("Could not find a property that matched with a DbLocationId that matches the component. Name: " + component.Name + ", SourceIdentifier: " + component.SourceIdentifier);
            }
        }
    }

    /// <summary>
    /// Walks the names in order, reusing the first child with each name or appending a new
    /// composite, and returns the deepest node; an empty array returns parentComponent itself.
    /// </summary>
    MeasurementComponent GetOrCreateHierarchicalComponent(MeasurementComponent parentComponent,
        string[] hierarchicalData)
    {
        var parentComp = parentComponent;
        foreach (var hierarchyComponent in hierarchicalData)
        {
            MeasurementComponent containerComponent;

            if (parentComp.Components?.Any(c => c.Name == hierarchyComponent) == true)
            {
                containerComponent = parentComp.Components.First(c => c.Name == hierarchyComponent);
            }
            else
            {
                containerComponent = new MeasurementComponent
                {
                    Type = MeasurementTypes.Composite,
                    Name = hierarchyComponent
                };
                AddComponent(parentComp, containerComponent);
            }

            parentComp = containerComponent;
        }

        return parentComp;
    }

    /// <summary>
    /// Returns false when more than one MeasurementMeta property has the DbLocationName; otherwise
    /// it copies the matched value, null included, onto the result property of the same name.
    /// </summary>
    bool PopulateResultFromMeasurementMeta(MeasurementMeta measurementMeta, TResult result)
    {
        var resultProperties = result
            .GetType()
            .GetProperties()
            .Where(p => _metadata.TryGetDbInfo(p, out var dbInfo) && dbInfo.IsMetaData)
            .ToList();

        var metaProperties = measurementMeta.GetType().GetProperties();

        foreach (var property in resultProperties)
        {
            if (!_metadata.TryGetDbInfo(property, out var dbInfo)) continue;
            var possibleProperties = metaProperties.Where(p => p.Name == dbInfo.DbLocationName).ToList();

            if (possibleProperties.Count > 1)
            {
                RLog.Fatal("DbLocationName cannot be set to the same for more than one meta property or the database will fail.");
                return false;
            }

            var metaProperty = possibleProperties.FirstOrDefault();
            if (metaProperty != null)
            {
                result.GetType().GetProperty(property.Name)
                    ?.SetValue(result, metaProperty.GetValue(measurementMeta));
            }

        }

        return true;
    }

    //This one has to be not virtual and public. No matter what, the base class will always call this. Making it virtual or changing the return type has to be done in the base class AND is NOT always called like this base class. 
    public bool PopulateResultFromMeasurementComponents(
        MeasurementComponent measurementComponent,
        TResult result,
        bool includingMeta = false,
        bool includeFiles = true)
    {
        var properties = result.GetType().GetProperties().ToList();

        // Returns null only when the root itself has no Components list; an empty list still
        // succeeds and sets nothing.
        var components = RecursivelyGetNonCompositeComponents(measurementComponent);

        var measurementMigration = new MeasurementComponentMigration();

        if (components == null) return false;

        // Expansion runs before both population passes, so the top-level pass and the container
        // pass see the same migrated list.
        components = measurementMigration.Expand(components);

        PopulatePropertiesFromComponents(result, properties, components, measurementMigration, includingMeta, includeFiles);

        // The second pass fills properties inside container objects from the full component list;
        // it runs without migration because the components were already migrated in the first
        // pass.
        PopulateDbContainerProperties(result, components, includingMeta, includeFiles);

        return true;
    }

    /// <summary>
    /// For each container property, a null value is replaced by a new instance made with the type's
    /// parameterless constructor. If construction throws, for example because the type has no such
    /// constructor or is abstract, the failure is logged and that container is skipped.
    /// </summary>
    void PopulateDbContainerProperties(
        TResult result,
        List<MeasurementComponent> components,
        bool includingMeta,
        bool includeFiles)
    {
        var containerProperties = result
            .GetType()
            .GetProperties()
            .Where(p => _metadata.TryGetDbContainerName(p, out _))
            .ToList();

        foreach (var property in containerProperties)
        {
            var propertyValue = property.GetValue(result);
            if (propertyValue == null)
            {
                try
                {
                    propertyValue = Activator.CreateInstance(property.PropertyType);
                    property.SetValue(result, propertyValue);
                }
                catch
                {
                    propertyValue = null;
                }

                if (propertyValue == null)
                {
                    RLog.Error("Could not create instance of " + property.PropertyType.Name + " for property " +
                               property.Name);
                    continue;
                }
            }

            // The runtime type of an existing container value is used, so a value assigned
            // beforehand keeps any properties that no component overwrites.
            var childProperties = propertyValue.GetType().GetProperties().ToList();

            PopulatePropertiesFromComponents(propertyValue, childProperties, components, null, includingMeta, includeFiles);
        }
    }

    /// <summary>
    /// Collects the direct properties whose DbLocationId equals the identifier, then recurses into
    /// the declared types of container properties and appends their matches, so a duplicate id
    /// across nesting levels also counts as ambiguous.
    /// </summary>
    List<PropertyInfo> GetViableProperties(List<PropertyInfo> properties, string sourceIdentifier)
    {
        var viableProperties = properties
            .Where(p => _metadata.TryGetDbInfo(p, out var dbInfo) && dbInfo.DbLocationId == sourceIdentifier)
            .ToList();

        var dbContainerProperties = properties
            .Where(p => _metadata.TryGetDbContainerName(p, out _))
            .ToList();

        foreach (var viableProperty in dbContainerProperties)
        {
            var childProperties = viableProperty.PropertyType.GetProperties().ToList();
            viableProperties.AddRange(GetViableProperties(childProperties, sourceIdentifier));
        }

        return viableProperties;
    }

    /// <summary>
    /// Dispatches on the component type. Data with a null Value leaves the property unchanged, a
    /// FileReference is read only when includeFiles is set, and a FileArray is read only into a
    /// List&lt;byte[]&gt; property.
    /// </summary>
    void SetPropertyValueFromComponent(object targetObject,
        PropertyInfo property,
        MeasurementComponent component,
        bool includeFiles)
    {
        if (component.Type == MeasurementTypes.Data)
        {

            if (component.Data is { Value: not null })
            {
                var targetProperty = targetObject.GetType().GetProperty(property.Name);

                // Stored PointInt values are turned back into System.Drawing.Point directly,
                // before the general coercion step.
                if (targetProperty?.PropertyType == typeof(Point) && component.Data.Value is PointInt legacyPoint)
                {
                    targetProperty.SetValue(targetObject, new Point(legacyPoint.X, legacyPoint.Y));
                    return;
                }

                if (targetProperty?.PropertyType == typeof(Point[]) && component.Data.Value is PointInt[] legacyPoints)
                {
                    targetProperty.SetValue(targetObject, legacyPoints.Select(p => new Point(p.X, p.Y)).ToArray());
                    return;
                }

                if (targetProperty != null)
                {
                    targetProperty.SetValue(targetObject, CoerceValueForProperty(targetProperty.PropertyType, component.Data.Value));
                }
            }
        }
        else if (component.Type == MeasurementTypes.FileReference && includeFiles)
        {
            var fileValue = ConvertFileComponent(component, property);
            if (fileValue != null)
            {
                targetObject.GetType().GetProperty(property.Name)?.SetValue(targetObject, fileValue);
            }
        }
        else if (component is { Type: MeasurementTypes.FileArray, Components: not null })
        {
            if (includeFiles
                && property.PropertyType == typeof(List<byte[]>))
            {
                // With no descriptor the prefix check below is skipped, so any filename of the
                // form name_N yields an index.
                var dbLocationName = _metadata.TryGetDbInfo(property, out var dbInfoForFileArray)
                    ? dbInfoForFileArray.DbLocationName
                    : null;
                SetBinaryListFromArrayComponent(targetObject, property, component, dbLocationName);
            }
        }
    }

    /// <summary>
    /// Rebuilds a byte list from FileReference children, skipping children that are not binary or
    /// are empty. An index is taken from a filename such as "Scans_2" when its prefix equals
    /// dbLocationName, or when dbLocationName is null, and the suffix parses as a non-negative int.
    /// </summary>
    static void SetBinaryListFromArrayComponent(
        object targetObject,
        PropertyInfo property,
        MeasurementComponent component,
        string dbLocationName)
    {
        var indexedBinaries = new List<(int? index, byte[] data)>();
        foreach (var child in component.Components!)
        {
            if (child.Type != MeasurementTypes.FileReference) continue;
            if (child.Data is not FileBinaryData binary) continue;
            if (binary.BinaryData is not { Length: > 0 }) continue;

            int? index = null;
            var nameForIndex = binary.Filename;
            var separator = nameForIndex?.LastIndexOf('_') ?? -1;
            if (separator > 0
                && (dbLocationName is null || nameForIndex![..separator] == dbLocationName)
                && int.TryParse(nameForIndex![(separator + 1)..], out var parsedIndex)
                && parsedIndex >= 0)
            {
                index = parsedIndex;
            }

            indexedBinaries.Add((index, binary.BinaryData));
        }

        // When no usable child remains, the property keeps its current value.
        if (indexedBinaries.Count == 0) return;

        var sinkProperty = targetObject.GetType().GetProperty(property.Name);
        if (sinkProperty is null) return;

        List<byte[]> filesByIndex;
        // If every file has an index, each one goes into its own slot. For indices 0 and 3 with an
        // existing list of 2, the list gets 4 slots and slots 1 and 2 are null. Only the existing
        // count is used; its entries are not copied. A repeated index keeps the later file.
        if (indexedBinaries.All(file => file.index.HasValue))
        {
            var highestIndex = indexedBinaries.Max(file => file.index!.Value);
            var existingCount = (sinkProperty.GetValue(targetObject) as List<byte[]>)?.Count ?? 0;
            filesByIndex = new List<byte[]>(new byte[Math.Max(existingCount, highestIndex + 1)][]);
            foreach (var (index, data) in indexedBinaries)
            {
                filesByIndex[index!.Value] = data;
            }
        }
        else
        {
            // Legacy carriers that stored only blobs keep their enumeration order.
            filesByIndex = indexedBinaries.Select(file => file.data).ToList();
        }

        sinkProperty.SetValue(targetObject, filesByIndex);
    }

    /// <summary>
    /// Tries conversions in a fixed order and returns the original value whenever none applies.
    /// JTokens and JSON strings are deserialized to the property type, so "42" becomes 42 for an
    /// int property; an enum from another enum type is converted by name; point-like values and
    /// lists of them are rebuilt as the target point type.
    /// </summary>
    private static object CoerceValueForProperty(Type propertyType, object value)
    {
        var underlyingType = Nullable.GetUnderlyingType(propertyType) ?? propertyType;

        if (value is JToken token)
        {
            return token.ToObject(propertyType) ?? value;
        }

        if (value is string text && underlyingType != typeof(string))
        {
            try
            {
                return JsonConvert.DeserializeObject(text, propertyType) ?? value;
            }
            catch
            {
                // A string that fails to deserialize is passed through unchanged, so the caller's
                // SetValue decides whether it fits.
                return value;
            }
        }

        if (underlyingType.IsEnum && value is Enum && value.GetType() != underlyingType)
        {
            // Maps by member name, not by number, and Enum.Parse throws if the target enum lacks
            // that name.
            return Enum.Parse(underlyingType, value.ToString()!);
        }

        if (value is not IEnumerable
            && !propertyType.IsInstanceOfType(value)
            && IsPointLike(underlyingType)
            && IsPointLike(value.GetType()))
        {
            // For example, a stored PointFloat is converted into a Point property.
            // Convert.ChangeType rounds fractional coordinates to the nearest integer, with ties
            // to even.
            return CreatePointLike(underlyingType, value);
        }

        if (value is IEnumerable sourceItems and not string
            && !propertyType.IsInstanceOfType(value))
        {
            // Only arrays and List<T> targets are recognized; any other collection target is
            // returned as the original value.
            var elementType = underlyingType.IsArray
                ? underlyingType.GetElementType()
                : underlyingType.IsGenericType && underlyingType.GetGenericTypeDefinition() == typeof(List<>)
                    ? underlyingType.GetGenericArguments()[0]
                    : null;

            if (elementType is not null && IsPointLike(elementType))
            {
                var items = (System.Collections.IList)Activator.CreateInstance(
                    typeof(List<>).MakeGenericType(elementType))!;

                foreach (var item in sourceItems)
                {
                    // A single null or non-point item abandons the conversion, so the list is
                    // never partly converted.
                    if (item is null || !IsPointLike(item.GetType()))
                    {
                        return value;
                    }

                    items.Add(CreatePointLike(elementType, item));
                }

                if (underlyingType.IsArray)
                {
                    var array = Array.CreateInstance(elementType, items.Count);
                    items.CopyTo(array, 0);
                    return array;
                }

                return items;
            }
        }

        return value;
    }

    /// <summary>
    /// Applied to every value before it is stored. Legacy point types and strings pass through. Any
    /// other object with X and Y becomes a PointInt, and an array or generic collection of
    /// point-like items becomes PointInt[]. A null item returns the original collection.
    /// </summary>
    static object ToLegacyPointValue(object value)
    {
        var type = value.GetType();

        if (value is PointInt or PointInt[] or PointFloat or PointFloat[] or string)
        {
            return value;
        }

        if (value is not IEnumerable && IsPointLike(type))
        {
            return ToPointInt(value);
        }

        if (value is IEnumerable sourceItems)
        {
            // For a generic type, the first generic argument is taken as the element type.
            var itemType = type.IsArray
                ? type.GetElementType()
                : type.IsGenericType
                    ? type.GetGenericArguments().FirstOrDefault()
                    : null;

            if (itemType is null || !IsPointLike(itemType))
            {
                return value;
            }

            var points = new List<PointInt>();
            foreach (var item in sourceItems)
            {
                if (item is null)
                {
                    return value;
                }

                points.Add(ToPointInt(item));
            }

            return points.ToArray();
        }

        return value;
    }

    /// <summary>
    /// Reads X and Y as doubles and rounds with Math.Round, whose default rounds ties to even:
    /// PointF(1.6, 2.5) becomes PointInt(2, 2).
    /// </summary>
    static PointInt ToPointInt(object point)
    {
        var type = point.GetType();
        var x = Convert.ToDouble(type.GetProperty("X")!.GetValue(point));
        var y = Convert.ToDouble(type.GetProperty("Y")!.GetValue(point));
        return new PointInt((int)Math.Round(x), (int)Math.Round(y));
    }

    /// <summary>
    /// Any type with public properties named X and Y counts as point-like, whatever their types.
    /// </summary>
    static bool IsPointLike(Type type) => type.GetProperty("X") is not null && type.GetProperty("Y") is not null;

    /// <summary>
    /// Activator returns a boxed instance, so for struct targets the reflection setters change the
    /// box that is returned.
    /// </summary>
    static object CreatePointLike(Type targetType, object source)
    {
        var target = Activator.CreateInstance(targetType)!;
        var sourceType = source.GetType();
        targetType.GetProperty("X")!.SetValue(target, Convert.ChangeType(sourceType.GetProperty("X")!.GetValue(source), targetType.GetProperty("X")!.PropertyType));
        targetType.GetProperty("Y")!.SetValue(target, Convert.ChangeType(sourceType.GetProperty("Y")!.GetValue(source), targetType.GetProperty("Y")!.PropertyType));
        return target;
    }

    /// <summary>
    /// Depth-first flattening that keeps child order. Nested composites contribute their leaves, or
    /// nothing if their Components is null. A FileArray is not a composite, so it stays one leaf
    /// with its file children intact.
    /// </summary>
    List<MeasurementComponent> RecursivelyGetNonCompositeComponents(MeasurementComponent parentComponent)
    {
        var returnValue = new List<MeasurementComponent>();

        if (parentComponent.Components == null) return null;

        foreach (var childParent in parentComponent.Components)
        {
            //Child Composites are folded into the current list, so the conversion goes down the whole component hierarchy instead of only one level.
            if (childParent.Type == MeasurementTypes.Composite)
            {
                var returnedComponents = RecursivelyGetNonCompositeComponents(childParent);
                if (returnedComponents != null)
                {
                    returnValue.AddRange(returnedComponents);
                }
                continue;
            }

            returnValue.Add(childParent);
        }

        return returnValue;
    }

    /// <summary>
    /// Dispatches on the declared property type. byte[] becomes one file, List&lt;byte[]&gt;
    /// becomes a file array, _3DPlotData becomes a serialized JSON file, and any other value
    /// becomes a data component. The MIME type defaults to application/octet-stream.
    /// </summary>
    static void AddValue(
        MeasurementComponent parentComponent,
        DbInfoDescriptor dbInfo,
        PropertyInfo property,
        object sourceObject)
    {
        var value = property.GetValue(sourceObject);

        if (property.PropertyType == typeof(byte[]))
        {
            AddBinaryFile(parentComponent, dbInfo.DbLocationId, dbInfo.DbLocationName, value as byte[], dbInfo.MimeType ?? "application/octet-stream");
        }
        else if (property.PropertyType == typeof(List<byte[]>))
        {
            AddBinaryFiles(parentComponent, dbInfo.DbLocationId, dbInfo.DbLocationName, value as List<byte[]>, dbInfo.MimeType ?? "application/octet-stream");
        }
        else if (property.PropertyType == typeof(_3DPlotData))
        {
            AddFile(parentComponent, dbInfo.DbLocationId, dbInfo.DbLocationName, value, typeof(_3DPlotData));
        }
        else
        {
            AddSingleValue(parentComponent, dbInfo.DbLocationId, dbInfo.DbLocationName, value);
        }
    }

    static void AddSingleValue(
        MeasurementComponent parentComponent,
        string valueId,
        string valueName,
        object value)
    {
        // A null value is not stored, so on read the property simply keeps the value it had.
        if (value == null) return;

        var component = new MeasurementComponent()
        {
            Type = MeasurementTypes.Data,
            SourceIdentifier = valueId,
            Name = valueName,
            Data = new SingleMeasurementData
            {
                Value = ToLegacyPointValue(value)
            }
        };

        var parent = parentComponent;
        parent.Components ??= [];

        parentComponent.Components.Add(component);
    }

    static void AddBinaryFile(
        MeasurementComponent parentComponent,
        string valueId,
        string valueName,
        byte[] data,
        string mimeType)
    {
        // Empty arrays are dropped as well as null ones, so an empty byte[] reads back as the
        // property's prior value, not as an empty array.
        if (data == null || data.Length == 0) return;

        var parent = parentComponent;
        parent.Components ??= [];

        parentComponent.Components.Add(new MeasurementComponent
        {
            Type = MeasurementTypes.FileReference,
            SourceIdentifier = valueId,
            Name = valueName,
            Data = new FileBinaryData
            {
                FileIdentifier = null,
                Filename = valueName,
                BinaryData = data,
                MimeType = mimeType
            }
        });
    }

    /// <summary>
    /// Each non-empty entry keeps its original position in its name. Files [a, null, c] under
    /// "Scans" become children Scans_0 and Scans_2, which SetBinaryListFromArrayComponent rebuilds
    /// as [a, null, c]. The container is added only if at least one file survives.
    /// </summary>
    static void AddBinaryFiles(
        MeasurementComponent parentComponent,
        string valueId,
        string valueName,
        List<byte[]> files,
        string mimeType)
    {
        if (files == null || files.Count == 0) return;

        var containerComponent = new MeasurementComponent
        {
            Type = MeasurementTypes.FileArray,
            SourceIdentifier = valueId,
            Name = valueName,
            Components = []
        };

        for (var i = 0; i < files.Count; i++)
        {
            var data = files[i];
            if (data is null || data.Length == 0) continue;

            // Children carry no SourceIdentifier; only the container is matched to a property, and
            // the children are found through its Components.
            containerComponent.Components.Add(new MeasurementComponent
            {
                Type = MeasurementTypes.FileReference,
                Name = $"{valueName}_{i}",
                Data = new FileBinaryData
                {
                    FileIdentifier = null,
                    Filename = $"{valueName}_{i}",
                    BinaryData = data,
                    MimeType = mimeType
                }
            });
        }

        if (containerComponent.Components.Count > 0)
        {
            var parent = parentComponent;
            parent.Components ??= [];
            parentComponent.Components.Add(containerComponent);
        }
    }

    /// <summary>
    /// Serializes the object with Newtonsoft into UTF-8 bytes held in a file component, which
    /// ConvertFileComponent reads back with the same serializer and encoding.
    /// </summary>
    static void AddFile(
        MeasurementComponent parentComponent,
        string valueId,
        string valueName,
        object reference,
        Type type)
    {
        if (reference == null) return;

        JsonSerializer js = new();

        using MemoryStream ms = new();
        // Disposing the writer in this inner block flushes it before ms.ToArray reads the bytes,
        // and leaveOpen keeps the stream usable after that.
        using (var sw = new StreamWriter(ms, Encoding.UTF8, -1, true))
        {
            js.Serialize(sw, reference, type);
        }

        var fileComponent = new MeasurementComponent
        {
            Type = MeasurementTypes.FileReference,
            SourceIdentifier = valueId,
            Name = valueName,
            Data = new FileBinaryData
            {
                FileIdentifier = null,
                Filename = valueName,
                BinaryData = ms.ToArray(),
                MimeType = "application/octet-stream"
            }
        };

        var parent = parentComponent;
        parent.Components ??= [];

        parentComponent.Components.Add(fileComponent);
    }

    static void AddComponent(MeasurementComponent parentComponent, MeasurementComponent childComponent)
    {
        // A null child is ignored rather than inserted into the list.
        if (childComponent == null) return;
        var parent = parentComponent;
        parent.Components ??= [];

        parentComponent.Components.Add(childComponent);
    }

    /// <summary>
    /// Returns null for non-binary data, which the caller treats as no value. For byte[] and
    /// List&lt;byte[]&gt; targets it returns the raw bytes. Any other target type is deserialized
    /// from UTF-8 JSON, matching the format AddFile writes.
    /// </summary>
    static object ConvertFileComponent(MeasurementComponent component, PropertyInfo property)
    {
        if (component.Data is not FileBinaryData fileBinaryData)
        {
            return null;
        }

        if (property.PropertyType == typeof(byte[]) || property.PropertyType == typeof(List<byte[]>))
        {
            return fileBinaryData.BinaryData;
        }

        JsonSerializer js = new();

        using var ms = new MemoryStream(fileBinaryData.BinaryData);
        using var sr = new StreamReader(ms, Encoding.UTF8);
        return js.Deserialize(sr, property.PropertyType);
    }
}
