namespace Zalralix.Porters;

/// <summary>
/// The porter's registration: what it is called and which revision of its sources it was built from.
/// </summary>
/// <param name="Id">Identifier for the porter.</param>
/// <param name="Title">Human readable title.</param>
/// <param name="Version">The porter's version.</param>
/// <param name="SourceHash">Hash of the porter's source revision.</param>
public sealed record PorterRegistration(
    string Id,
    string Title,
    string Version,
    string SourceHash);
