namespace Zalralix.Helpers;

/// <summary>The MIME type of image bytes from their first bytes, and the bytes as a data URI.</summary>
public static class ImageMime
{
    public static string Sniff(byte[]? bytes) => bytes switch
    {
        [0x89, 0x50, 0x4E, 0x47, ..] => "image/png",
        [0xFF, 0xD8, 0xFF, ..] => "image/jpeg",
        [0x47, 0x49, 0x46, 0x38, ..] => "image/gif",
        [0x42, 0x4D, ..] => "image/bmp",
        [0x49, 0x49, 0x2A, 0x00, ..] or [0x4D, 0x4D, 0x00, 0x2A, ..] => "image/tiff",
        [0x52, 0x49, 0x46, 0x46, _, _, _, _, 0x57, 0x45, 0x42, 0x50, ..] => "image/webp",
        _ => "application/octet-stream"
    };

    public static string DataUri(byte[]? bytes) =>
        bytes is null or { Length: 0 } ? "" : $"data:{Sniff(bytes)};base64,{Convert.ToBase64String(bytes)}";
}
