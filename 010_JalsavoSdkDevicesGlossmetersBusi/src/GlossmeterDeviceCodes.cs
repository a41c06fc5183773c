namespace Jalsavo.Sdk.Devices.Glossmeters.Business;

/// <summary>Glossmeter model codes parsed from the advertising name.</summary>
public static class GlossmeterDeviceCodes
{
    public const string Iq = "IQ";
    public const string Flex = "FX";
    public const string NovoGloss = "NG";
    public const string Detailometer = "DO";
    public const string NovoShadeDuo = "DU";

    /// <summary>Resolves the human-readable model name from a 2-letter code (falls back to the generic name).</summary>
    public static string ResolveName(string code) => code switch
    {
        Iq => "Jalsavo IQ",
        Flex => "Jalsavo IQ Flex",
        NovoGloss => "Novo-Gloss",
        Detailometer => "Detailometer",
        NovoShadeDuo => "Novo-Shade Duo",
        _ => "Jalsavo Glossmeter",
    };

    /// <summary>Parses the 2-letter code from the advertising name (the part before the hyphen), falling back to <see cref="Iq"/>.</summary>
    public static string ParseDeviceCode(string? advertisingName)
    {
        // Empty or whitespace names default to IQ.
        if (string.IsNullOrWhiteSpace(advertisingName))
        {
            return Iq;
        }

        var parts = advertisingName.Split('-');
        // A name without a hyphen is treated as IQ even if it starts with a known code.
        if (parts.Length < 2)
        {
            return Iq;
        }

        // Matching is case-sensitive; an unknown prefix such as "XY-1" also maps to IQ.
        return parts[0] switch
        {
            Detailometer => Detailometer,
            NovoShadeDuo => NovoShadeDuo,
            NovoGloss => NovoGloss,
            Flex => Flex,
            _ => Iq,
        };
    }
}
