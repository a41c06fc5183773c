/*
 * Represents one selectable wavelength band, a TopographyBand paired with a cutoff in millimetres,
 * and the full catalogue of choices behind the "bands" extension setting. Setting builds that
 * choice setting: its options are the Value strings of All with English and German labels, and its
 * default array holds only Original. Of reads the stored array back onto All, and Parse maps a
 * single Value string. Value is therefore the persisted key, so changing its format or the cutoff
 * list stops saved selections from matching.
 */
using Zalralix.Analysis;
using System.Text.Json.Nodes;

namespace Zalralix.Services.Gloss;

/// <summary>
/// Record equality compares Band and CutoffMm, so the cutoffs of Original (2.5) and Fine (0.5)
/// count for equality even though Value and IdSegment ignore them.
/// </summary>
public sealed record TopographyBandChoice(TopographyBand Band, double CutoffMm)
{
    /// <summary>
    /// Because All begins with this instance, Parse("Original") returns it.
    /// </summary>
    public static readonly TopographyBandChoice Original = new(TopographyBand.Original, 2.5);
    // Original (no filter) first, then each band at every named cutoff, then Fine.
    public static IReadOnlyList<TopographyBandChoice> All { get; } = new[] { Original }
        .Concat(new[] { TopographyBand.Waviness, TopographyBand.Roughness, TopographyBand.Base }
            .SelectMany(band => HeightmapTopographyMath.CutoffOptionsMm.Select(cutoff => new TopographyBandChoice(band, cutoff))))
        .Concat(new[] { new TopographyBandChoice(TopographyBand.Fine, .5) }).ToList();

    // Original and Fine carry no cutoff; the three filtered bands always do.
    public bool HasCutoff => Band is TopographyBand.Roughness or TopographyBand.Waviness or TopographyBand.Base;
    // Setting enumeration id ("Original"/"Base:8"/"Roughness:2.5"/"Waviness:0.8"/"Fine").
    public string Value => HasCutoff ? $"{Band}:{CutoffMm.ToString(System.Globalization.CultureInfo.InvariantCulture)}" : Band.ToString();
    // Property-name suffix: null for Original, "F" for Fine, otherwise the band's initial and the cutoff in tenths
    // of a millimetre (Base 8 -> B80, Roughness 2.50 -> R25, Waviness 0.80 -> W8).
    public string? IdSegment => Band == TopographyBand.Original ? null
        : Band == TopographyBand.Fine ? "F"
        : $"{Band.ToString()[0]}{(int)Math.Round(CutoffMm * 10)}";
    /// <summary>
    /// Invariant formatting keeps a dot separator, as in "Roughness λc 2.5 mm"; the Fine label
    /// prints a fixed 0.5, not CutoffMm.
    /// </summary>
    public string Label => Band == TopographyBand.Original ? "Original"
        : Band == TopographyBand.Fine ? "Fine (λ < " + .5.ToString(System.Globalization.CultureInfo.InvariantCulture) + " mm)"
        : $"{Band} λc {CutoffMm.ToString(System.Globalization.CultureInfo.InvariantCulture)} mm";
    public string GermanLabel
    {
        get
        {
            // German formatting uses a comma, so 2.5 becomes "Rauheit λc 2,5 mm"; the discard arm
            // serves Base.
            var culture = System.Globalization.CultureInfo.GetCultureInfo("de-DE");
            return Band switch
            {
                TopographyBand.Original => "Original",
                TopographyBand.Fine => "Fein (λ < " + .5.ToString(culture) + " mm)",
                TopographyBand.Roughness => "Rauheit λc " + CutoffMm.ToString(culture) + " mm",
                TopographyBand.Waviness => "Welligkeit λc " + CutoffMm.ToString(culture) + " mm",
                _ => "Basis λc " + CutoffMm.ToString(culture) + " mm"
            };
        }
    }

    /// <summary>
    /// The match is exact and ordinal, so null, a different casing or "Roughness:2.50" yields null.
    /// </summary>
    public static TopographyBandChoice? Parse(string? value) => All.FirstOrDefault(choice => choice.Value == value);

    // The "Wavelength bands" setting's selected choices, in All's order (Original first).
    public static IReadOnlyList<TopographyBandChoice> Of(ExtensionSetting setting, ExtensionConfiguration configuration)
    {
        // The stored value is expected to be a JSON array of strings. Unknown entries are dropped
        // and duplicates collapse, and the result follows the order of All, not the stored order.
        var chosen = setting.Value(configuration).AsArray().Select(item => item!.GetValue<string>()).ToHashSet(StringComparer.Ordinal);
        return All.Where(choice => chosen.Contains(choice.Value)).ToList();
    }

    /// <summary>
    /// Options carry labels only for en-US and de-DE, while the setting name and description cover
    /// all thirteen cultures. The default selects only Original.
    /// </summary>
    public static ExtensionSetting Setting(string key = "bands") => new(key, new Dictionary<string, string>
    {
        ["en-US"] = "Wavelength bands", ["de-DE"] = "Wellenlängenbänder",
        ["fr-FR"] = "Bandes de longueurs d'onde", ["nl-NL"] = "Golflengtebanden",
        ["cs-CZ"] = "Pásma vlnových délek", ["es-ES"] = "Bandas de longitud de onda",
        ["it-IT"] = "Bande di lunghezze d'onda", ["pl-PL"] = "Pasma długości fal",
        ["pt-BR"] = "Bandas de comprimento de onda", ["tr-TR"] = "Dalga boyu bantları",
        ["ko-KR"] = "파장 대역", ["ja-JP"] = "波長帯域", ["zh-CN"] = "波长带"
    }, ExtensionSettingKind.Choice, new JsonArray(Original.Value), All.Select(choice => new ExtensionSettingOption(
        choice.Value, new Dictionary<string, string> { ["en-US"] = choice.Label, ["de-DE"] = choice.GermanLabel })).ToList(),
        new Dictionary<string, string>
        {
            ["en-US"] = "Each band gets its own columns, filtered as in the Texture tab.",
            ["de-DE"] = "Jedes Band bekommt eigene Spalten, gefiltert wie im Texture-Tab.",
            ["fr-FR"] = "Chaque bande reçoit ses propres colonnes, filtrées comme dans l'onglet Texture.",
            ["nl-NL"] = "Elke band krijgt eigen kolommen, gefilterd zoals op het tabblad Textuur.",
            ["cs-CZ"] = "Každé pásmo dostane vlastní sloupce, filtrované jako na kartě Textura.",
            ["es-ES"] = "Cada banda recibe sus propias columnas, filtradas como en la pestaña Textura.",
            ["it-IT"] = "Ogni banda riceve colonne proprie, filtrate come nella scheda Texture.",
            ["pl-PL"] = "Każde pasmo otrzymuje własne kolumny, filtrowane jak na karcie Tekstura.",
            ["pt-BR"] = "Cada banda recebe suas próprias colunas, filtradas como na guia Textura.",
            ["tr-TR"] = "Her bant, Doku sekmesindeki gibi filtrelenmiş kendi sütunlarını alır.",
            ["ko-KR"] = "각 대역은 텍스처 탭과 같이 필터링되어 자체 열을 갖습니다.",
            ["ja-JP"] = "各帯域には専用の列が作成され、[テクスチャ] タブと同様にフィルター処理されます。",
            ["zh-CN"] = "每个波长带都有各自的列，滤波方式与“纹理”选项卡相同。"
        });
}
