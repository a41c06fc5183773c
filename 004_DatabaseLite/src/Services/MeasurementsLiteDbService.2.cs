using Database.Lite.Converters;
using Database.Lite.Entities;
using LiteDB;
using LiteDB.Async;
using Jalsavo.DataVault.Entities.Base;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Jalsavo.DataVault.Entities.Business.Meta;
using Jalsavo.DataVault.Entities.Business.Tuples;
using Jalsavo.DataVault.Entities.Converters;
using Jalsavo.DataVault.Entities.Helpers;
using Jalsavo.Vault.Database;
using System.Text.RegularExpressions;

namespace Database.Lite.Services
{
    public partial class MeasurementsLiteDbService : IMeasurementsDbService
    {
        public async Task<MeasurementComponentMetaTuple> AddMeasurement(
            string vaultId,
            MeasurementComponent measurementComponent,
            MeasurementMeta? measurementMeta = null)
        {
            var measurements = await GetMeasurementsCollection(vaultId);
            var measurementsMeta = await GetMeasurementsMetaCollection(vaultId);

            // Files are stored before the component is inserted. StoreFiles clears the byte arrays
            // on the DTO, so the stored document keeps identifiers but no raw file content.
            var measurementGenericDto = measurementComponent.ToGenericDto();
            await StoreFiles(vaultId, measurementGenericDto);

            var measurementLiteDto = new MeasurementComponentLiteDto(measurementGenericDto)
            {
                Type = measurementGenericDto.Type,
                Timestamp = DateTimeOffset.UtcNow,
            };
            measurementLiteDto.ObjectId = (ObjectId)await measurements.InsertAsync(measurementLiteDto);

            // Meta
            var measurementEntity = measurementLiteDto.ToGenericDto().ToEntity();
            // When no meta is given, a new one is created. Type, timestamps and source fields are
            // always overwritten from the stored component, so values passed in for them are
            // ignored.
            var measurementMetaToInsert = measurementMeta ?? new MeasurementMeta() { MeasurementIdentifier = null };
            measurementMetaToInsert.MeasurementType = measurementEntity.Type;
            measurementMetaToInsert.Timestamp = measurementEntity.Timestamp;
            measurementMetaToInsert.SourceIdentifier = measurementEntity.SourceIdentifier;
            measurementMetaToInsert.SourceTimestamp = measurementEntity.SourceTimestamp;
            // Tags are lowercased and stripped of characters matched by TagAlienCharactersRegex; a
            // null Tags array stays null.
            measurementMetaToInsert.Tags = measurementMetaToInsert.Tags?.Select(tag => TagAlienCharactersRegex().Replace(tag.ToLower(), string.Empty)).ToArray();
            var measurementMetaToInsertGeneric = measurementMetaToInsert.ToGenericDto();
            // The meta is linked to the component by the identifier of the inserted component.
            var measurementMetaToInsertLite = new MeasurementMetaLiteDto(measurementMetaToInsertGeneric)
            {
                MeasurementIdentifier = measurementLiteDto.Identifier,
            };
            measurementMetaToInsertLite.ObjectId = (ObjectId)await measurementsMeta.InsertAsync(measurementMetaToInsertLite);
            // Copies the ObjectId assigned by the database back into the generic DTO that is
            // returned.
            measurementMetaToInsertGeneric.Apply(measurementMetaToInsertLite);

            return new MeasurementComponentMetaTuple()
            {
                Meta = measurementMetaToInsertGeneric.ToEntity(),
                Component = measurementEntity,
            };
        }

        private async Task<List<string>> StoreFiles(string vaultId, MeasurementComponentGenericDto dto)
        {
            List<string> fileIdentifiers = new List<string>();
                
            // Every rho file and additional file is stored without a name check; only the axis lot
            // file is skipped when its name is blank.
            if (dto is RhoTraceComponentGenericDto rho)
            {
                fileIdentifiers.Add(await iy.StoreFile(vaultId, rho.FileName, rho.File));
                fileIdentifiers.Add(await iy.StoreFile(vaultId, rho.RBFFileName, rho.RBFFile));
                fileIdentifiers.Add(await iy.StoreFile(vaultId, rho.BMEFileName, rho.BMEFile));
                foreach (var file in rho.AdditionalFiles)
                {
                    fileIdentifiers.Add(await iy.StoreFile(vaultId, file.FileName, file.File));
                }

                rho.File = null;
                rho.RBFFile = null;
                rho.BMEFile = null;

                return fileIdentifiers;
            }

            if (dto is AxisOptionComponentGenericDto)
            {
                var axis = (AxisOptionComponentGenericDto)dto;

                if (!string.IsNullOrWhiteSpace(axis.RelatedLotFileName))
                {
                    fileIdentifiers.Add(await iy.StoreFile(vaultId, axis.RelatedLotFileName, axis.RelatedLotFile));
                }

                axis.RelatedLotFile = null;
                return fileIdentifiers;
            }

            return fileIdentifiers;
        }

        public async Task<byte[]?> LoadFile(string vaultId, string fileIdentifier)
        {
            return await iy.LoadFile(vaultId, fileIdentifier);
        }

        private async Task LoadFiles(string vaultId, MeasurementComponentLiteDto dto)
        {
            if (dto is RhoTraceComponentLiteDto)
            {
                var rho = (RhoTraceComponentLiteDto)dto;
                // Loading replaces the byte fields in place on the given DTO.
                rho.File = await LoadFile(vaultId, rho.FileIdentifier);
                rho.RBFFile = await LoadFile(vaultId, rho.RBFFileIdentifier);
                rho.BMEFile = await LoadFile(vaultId, rho.BMEFileIdentifier);

                foreach (var file in rho.AdditionalFiles)
                {
                    file.File = await LoadFile(vaultId, file.FileIdentifier);
                }

                return;
            }

            if (dto is AxisOptionComponentLiteDto)
            {
                var axis = (AxisOptionComponentLiteDto)dto;

                axis.RelatedLotFile = await LoadFile(vaultId, axis.RelatedLotFileIdentifier);

                return;
            }
        }

        // Deletes the on-disk blobs for candidate file ids that are no longer referenced by ANY remaining
        // component in the vault (a file may be shared). Scans the components in pages.
        private async Task PurgeUnreferencedFiles(string vaultId, HashSet<string?> candidates)
        {
            if (candidates.Count == 0)
            {
                return;
            }

            var componentsCollection = GetMeasurementsCollectionAsBson(vaultId);
            var stillReferenced = new HashSet<string?>();
            const int pageSize = 256;
            var offset = 0;

            // Scanning stops early once every candidate has been seen in some component, since
            // nothing more can change the outcome.
            while (stillReferenced.Count < candidates.Count)
            {
                // Offset paging assumes the collection does not change during the scan; an insert
                // or delete meanwhile can shift rows across page borders.
                var page = await componentsCollection.Query().Offset(offset).Limit(pageSize).ToListAsync();
                if (page.Count == 0)
                {
                    break;
                }

                foreach (var document in page)
                {
                    var referencedIds = new HashSet<string?>();
                    CollectComponentFileIds(document, referencedIds);
                    // Only candidate ids are kept, so stillReferenced can never hold more entries
                    // than candidates and the loop condition is a correct early exit.
                    stillReferenced.UnionWith(referencedIds.Where(candidates.Contains));
                }

                offset += pageSize;
            }

            // A candidate is deleted only when no scanned component refers to it; a null candidate
            // is passed to DeleteFile like any other.
            foreach (var fileIdentifier in candidates)
            {
                if (!stillReferenced.Contains(fileIdentifier))
                {
                    await iy.DeleteFile(vaultId, fileIdentifier);
                }
            }
        }

        public async Task<MeasurementMeta?> GetMeasurementMeta(string vaultId, string measurementId)
        {
            var collection = await GetMeasurementsMetaCollection(vaultId);
            var metaLiteDto = await collection.FindOneAsync(predicate => predicate.MeasurementIdentifier == measurementId);
            if (metaLiteDto == null)
            {
                return null;
            }

            var meta = new MeasurementMetaGenericDto()
            {
                MeasurementIdentifier = metaLiteDto.MeasurementIdentifier,
            };
            meta.Apply(metaLiteDto);

            return meta.ToEntity();
        }

        public async Task<MeasurementMeta?> GetMeasurementMetaBySourceIdentifier(string vaultId, string sourceIdentifier)
        {
            var collection = await GetMeasurementsMetaCollection(vaultId);
            var metaLiteDto = await collection.FindOneAsync(predicate => predicate.SourceIdentifier == sourceIdentifier);
            if (metaLiteDto == null)
            {
                return null;
            }

            var meta = new MeasurementMetaGenericDto
            {
                MeasurementIdentifier = metaLiteDto.MeasurementIdentifier,
            };
            meta.Apply(metaLiteDto);
            return meta.ToEntity();
        }

        public async Task<IEnumerable<MeasurementBundle>> GetMeasurementBundles(string vaultId)
        {
            var collection = await GetMeasurementBundlesCollection(vaultId);
            // The newest LastAccessed comes first.
            var bundles = await collection.Query().OrderByDescending(element => element.LastAccessed).ToListAsync();

            return bundles?.Select(dto => dto.ToEntity()) ?? Array.Empty<MeasurementBundle>();
        }

        public async Task<MeasurementBundle?> GetMeasurementBundle(string vaultId, string id)
        {
            // A malformed id returns null rather than throwing from the ObjectId constructor.
            if (!IsObjectId(id))
            {
                return null;
            }

            var collection = await GetMeasurementBundlesCollection(vaultId);
            var dto = await collection.FindByIdAsync(new ObjectId(id));

            return dto?.ToEntity();
        }

        public Task<bool> DeleteMeasurementBundle(string vaultId, string id) =>
            DeleteMeasurementBundle(vaultId, id, progress: null);

        public async Task<bool> DeleteMeasurementBundle(string vaultId, string id, IProgress<(int Done, int Total)>? progress)
        {
            var measurementIds = await GetCompactMeasurementIds(vaultId, id);
            progress?.Report((0, measurementIds.Count));
            // Progress is reported every DeleteProgressStep deletions and once more at the end;
            // for example with a step of 10 and 25 ids, it reports 0, 10, 20 and 25.
            for (var index = 0; index < measurementIds.Count; index++)
            {
                await DeleteMeasurement(vaultId, measurementIds[index]);
                if ((index + 1) % DeleteProgressStep == 0 || index + 1 == measurementIds.Count)
                {
                    progress?.Report((index + 1, measurementIds.Count));
                }
            }

            // The compact rows and the bundle record are removed only after the per-measurement
            // deletes have finished.
            await DeleteCompactMeasurementsByBundle(vaultId, id);

            var collection = await GetMeasurementBundlesCollection(vaultId);
            var result = await collection.DeleteAsync(new ObjectId(id));

            return result;
        }

        public async Task UpdateMeasurementBundle(string vaultId, MeasurementBundle bundle)
        {
            var collection = await GetMeasurementBundlesCollection(vaultId);
            var dto = bundle.ToLiteDto();
            await collection.UpdateAsync(dto);
        }

        public async Task AddMeasurementBundle(string vaultId, MeasurementBundle bundle)
        {
            var collection = await GetMeasurementBundlesCollection(vaultId);
            var dto = bundle.ToLiteDto();
            await collection.InsertAsync(dto);
        }

        public async Task<bool> AddCompactMeasurement(string vaultId, CompactMeasurement measurement)
        {
            var collection = await GetCompactMeasurementsCollectionAsBson(vaultId);
            var document = CompactMeasurementConverter.ConvertToBson(measurement);
            await collection.InsertAsync(document);
            return true;
        }

        public async Task AddCompactMeasurements(string vaultId, IReadOnlyCollection<CompactMeasurement> measurements)
        {
            if (measurements.Count == 0)
            {
                return;
            }

            var collection = await GetCompactMeasurementsCollectionAsBson(vaultId);
            var documents = measurements.Select(CompactMeasurementConverter.ConvertToBson).ToList();
            await collection.InsertBulkAsync(documents);
        }

        public async Task<List<string>> GetCompactMeasurementIds(string vaultId, string bundleId)
        {
            var collection = await GetCompactMeasurementsCollectionAsBson(vaultId);
            var bundleObjectId = new ObjectId(bundleId);
            var documents = await collection.Query()
                .Where("$.bundleId = @0", new BsonValue[] { bundleObjectId })
                .Select("{ id: $._id }")
                .ToListAsync();

            return documents.Select(document => document["id"].AsObjectId.ToString()).ToList();
        }

        public async Task<int> DeleteCompactMeasurements(string vaultId, IReadOnlyCollection<string> identifiers)
        {
            if (identifiers.Count == 0)
            {
                return 0;
            }

            var collection = await GetCompactMeasurementsCollectionAsBson(vaultId);
            var deleted = 0;
            foreach (var identifier in identifiers)
            {
                // Identifiers that are not present are not counted, so the result can be less than
                // the input count.
                if (await collection.DeleteAsync(new ObjectId(identifier)))
                {
                    deleted++;
                }
            }

            return deleted;
        }

        public async Task UpsertOrMoveCompactMeasurement(string vaultId, CompactMeasurement measurement)
        {
            var collection = await GetCompactMeasurementsCollectionAsBson(vaultId);
            var document = CompactMeasurementConverter.ConvertToBson(measurement);
            // Looks up the existing row by the id produced by the converter; an update keeps the
            // stored provenance, while an insert takes the fields from the converted document.
            var existing = await collection.FindByIdAsync(document["_id"]);
            if (existing is not null)
            {
                // The stored provenance fields survive the replacement.
                foreach (var fieldName in ProvenanceFields.All)
                {
                    if (existing.TryGetValue(fieldName, out var value))
                    {
                        document[fieldName] = value;
                    }
                }
            }

            await collection.UpsertAsync(document);
        }

        internal static void RecordChange(BsonDocument document, ProvenanceChange change, ProvenancePerson person, DateTimeOffset at)
        {
            // A history value that is missing or not an array is replaced by a new array, so the
            // new change is added to a fresh list.
            var history = document.TryGetValue("history", out var existingHistory) && existingHistory.IsArray
                ? existingHistory.AsArray
                : new BsonArray();
            history.Add(BsonMapper.Global.Serialize(change));
            document["history"] = history;
            document["Meta_ModifiedBy"] = person.Name;
            document["Meta_ModifiedAt"] = ProvenanceFields.Format(at);

            var personKey = person.Key;
            if (personKey != null)
            {
                document["Prov_ModifiedById"] = personKey;
                return;
            }

            // With no person key, an older Prov_ModifiedById is removed so it is not attributed to
            // the new editor.
            document.Remove("Prov_ModifiedById");
        }

        public async Task<int> GetMaxCompactMeasurementIndex(string vaultId, string measurementBundleId)
        {
            var collection = await GetCompactMeasurementsCollectionAsBson(vaultId);
            var bundleObjectId = new ObjectId(measurementBundleId);
            var latest = await collection.Query()
                .Where("$.bundleId = @0", new BsonValue[] { bundleObjectId })
                .OrderByDescending("$.Meta_Index")
                .Limit(1)
                .FirstOrDefaultAsync();

            // A row without a numeric Meta_Index, or a bundle with no rows, gives 0.
            if (latest is not null && latest.TryGetValue("Meta_Index", out var index) && index.IsNumber)
            {
                return index.AsInt32;
            }

            return 0;
        }

        public async Task<List<string>> GetCompactMeasurementIds(string vaultId, string measurementBundleId, IReadOnlyCollection<CompactFieldFilter>? filters = null, CancellationToken cancellationToken = default)
        {
            var collection = await GetCompactMeasurementsCollectionAsBson(vaultId);
            var query = collection.Query().Where("$.bundleId = @0", new BsonValue[] { new ObjectId(measurementBundleId) });
            var documents = await ApplyFieldFilters(query, filters).Select(BsonExpression.Create("{ _id: $._id }")).ToListAsync();

            var identifiers = new List<string>(documents.Count);
            foreach (var document in documents)
            {
                // On cancellation, the ids collected so far are returned rather than an exception
                // being thrown.
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                identifiers.Add(document["_id"].AsObjectId.ToString());
            }

            return identifiers;
        }

        /// <summary>
        /// Builds the LiteDB path for a filter key. A name matching PlainFieldName is used as-is
        /// and any other is bracket-quoted; a key with an index suffix is wrapped in COALESCE so a
        /// literal field holding the whole key wins over the indexed path.
        /// </summary>
        internal static string FieldPath(string field)
        {
            // A key with indices is looked up first as a literal field name, then as an indexed path.
            var match = FieldPathParts.Match(field);
            var name = match.Groups["name"].Value;
            var indices = match.Groups["index"].Value;
            var plain = PlainFieldName.IsMatch(name) ? "$." + name + indices : "$." + Quoted(name) + indices;
            // Keys without indices return the plain path alone, so no COALESCE is added for them.
            return indices.Length == 0 ? plain : $"COALESCE($.{Quoted(field)}, {plain})";
        }

        /// <summary>
        /// Backslashes are escaped before quotes; the other order would double the backslash that
        /// the quote escape just added.
        /// </summary>
        private static string Quoted(string name) => "['" + name.Replace("\\", "\\\\").Replace("'", "\\'") + "']";

        // Applies each filter's expression to the query; filters without an expression are skipped.
        private static ILiteQueryableAsync<BsonDocument> ApplyFieldFilters(ILiteQueryableAsync<BsonDocument> query, IReadOnlyCollection<CompactFieldFilter>? filters)
        {
            foreach (var filter in filters ?? Array.Empty<CompactFieldFilter>())
            {
                var (predicate, predicateArguments) = BuildFilterExpression(filter);
                if (predicate != null)
                {
                    query = query.Where(predicate, predicateArguments);
                }
            }

            return query;
        }

        private static (string? Expression, BsonValue[] Arguments) BuildFilterExpression(CompactFieldFilter filter)
        {
            var arguments = new List<BsonValue>();

            // Full-text search takes priority: when it applies, SelectedValues and Conditions of
            // the same filter are ignored. Each field matches with one shared parameter, for
            // example value "Ab" becomes "%ab%" compared against LOWER(STRING(field)).
            if (filter.FullTextFields is { Count: > 0 } && !string.IsNullOrWhiteSpace(filter.Value))
            {
                var termIndex = arguments.Count;
                arguments.Add($"%{filter.Value.ToLowerInvariant()}%");
                var clauses = filter.FullTextFields.Select(field => $"LOWER(STRING({FieldPath(field)})) LIKE @{termIndex}");
                return ("(" + string.Join(" OR ", clauses) + ")", arguments.ToArray());
            }

            var clause = new List<string>();

            if (filter.SelectedValues != null && filter.SelectedValues.Count > 0)
            {
                // Selected values are converted with the filter's value type so that IN compares
                // like types, not strings against numbers.
                var inArray = new BsonArray(filter.SelectedValues.Select(value => ToBsonValue(value, filter.ValueType)));
                var argIndex = arguments.Count;
                arguments.Add(inArray);
                var inClause = $"{FieldPath(filter.FieldKey)} IN @{argIndex}";
                if (filter.IncludeBlanks)
                {
                    inClause = $"({inClause} OR {FieldPath(filter.FieldKey)} = null)";
                }

                clause.Add(inClause);
            }
            else if (filter.SelectedValues is { Count: 0 } && filter.IncludeBlanks)
            {
                // Nothing chosen but "(Blanks)" checked - show only the missing values.
                clause.Add($"{FieldPath(filter.FieldKey)} = null");
            }

            if (filter.Conditions is { Count: > 0 })
            {
                var conditionClauses = new List<string>();
                foreach (var condition in filter.Conditions)
                {
                    var conditionClause = BuildConditionClause(filter.FieldKey, filter.ValueType, condition, arguments);
                    if (conditionClause != null)
                    {
                        conditionClauses.Add(conditionClause);
                    }
                }

                if (conditionClauses.Count > 0)
                {
                    // Conditions join with OR or AND as the filter asks; the resulting group is
                    // then combined with the value list using AND.
                    clause.Add("(" + string.Join(filter.ConditionsUseOr ? " OR " : " AND ", conditionClauses) + ")");
                }
            }

            // Plain equality is the fallback only when the filter has neither SelectedValues nor
            // Conditions at all; an empty list in either counts as set and yields no equality
            // test.
            if (clause.Count == 0 && filter is not null && filter.SelectedValues is null && filter.Conditions is null)
            {
                var argIndex = arguments.Count;
                arguments.Add(ToBsonValue(filter.Value, filter.ValueType));
                // Without parentheses, this OR binds inside the single Where call; it stays
                // correct only because each filter is applied as its own Where.
                return filter.IncludeMissing
                    ? ($"{FieldPath(filter.FieldKey)} = @{argIndex} OR {FieldPath(filter.FieldKey)} = null", arguments.ToArray())
                    : ($"{FieldPath(filter.FieldKey)} = @{argIndex}", arguments.ToArray());
            }

            // A filter that produced no clause returns a null expression, which ApplyFieldFilters
            // skips instead of matching nothing.
            if (clause.Count == 0)
            {
                return (null, Array.Empty<BsonValue>());
            }

            return ("(" + string.Join(" AND ", clause) + ")", arguments.ToArray());
        }

        // A condition applies only to rows that carry the field, so it pairs the value test with a null check.
        private static string? BuildConditionClause(string fieldKey, CompactFieldValueType valueType, FieldCondition condition, List<BsonValue> arguments)
        {
            var path = FieldPath(fieldKey);
            var rawClause = BuildRawConditionClause(path, valueType, condition, arguments);

            // Without the null check, NotEquals and LessThan could also match rows that lack the
            // field.
            return rawClause == null ? null : $"({path} != null AND {rawClause})";
        }

        // The bare operator expression over an already-built BSON path.
        private static string? BuildRawConditionClause(string path, CompactFieldValueType valueType, FieldCondition condition, List<BsonValue> arguments)
        {
            switch (condition.Operator)
            {
                case FieldFilterOperator.Between:
                {
                    // Between needs both bounds; a missing bound drops the condition instead of
                    // leaving one side open. The bounds are inclusive.
                    if (string.IsNullOrWhiteSpace(condition.Value) || string.IsNullOrWhiteSpace(condition.SecondValue))
                    {
                        return null;
                    }

                    var firstIndex = arguments.Count;
                    arguments.Add(ToBsonValue(condition.Value, valueType));
                    var secondIndex = arguments.Count;
                    arguments.Add(ToBsonValue(condition.SecondValue, valueType));
                    return $"({path} >= @{firstIndex} AND {path} <= @{secondIndex})";
                }
                case FieldFilterOperator.Contains:
                {
                    if (string.IsNullOrEmpty(condition.Value))
                    {
                        return null;
                    }

                    var argIndex = arguments.Count;
                    arguments.Add($"%{condition.Value.ToLowerInvariant()}%");
                    return $"LOWER(STRING({path})) LIKE @{argIndex}";
                }
                case FieldFilterOperator.BeginsWith:
                {
                    if (string.IsNullOrEmpty(condition.Value))
                    {
                        return null;
                    }

                    var argIndex = arguments.Count;
                    // BeginsWith keeps only a trailing wildcard, so "ab" becomes "ab%".
                    arguments.Add($"{condition.Value.ToLowerInvariant()}%");
                    return $"LOWER(STRING({path})) LIKE @{argIndex}";
                }
                default:
                {
                    if (string.IsNullOrWhiteSpace(condition.Value))
                    {
                        return null;
                    }

                    var argIndex = arguments.Count;
                    arguments.Add(ToBsonValue(condition.Value, valueType));
                    // Operators not listed here fall back to equality.
                    var operatorText = condition.Operator switch
                    {
                        FieldFilterOperator.Equals => "=",
                        FieldFilterOperator.NotEquals => "!=",
                        FieldFilterOperator.GreaterThan => ">",
                        FieldFilterOperator.LessThan => "<",
                        _ => "=",
                    };

                    return $"{path} {operatorText} @{argIndex}";
                }
            }
        }
    }
}
