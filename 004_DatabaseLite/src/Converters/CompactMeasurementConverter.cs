/*
 * Maps a compact measurement between a flat LiteDB document and its business object, in both
 * directions. The document holds the id, the bundle id, the file list and an optional history
 * array as fixed fields. Every other field is one metric, keyed by its metric id. Convert sorts
 * those metric fields into Meta or Data by their "Meta_" prefix. ConvertToBson writes both lists
 * back as top-level fields, so the two methods must agree on the fixed field names.
 */
#region Imports

using LiteDB;
using Database.Lite.Entities;

#endregion

namespace Database.Lite.Converters;

public static class CompactMeasurementConverter
{
    #region Constants

    public const string IdField = "_id";
    public const string BundleIdField = "bundleId";
    public const string FilesField = "files";
    public const string MetaIndexField = "Meta_Index";

    #endregion

    #region Converters

    /// <summary>
    /// Returns null, without throwing, both for a null document and when cancellation is seen
    /// between fields.
    /// </summary>
    public static Jalsavo.DataVault.Entities.Business.CompactMeasurement.CompactMeasurement Convert(BsonDocument measurement, CancellationToken cancellationToken = default)
    {
        #region Guards

        if (measurement == null)
            return null;

        #endregion

        var result = new Jalsavo.DataVault.Entities.Business.CompactMeasurement.CompactMeasurement
        {
            Identifier = measurement[IdField].AsObjectId.ToString(),
            MeasurementBundleId = measurement[BundleIdField].AsObjectId.ToString(),
            Files = measurement.TryGetValue(FilesField, out var filesBson)
                ? LiteDB.BsonMapper.Global.Deserialize<List<Jalsavo.DataVault.Entities.Business.CompactMeasurement.FileCollection>>(filesBson)
                : [],
            History = measurement.TryGetValue("history", out var historyBson) && historyBson.IsArray
                ? LiteDB.BsonMapper.Global.Deserialize<List<Jalsavo.DataVault.Entities.Business.CompactMeasurement.ProvenanceChange>>(historyBson)
                : [],
            Meta = [],
            Data = []
        };

        #region Process CompactData Entries

        // Walks the fields in document order. For example, fields _id, bundleId, files, Meta_Index
        // and Width give Meta = [Meta_Index] and Data = [Width]. Each value is deserialized
        // through the global mapper as object.
        foreach (var (key, value) in measurement)
        {
            if (cancellationToken.IsCancellationRequested)
                return null;

            // Skip system fields
            if (key == IdField || key == BundleIdField || key == FilesField || key == "history")
                continue;

            // Determine if Meta or Data based on key prefix
            bool isMeta = key.StartsWith("Meta_");

            var compactData = new Jalsavo.DataVault.Entities.Business.CompactMeasurement.CompactData(key, LiteDB.BsonMapper.Global.Deserialize<object>(value));

            if (isMeta)
                result.Meta.Add(compactData);
            else
                result.Data.Add(compactData);
        }

        #endregion

        return result;
    }

    /// <summary>
    /// Writes the fixed fields first. Both id strings must parse as ObjectId hex strings, or the
    /// ObjectId constructor throws.
    /// </summary>
    public static BsonDocument ConvertToBson(Jalsavo.DataVault.Entities.Business.CompactMeasurement.CompactMeasurement measurement)
    {
        var doc = new BsonDocument
        {
            { IdField, new ObjectId(measurement.Identifier) },
            { BundleIdField, new ObjectId(measurement.MeasurementBundleId) },
            { "files", LiteDB.BsonMapper.Global.Serialize(measurement.Files) }
        };

        // Only persist the provenance log when there is something in it (older
        // records simply have no field and read back as empty).
        if (measurement.History.Count > 0)
            doc.Add("history", LiteDB.BsonMapper.Global.Serialize(measurement.History));

        // Add Meta entries
        foreach (var meta in measurement.Meta)
        {
            // Entries with no metric id or with a null value are dropped here, so Convert does not
            // read them back.
            if (string.IsNullOrEmpty(meta.MetricId) || meta.Value == null)
                continue;

            var bsonValue = LiteDB.BsonMapper.Global.Serialize(meta.Value);
            doc.Add(meta.MetricId, bsonValue);
        }

        // Add Data entries
        foreach (var data in measurement.Data)
        {
            if (string.IsNullOrEmpty(data.MetricId) || data.Value == null)
                continue;

            var bsonValue = LiteDB.BsonMapper.Global.Serialize(data.Value);
            doc.Add(data.MetricId, bsonValue);
        }

        return doc;
    }

    #endregion
}
