/*
 * Writes byte-array action results directly to the response body when the negotiated content type
 * is PNG, JPEG, BMP or octet-stream. Any other result type is left to other formatters.
 */
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.Net.Http.Headers;

namespace Jalsavo.ElementsHub.Business.OutputFormatters;

public class ImageOutputFormatter : OutputFormatter
{
    public ImageOutputFormatter()
    {
        SupportedMediaTypes.Add(MediaTypeHeaderValue.Parse("image/png"));
        SupportedMediaTypes.Add(MediaTypeHeaderValue.Parse("image/jpeg"));
        SupportedMediaTypes.Add(MediaTypeHeaderValue.Parse("image/bmp"));
        SupportedMediaTypes.Add(MediaTypeHeaderValue.Parse("application/octet-stream"));
    }

    protected override bool CanWriteType(Type? type)
    {
        return typeof(byte[]).IsAssignableFrom(type);
    }

    public override async Task WriteResponseBodyAsync(OutputFormatterWriteContext context)
    {
        var response = context.HttpContext.Response;
        // If the object is not a byte array, nothing is written and the response body stays empty.
        if (context.Object is byte[] imageBytes)
            await response.Body.WriteAsync(imageBytes, 0, imageBytes.Length);
    }
}
