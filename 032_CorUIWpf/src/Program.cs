/*
 * Keeps per-key window bounds in a JSON file under local application data, in a folder named after
 * the entry assembly. The first TryGet or Save reads the file once into a shared dictionary, and
 * later calls use only that copy. Each Save updates the dictionary and rewrites the whole file.
 * Both public methods hold one lock around all access.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Components.WebView;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;
using CorUI.Wpf.Helper;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Win32;
using CorUI;
using Windows.ApplicationModel;
using Windows.Management.Deployment;

namespace CorUI.Wpf
{
    /// <summary>
    /// Stores the last-known restored bounds per host key, so a window still restores to a
    /// previously-fitted size. Process-local cache, mirrored to disk so it survives restarts.
    /// </summary>
    internal static class WindowBoundsStore
    {
        /// <summary>
        /// Falls back to "host" when there is no entry assembly.
        /// </summary>
        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CorUI",
            System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name ?? "host",
            "window-bounds.json");

        private static readonly object Sync = new();
        private static Dictionary<string, StoredWindowBounds>? _cache;

        public static StoredWindowBounds? TryGet(string key)
        {
            lock (Sync)
            {
                // Returns the default value when the key has no stored bounds.
                return Load().GetValueOrDefault(key);
            }
        }

        public static void Save(string key, StoredWindowBounds bounds)
        {
            lock (Sync)
            {
                try
                {
                    var all = Load();
                    // This changes the cached dictionary itself, so the new bounds stay in memory
                    // even if the file write below fails.
                    all[key] = bounds;
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                    File.WriteAllText(FilePath, JsonSerializer.Serialize(all));
                }
                catch
                {
                    // Restore-size persistence is best-effort.
                }
            }
        }

        /// <summary>
        /// Does not lock; its callers must already hold Sync.
        /// </summary>
        private static Dictionary<string, StoredWindowBounds> Load()
        {
            if (_cache != null)
            {
                return _cache;
            }

            try
            {
                _cache = File.Exists(FilePath)
                    ? JsonSerializer.Deserialize<Dictionary<string, StoredWindowBounds>>(File.ReadAllText(FilePath))
                      ?? new Dictionary<string, StoredWindowBounds>()
                    : new Dictionary<string, StoredWindowBounds>();
            }
            catch
            {
                // An unreadable or corrupt file counts as empty, and the next Save overwrites it.
                _cache = new Dictionary<string, StoredWindowBounds>();
            }

            return _cache;
        }
    }
}
