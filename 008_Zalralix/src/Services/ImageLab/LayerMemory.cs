namespace Zalralix.Services.ImageLab;

using Zalralix.ImageLab;

/// <summary>
/// What the layer stacks hold in memory, so the cost of a history can be shown.
/// </summary>
public static class LayerMemory
{

    /// <summary>
    /// Bytes the stacks hold. Counted by buffer, not by layer: a buffer that several layers or
    /// states share is counted once.
    /// </summary>
    public static long Measure(IEnumerable<LayerStack> stacks)
    {
        // Reference equality, so two distinct buffers with equal contents are both counted while
        // one shared buffer is counted once.
        var counted = new HashSet<object>(ReferenceEqualityComparer.Instance);
        long bytes = 0;
        foreach (var layer in stacks.SelectMany(stack => stack.Layers))
        {
            bytes += Count(layer.Rgb24, 1, counted);
            bytes += Count(layer.Alpha, 1, counted);
            bytes += Count(layer.Mask, 1, counted);
            bytes += Count(layer.Values, sizeof(float), counted);
            bytes += Count(layer.Labels, sizeof(int), counted);
        }
        return bytes;
    }

    /// <summary>A size for someone looking at a byte readout</summary>
    public static string Describe(long bytes) => bytes >= 1024L * 1024 * 1024 ? $"{bytes / 1073741824.0:0.#} GB"
        : bytes >= 1024 * 1024 ? $"{bytes / 1048576.0:0.#} MB"
        : $"{bytes / 1024.0:0.#} kB";

    private static long Count(Array? buffer, int elementSize, HashSet<object> counted)
        => buffer is null || !counted.Add(buffer) ? 0 : (long)buffer.Length * elementSize;
}
