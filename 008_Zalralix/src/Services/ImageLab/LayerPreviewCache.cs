namespace Zalralix.Services.ImageLab;

using Zalralix.ImageLab;

/// <summary>
/// The PNG data URLs the layers window shows, encoded once per buffer, so selecting or ticking a
/// layer does not re-encode the stack. Keyed by a layer's buffer references, which every edit that
/// changes a buffer replaces - so matching references are matching pixels.
/// </summary>
public sealed class LayerPreviewCache
{
    private readonly Dictionary<string, Entry> _entries = new();

    /// <summary>
    /// Counts actual encodes, which shows how often the cache missed.
    /// </summary>
    public int Encodings { get; private set; }

    public Dictionary<string, string> Refresh(LayerStack? stack)
    {
        var result = new Dictionary<string, string>();
        if (stack is null) return result;
        foreach (var layer in stack.Layers.Where(layer => layer.HasPixels))
        {
            // A hit needs the same buffer objects, not equal contents; a rename misses the cache
            // because entries are keyed by name.
            if (_entries.TryGetValue(layer.Name, out var cached) && cached.Matches(layer))
            {
                result[layer.Name] = cached.Url;
                continue;
            }
            // Only layers with pixels get a preview, so adjustment layers never appear in the
            // result.
            var url = "data:image/png;base64," + Convert.ToBase64String(LayerImaging.EncodePng(layer));
            _entries[layer.Name] = Entry.For(layer, url);
            result[layer.Name] = url;
            Encodings++;
        }
        return result;
    }

    public void Clear() => _entries.Clear();

    private sealed record Entry(object Primary, object? Secondary, string Url)
    {
        public static Entry For(ImageLayer layer, string url)
        {
            var (primary, secondary) = Payload(layer);
            return new Entry(primary, secondary, url);
        }

        public bool Matches(ImageLayer layer)
        {
            var (primary, secondary) = Payload(layer);
            return ReferenceEquals(Primary, primary) && ReferenceEquals(Secondary, secondary);
        }

        /// <summary>
        /// Image layers also compare the alpha plane, so adding or removing alpha invalidates the
        /// preview.
        /// </summary>
        private static (object, object?) Payload(ImageLayer layer) => layer.Kind switch
        {
            LayerKind.Image => (layer.Rgb24!, layer.Alpha),
            LayerKind.Mask => (layer.Mask!, null),
            LayerKind.Raw => (layer.Values!, null),
            _ => (layer.Labels!, null)
        };
    }
}
