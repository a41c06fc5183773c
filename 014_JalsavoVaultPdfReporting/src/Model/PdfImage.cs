/*
 * Immutable image with a title, raw bytes and MIME type for embedding.
 */
namespace Jalsavo.Vault.PdfReporting.Model;

public record PdfImage(string Title, byte[] Data, string MimeType);
