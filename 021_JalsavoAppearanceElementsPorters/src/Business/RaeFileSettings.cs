/*
 * Shared constants for RAE files: the extensions, the MIME types, and the header that both porters
 * write and check.
 */
namespace Jalsavo.AppearanceElements.Porters.Business;

public static class RaeFileSettings
{
    public const string FileExtension = "rae";
    public const string FileExtensionArchive = "raa";
    public const string MimeTypeBinary = "application/vnd.jalsavo.rae+binary";
    public const string MimeTypeJson = "application/vnd.jalsavo.rae+json";

    public const byte Version = 1;

    public static readonly byte[] MagicNumber = "RAE"u8.ToArray();
    /// <summary>
    /// Four bytes: the three magic bytes followed by the version byte.
    /// </summary>
    public static readonly byte[] MagicNumberWithVersion = [.. MagicNumber, Version];
}
