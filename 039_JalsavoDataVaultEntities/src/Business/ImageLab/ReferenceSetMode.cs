namespace Jalsavo.DataVault.Entities.Business.ImageLab;

/// <summary>
/// How a reference set is used to judge new images against its members.
/// </summary>
public enum ReferenceSetMode
{
    /// <summary>Judged against its labels by identifier.</summary>
    Categorical = 0x00,

    /// <summary>Judged by position against quantity boundaries.</summary>
    Ordinal = 0x01
}
