/*
 * Defines the four marketplace content type identifiers as string constants and collects them in
 * All, in declaration order.
 */
namespace Zalralix.Services.Marketplace;

/// <summary>The marketplace content types.</summary>
public static class MarketplaceContentTypes
{
    public const string AiModel = "ai_model";
    public const string ImageRecipe = "image_recipe";
    public const string PdfTemplate = "pdf_template";
    public const string DeviceSchema = "device_schema";

    public static readonly string[] All = { AiModel, ImageRecipe, PdfTemplate, DeviceSchema };
}
