/*
 * Persists the UI culture in settings.json under the application config path, using a
 * source-generated JSON context. Read turns a missing, unreadable or null file into empty
 * settings, so LoadCulture returns null instead of throwing. SaveCulture loads the current
 * settings, sets UiCulture and writes them back, logging any failure instead of throwing.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using CorUI.Services.Localization;
using Jalsavo.SeltaVex.Logger;

namespace Zalralix.Host.Localization
{
	/// <summary>
	/// Persists the UI culture in settings.json.
	/// </summary>
	public sealed class CultureSettingsStore : ICulturePersistence
	{
		private static readonly string FilePath =
			Path.Combine(Zalralix.NativeCore.Constants.ApplicationConfigPath, "settings.json");

		public void SaveCulture(string cultureName)
		{
			try
			{
				Settings settings = Read();
				settings.UiCulture = cultureName;

				// Creates the config folder if it doesn't exist yet, such as on the first save;
				// nothing changes when it already exists.
				Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
				Zalralix.Helpers.AtomicFile.WriteAllText(
					FilePath, JsonSerializer.Serialize(settings, SettingsJsonContext.Default.Settings));
			}
			catch (Exception ex)
			{
				// The caller gets no error, so the culture stays unsaved for the next start.
				RLog.Warning(ex, "Could not persist UI culture to {Path}", FilePath);
			}
		}

		/// <summary>Reads the persisted culture; null when unset. Used at startup before any service exists.</summary>
		public static string LoadCulture()
		{
			string culture = Read().UiCulture;
			// A whitespace-only value counts as unset, so startup falls through to the OS culture.
			if (!string.IsNullOrWhiteSpace(culture))
				return culture;
			return null;
		}

		private static Settings Read()
		{
			try
			{
				if (File.Exists(FilePath))
					return JsonSerializer.Deserialize(File.ReadAllText(FilePath), SettingsJsonContext.Default.Settings) ?? new Settings();
			}
			catch (Exception ex)
			{
				RLog.Warning(ex, "Could not read settings from {Path}", FilePath);
			}
			return new Settings();
		}

		public sealed class Settings
		{
			// Null/empty reads as unset -> follow the OS culture.
			public string UiCulture { get; set; }
		}
	}

	[JsonSerializable(typeof(CultureSettingsStore.Settings))]
	internal sealed partial class SettingsJsonContext : JsonSerializerContext
	{
	}
}
