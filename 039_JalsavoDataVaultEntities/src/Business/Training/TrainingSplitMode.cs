namespace Jalsavo.DataVault.Entities.Business.Training;

/// <summary>
/// How the record is divided into training and evaluation sets.
/// </summary>
public enum TrainingSplitMode
{
    /// <summary>The record decides by a seeded percentage draw.</summary>
    Automatic = 0x00,

    /// <summary>Membership is taken from the persisted per measurement assignment.</summary>
    Manual = 0x01,

    /// <summary>Names the training services use for the persisted assignment.</summary>
    Designated = Manual,
    Fixed = Manual
}
