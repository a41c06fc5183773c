/*
 * Maps a measurement component to a LiteDB document, with each stored member under a short BSON
 * field name and child components nested as a list of the same type. The generic-dto constructor
 * converts through LiteDtoConverters and then hands the result to RecordHelper.Apply for this
 * instance. The protected copy constructor serves record copies. ObjectId and the two numeric
 * timestamps are computed from other members and hold no state. ToString, PrintMembers, Equals and
 * GetHashCode are written out over the same stored members, so a new member must be added to all
 * four.
 */
using Database.Lite.Converters;
using LiteDB;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.DataVault.Entities.Helpers;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace Database.Lite.Entities
{
    /// <inheritdoc cref="IMeasurementComponentDto{T}" />
    public record MeasurementComponentLiteDto : IdentifiableLiteDto, IMeasurementComponentDto<MeasurementComponentLiteDto>
    {
        /// <summary>
        /// Because Type is required, every construction except the copy constructor must set it in
        /// an object initializer, including calls to the generic-dto constructor.
        /// </summary>
        [BsonField("type")]
        public required MeasurementTypes Type { get; set; }

        [BsonField("name")]
        public string? Name { get; set; }

        [BsonField("time")]
        public DateTimeOffset? Timestamp { get; set; }

        /// <summary>
        /// This is recomputed from Timestamp on every read, so the two cannot disagree, and it is
        /// null exactly when Timestamp is null.
        /// </summary>
        [BsonField("timeNum")]
        public decimal? TimestampNumeric => Timestamp?.ToNumeric();

        [BsonField("srcTime")]
        public DateTimeOffset? SourceTimestamp { get; set; }

        [BsonField("srcTimeNum")]
        public decimal? SourceTimestampNumeric => SourceTimestamp?.ToNumeric();

        [BsonField("data")]
        public IMeasurementData? Data { get; set; }

        [BsonField("meta")]
        public IMetadata<MeasurementComponentLiteDto>? Metadata { get; set; }

        [BsonField("src")]
        public IMeasurementSource? Source { get; set; }

        [BsonField("comp")]
        public List<MeasurementComponentLiteDto>? Components { get; set; }

        [BsonField("srcSig")]
        public string? SourceSignature { get; set; }

        [BsonField("sig")]
        public string? Signature { get; set; }

        /// <inheritdoc />
        public MeasurementComponentLiteDto() { }

        /// <summary>
        /// Initialises a new instance of the <see cref="MeasurementComponentLiteDto"/> class from a generic dto.
        /// </summary>
        /// <param name="genericDto">Generic dto to source values from.</param>
        public MeasurementComponentLiteDto(MeasurementComponentGenericDto genericDto)
        {
            // The generic dto is converted to a lite dto first, and only that converted instance
            // is passed to RecordHelper.Apply along with this object.
            var dto = LiteDtoConverters.ToLiteDto(genericDto);

            RecordHelper.Apply(this, dto);
        }

        /// <inheritdoc />
        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.Append("MeasurementComponentLiteDto");
            builder.Append(" { ");
            // PrintMembers in this class returns true, so a space is written before the closing
            // brace.
            if (PrintMembers(builder))
                builder.Append(' ');
            builder.Append('}');
            return builder.ToString();
        }

        /// <inheritdoc />
        [SetsRequiredMembers]
        protected MeasurementComponentLiteDto(MeasurementComponentLiteDto original) : base(original)
        {
            // Each assignment copies the value or reference as is, so a copy shares its Components
            // list and its Data, Metadata and Source objects with the original, and a change to
            // one is visible through both.
            Type = original.Type;
            Name = original.Name;
            Timestamp = original.Timestamp;
            SourceTimestamp = original.SourceTimestamp;
            Data = original.Data;
            Metadata = original.Metadata;
            Source = original.Source;
            Components = original.Components;
            SourceSignature = original.SourceSignature;
            Signature = original.Signature;
        }
        #region BSON Mappings

        /// <summary>
        /// A null Identifier reads as null. Otherwise the string is parsed into a fresh ObjectId on
        /// each read, and setting stores the ObjectId's string form.
        /// </summary>
        public ObjectId? ObjectId
        {
            get => Identifier != null ? new ObjectId(Identifier) : null;
            set => Identifier = value?.ToString();
        }

        #endregion
        #region Private Implementation

        /// <inheritdoc />
        protected override Type EqualityContract => typeof(MeasurementComponentLiteDto);

        /// <inheritdoc />
        protected override bool PrintMembers(StringBuilder builder)
        {
            // The separator is added only when the base reports having written something, so the
            // text never starts with a comma.
            if (base.PrintMembers(builder))
                builder.Append(", ");

            // The computed members are printed first. Append(object) uses each value's ToString,
            // so null values print as nothing and Components prints its list type name rather than
            // its children.
            builder.Append(nameof(ObjectId));
            builder.Append(" = ");
            builder.Append(ObjectId);
            builder.Append(", ");
            builder.Append(nameof(TimestampNumeric));
            builder.Append(" = ");
            builder.Append(TimestampNumeric);
            builder.Append(", ");
            builder.Append(nameof(SourceTimestampNumeric));
            builder.Append(" = ");
            builder.Append(SourceTimestampNumeric);
            builder.Append(", ");
            builder.Append(nameof(Type));
            builder.Append(" = ");
            builder.Append(Type);
            builder.Append(", ");
            builder.Append(nameof(Name));
            builder.Append(" = ");
            builder.Append(Name);
            builder.Append(", ");
            builder.Append(nameof(Timestamp));
            builder.Append(" = ");
            builder.Append(Timestamp);
            builder.Append(", ");
            builder.Append(nameof(SourceTimestamp));
            builder.Append(" = ");
            builder.Append(SourceTimestamp);
            builder.Append(", ");
            builder.Append(nameof(Data));
            builder.Append(" = ");
            builder.Append(Data);
            builder.Append(", ");
            builder.Append(nameof(Metadata));
            builder.Append(" = ");
            builder.Append(Metadata);
            builder.Append(", ");
            builder.Append(nameof(Source));
            builder.Append(" = ");
            builder.Append(Source);
            builder.Append(", ");
            builder.Append(nameof(Components));
            builder.Append(" = ");
            builder.Append(Components);
            builder.Append(", ");
            builder.Append(nameof(SourceSignature));
            builder.Append(" = ");
            builder.Append(SourceSignature);
            builder.Append(", ");
            builder.Append(nameof(Signature));
            builder.Append(" = ");
            builder.Append(Signature);
            return true;
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Each step multiplies the running hash by -1521134295 and adds the next member's
            // hash, so member order matters: with base hash h and Type hash t, the first step
            // gives h * -1521134295 + t. The computed members are skipped because they follow from
            // stored ones.
            return (((((((((base.GetHashCode() * -1521134295 + EqualityComparer<MeasurementTypes>.Default.GetHashCode(Type)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(Name)) * -1521134295 + EqualityComparer<DateTimeOffset?>.Default.GetHashCode(Timestamp)) * -1521134295 + EqualityComparer<DateTimeOffset?>.Default.GetHashCode(SourceTimestamp)) * -1521134295 + EqualityComparer<IMeasurementData?>.Default.GetHashCode(Data)) * -1521134295 + EqualityComparer<IMetadata<MeasurementComponentLiteDto>?>.Default.GetHashCode(Metadata)) * -1521134295 + EqualityComparer<IMeasurementSource?>.Default.GetHashCode(Source)) * -1521134295 + EqualityComparer<List<MeasurementComponentLiteDto>?>.Default.GetHashCode(Components)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(SourceSignature)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(Signature);
        }

        /// <inheritdoc />
        public virtual bool Equals(MeasurementComponentLiteDto? other)
        {
            // This compares the same members that GetHashCode uses. other is only dereferenced
            // after base.Equals(other) succeeds. Components uses the list's default comparer,
            // which is reference equality, so equal children held in separate lists make two
            // components unequal.
            return ReferenceEquals(this, other) || (base.Equals(other) && EqualityComparer<MeasurementTypes>.Default.Equals(Type, other.Type) && EqualityComparer<string?>.Default.Equals(Name, other.Name) && EqualityComparer<DateTimeOffset?>.Default.Equals(Timestamp, other.Timestamp) && EqualityComparer<DateTimeOffset?>.Default.Equals(SourceTimestamp, other.SourceTimestamp) && EqualityComparer<IMeasurementData?>.Default.Equals(Data, other.Data) && EqualityComparer<IMetadata<MeasurementComponentLiteDto>?>.Default.Equals(Metadata, other.Metadata) && EqualityComparer<IMeasurementSource?>.Default.Equals(Source, other.Source) && EqualityComparer<List<MeasurementComponentLiteDto>?>.Default.Equals(Components, other.Components) && EqualityComparer<string?>.Default.Equals(SourceSignature, other.SourceSignature) && EqualityComparer<string?>.Default.Equals(Signature, other.Signature));
        }
        #endregion
    }
}
