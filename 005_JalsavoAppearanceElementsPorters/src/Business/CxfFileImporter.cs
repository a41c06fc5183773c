/*
 * Imports CxF3 colour-exchange XML into measurement rows, metric definitions and quality-control
 * references. The entry point parses the bytes and reads the colour specifications and QC sets
 * first. It then walks every Object under Resources/ObjectCollection and turns each
 * ReflectanceSpectrum or ColorCIELab child into a composite measurement made of single-value
 * components. While the objects are processed, shared collections gather the per-row results, the
 * distinct wavelength rasters and the row ids of each object Id. Afterwards the rasters decide
 * which spectral metrics are emitted, and the row ids let each QC set point its reference at a
 * real standard row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Jalsavo.AppearanceElements.Porters.Cxf.Base.Colorimetry;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.DataVault.Entities.Business.Meta;
using Jalsavo.DataVault.Entities.Business.Tuples;
using Jalsavo.Sdk.Porter.Business;
using Serilog;

namespace Jalsavo.AppearanceElements.Porters.Cxf.Business
{
    public class CxfFileImporter : Sdk.Porter.IImporter
    {
        #region Constants
        /// <summary>
        /// Label used when a specification names neither illuminant nor observer. It is also the
        /// label of a ColorSpecification built for a key that has no matching specification
        /// element.
        /// </summary>
        private const string DefaultIlluminantLabel = "D65/10°";
        /// <summary>
        /// Element names are matched with these namespaces, so elements from other namespaces are
        /// ignored even when their local names match.
        /// </summary>
        private static readonly XNamespace Core = "http://colorexchangeformat.com/CxF3-core";
        private static readonly XNamespace Qc = "http://colorexchangeformat.com/CxF3-qualitycontrol";
        #endregion

        #region The Porter implementation

        /// <summary>
        /// Runs synchronously and wraps the payload in a completed task. The order matters:
        /// specifications and QC data must exist before any object is imported, and references can
        /// only be built once every object has recorded its row ids.
        /// </summary>
        public Task<ImportPayload> ImportMeasurementsFromByteArray(byte[] data)
        {
            XDocument document;
            // Any load failure, including empty or non-XML input, becomes an IOException, so
            // callers only need to handle one exception type for unreadable files.
            try
            {
                using MemoryStream stream = new MemoryStream(data);
                document = XDocument.Load(stream);
            }
            catch (Exception exception)
            {
                throw new IOException("File is not valid XML.", exception);
            }

            // A document without a root gives null here, so it is rejected together with XML whose
            // root is not the core-namespace CxF element.
            if (document.Root?.Name != Core + "CxF")
            {
                throw new IOException("File is not a CxF3 document.");
            }

            Dictionary<string, ColorSpecification> specifications = ParseColorSpecifications(document.Root);
            QualityControlInfo qualityControl = ParseQualityControl(document.Root);

            List<ImportResult> results = new List<ImportResult>();
            List<MeasurementComponentMetaTuple> measurements = new List<MeasurementComponentMetaTuple>();
            // A set, so several spectra sharing one start, end and step yield a single group of
            // spectral metrics.
            HashSet<(int Start, int End, int Step)> rasters = new HashSet<(int Start, int End, int Step)>();
            // Filled by ImportObject with the row ids created for each object Id. BuildReferences
            // uses it to turn a QC set's StandardRef into a concrete measurement identifier.
            Dictionary<string, List<string>> rowIdsByObjectId = new Dictionary<string, List<string>>();

            // Objects outside Resources/ObjectCollection are not imported.
            foreach (XElement objectElement in document.Root
                .Elements(Core + "Resources")
                .Elements(Core + "ObjectCollection")
                .Elements(Core + "Object"))
            {
                ImportObject(objectElement, specifications, qualityControl, measurements, results, rasters,
                    rowIdsByObjectId);
            }

            List<ReferenceDefinition> references = BuildReferences(qualityControl, rowIdsByObjectId);

            // Static metrics always come first. One spectral metric group is then appended per
            // distinct raster, for example (400, 700, 10) for 31-value spectra starting at 400.
            List<Schema.Metric> metrics = new List<Schema.Metric>(CxfMetrics.StaticMetrics());
            foreach ((int start, int end, int step) in rasters)
            {
                metrics.AddRange(CxfMetrics.SpectralMetrics(start, end, step));
            }

            return Task.FromResult(new ImportPayload
            {
                Results = results,
                Measurements = measurements,
                Metrics = metrics,
                References = references
            });
        }

        #endregion

        #region Measurements

        /// <summary>
        /// Adds one measurement and one ImportResult for each supported colour-value child of the
        /// object. The shared lists, raster set and row-id map are all mutated in place. An object
        /// without GUID and Id gets a single failed result and no rows.
        /// </summary>
        private static void ImportObject(
            XElement objectElement,
            IReadOnlyDictionary<string, ColorSpecification> specifications,
            QualityControlInfo qualityControl,
            List<MeasurementComponentMetaTuple> measurements,
            List<ImportResult> results,
            HashSet<(int Start, int End, int Step)> rasters,
            Dictionary<string, List<string>> rowIdsByObjectId)
        {
            string? objectId = objectElement.Attribute("Id")?.Value;
            // The GUID is preferred as the row key. The Id is still kept separately because QC
            // sets refer to objects by Id.
            string? objectKey = objectElement.Attribute("GUID")?.Value ?? objectId;
            string? objectName = objectElement.Attribute("Name")?.Value;

            if (objectKey == null)
            {
                results.Add(new ImportResult
                {
                    MeasurementIdentifier = objectName ?? "",
                    ErrorMessage = "Object has neither GUID nor Id attribute."
                });
                return;
            }

            DateTimeOffset? creationDate = ParseTimestamp(objectElement.Element(Core + "CreationDate")?.Value);
            string? comment = objectElement.Element(Core + "Comment")?.Value;
            string? objectType = objectElement.Attribute("ObjectType")?.Value;

            // The standard name comes from the QC data and is keyed by object Id, so an object
            // identified only by GUID never gets one.
            string? standardName = objectId != null
                ? qualityControl.StandardNameByObjectId.GetValueOrDefault(objectId)
                : null;

            // Scoped to this object, so duplicate suffixes restart for each object.
            HashSet<string> usedRowIds = new HashSet<string>();

            // Any child of ColorValues is visited, but only the two element kinds handled below
            // produce a row.
            foreach (XElement valuesElement in objectElement.Elements(Core + "ColorValues").Elements())
            {
                // Identifies a failure by object name, or by key when there is no name, until a
                // row id exists.
                ImportResult importResult = new ImportResult
                {
                    MeasurementIdentifier = objectName ?? objectKey
                };

                try
                {
                    string specificationKey = valuesElement.Attribute("ColorSpecification")?.Value ?? "";
                    // An unknown or missing specification key falls back to a default
                    // specification: D65/10° label, 10° observer and no wavelength range. A
                    // spectrum then needs its own StartWL attribute.
                    ColorSpecification specification = specifications.GetValueOrDefault(specificationKey)
                        ?? new ColorSpecification(specificationKey);

                    // Row ids are key/specification. Repeats within one object get suffixes
                    // starting at 2, for example obj1/spec1, obj1/spec1/2, obj1/spec1/3.
                    string rowId = objectKey + "/" + specificationKey;
                    int duplicate = 2;
                    while (!usedRowIds.Add(rowId))
                    {
                        rowId = objectKey + "/" + specificationKey + "/" + duplicate++;
                    }

                    MeasurementComponentMetaTuple? tuple = null;

                    if (valuesElement.Name == Core + "ReflectanceSpectrum")
                    {
                        tuple = BuildSpectrumRow(valuesElement, specification, rowId, objectName, objectKey,
                            objectType, standardName, creationDate, comment, rasters);
                    }
                    else if (valuesElement.Name == Core + "ColorCIELab")
                    {
                        tuple = BuildDirectLabRow(valuesElement, specification, rowId, objectName, objectKey,
                            objectType, standardName, creationDate, comment);
                    }

                    // Unsupported colour-value elements are skipped without adding an
                    // ImportResult.
                    if (tuple == null)
                    {
                        continue;
                    }

                    measurements.Add(tuple);

                    if (objectId != null)
                    {
                        // Creates the list on first use and keeps the existing one otherwise, so
                        // rows of the same Id accumulate in document order.
                        rowIdsByObjectId.TryGetValue(objectId, out var rowIds);
                        rowIdsByObjectId[objectId] = rowIds ?? new List<string>();
                        
                        rowIdsByObjectId[objectId].Add(rowId);
                    }

                    // On success the result is copied with the final row id, so callers can match
                    // results to measurements.
                    importResult = importResult with
                    {
                        MeasurementIdentifier = rowId,
                        Successful = true
                    };
                }
                catch (Exception exception)
                {
                    // Exceptions raised by the builders, such as missing values or unparsable
                    // numbers, fail only this row. The loop continues with the next colour value.
                    Log.Error(exception, "CxF import of a measurement failed.");

                    importResult.Exception = exception;
                    importResult.ErrorMessage = exception.Message;
                }

                results.Add(importResult);
            }
        }

        /// <summary>
        /// Builds a row from a reflectance spectrum. It records the raster, derives L*a*b* through
        /// Colorimetry, and stores the spectrum in percent together with the Lab and context
        /// components.
        /// </summary>
        private static MeasurementComponentMetaTuple BuildSpectrumRow(
            XElement spectrumElement,
            ColorSpecification specification,
            string rowId,
            string? objectName,
            string objectKey,
            string? objectType,
            string? standardName,
            DateTimeOffset? creationDate,
            string? comment,
            HashSet<(int Start, int End, int Step)> rasters)
        {
            double[] values = ParseSpectrumValues(spectrumElement.Value);
            if (values.Length == 0)
            {
                throw new IOException("ReflectanceSpectrum contains no values.");
            }

            // The element's StartWL wins over the specification. Without either, the row fails.
            int start = ParseInt(spectrumElement.Attribute("StartWL")?.Value)
                ?? specification.WavelengthStart
                ?? throw new IOException("ReflectanceSpectrum has no start wavelength.");
            int step = specification.WavelengthIncrement ?? 10;
            // The end is derived from the value count. For example, 31 values starting at 400 with
            // step 10 give 400 + 30 × 10 = 700.
            int end = start + (values.Length - 1) * step;

            rasters.Add((start, end, step));

            // Scale is inferred from the data: a maximum above 2 means percent. For example, a
            // maximum of 95.2 divides every value by 100 for colorimetry, while a maximum of 0.95
            // keeps the values as fractions and multiplies them by 100 for storage.
            bool isPercent = values.Max() > 2;
            double[] fractions = isPercent ? Array.ConvertAll(values, value => value / 100) : values;
            double[] percents = isPercent ? values : Array.ConvertAll(values, value => value * 100);

            CieLab lab = Colorimetry.ReflectanceToLab(fractions, start, step, specification.Illuminant, specification.Observer);

            // The per-value MeasureDate overrides the object's CreationDate. If neither parses,
            // the timestamp stays null.
            DateTimeOffset? measureDate = ParseTimestamp(spectrumElement.Attribute("MeasureDate")?.Value) ?? creationDate;

            // The spectral component comes first, and its source identifier encodes the raster. It
            // therefore matches one of the spectral metrics emitted for that raster.
            List<MeasurementComponent> components = new List<MeasurementComponent>
            {
                SingleComponent(CxfMetrics.SpectralMetricId(start, end, step), percents, measureDate)
            };
            components.AddRange(LabComponents(lab, measureDate));
            components.AddRange(ContextComponents(specification, objectType, standardName, measureDate));

            return BuildTuple(rowId, objectName, objectKey, specification, measureDate, comment, components);
        }

        /// <summary>
        /// Builds a row from L, A and B values stored in the file, with no spectral component. All
        /// three must parse as invariant-culture numbers, otherwise the row fails.
        /// </summary>
        private static MeasurementComponentMetaTuple BuildDirectLabRow(
            XElement labElement,
            ColorSpecification specification,
            string rowId,
            string? objectName,
            string objectKey,
            string? objectType,
            string? standardName,
            DateTimeOffset? creationDate,
            string? comment)
        {
            double? l = ParseDouble(labElement.Element(Core + "L")?.Value);
            double? a = ParseDouble(labElement.Element(Core + "A")?.Value);
            double? b = ParseDouble(labElement.Element(Core + "B")?.Value);

            if (l == null || a == null || b == null)
            {
                throw new IOException("ColorCIELab is missing L, A or B.");
            }

            DateTimeOffset? measureDate = ParseTimestamp(labElement.Attribute("MeasureDate")?.Value) ?? creationDate;

            List<MeasurementComponent> components =
                LabComponents(new CieLab(l.Value, a.Value, b.Value), measureDate).ToList();
            components.AddRange(ContextComponents(specification, objectType, standardName, measureDate));

            return BuildTuple(rowId, objectName, objectKey, specification, measureDate, comment, components);
        }

        /// <summary>
        /// Wraps the components in one composite component with matching metadata. The object key
        /// is used as the group, so all rows of one object share a group. The specification
        /// supplies the mode label and device fields.
        /// </summary>
        private static MeasurementComponentMetaTuple BuildTuple(
            string rowId,
            string? objectName,
            string objectKey,
            ColorSpecification specification,
            DateTimeOffset? measureDate,
            string? comment,
            List<MeasurementComponent> components)
        {
            // Both the meta and the component carry the source identifier "cxf:" plus the row id.
            return new MeasurementComponentMetaTuple
            {
                Meta = new MeasurementMeta
                {
                    MeasurementIdentifier = rowId,
                    SourceIdentifier = "cxf:" + rowId,
                    Name = objectName,
                    GroupIdentifier = objectKey,
                    GroupLabel = specification.ModeLabel,
                    SourceTimestamp = measureDate,
                    ModuleName = specification.DeviceModel,
                    ModuleIdentifier = specification.DeviceSerial,
                    Comments = string.IsNullOrWhiteSpace(comment) ? null : comment
                },
                Component = new MeasurementComponent
                {
                    Type = MeasurementTypes.Composite,
                    SourceIdentifier = "cxf:" + rowId,
                    Name = objectName,
                    SourceTimestamp = measureDate,
                    Components = components
                }
            };
        }

        /// <summary>
        /// Lazily yields L, a, b, chroma and hue angle in that fixed order. Chroma and hue are
        /// taken from the CieLab value.
        /// </summary>
        private static IEnumerable<MeasurementComponent> LabComponents(CieLab lab, DateTimeOffset? measureDate)
        {
            yield return SingleComponent("LAB_L", lab.L, measureDate);
            yield return SingleComponent("LAB_A", lab.A, measureDate);
            yield return SingleComponent("LAB_B", lab.B, measureDate);
            yield return SingleComponent("LAB_C", lab.Chroma, measureDate);
            yield return SingleComponent("LAB_H", lab.HueAngle, measureDate);
        }

        /// <summary>
        /// Yields only the context values that are present. The illuminant label is the one
        /// component that is always emitted.
        /// </summary>
        private static IEnumerable<MeasurementComponent> ContextComponents(
            ColorSpecification specification,
            string? objectType,
            string? standardName,
            DateTimeOffset? measureDate)
        {
            if (!string.IsNullOrEmpty(objectType))
            {
                yield return SingleComponent("CXF_TYPE", objectType, measureDate);
            }

            if (!string.IsNullOrEmpty(standardName))
            {
                yield return SingleComponent("CXF_STANDARD", standardName, measureDate);
            }

            if (specification.GeometryLabel != null)
            {
                yield return SingleComponent("CXF_GEOMETRY", specification.GeometryLabel, measureDate);
            }

            yield return SingleComponent("CXF_ILLUMINANT", specification.IlluminantLabel, measureDate);

            if (specification.Aperture != null)
            {
                yield return SingleComponent("CXF_APERTURE", specification.Aperture, measureDate);
            }

            if (specification.DeviceLabel != null)
            {
                yield return SingleComponent("CXF_DEVICE", specification.DeviceLabel, measureDate);
            }

            if (specification.DeviceSerial != null)
            {
                yield return SingleComponent("CXF_SERIAL", specification.DeviceSerial, measureDate);
            }
        }

        /// <summary>
        /// Every leaf value, whether a number, a double array or a string, is stored as a
        /// Single-type component holding the raw object.
        /// </summary>
        private static MeasurementComponent SingleComponent(string sourceIdentifier, object value, DateTimeOffset? measureDate)
        {
            return new MeasurementComponent
            {
                Type = MeasurementTypes.Single,
                SourceIdentifier = sourceIdentifier,
                SourceTimestamp = measureDate,
                Data = new SingleMeasurementData
                {
                    Value = value
                }
            };
        }

        #endregion

        #region CxF parsing

        /// <summary>
        /// Parsed settings of one CxF ColorSpecification, looked up by Id when colour values are
        /// imported. ParseColorSpecification fills it through successive with-copies.
        /// </summary>
        private sealed record ColorSpecification(string Id)
        {
            public StandardIlluminant Illuminant { get; set; }
            public StandardObserver Observer { get; set; } = StandardObserver.Deg10;

            public string IlluminantLabel { get; set; } = DefaultIlluminantLabel;
            public string? ModeLabel { get; set; }
            public string? GeometryLabel { get; set; }
            public int? WavelengthStart { get; set; }
            public int? WavelengthIncrement { get; set; }
            public string? Aperture { get; set; }
            public string? DeviceLabel { get; set; }
            public string? DeviceModel { get; set; }
            public string? DeviceSerial { get; set; }
        }

        /// <summary>
        /// Maps each specification Id to its parsed settings. Elements without an Id are skipped. A
        /// repeated Id keeps the last element.
        /// </summary>
        private static Dictionary<string, ColorSpecification> ParseColorSpecifications(XElement root)
        {
            Dictionary<string, ColorSpecification> specifications = new Dictionary<string, ColorSpecification>();

            foreach (XElement specElement in root
                .Elements(Core + "Resources")
                .Elements(Core + "ColorSpecificationCollection")
                .Elements(Core + "ColorSpecification"))
            {
                string? id = specElement.Attribute("Id")?.Value;
                if (id == null)
                {
                    continue;
                }

                specifications[id] = ParseColorSpecification(id, specElement);
            }

            return specifications;
        }

        private static ColorSpecification ParseColorSpecification(string id, XElement specElement)
        {
            ColorSpecification specification = new ColorSpecification(id);

            XElement? tristimulus = specElement.Element(Core + "TristimulusSpec");
            string? illuminant = tristimulus?.Element(Core + "Illuminant")?.Value;
            string? observer = tristimulus?.Element(Core + "Observer")?.Value;

            // Unrecognised or missing illuminants compute with D65, and only "2_Degree" selects
            // the 2° observer. The label follows the raw text: D50 with 2_Degree gives "D50/2°",
            // observer alone gives "D65/10°" or "D65/2°", and an unknown illuminant name appears
            // in the label unchanged.
            specification = specification with
            {
                Illuminant = illuminant switch
                {
                    "D50" => StandardIlluminant.D50,
                    "A" => StandardIlluminant.A,
                    "C" => StandardIlluminant.C,
                    _ => StandardIlluminant.D65
                },
                Observer = observer == "2_Degree" ? StandardObserver.Deg2 : StandardObserver.Deg10,
                IlluminantLabel = (illuminant == null && observer == null
                    ? DefaultIlluminantLabel
                    : (illuminant ?? "D65") + "/" + (observer == "2_Degree" ? "2°" : "10°"))
            };

            XElement? measurementSpec = specElement.Element(Core + "MeasurementSpec");
            XElement? geometry = measurementSpec?.Element(Core + "GeometryChoice");
            XElement? sphere = geometry?.Element(Core + "SphereGeometry");
            XElement? singleAngle = geometry?.Element(Core + "SingleAngle");

            // Sphere geometry wins when both forms are present. The two specular modes become the
            // short codes SPI and SPE, and any other value is used as written.
            if (sphere != null)
            {
                string geometryName = sphere.Value switch
                {
                    "Specular_Included" => "SPI",
                    "Specular_Excluded" => "SPE",
                    _ => sphere.Value
                };

                specification = specification with { ModeLabel = geometryName, GeometryLabel = "Sphere (" + geometryName + ")" };
            }
            else if (singleAngle != null)
            {
                // Angles are normalised through FormatAngle. For example, 45.0 and 0 give the mode
                // and geometry label "45°/0°", and a missing angle shows as "?".
                string illumination = FormatAngle(singleAngle.Element(Core + "IlluminationAngle")?.Value);
                string measurement = FormatAngle(singleAngle.Element(Core + "MeasurementAngle")?.Value);

                specification = specification with { ModeLabel = illumination + "°/" + measurement + "°", GeometryLabel = illumination + "°/" + measurement + "°" };
            }

            XElement? wavelength = measurementSpec?.Element(Core + "WavelengthRange");

            // Unparsable or missing range attributes become null. BuildSpectrumRow then falls back
            // to the element's StartWL and to a step of 10.
            specification = specification with
            {
                WavelengthStart = ParseInt(wavelength?.Attribute("StartWL")?.Value),
                WavelengthIncrement = ParseInt(wavelength?.Attribute("Increment")?.Value),
                Aperture = NullIfEmpty(wavelength?.Element(Core + "Aperture")?.Value)
            };

            XElement? device = measurementSpec?.Element(Core + "Device");
            string? manufacturer = NullIfEmpty(device?.Element(Core + "Manufacturer")?.Value);
            string? model = NullIfEmpty(device?.Element(Core + "Model")?.Value);
            string? serial = NullIfEmpty(device?.Element(Core + "SerialNumber")?.Value);
            specification = specification with
            {
                DeviceModel = model,
                DeviceSerial = serial,
                DeviceLabel = model == null ? manufacturer : (manufacturer == null ? model : manufacturer + " " + model)
            };
            return specification;
        }

        /// <summary>
        /// QC data collected before objects are imported. The name map tags rows with a standard
        /// name, and the set list is turned into references afterwards.
        /// </summary>
        private sealed class QualityControlInfo
        {
            public Dictionary<string, string> StandardNameByObjectId { get; } = new Dictionary<string, string>();

            public List<QcSet> Sets { get; } = new List<QcSet>();
        }

        /// <summary>
        /// One QC set: the standard object Id, the specification whose row should serve as the
        /// standard, Lab tolerance ranges by metric id, and an optional ΔE tolerance.
        /// </summary>
        private sealed record QcSet(
            string Name,
            string StandardObjectId,
            string? ToleranceSpecificationId,
            Dictionary<string, ToleranceRange> Tolerances,
            double? DeltaETolerance);

        /// <summary>
        /// Searches the whole document for QCSet elements, not just one path. A set without Name or
        /// StandardRef is skipped entirely.
        /// </summary>
        private static QualityControlInfo ParseQualityControl(XElement root)
        {
            QualityControlInfo qualityControl = new QualityControlInfo();

            foreach (XElement qcSet in root.Descendants(Qc + "QCSet"))
            {
                string? name = qcSet.Attribute("Name")?.Value;
                string? standardObjectId = qcSet.Attribute("StandardRef")?.Value;

                if (name == null || standardObjectId == null)
                {
                    continue;
                }

                // Both the standard and every sample object are mapped to the set name. If an
                // object appears in several sets, the last set read wins.
                qualityControl.StandardNameByObjectId[standardObjectId] = name;

                foreach (XElement sampleObject in qcSet.Elements(Qc + "SampleSet").Elements(Qc + "Obj"))
                {
                    string? sampleObjectId = sampleObject.Attribute("Id")?.Value;
                    if (sampleObjectId != null)
                    {
                        qualityControl.StandardNameByObjectId[sampleObjectId] = name;
                    }
                }

                XElement? toleranceSet = qcSet.Element(Qc + "ToleranceSet");
                XElement? labTolerances = toleranceSet?.Element(Qc + "CIELabTolerances");

                Dictionary<string, ToleranceRange> tolerances = new Dictionary<string, ToleranceRange>();
                // Only L, a and b ranges are read. A metric is added only when both its min and
                // its max parse.
                AddTolerance(tolerances, "LAB_L", labTolerances?.Element(Qc + "dLTol"));
                AddTolerance(tolerances, "LAB_A", labTolerances?.Element(Qc + "dATol"));
                AddTolerance(tolerances, "LAB_B", labTolerances?.Element(Qc + "dBTol"));

                double? deltaETolerance = ParseDouble(labTolerances?.Element(Qc + "dETol")?.Value);

                qualityControl.Sets.Add(new QcSet(
                    name,
                    standardObjectId,
                    toleranceSet?.Attribute("ColorSpecification")?.Value,
                    tolerances,
                    deltaETolerance));
            }

            return qualityControl;
        }

        private static void AddTolerance(Dictionary<string, ToleranceRange> tolerances, string metricId, XElement? toleranceElement)
        {
            double? min = ParseDouble(toleranceElement?.Element(Qc + "min")?.Value);
            double? max = ParseDouble(toleranceElement?.Element(Qc + "max")?.Value);

            if (min != null && max != null)
            {
                // Both bounds are stored as magnitudes. For example, min -1.5 and max 1.2 become a
                // range of 1.5 and 1.2.
                tolerances[metricId] = new ToleranceRange(Math.Abs(min.Value), Math.Abs(max.Value));
            }
        }

        /// <summary>
        /// Creates one reference per QC set whose standard object produced at least one row. Sets
        /// whose standard failed, was skipped or is absent produce no reference.
        /// </summary>
        private static List<ReferenceDefinition> BuildReferences(
            QualityControlInfo qualityControl,
            Dictionary<string, List<string>> rowIdsByObjectId)
        {
            List<ReferenceDefinition> references = new List<ReferenceDefinition>();

            foreach (QcSet qcSet in qualityControl.Sets)
            {
                if (!rowIdsByObjectId.TryGetValue(qcSet.StandardObjectId, out List<string>? rowIds) || rowIds.Count == 0)
                {
                    continue;
                }

                // Prefers the row of the tolerance set's specification, for example obj1/spec2 for
                // spec2. A suffixed duplicate such as obj1/spec2/2 does not match. The fallback is
                // the object's first row.
                string standardIdentifier = rowIds
                    .FirstOrDefault(rowId => qcSet.ToleranceSpecificationId != null && rowId.EndsWith("/" + qcSet.ToleranceSpecificationId))
                    ?? rowIds[0];

                references.Add(new ReferenceDefinition
                {
                    StandardMeasurementIdentifier = standardIdentifier,
                    Name = qcSet.Name,
                    Tolerances = qcSet.Tolerances,
                    DeltaETolerance = qcSet.DeltaETolerance
                });
            }

            return references;
        }

        #endregion

        #region Primitives

        /// <summary>
        /// Splits on any whitespace and parses each token with invariant culture. A non-numeric
        /// token throws, and that failure is reported on the calling row.
        /// </summary>
        private static double[] ParseSpectrumValues(string text)
        {
            return text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(value => double.Parse(value, CultureInfo.InvariantCulture))
                .ToArray();
        }

        private static string FormatAngle(string? value)
        {
            // Formats with up to two decimals. For example, 8.333 gives "8.33" and 45.0 gives
            // "45"; a missing or invalid value gives "?".
            return ParseDouble(value)?.ToString("0.##", CultureInfo.InvariantCulture) ?? "?";
        }

        private static double? ParseDouble(string? value)
        {
            // Null, empty or non-numeric text yields null instead of throwing, so optional values
            // can be tested with null checks.
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double result) ? result : null;
        }

        private static int? ParseInt(string? value)
        {
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int result) ? result : null;
        }

        private static DateTimeOffset? ParseTimestamp(string? value)
        {
            // Text that is not a valid timestamp yields null, which lets callers fall back to
            // another date.
            return DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTimeOffset result) ? result : null;
        }

        /// <summary>
        /// Treats whitespace-only text as absent, so blank device or aperture elements do not
        /// produce empty labels.
        /// </summary>
        private static string? NullIfEmpty(string? value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }

        #endregion
    }
}
