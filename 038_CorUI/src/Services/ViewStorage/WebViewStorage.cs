/*
 * Keeps view settings as text through a JavaScript module and converts bool, float and int values
 * to and from that text. Async reads and writes use a module that is imported once, on first use.
 * When a JavaScript call throws, writes go to an in-memory dictionary and reads fall back to it.
 * The TryGet methods read without awaiting, and only when the runtime supports in-process calls.
 * Floats are written and parsed with the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.JSInterop;

namespace CorUI.Services.ViewStorage;

public sealed class WebViewStorage : IViewStorage, IImmediateViewStorage, IAsyncDisposable
{
    private readonly IJSRuntime _jsRuntime;
    private readonly Dictionary<string, string> _memory = new();
    private IJSObjectReference? _jsModule;
    private Task<IJSObjectReference>? _moduleTask;

    public WebViewStorage(IJSRuntime jsRuntime)
    {
        _jsRuntime = jsRuntime;
    }

    private async Task<IJSObjectReference> GetModule()
    {
        if (_jsModule is not null)
        {
            return _jsModule;
        }

        // Callers that arrive before the import finishes share one task. A failed import stays
        // cached, so later calls rethrow the same error and use the memory fallback.
        _moduleTask ??= _jsRuntime.InvokeAsync<IJSObjectReference>("import", "./_content/CorUI/js/viewStorage.js").AsTask();
        _jsModule = await _moduleTask;
        return _jsModule;
    }

    public async ValueTask DisposeAsync()
    {
        if (_jsModule is not null)
        {
            await _jsModule.DisposeAsync();
            _jsModule = null;
        }
    }

    public async Task<bool> GetBool(string key)
    {
        var raw = await GetStringInternal(key);
        if (bool.TryParse(raw, out var boolValue)) return boolValue;
        // "True" parses as a bool, "2" becomes true, and "0", "yes" or a missing key become false.
        return int.TryParse(raw, out var intValue) && intValue != 0;
    }

    public bool TryGetBool(string key, out bool value)
    {
        // A missing or empty value counts as not found rather than false.
        if (!TryGetStringImmediate(key, out var raw) || string.IsNullOrEmpty(raw))
        {
            value = false;
            return false;
        }

        if (bool.TryParse(raw, out value)) return true;
        if (int.TryParse(raw, out var intValue))
        {
            value = intValue != 0;
            return true;
        }

        return false;
    }

    public async Task<string> GetString(string key)
    {
        return await GetStringInternal(key) ?? string.Empty;
    }

    public async Task<float> GetFloat(string key)
    {
        var value = await GetStringInternal(key);
        // "1.5" parses the same way in every culture; unparseable or missing text gives 0.
        return float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0f;
    }

    public bool TryGetFloat(string key, out float value)
    {
        if (!TryGetStringImmediate(key, out var raw) || string.IsNullOrEmpty(raw))
        {
            value = 0f;
            return false;
        }

        return float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    public async Task<int> GetInt(string key)
    {
        var value = await GetStringInternal(key);
        return int.TryParse(value, out var parsed) ? parsed : 0;
    }

    public async Task SetBool(string key, bool value)
    {
        // Lowercase "true" and "false" parse back in both GetBool and TryGetBool.
        await SetStringInternal(key, value ? "true" : "false");
    }

    public async Task SetString(string key, string value)
    {
        await SetStringInternal(key, value ?? string.Empty);
    }

    public async Task SetFloat(string key, float value)
    {
        await SetStringInternal(key, value.ToString(CultureInfo.InvariantCulture));
    }

    public async Task SetInt(string key, int value)
    {
        await SetStringInternal(key, value.ToString());
    }

    private async Task<string?> GetStringInternal(string key)
    {
        try
        {
            var module = await GetModule();
            return await module.InvokeAsync<string?>("getItem", key);
        }
        catch
        {
            // Only values stored by a failed write are found here; other keys give null.
            return _memory.GetValueOrDefault(key);
        }
    }

    private bool TryGetStringImmediate(string key, out string? value)
    {
        // Runtimes without in-process calls report no value, and the memory fallback is not
        // checked.
        if (_jsRuntime is not IJSInProcessRuntime syncRuntime)
        {
            value = null;
            return false;
        }

        try
        {
            value = syncRuntime.Invoke<string?>("CorUI.viewStorage.getItem", key);
        }
        catch
        {
            return _memory.TryGetValue(key, out value);
        }

        // A successful call returns true even for a null value, so callers check for empty text
        // themselves.
        return true;
    }

    private async Task SetStringInternal(string key, string value)
    {
        try
        {
            var module = await GetModule();
            await module.InvokeVoidAsync("setItem", key, value);
        }
        catch
        {
            // These values last only as long as this instance.
            _memory[key] = value;
        }
    }
}
