using System;
using Microsoft.ML.Data;
using Microsoft.ML.Transforms.Image;

namespace Zalralix.NativeCore.Services;

/// <summary>The single input of the fused network: the image and the numeric metrics together.</summary>
public class FusedModelInput
{
    public const string NumericColumn = "Numeric";

    [ImageType(224, 224)]
    public MLImage? Image { get; set; }

    /// <summary>The numeric metrics; the schema declares the column as a vector of at least one value.</summary>
    public float[] Numeric { get; set; } = Array.Empty<float>();

    /// <summary>The label column.</summary>
    public string? Label { get; set; }

    public static SchemaDefinition Schema(int numericCount)
    {
        // Both directions so the same schema serves building the data view and reading rows back.
        var schema = SchemaDefinition.Create(typeof(FusedModelInput), SchemaDefinition.Direction.Both);
        // ML.NET rejects a zero-length vector column, so an empty metric list still declares one
        // slot; with numericCount 0 the column is a 1-float vector.
        schema[NumericColumn].ColumnType = new VectorDataViewType(NumberDataViewType.Single, Math.Max(1, numericCount));
        return schema;
    }
}
