using AutomaticInterface;
using System.Threading;
using Microsoft.JSInterop;
using SixLabors.ImageSharp;

namespace Zalralix.Services;

/// <summary>
/// Caches one browser URL per key so each image is transferred to the JS side at most once per
/// service instance.
/// </summary>
[GenerateAutomaticInterface]
public class MediaUrlService(IJSRuntime js) : IMediaUrlService, IAsyncDisposable
{
    private const string ModulePath = "./_content/Zalralix/js/media-urls.js";

    private IJSObjectReference? _module;
    private readonly Dictionary<string, string> _urlsByKey = [];
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <remarks>
    /// Returns null (rather than throwing) if the underlying circuit/JS runtime has gone away; that's a
    /// benign race during tear-down and the caller already handles a null URL.
    /// </remarks>
    public async Task<string?> GetOrCreateUrl(
        string key,
        string mimeType,
        Func<Task<byte[]>> loadBytes)
    {
        // Serialises all calls so two requests for the same key cannot both load bytes and create
        // duplicate URLs.
        await _gate.WaitAsync();

        try
        {
            if (_urlsByKey.TryGetValue(key, out var cached))
            {
                return cached;
            }

            // The JS module is imported lazily on first use and reused afterwards; DisposeAsync
            // only disposes it if it was created.
            _module ??= await js.InvokeAsync<IJSObjectReference>("import", ModulePath);

            // The JS side may already hold a URL for this key from an earlier service instance,
            // which avoids reloading the bytes.
            var persisted = await _module.InvokeAsync<string?>("lookup", key);
            if (persisted != null)
            {
                _urlsByKey[key] = persisted;
                return persisted;
            }

            var bytes = await loadBytes();
            // Empty data yields null and is not cached, so a later call with the same key tries
            // loading again.
            if (bytes.Length == 0)
            {
                return null;
            }

            // <img> elements can't render TIFFs (every browser rejects them), so transcode to PNG on the
            // .NET side once instead of having JS do it on every circuit boot.
            if (IsTiff(mimeType))
            {
                bytes = await Task.Run(() => ToPng(bytes));
                mimeType = "image/png";
            }

            // The key is passed along so the JS lookup above can find this URL next time.
            var url = await _module.InvokeAsync<string>("getOrCreate", key, bytes, mimeType);
            _urlsByKey[key] = url;
            return url;
        }
        catch (JSDisconnectedException)
        {
            // Tear-down race: the circuit is gone, so report no URL instead of throwing.
            return null;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Accepts both the "image/tiff" and "image/tif" spellings, case-insensitively.
    /// </summary>
    private static bool IsTiff(string? mimeType) =>
        mimeType != null &&
        (mimeType.Equals("image/tiff", StringComparison.OrdinalIgnoreCase) ||
         mimeType.Equals("image/tif", StringComparison.OrdinalIgnoreCase));

    private static byte[] ToPng(byte[] tiff)
    {
        using var image = Image.Load(tiff);
        using var stream = new MemoryStream();
        image.SaveAsPng(stream);
        return stream.ToArray();
    }

    public async ValueTask DisposeAsync()
    {
        // The gate is disposed first; a call still waiting on it after this point would fail.
        _gate.Dispose();

        if (_module == null)
        {
            return;
        }

        try
        {
            await _module.DisposeAsync();
        }
        catch (JSDisconnectedException)
        {
        }
    }
}
