/*
 * Identity contract made of an identifier, a version and a source identifier, all nullable.
 */
namespace Jalsavo.DataVault.Entities.Base;

public interface IIdentifiable
{
    string? Identifier { get; set; }
    int? Version { get; set; }
    string? SourceIdentifier { get; set; }
}
