/*
 * Maps measurement metadata to a LiteDB document, giving each stored member a short BSON field
 * name and adding ObjectId views over the record id and the measurement id. The generic-dto
 * constructor passes the generic dto directly to RecordHelper.Apply together with this instance.
 * The numeric timestamps and both ObjectId properties are computed on each read and hold no state
 * of their own. ToString, PrintMembers, Equals and GetHashCode are written out over the same
 * stored members, so a new member must be added to all four.
 */
using LiteDB;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.DataVault.Entities.Business.Meta;
using Jalsavo.DataVault.Entities.Helpers;
using System.Text;

namespace Database.Lite.Entities
{
    /// <inheritdoc cref="IMeasurementMeta" />
    public record MeasurementMetaLiteDto : IdentifiableLiteDto, IMeasurementMeta
    {
        /// <summary>
        /// This holds the measurement id as a string, and MeasurementObjectId reads and writes
        /// through it.
        /// </summary>
        [BsonField("mId")]
        public string? MeasurementIdentifier { get; set; }

        [BsonField("modId")]
        public string? ModuleIdentifier { get; set; }

        /// <summary>
        /// Unlike the required Type of the component dto, this may be null, and a null value
        /// compares and hashes like any other null member.
        /// </summary>
        [BsonField("mType")]
        public MeasurementTypes? MeasurementType { get; set; }

        [BsonField("time")]
        public DateTimeOffset? Timestamp { get; set; }

        /// <summary>
        /// This is null whenever Timestamp is null; otherwise it is recomputed from Timestamp on
        /// every read, so the two never disagree.
        /// </summary>
        [BsonField("timeNum")]
        public decimal? TimestampNumeric => Timestamp?.ToNumeric();

        [BsonField("srcTime")]
        public DateTimeOffset? SourceTimestamp { get; set; }

        /// <summary>
        /// This follows SourceTimestamp in the same way that TimestampNumeric follows Timestamp.
        /// </summary>
        [BsonField("srcTimeNum")]
        public decimal? SourceTimestampNumeric => SourceTimestamp?.ToNumeric();

        [BsonField("index")]
        public int? Index { get; set; }

        [BsonField("name")]
        public string? Name { get; set; }

        [BsonField("proj")]
        public string? Project { get; set; }

        [BsonField("bat")]
        public string? Batch { get; set; }

        [BsonField("cust")]
        public string? Customer { get; set; }

        [BsonField("com")]
        public string? Comments { get; set; }

        /// <summary>
        /// Arrays compare by reference under the default comparer, so Equals treats two instances
        /// whose identical tags are held in different arrays as unequal.
        /// </summary>
        [BsonField("tag")]
        public string[]? Tags { get; set; }

        [BsonField("grpId")]
        public string? GroupIdentifier { get; set; }

        [BsonField("grpLbl")]
        public string? GroupLabel { get; set; }

        [BsonField("search")]
        public string? SearchableText { get; set; }

        /// <summary>
        /// Like Tags, this dictionary is compared and hashed by reference, not by its entries.
        /// </summary>
        [BsonField("cats")]
        public Dictionary<string, string>? CategoryAssignments { get; set; }

        /// <inheritdoc />
        public MeasurementMetaLiteDto() { }

        /// <summary>
        /// Initialises a new instance of the <see cref="MeasurementMetaLiteDto"/> class from a generic dto.
        /// </summary>
        /// <param name="genericDto">Generic dto to source values from.</param>
        public MeasurementMetaLiteDto(MeasurementMetaGenericDto genericDto)
        {
            // Unlike the component dto, no conversion step comes before Apply: the generic dto
            // itself is passed along with this instance.
            RecordHelper.Apply(this, genericDto);
        }

        /// <inheritdoc />
        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.Append("MeasurementMetaLiteDto");
            builder.Append(" { ");
            // PrintMembers in this class returns true, so a space is written before the closing
            // brace.
            if (PrintMembers(builder))
                builder.Append(' ');
            builder.Append('}');
            return builder.ToString();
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

        /// <summary>
        /// This is the same round trip over MeasurementIdentifier: setting an ObjectId stores its
        /// hex string, and reading parses that string back into an equal ObjectId.
        /// </summary>
        public ObjectId? MeasurementObjectId
        {
            get => MeasurementIdentifier != null ? new ObjectId(MeasurementIdentifier) : null;
            set => MeasurementIdentifier = value?.ToString();
        }

        #endregion
        #region Private Implementation

        /// <inheritdoc />
        protected override Type EqualityContract => typeof(MeasurementMetaLiteDto);

        /// <inheritdoc />
        protected override bool PrintMembers(StringBuilder builder)
        {
            // The separator is written only when the base printed something, so the text never
            // begins with a comma.
            if (base.PrintMembers(builder))
                builder.Append(", ");

            // The four computed members come first, then the stored members in declaration order.
            // Null values append nothing, and Tags and CategoryAssignments print their type names
            // rather than their contents.
            builder.Append(nameof(ObjectId));
            builder.Append(" = ");
            builder.Append(ObjectId);
            builder.Append(", ");
            builder.Append(nameof(MeasurementObjectId));
            builder.Append(" = ");
            builder.Append(MeasurementObjectId);
            builder.Append(", ");
            builder.Append(nameof(TimestampNumeric));
            builder.Append(" = ");
            builder.Append(TimestampNumeric);
            builder.Append(", ");
            builder.Append(nameof(SourceTimestampNumeric));
            builder.Append(" = ");
            builder.Append(SourceTimestampNumeric);
            builder.Append(", ");
            builder.Append(nameof(MeasurementIdentifier));
            builder.Append(" = ");
            builder.Append(MeasurementIdentifier);
            builder.Append(", ");
            builder.Append(nameof(ModuleIdentifier));
            builder.Append(" = ");
            builder.Append(ModuleIdentifier);
            builder.Append(", ");
            builder.Append(nameof(MeasurementType));
            builder.Append(" = ");
            builder.Append(MeasurementType);
            builder.Append(", ");
            builder.Append(nameof(Timestamp));
            builder.Append(" = ");
            builder.Append(Timestamp);
            builder.Append(", ");
            builder.Append(nameof(SourceTimestamp));
            builder.Append(" = ");
            builder.Append(SourceTimestamp);
            builder.Append(", ");
            builder.Append(nameof(Index));
            builder.Append(" = ");
            builder.Append(Index);
            builder.Append(", ");
            builder.Append(nameof(Name));
            builder.Append(" = ");
            builder.Append(Name);
            builder.Append(", ");
            builder.Append(nameof(Project));
            builder.Append(" = ");
            builder.Append(Project);
            builder.Append(", ");
            builder.Append(nameof(Batch));
            builder.Append(" = ");
            builder.Append(Batch);
            builder.Append(", ");
            builder.Append(nameof(Customer));
            builder.Append(" = ");
            builder.Append(Customer);
            builder.Append(", ");
            builder.Append(nameof(Comments));
            builder.Append(" = ");
            builder.Append(Comments);
            builder.Append(", ");
            builder.Append(nameof(Tags));
            builder.Append(" = ");
            builder.Append(Tags);
            builder.Append(", ");
            builder.Append(nameof(GroupIdentifier));
            builder.Append(" = ");
            builder.Append(GroupIdentifier);
            builder.Append(", ");
            builder.Append(nameof(GroupLabel));
            builder.Append(" = ");
            builder.Append(GroupLabel);
            builder.Append(", ");
            builder.Append(nameof(SearchableText));
            builder.Append(" = ");
            builder.Append(SearchableText);
            builder.Append(", ");
            builder.Append(nameof(CategoryAssignments));
            builder.Append(" = ");
            builder.Append(CategoryAssignments);
            return true;
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Sixteen stored members are folded in, each by multiplying the running hash by
            // -1521134295 and adding that member's hash, so reordering them changes the result.
            // Tags and CategoryAssignments contribute reference-based hashes. The computed members
            // are skipped because they follow from the stored ones.
            return (((((((((((((((base.GetHashCode() * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(MeasurementIdentifier)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(ModuleIdentifier)) * -1521134295 + EqualityComparer<MeasurementTypes?>.Default.GetHashCode(MeasurementType)) * -1521134295 + EqualityComparer<DateTimeOffset?>.Default.GetHashCode(Timestamp)) * -1521134295 + EqualityComparer<DateTimeOffset?>.Default.GetHashCode(SourceTimestamp)) * -1521134295 + EqualityComparer<int?>.Default.GetHashCode(Index)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(Name)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(Project)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(Batch)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(Customer)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(Comments)) * -1521134295 + EqualityComparer<string[]?>.Default.GetHashCode(Tags)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(GroupIdentifier)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(GroupLabel)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(SearchableText)) * -1521134295 + EqualityComparer<Dictionary<string, string>?>.Default.GetHashCode(CategoryAssignments);
        }

        /// <inheritdoc />
        public virtual bool Equals(MeasurementMetaLiteDto? other)
        {
            // This compares the same sixteen members that GetHashCode uses, so equal instances
            // hash alike. A reference match returns true at once, and other is only dereferenced
            // after base.Equals(other) has passed.
            return ReferenceEquals(this, other) || (base.Equals(other) && EqualityComparer<string?>.Default.Equals(MeasurementIdentifier, other.MeasurementIdentifier) && EqualityComparer<string?>.Default.Equals(ModuleIdentifier, other.ModuleIdentifier) && EqualityComparer<MeasurementTypes?>.Default.Equals(MeasurementType, other.MeasurementType) && EqualityComparer<DateTimeOffset?>.Default.Equals(Timestamp, other.Timestamp) && EqualityComparer<DateTimeOffset?>.Default.Equals(SourceTimestamp, other.SourceTimestamp) && EqualityComparer<int?>.Default.Equals(Index, other.Index) && EqualityComparer<string?>.Default.Equals(Name, other.Name) && EqualityComparer<string?>.Default.Equals(Project, other.Project) && EqualityComparer<string?>.Default.Equals(Batch, other.Batch) && EqualityComparer<string?>.Default.Equals(Customer, other.Customer) && EqualityComparer<string?>.Default.Equals(Comments, other.Comments) && EqualityComparer<string[]?>.Default.Equals(Tags, other.Tags) && EqualityComparer<string?>.Default.Equals(GroupIdentifier, other.GroupIdentifier) && EqualityComparer<string?>.Default.Equals(GroupLabel, other.GroupLabel) && EqualityComparer<string?>.Default.Equals(SearchableText, other.SearchableText) && EqualityComparer<Dictionary<string, string>?>.Default.Equals(CategoryAssignments, other.CategoryAssignments));
        }
        #endregion
    }
}
