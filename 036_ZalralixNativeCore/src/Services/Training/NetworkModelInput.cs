using Microsoft.ML.Data;

namespace Zalralix.NativeCore.Services.Training;

/// <summary>
/// One image's embedding from a pretrained network, plus its numeric inputs and label.
/// </summary>
public sealed class NetworkModelInput
{
    public float[] Embedding { get; set; } = System.Array.Empty<float>();
    public float[] Numeric   { get; set; } = System.Array.Empty<float>();
    public string  Label     { get; set; } = "";

    /// <summary>
    /// The schema for these rows with the vector sizes set; the numeric column is dropped when
    /// there are no numeric inputs, and the label column when <paramref name="withLabel"/> is false.
    /// </summary>
    public static SchemaDefinition Schema(int featureCount, int numericCount, bool withLabel = true)
    {
        var schema = SchemaDefinition.Create(typeof(NetworkModelInput), SchemaDefinition.Direction.Both);
        schema["Embedding"].ColumnType = new VectorDataViewType(NumberDataViewType.Single, featureCount);
        // With no numeric inputs the column is removed, since a vector type of size zero would
        // leave a fixed-size column with nothing in it.
        if (numericCount > 0)
            schema["Numeric"].ColumnType = new VectorDataViewType(NumberDataViewType.Single, numericCount);
        else
            schema.Remove(schema["Numeric"]);
        if (!withLabel)
            schema.Remove(schema["Label"]);
        return schema;
    }
}
