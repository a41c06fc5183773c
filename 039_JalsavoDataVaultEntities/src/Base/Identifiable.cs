/*
 * Abstract record base that holds the three identity properties for entities implementing
 * IIdentifiable.
 */
using Newtonsoft.Json;

namespace Jalsavo.DataVault.Entities.Base;

public abstract record Identifiable : IIdentifiable
{
    public string? Identifier { get; set; }

    public int? Version { get; set; }

    public string? SourceIdentifier { get; set; }

    /// <summary>
    /// Explicit copy constructor used by with-expressions and derived records; it copies all three
    /// identity values.
    /// </summary>
    protected Identifiable(Identifiable original)
    {
        Identifier = original.Identifier;
        Version = original.Version;
        SourceIdentifier = original.SourceIdentifier;
    }

    protected Identifiable()
    {
    }
}
