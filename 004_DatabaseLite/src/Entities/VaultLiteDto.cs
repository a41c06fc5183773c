/*
 * Stores a vault's owner and name as a LiteDB record that also serves as an IVault. Owner and Name
 * live in plain backing fields. The record's ToString, PrintMembers, hash, equality and copy
 * constructor are all written out by hand over those fields.
 */
#region Imports

using Newtonsoft.Json;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using LiteDB;
using Jalsavo.DataVault.Entities.Helpers;

#endregion

namespace Database.Lite.Entities;

/// <summary>
/// Lightweight vault metadata.
/// </summary>
public record VaultLiteDto : IdentifiableLiteDto, Jalsavo.DataVault.Entities.Business.Vaults.IVault
{
    #region Private Fields

    // Backing fields required because 'record' and 'required' are not fully supported by LiteDB
    // @formatter:off
    private string _owner;
    private string _name;
    // @formatter:on

    #endregion

    #region Public Properties

    // IVault contract
    public LiteDB.ObjectId ObjectId
    {
        // Unlike the other DTOs, a missing Identifier yields a null ObjectId here, and a null
        // ObjectId clears Identifier.
        get => Identifier is not null ? new LiteDB.ObjectId(Identifier) : null;
        set => this.Identifier = value?.ToString();
    }

    /// <summary>
    /// Because Owner is required, it must be set in an object initializer whenever either public
    /// constructor is called with new.
    /// </summary>
    [BsonField("owner")]
    public required string Owner
    {
        get => _owner;
        set => _owner = value;
    }

    [BsonField("name")]
    public string Name
    {
        get => _name;
        set => _name = value;
    }

    #endregion

    #region @structor

    public VaultLiteDto() { }

    public VaultLiteDto(Jalsavo.DataVault.Entities.Business.Vaults.VaultGenericDto genericDto)
    {
        RecordHelper.Apply(this, genericDto);
    }

    #endregion

    #region ToString & Equals

    public override string ToString()
    {
        var sb = new StringBuilder();

        sb.Append(nameof(VaultLiteDto));
        sb.Append(" { ");
        if (PrintMembers(sb))
            sb.Append(' ');
        sb.Append('}');

        return sb.ToString();
    }

    /// <summary>
    /// Prints the base members first and adds ", " only when the base printed something. It always
    /// returns true, so ToString puts a space before the closing brace, as in "VaultLiteDto { ...,
    /// Owner = a, Name = b }".
    /// </summary>
    protected override bool PrintMembers(StringBuilder builder)
    {
        if (base.PrintMembers(builder))
            builder.Append(", ");
        builder.Append("ObjectId = ");
        builder.Append(ObjectId);
        builder.Append(", Owner = ");
        builder.Append(Owner);
        builder.Append(", Name = ");
        builder.Append(Name);
        return true;
    }

    /// <summary>
    /// Combines the base hash with _owner and _name. ObjectId plays no part here or in Equals.
    /// </summary>
    public override int GetHashCode() => (base.GetHashCode() * -1521134295 + EqualityComparer<string>.Default.GetHashCode(_owner)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(_name);

    public virtual bool Equals(VaultLiteDto other) => ReferenceEquals(this, other) || (base.Equals(other) && EqualityComparer<string>.Default.Equals(_owner, other._owner) && EqualityComparer<string>.Default.Equals(_name, other._name));

    /// <summary>
    /// Used by with-expressions. SetsRequiredMembers marks Owner as set here, so copies need no
    /// initializer.
    /// </summary>
    [SetsRequiredMembers]
    protected VaultLiteDto(VaultLiteDto original) : base(original)
    {
        _owner = original._owner;
        _name = original._name;
    }

    #endregion
}
