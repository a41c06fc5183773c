namespace Zalralix.Services;

/// <summary>One file extension, the format it opens as, and whether it is associated with the application.</summary>
public sealed record FileAssociation( string Extension, string Format, bool IsAssociated, bool IsDefault );
