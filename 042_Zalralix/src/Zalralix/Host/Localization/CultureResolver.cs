using System;
using System.Globalization;
using CorUI.Services.Localization;

namespace Zalralix.Host.Localization
{
	/// <summary>Applies the startup locale: command line, then the saved setting, then the OS culture, then en-US.</summary>
	public static class CultureResolver
	{
		private static readonly CultureInfo Fallback = new CultureInfo("en-US");

		/// <summary>
		/// Resolves the culture and sets it as the default and current thread
		/// culture and UI culture.
		/// </summary>
		public static CultureInfo Apply(string[] args = null)
		{
			// Capture the OS culture before the first assignment overwrites it.
			var osCulture = CultureInfo.CurrentUICulture;
			// The culture is captured here because the assignments below replace the current
			// culture.
			Zalralix.Helpers.RegionalFormat.Capture(CultureInfo.CurrentCulture);

			CultureInfo resolved = Resolve(args, osCulture);

			// The Default* properties only affect threads created later; the two assignments after
			// them are still needed for the thread running this.
			CultureInfo.DefaultThreadCurrentCulture = resolved;   // seeds new managed threads
			CultureInfo.DefaultThreadCurrentUICulture = resolved;
			CultureInfo.CurrentCulture = resolved;                // updates the current thread
			CultureInfo.CurrentUICulture = resolved;

			return resolved;
		}

		/// <summary>
		/// Order sets priority: a command-line tag overrides the saved setting, which overrides the
		/// OS culture, so "--lang=de-DE" wins even when settings.json says "fr-FR".
		/// </summary>
		private static CultureInfo Resolve(string[] args, CultureInfo osCulture)
		{
			// A tag that won't construct is skipped, not fatal — a bad value must
			// never leave the instance culture-less.
			return TryCulture(ParseLangArg(args))
					?? TryCulture(CultureSettingsStore.LoadCulture())
					?? TryCulture(osCulture.Name)
					?? Fallback;
		}

		// "--lang=fr-fr" or "--lang fr-fr"
		private static string ParseLangArg(string[] args)
		{
			if (args == null)
				return null;

			for (int i = 0; i < args.Length; i++)
			{
				string a = args[i];
				if (a.StartsWith("--lang=", StringComparison.OrdinalIgnoreCase))
					return a.Substring("--lang=".Length);
				// "--lang" as the last argument has no value and is ignored; the loop keeps
				// looking and may end with null.
				if (a.Equals("--lang", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
					return args[i + 1];
			}
			return null;
		}

		private static CultureInfo TryCulture(string name)
		{
			if (string.IsNullOrWhiteSpace(name))
				return null;
			try
			{
				// Only CultureNotFoundException is caught, so a name that fails to construct moves
				// Resolve on to its next source.
				return new CultureInfo(name);
			}
			catch (CultureNotFoundException)
			{
				return null;
			}
		}
	}
}
