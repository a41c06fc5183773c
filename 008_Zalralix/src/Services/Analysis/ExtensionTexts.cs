using System.Globalization;

namespace Zalralix.Services.Analysis;

public static class ExtensionTexts
{

	/// <summary>
	/// Resolves the texts for the current UI culture: an exact match, then the same language in any country, then en-US, then whatever is there.
	/// </summary>
	public static string Localize(IReadOnlyDictionary<string, string> texts, string fallback = "")
	{
		if (texts.Count is 0)
		{
			return fallback;
		}

		CultureInfo culture = CultureInfo.CurrentUICulture;
		
		if (texts.TryGetValue(culture.Name, out string exact))
		{
			return exact;
		}

		// Matches on the key's language part only, so with culture "de-AT" a key "de-DE" or "de"
		// qualifies; the first such entry in dictionary order wins.
		KeyValuePair<string, string> sameLanguage = texts.FirstOrDefault( pair => pair.Key.Split('-')[0].Equals( culture.TwoLetterISOLanguageName, StringComparison.OrdinalIgnoreCase));

		// A null value for a found key also falls through to en-US and then the first value.
		return sameLanguage.Value
				?? ( texts.TryGetValue( "en-US", out string english) ? english : texts.Values.First());
	}
}
