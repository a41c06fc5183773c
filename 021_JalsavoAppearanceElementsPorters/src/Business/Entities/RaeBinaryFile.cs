/*
 * Envelope that is CBOR-encoded after the RAE header; it names the payload's format, version,
 * container, compression and hash, and carries the payload bytes with their size.
 */
namespace Jalsavo.AppearanceElements.Porters.Business.Entities;

public record RaeBinaryFile
{
    public required string Format { get; set; }
    public required int Version { get; set; }
    public string? Compression { get; set; }
    public string? EncryptionAlgorithm { get; set; }
    public string? HashAlgorithm { get; set; }
    public string? Hash { get; set; }
    public required string DataContainer { get; set; }
    public required int DataSize { get; set; }
    public required byte[] Data { get; set; }
}
