namespace Zalralix.Porters;

/// <summary>
/// A photo a porter is contributing. <see cref="Load"/> loads the bytes on demand.
/// </summary>
public sealed record PorterJobPhoto(String Id, String MimeType, Func<Byte[]> Load);
