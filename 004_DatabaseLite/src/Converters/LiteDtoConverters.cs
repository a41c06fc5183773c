/*
 * Converts each business entity, and the generic measurement component DTO, to and from its
 * LiteDB-side "Lite" counterpart through paired extension methods: ToLiteDto on the way into
 * storage, and ToEntity or ToGenericDto on the way out. The methods keep no state. Each call
 * builds a fresh object from its argument and, where a member is itself convertible, calls the
 * matching converter in this class, so nested shapes such as recipe steps, measurement component
 * trees and training configurations are handled by one place each. On write, DateTimeOffset
 * timestamps are stored as UTC DateTime values, a TimeSpan as ticks and reference-set enums as
 * ints. On read, the timestamps are re-anchored to UTC and several missing collections are
 * replaced with empty ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Measurements;
using Database.Lite.Entities;
using Jalsavo.DataVault.Entities.Base;
using Jalsavo.DataVault.Entities.Business.Categories;
using Jalsavo.DataVault.Entities.Business.Extensions;
using Jalsavo.DataVault.Entities.Business.ImageLab;
using Jalsavo.DataVault.Entities.Business.Schemas;
using Jalsavo.DataVault.Entities.Business.Topography;
using Jalsavo.DataVault.Entities.Business.Training;

namespace Database.Lite.Converters
{
    /// <summary>
    /// Each region holds one write method and one read method, and their field lists mirror each
    /// other. A property added to an entity or DTO but left out of either method is silently
    /// dropped on a save-then-load round trip, so both sides must be edited together.
    /// </summary>
    public static class LiteDtoConverters
    {
        #region MeasurementComponentLiteDto

        /// <summary>
        /// Converts a whole component tree depth-first. Every child in Components goes back through
        /// this same method, and Metadata goes through MapMetadataToLite, which can call back here
        /// for an Environment component. A component with two children, each with one child, yields
        /// a Lite tree of the same shape, five nodes in all.
        /// </summary>
        public static MeasurementComponentLiteDto ToLiteDto(this MeasurementComponentGenericDto dto)
        {
            return new MeasurementComponentLiteDto
            {
                Identifier = dto.Identifier,
                Version = dto.Version,
                SourceIdentifier = dto.SourceIdentifier,

                Type = dto.Type,
                Name = dto.Name,
                Timestamp = dto.Timestamp,
                SourceTimestamp = dto.SourceTimestamp,
                SourceSignature = dto.SourceSignature,
                Signature = dto.Signature,
                Data = dto.Data,
                Source = dto.Source,
                Metadata = MapMetadataToLite(dto.Metadata),
                Components = dto.Components?.Select(component => component.ToLiteDto()).ToList()
            };
        }

        /// <summary>
        /// Inverse of the generic-to-Lite conversion. It rebuilds the tree with the same recursion
        /// through Components and MapMetadataToGeneric, keeping null child lists null.
        /// </summary>
        public static MeasurementComponentGenericDto ToGenericDto(this MeasurementComponentLiteDto liteDto)
        {
            return new MeasurementComponentGenericDto
            {
                Identifier = liteDto.Identifier,
                Version = liteDto.Version,
                SourceIdentifier = liteDto.SourceIdentifier,

                Type = liteDto.Type,
                Name = liteDto.Name,
                Timestamp = liteDto.Timestamp,
                SourceTimestamp = liteDto.SourceTimestamp,
                SourceSignature = liteDto.SourceSignature,
                Signature = liteDto.Signature,
                Data = liteDto.Data,
                Source = liteDto.Source,
                Metadata = MapMetadataToGeneric(liteDto.Metadata),
                Components = liteDto.Components?.Select(component => component.ToGenericDto()).ToList()
            };
        }

        /// <summary>
        /// Returns null for null metadata. Otherwise it copies Unit and Accuracy and converts
        /// Environment only when it is at run time a MeasurementComponentGenericDto; any other
        /// IMetadata environment value, or null, becomes null in the result.
        /// </summary>
        private static IMetadata<MeasurementComponentLiteDto> MapMetadataToLite(
            IMetadata<MeasurementComponentGenericDto> metadata)
        {
            if (metadata == null)
            {
                return null;
            }

            return new Metadata<MeasurementComponentLiteDto>
            {
                Unit = metadata.Unit,
                Accuracy = metadata.Accuracy,
                Environment = metadata.Environment is MeasurementComponentGenericDto environment
                    ? environment.ToLiteDto()
                    : null
            };
        }

        /// <summary>
        /// Mirror of MapMetadataToLite for reads. The result is a MetadataGenericDto rather than
        /// the Metadata type built on the write side, and an Environment that is not a
        /// MeasurementComponentLiteDto comes back as null.
        /// </summary>
        private static IMetadata<MeasurementComponentGenericDto> MapMetadataToGeneric(
            IMetadata<MeasurementComponentLiteDto> metadata)
        {
            if (metadata == null)
            {
                return null;
            }

            return new MetadataGenericDto<MeasurementComponentGenericDto>
            {
                Unit = metadata.Unit,
                Accuracy = metadata.Accuracy,
                Environment = metadata.Environment is MeasurementComponentLiteDto environment
                    ? environment.ToGenericDto()
                    : null
            };
        }

        #endregion

        #region MeasurementBundleLiteDto

        /// <summary>
        /// Flat, field-by-field copy of a bundle. The collection-valued members, such as Metrics,
        /// ReferenceTolerances, FormulaColumns, FormulaRowRules, PredictionModels and
        /// CategoryDefaults, are assigned as they stand and do not pass through the per-item
        /// converters further down, so both types must declare these members with assignable types.
        /// </summary>
        public static MeasurementBundleLiteDto ToLiteDto(this MeasurementBundle measurement)
        {
            return new MeasurementBundleLiteDto
            {
                Identifier = measurement.Identifier,
                Name = measurement.Name,
                LastAccessed = measurement.LastAccessed,
                SchemaId = measurement.SchemaId,
                SchemaHash = measurement.SchemaHash,
                ManagedBy = measurement.ManagedBy,
                Meta = measurement.Meta,
                Metrics = measurement.Metrics,
                ReferenceTolerances = measurement.ReferenceTolerances,
                FormulaColumns = measurement.FormulaColumns,
                FormulaRowRules = measurement.FormulaRowRules,
                PredictionModels = measurement.PredictionModels,
                CategoryDefaults = measurement.CategoryDefaults
            };
        }

        /// <summary>
        /// Exact inverse of the bundle write. No member is defaulted here, so a null collection in
        /// the stored record stays null on the entity.
        /// </summary>
        public static MeasurementBundle ToEntity(this MeasurementBundleLiteDto liteDto)
        {
            return new MeasurementBundle
            {
                Identifier = liteDto.Identifier,
                Name = liteDto.Name,
                LastAccessed = liteDto.LastAccessed,
                SchemaId = liteDto.SchemaId,
                SchemaHash = liteDto.SchemaHash,
                ManagedBy = liteDto.ManagedBy,
                Meta = liteDto.Meta,
                Metrics = liteDto.Metrics,
                ReferenceTolerances = liteDto.ReferenceTolerances,
                FormulaColumns = liteDto.FormulaColumns,
                FormulaRowRules = liteDto.FormulaRowRules,
                PredictionModels = liteDto.PredictionModels,
                CategoryDefaults = liteDto.CategoryDefaults
            };
        }

        #endregion

        #region ReferenceToleranceLiteDto

        /// <summary>
        /// One-to-one copy. MeasurementId is carried over unchanged and is the only link from the
        /// tolerance to its owning measurement, so it must survive the round trip for lookups by
        /// measurement to work.
        /// </summary>
        public static ReferenceToleranceLiteDto ToLiteDto(this ReferenceTolerance referenceTolerance)
        {
            return new ReferenceToleranceLiteDto
            {
                Identifier = referenceTolerance.Identifier,
                MeasurementId = referenceTolerance.MeasurementId,
                Name = referenceTolerance.Name,
                VisibleInGlobalReferenceManager = referenceTolerance.VisibleInGlobalReferenceManager,
                IsManual = referenceTolerance.IsManual,
                Values = referenceTolerance.Values
            };
        }

        /// <summary>
        /// Inverse of the tolerance write. Values is assigned as stored, with no defaulting.
        /// </summary>
        public static ReferenceTolerance ToEntity(this ReferenceToleranceLiteDto liteDto)
        {
            return new ReferenceTolerance
            {
                Identifier = liteDto.Identifier,
                MeasurementId = liteDto.MeasurementId,
                Name = liteDto.Name,
                VisibleInGlobalReferenceManager = liteDto.VisibleInGlobalReferenceManager,
                IsManual = liteDto.IsManual,
                Values = liteDto.Values
            };
        }

        #endregion

        #region FormulaColumnLiteDto

        /// <summary>
        /// Copies the column definition including its formula text, colour rules and AI prompts.
        /// AiPrompts is written as it stands, even when null.
        /// </summary>
        public static FormulaColumnLiteDto ToLiteDto(this FormulaColumn column)
        {
            return new FormulaColumnLiteDto
            {
                Identifier = column.Identifier,
                Name = column.Name,
                Formula = column.Formula,
                ResultType = column.ResultType,
                Unit = column.Unit,
                DecimalPlaces = column.DecimalPlaces,
                ColorRules = column.ColorRules,
                AiPrompts = column.AiPrompts,
                Provenance = column.Provenance
            };
        }

        /// <summary>
        /// Reading back, a null AiPrompts becomes an empty list, so code working with a loaded
        /// column can enumerate prompts without a null check. ColorRules and Provenance get no such
        /// default and may still be null.
        /// </summary>
        public static FormulaColumn ToEntity(this FormulaColumnLiteDto liteDto)
        {
            return new FormulaColumn
            {
                Identifier = liteDto.Identifier,
                Name = liteDto.Name,
                Formula = liteDto.Formula,
                ResultType = liteDto.ResultType,
                Unit = liteDto.Unit,
                DecimalPlaces = liteDto.DecimalPlaces,
                ColorRules = liteDto.ColorRules,
                AiPrompts = liteDto.AiPrompts ?? new List<FormulaAiPrompt>(),
                Provenance = liteDto.Provenance
            };
        }

        #endregion

        #region FormulaRowRuleLiteDto

        /// <summary>
        /// Copies a row-level colouring rule. TargetColumnIds is passed through as is, so it keeps
        /// pointing at formula column Identifier values only if those identifiers are also
        /// preserved, which the column converters above do.
        /// </summary>
        public static FormulaRowRuleLiteDto ToLiteDto(this FormulaRowRule rule)
        {
            return new FormulaRowRuleLiteDto
            {
                Identifier = rule.Identifier,
                Name = rule.Name,
                Condition = rule.Condition,
                Color = rule.Color,
                TargetColumnIds = rule.TargetColumnIds,
                Provenance = rule.Provenance
            };
        }

        /// <summary>
        /// Inverse of the row-rule write, with no defaulting of any member.
        /// </summary>
        public static FormulaRowRule ToEntity(this FormulaRowRuleLiteDto liteDto)
        {
            return new FormulaRowRule
            {
                Identifier = liteDto.Identifier,
                Name = liteDto.Name,
                Condition = liteDto.Condition,
                Color = liteDto.Color,
                TargetColumnIds = liteDto.TargetColumnIds,
                Provenance = liteDto.Provenance
            };
        }

        #endregion

        #region PredictionModelLiteDto

        /// <summary>
        /// Copies the model's descriptive fields. Each entry of SourceRecipes is converted through
        /// the PredictionModelSourceRecipe converter below, which in turn converts its recipe
        /// steps, so the stored model embeds its full preprocessing pipeline.
        /// </summary>
        public static PredictionModelLiteDto ToLiteDto(this PredictionModel model)
        {
            return new PredictionModelLiteDto
            {
                Identifier = model.Identifier,
                Name = model.Name,
                FileName = model.FileName,
                ImageSourceId = model.ImageSourceId,
                Labels = model.Labels,
                HasNumericLabels = model.HasNumericLabels,
                ImportedAt = model.ImportedAt,
                SourceRecipes = model.SourceRecipes.Select(recipe => recipe.ToLiteDto()).ToList()
            };
        }

        /// <summary>
        /// On read, a missing SourceRecipes list becomes an empty list instead of null. Labels is
        /// assigned as stored and is not defaulted.
        /// </summary>
        public static PredictionModel ToEntity(this PredictionModelLiteDto liteDto)
        {
            return new PredictionModel
            {
                Identifier = liteDto.Identifier,
                Name = liteDto.Name,
                FileName = liteDto.FileName,
                ImageSourceId = liteDto.ImageSourceId,
                Labels = liteDto.Labels,
                HasNumericLabels = liteDto.HasNumericLabels,
                ImportedAt = liteDto.ImportedAt,
                SourceRecipes = liteDto.SourceRecipes?.Select(recipe => recipe.ToEntity()).ToList()
                    ?? new List<PredictionModelSourceRecipe>()
            };
        }

        /// <summary>
        /// Converts one source-to-recipe binding. Steps are mapped in order through the
        /// ImageRecipeStep converter, and that order is what the stored pipeline keeps.
        /// </summary>
        public static PredictionModelSourceRecipeLiteDto ToLiteDto(this PredictionModelSourceRecipe recipe)
        {
            return new PredictionModelSourceRecipeLiteDto
            {
                SourceId = recipe.SourceId,
                RecipeName = recipe.RecipeName,
                Steps = recipe.Steps.Select(step => step.ToLiteDto()).ToList()
            };
        }

        /// <summary>
        /// Reading back, null Steps become an empty step list, so a loaded binding always has an
        /// enumerable pipeline, possibly with no steps.
        /// </summary>
        public static PredictionModelSourceRecipe ToEntity(this PredictionModelSourceRecipeLiteDto liteDto)
        {
            return new PredictionModelSourceRecipe
            {
                SourceId = liteDto.SourceId,
                RecipeName = liteDto.RecipeName,
                Steps = liteDto.Steps?.Select(step => step.ToEntity()).ToList()
                    ?? new List<ImageRecipeStep>()
            };
        }

        #endregion

        #region DeviceSchemaLiteDto

        /// <summary>
        /// Copies a device schema field by field. Hashes and Metrics are assigned as they stand
        /// rather than converted per item.
        /// </summary>
        public static DeviceSchemaLiteDto ToLiteDto(this DeviceSchema schema)
        {
            return new DeviceSchemaLiteDto
            {
                Identifier = schema.Identifier,
                Name = schema.Name,
                Version = schema.Version,
                Hashes = schema.Hashes,
                IsBuiltIn = schema.IsBuiltIn,
                IsBestGuess = schema.IsBestGuess,
                Metrics = schema.Metrics,
                Provenance = schema.Provenance
            };
        }

        /// <summary>
        /// Inverse of the schema write. IsBuiltIn and IsBestGuess are copied as stored and are not
        /// recomputed.
        /// </summary>
        public static DeviceSchema ToEntity(this DeviceSchemaLiteDto liteDto)
        {
            return new DeviceSchema
            {
                Identifier = liteDto.Identifier,
                Name = liteDto.Name,
                Version = liteDto.Version,
                Hashes = liteDto.Hashes,
                IsBuiltIn = liteDto.IsBuiltIn,
                IsBestGuess = liteDto.IsBestGuess,
                Metrics = liteDto.Metrics,
                Provenance = liteDto.Provenance
            };
        }

        #endregion

        #region PredictionResultLiteDto

        /// <summary>
        /// Writes one model's prediction for one image. The storage Id is a composite of ModelId
        /// and ImageKey joined by "::", so each model and image pair maps to a single record. For
        /// example, ModelId "m1" and ImageKey "a.png" give "m1::a.png". C# string concatenation
        /// turns a null part into an empty string, so a null ModelId gives "::a.png".
        /// </summary>
        public static PredictionResultLiteDto ToLiteDto(this PredictionResult result)
        {
            return new PredictionResultLiteDto
            {
                Id = result.ModelId + "::" + result.ImageKey,
                ModelId = result.ModelId,
                ImageKey = result.ImageKey,
                TopScores = result.TopScores.Select(score => new PredictionLabelScoreLiteDto
                {
                    Label = score.Label,
                    Score = score.Score
                }).ToList(),
                WeightedScore = result.WeightedScore,
                WeightedAverage = result.WeightedAverage
            };
        }

        /// <summary>
        /// The composite Id is not read back. The entity carries only ModelId and ImageKey, and the
        /// next write derives the same Id from them. Each score is rebuilt through the
        /// PredictionLabelScore constructor with label and score in that order.
        /// </summary>
        public static PredictionResult ToEntity(this PredictionResultLiteDto liteDto)
        {
            return new PredictionResult
            {
                ModelId = liteDto.ModelId,
                ImageKey = liteDto.ImageKey,
                TopScores = liteDto.TopScores.Select(score =>
                    new PredictionLabelScore(score.Label, score.Score)).ToList(),
                WeightedScore = liteDto.WeightedScore,
                WeightedAverage = liteDto.WeightedAverage
            };
        }

        #endregion

        #region CategoryDefinitionLiteDto

        /// <summary>
        /// Copies a category definition. Kind, IsNumeric, IsSystem and SortOrder travel unchanged,
        /// so ordering and type rules applied elsewhere see the same values after a reload.
        /// </summary>
        public static CategoryDefinitionLiteDto ToLiteDto(this CategoryDefinition category)
        {
            return new CategoryDefinitionLiteDto
            {
                Identifier = category.Identifier,
                IsSystem = category.IsSystem,
                Kind = category.Kind,
                IsNumeric = category.IsNumeric,
                Name = category.Name,
                Icon = category.Icon,
                Color = category.Color,
                SortOrder = category.SortOrder,
                Provenance = category.Provenance
            };
        }

        /// <summary>
        /// Inverse of the definition write, with no defaulting.
        /// </summary>
        public static CategoryDefinition ToEntity(this CategoryDefinitionLiteDto liteDto)
        {
            return new CategoryDefinition
            {
                Identifier = liteDto.Identifier,
                IsSystem = liteDto.IsSystem,
                Kind = liteDto.Kind,
                IsNumeric = liteDto.IsNumeric,
                Name = liteDto.Name,
                Icon = liteDto.Icon,
                Color = liteDto.Color,
                SortOrder = liteDto.SortOrder,
                Provenance = liteDto.Provenance
            };
        }

        #endregion

        #region CategoryInstanceLiteDto

        /// <summary>
        /// Copies one instance of a category. CategoryId ties it to its definition's Identifier,
        /// and SystemKey and IsArchived are carried over unchanged.
        /// </summary>
        public static CategoryInstanceLiteDto ToLiteDto(this CategoryInstance instance)
        {
            return new CategoryInstanceLiteDto
            {
                Identifier = instance.Identifier,
                CategoryId = instance.CategoryId,
                Name = instance.Name,
                Description = instance.Description,
                Color = instance.Color,
                IsArchived = instance.IsArchived,
                SystemKey = instance.SystemKey,
                Provenance = instance.Provenance
            };
        }

        /// <summary>
        /// Inverse of the instance write, field for field.
        /// </summary>
        public static CategoryInstance ToEntity(this CategoryInstanceLiteDto liteDto)
        {
            return new CategoryInstance
            {
                Identifier = liteDto.Identifier,
                CategoryId = liteDto.CategoryId,
                Name = liteDto.Name,
                Description = liteDto.Description,
                Color = liteDto.Color,
                IsArchived = liteDto.IsArchived,
                SystemKey = liteDto.SystemKey,
                Provenance = liteDto.Provenance
            };
        }

        #endregion

        #region CategoryLinkLiteDto

        /// <summary>
        /// Stores a link between two category instances. InstanceAId and InstanceBId keep their
        /// sides, so A stays A on reload and nothing here reorders or normalises the pair.
        /// </summary>
        public static CategoryLinkLiteDto ToLiteDto(this CategoryLink link)
        {
            return new CategoryLinkLiteDto
            {
                Identifier = link.Identifier,
                InstanceAId = link.InstanceAId,
                InstanceBId = link.InstanceBId
            };
        }

        /// <summary>
        /// Inverse of the link write. The pair is restored exactly as stored.
        /// </summary>
        public static CategoryLink ToEntity(this CategoryLinkLiteDto liteDto)
        {
            return new CategoryLink
            {
                Identifier = liteDto.Identifier,
                InstanceAId = liteDto.InstanceAId,
                InstanceBId = liteDto.InstanceBId
            };
        }

        #endregion

        #region TrainingConfigurationLiteDto

        /// <summary>
        /// Plain copy of the four training hyperparameters. It is called only from the training
        /// configuration converter.
        /// </summary>
        public static TrainingHyperparametersLiteDto ToLiteDto(this TrainingHyperparameters hyperparameters)
        {
            return new TrainingHyperparametersLiteDto
            {
                LearningRate = hyperparameters.LearningRate,
                Epochs = hyperparameters.Epochs,
                BatchSize = hyperparameters.BatchSize,
                Architecture = hyperparameters.Architecture
            };
        }

        /// <summary>
        /// Inverse of the hyperparameter write.
        /// </summary>
        public static TrainingHyperparameters ToEntity(this TrainingHyperparametersLiteDto liteDto)
        {
            return new TrainingHyperparameters
            {
                LearningRate = liteDto.LearningRate,
                Epochs = liteDto.Epochs,
                BatchSize = liteDto.BatchSize,
                Architecture = liteDto.Architecture
            };
        }

        /// <summary>
        /// Copies the augmentation switches one for one, including the three separate noise levels
        /// and Combine.
        /// </summary>
        public static TrainingAugmentationLiteDto ToLiteDto(this TrainingAugmentation augmentation)
        {
            return new TrainingAugmentationLiteDto
            {
                RotationAndFlip = augmentation.RotationAndFlip,
                Contrast = augmentation.Contrast,
                Brightness = augmentation.Brightness,
                NoiseLow = augmentation.NoiseLow,
                NoiseMedium = augmentation.NoiseMedium,
                NoiseHigh = augmentation.NoiseHigh,
                Combine = augmentation.Combine
            };
        }

        /// <summary>
        /// Inverse of the augmentation write.
        /// </summary>
        public static TrainingAugmentation ToEntity(this TrainingAugmentationLiteDto liteDto)
        {
            return new TrainingAugmentation
            {
                RotationAndFlip = liteDto.RotationAndFlip,
                Contrast = liteDto.Contrast,
                Brightness = liteDto.Brightness,
                NoiseLow = liteDto.NoiseLow,
                NoiseMedium = liteDto.NoiseMedium,
                NoiseHigh = liteDto.NoiseHigh,
                Combine = liteDto.Combine
            };
        }

        /// <summary>
        /// Copies the configuration and converts its nested Hyperparameters and Augmentation
        /// through the converters just above. Those two are dereferenced without a
        /// null-conditional, unlike the optional ConfigurationSnapshot handled in the training
        /// record converter.
        /// </summary>
        public static TrainingConfigurationLiteDto ToLiteDto(this TrainingConfiguration configuration)
        {
            return new TrainingConfigurationLiteDto
            {
                Identifier = configuration.Identifier,
                Name = configuration.Name,
                LabelCategoryId = configuration.LabelCategoryId,
                CategoryFilters = configuration.CategoryFilters,
                ImageSourceIds = configuration.ImageSourceIds,
                ImageSourceRecipeIds = configuration.ImageSourceRecipeIds,
                SplitMode = configuration.SplitMode,
                ValidationFraction = configuration.ValidationFraction,
                Hyperparameters = configuration.Hyperparameters.ToLiteDto(),
                Augmentation = configuration.Augmentation.ToLiteDto(),
                CreatedAt = configuration.CreatedAt,
                LastTrainedAt = configuration.LastTrainedAt
            };
        }

        /// <summary>
        /// Reading back, only ImageSourceRecipeIds is defaulted: null becomes an empty dictionary.
        /// CategoryFilters and ImageSourceIds are assigned as stored and may still be null.
        /// </summary>
        public static TrainingConfiguration ToEntity(this TrainingConfigurationLiteDto liteDto)
        {
            return new TrainingConfiguration
            {
                Identifier = liteDto.Identifier,
                Name = liteDto.Name,
                LabelCategoryId = liteDto.LabelCategoryId,
                CategoryFilters = liteDto.CategoryFilters,
                ImageSourceIds = liteDto.ImageSourceIds,
                ImageSourceRecipeIds = liteDto.ImageSourceRecipeIds ?? new Dictionary<string, string>(),
                SplitMode = liteDto.SplitMode,
                ValidationFraction = liteDto.ValidationFraction,
                Hyperparameters = liteDto.Hyperparameters.ToEntity(),
                Augmentation = liteDto.Augmentation.ToEntity(),
                CreatedAt = liteDto.CreatedAt,
                LastTrainedAt = liteDto.LastTrainedAt
            };
        }

        #endregion

        #region TrainingRecordLiteDto

        /// <summary>
        /// Writes a training run. Duration is flattened to its tick count: one tick is 100 ns, so
        /// 1.5 seconds is stored as 15,000,000. ConfigurationSnapshot, when present, is stored as a
        /// full copy through the configuration converter, and a null snapshot stays null.
        /// </summary>
        public static TrainingRecordLiteDto ToLiteDto(this TrainingRecord record)
        {
            return new TrainingRecordLiteDto
            {
                Identifier = record.Identifier,
                ModelId = record.ModelId,
                ConfigurationId = record.ConfigurationId,
                Version = record.Version,
                TrainedAt = record.TrainedAt,
                DurationTicks = record.Duration.Ticks,
                MicroAccuracy = record.MicroAccuracy,
                MacroAccuracy = record.MacroAccuracy,
                LogLoss = record.LogLoss,
                ConfusionMatrix = record.ConfusionMatrix,
                TrainingImageCount = record.TrainingImageCount,
                ValidationImageCount = record.ValidationImageCount,
                AugmentedImageCount = record.AugmentedImageCount,
                LabelCounts = record.LabelCounts,
                ConfigurationSnapshot = record.ConfigurationSnapshot?.ToLiteDto()
            };
        }

        /// <summary>
        /// TimeSpan.FromTicks rebuilds Duration exactly from the stored count, so 15,000,000
        /// returns as 1.5 seconds with no rounding. The snapshot is converted back only when one
        /// was stored.
        /// </summary>
        public static TrainingRecord ToEntity(this TrainingRecordLiteDto liteDto)
        {
            return new TrainingRecord
            {
                Identifier = liteDto.Identifier,
                ModelId = liteDto.ModelId,
                ConfigurationId = liteDto.ConfigurationId,
                Version = liteDto.Version,
                TrainedAt = liteDto.TrainedAt,
                Duration = TimeSpan.FromTicks(liteDto.DurationTicks),
                MicroAccuracy = liteDto.MicroAccuracy,
                MacroAccuracy = liteDto.MacroAccuracy,
                LogLoss = liteDto.LogLoss,
                ConfusionMatrix = liteDto.ConfusionMatrix,
                TrainingImageCount = liteDto.TrainingImageCount,
                ValidationImageCount = liteDto.ValidationImageCount,
                AugmentedImageCount = liteDto.AugmentedImageCount,
                LabelCounts = liteDto.LabelCounts,
                ConfigurationSnapshot = liteDto.ConfigurationSnapshot?.ToEntity()
            };
        }

        #endregion

        #region ImageRecipeLiteDto

        /// <summary>
        /// Copies one pipeline step. ParametersJson is carried as an opaque string and is not
        /// parsed or checked here.
        /// </summary>
        public static ImageRecipeStepLiteDto ToLiteDto(this ImageRecipeStep step)
        {
            return new ImageRecipeStepLiteDto
            {
                TypeId = step.TypeId,
                Enabled = step.Enabled,
                ParametersJson = step.ParametersJson
            };
        }

        /// <summary>
        /// Inverse of the step write. Enabled is kept, so disabled steps stay in the list rather
        /// than being filtered out.
        /// </summary>
        public static ImageRecipeStep ToEntity(this ImageRecipeStepLiteDto liteDto)
        {
            return new ImageRecipeStep
            {
                TypeId = liteDto.TypeId,
                Enabled = liteDto.Enabled,
                ParametersJson = liteDto.ParametersJson
            };
        }

        /// <summary>
        /// Steps are converted in their list order, which is the order the pipeline keeps.
        /// </summary>
        public static ImageRecipeLiteDto ToLiteDto(this ImageRecipe recipe)
        {
            return new ImageRecipeLiteDto
            {
                Identifier = recipe.Identifier,
                Name = recipe.Name,
                Steps = recipe.Steps.Select(step => step.ToLiteDto()).ToList(),
                // LiteDB's BsonMapper drops the Kind part of a DateTime when it serialises to BSON (epoch-millis
                // timestamps carry no timezone), so an Unspecified DateTime reads back as Local — wrong for a
                // .UtcDateTime conversion. Persist as Utc to keep the round-trip exact.
                CreatedAt = recipe.CreatedAt.UtcDateTime,
                UpdatedAt = recipe.UpdatedAt.UtcDateTime
            };
        }

        /// <summary>
        /// Steps come back in stored order through the step converter. SpecifyKind only relabels
        /// the DateTime and does not shift its clock value, so this relies on the stored digits
        /// already being UTC, as the write side ensures.
        /// </summary>
        public static ImageRecipe ToEntity(this ImageRecipeLiteDto liteDto)
        {
            // Re-anchor as explicit-UTC DateTimeOffsets so a later .UtcDateTime stays correct even if the
            // BSON value comes back Unspecified/Local — same defensive normalisation as the result DTO.
            return new ImageRecipe
            {
                Identifier = liteDto.Identifier,
                Name = liteDto.Name,
                Steps = liteDto.Steps.Select(step => step.ToEntity()).ToList(),
                CreatedAt = new DateTimeOffset(DateTime.SpecifyKind(liteDto.CreatedAt, DateTimeKind.Utc)),
                UpdatedAt = new DateTimeOffset(DateTime.SpecifyKind(liteDto.UpdatedAt, DateTimeKind.Utc))
            };
        }

        #endregion

        #region CalibrationProfileLiteDto

        /// <summary>
        /// Copies a calibration profile. CreatedAt and UpdatedAt are passed through in whatever
        /// type they have, without the UTC conversion used for image recipes.
        /// </summary>
        public static CalibrationProfileLiteDto ToLiteDto(this CalibrationProfile profile)
        {
            return new CalibrationProfileLiteDto
            {
                Identifier = profile.Identifier,
                Name = profile.Name,
                MicrometersPerPixel = profile.MicrometersPerPixel,
                MatchWidth = profile.MatchWidth,
                MatchHeight = profile.MatchHeight,
                CreatedAt = profile.CreatedAt,
                UpdatedAt = profile.UpdatedAt
            };
        }

        /// <summary>
        /// Inverse of the profile write. MicrometersPerPixel and the match dimensions are restored
        /// unchanged.
        /// </summary>
        public static CalibrationProfile ToEntity(this CalibrationProfileLiteDto liteDto)
        {
            return new CalibrationProfile
            {
                Identifier = liteDto.Identifier,
                Name = liteDto.Name,
                MicrometersPerPixel = liteDto.MicrometersPerPixel,
                MatchWidth = liteDto.MatchWidth,
                MatchHeight = liteDto.MatchHeight,
                CreatedAt = liteDto.CreatedAt,
                UpdatedAt = liteDto.UpdatedAt
            };
        }

        #endregion

        #region ReferenceSetLiteDto

        /// <summary>
        /// Flattens a reference set. Recipe steps go through the step converter, feature weights
        /// are copied into Lite weight objects, and each reference sample's Features dictionary
        /// becomes a list with one MetricId and Value entry per key, in the dictionary's
        /// enumeration order. ThumbnailPng is copied as it stands. CreatedAt and UpdatedAt are not
        /// converted to UTC here.
        /// </summary>
        public static ReferenceSetLiteDto ToLiteDto(this ReferenceSet set)
        {
            return new ReferenceSetLiteDto
            {
                Identifier = set.Identifier,
                Name = set.Name,
                // Persist as numeric ints rather than LiteDB's default enum-as-string.
                Mode = (int)set.Mode,
                Modality = (int)set.Modality,
                RecipeSteps = set.RecipeSteps.Select(step => step.ToLiteDto()).ToList(),
                FeatureWeights = set.FeatureWeights.Select(weight => new ReferenceFeatureWeightLiteDto
                {
                    MetricId = weight.MetricId,
                    Weight = weight.Weight
                }).ToList(),
                References = set.References.Select(reference => new ReferenceSampleLiteDto
                {
                    Label = reference.Label,
                    Type = reference.Type,
                    Product = reference.Product,
                    SizeRangeMinUm = reference.SizeRangeMinUm,
                    SizeRangeMaxUm = reference.SizeRangeMaxUm,
                    OrdinalIndex = reference.OrdinalIndex,
                    ThumbnailPng = reference.ThumbnailPng,
                    Features = reference.Features.Select(pair => new ReferenceFeatureLiteDto
                    {
                        MetricId = pair.Key,
                        Value = pair.Value
                    }).ToList()
                }).ToList(),
                CreatedAt = set.CreatedAt,
                UpdatedAt = set.UpdatedAt
            };
        }

        /// <summary>
        /// Rebuilds the set. The int casts back to ReferenceSetMode and ImagingModality do not
        /// validate the value, so a stored number with no matching enum member still comes through
        /// as that number. Each sample's feature list is turned back into a dictionary with
        /// ToDictionary. For example, entries ("m1", 2.0) and ("m2", 5.0) become a two-key
        /// dictionary. ToDictionary throws if two entries share a MetricId.
        /// </summary>
        public static ReferenceSet ToEntity(this ReferenceSetLiteDto liteDto)
        {
            return new ReferenceSet
            {
                Identifier = liteDto.Identifier,
                Name = liteDto.Name,
                Mode = (ReferenceSetMode)liteDto.Mode,
                Modality = (ImagingModality)liteDto.Modality,
                RecipeSteps = liteDto.RecipeSteps.Select(step => step.ToEntity()).ToList(),
                FeatureWeights = liteDto.FeatureWeights.Select(weight => new ReferenceFeatureWeight
                {
                    MetricId = weight.MetricId,
                    Weight = weight.Weight
                }).ToList(),
                References = liteDto.References.Select(reference => new ReferenceSample
                {
                    Label = reference.Label,
                    Type = reference.Type,
                    Product = reference.Product,
                    SizeRangeMinUm = reference.SizeRangeMinUm,
                    SizeRangeMaxUm = reference.SizeRangeMaxUm,
                    OrdinalIndex = reference.OrdinalIndex,
                    ThumbnailPng = reference.ThumbnailPng,
                    Features = reference.Features.ToDictionary(
                        feature => feature.MetricId,
                        feature => feature.Value)
                }).ToList(),
                CreatedAt = liteDto.CreatedAt,
                UpdatedAt = liteDto.UpdatedAt
            };
        }

        #endregion

        #region ImageRecipeActivationLiteDto

        /// <summary>
        /// Records which recipe was applied to which source in a bundle, with the metric keys it
        /// produces. Each metric is copied into a Lite metric keeping Key, Label and Unit.
        /// AppliedAt is stored as its UTC DateTime, so 14:30 at offset +02:00 is written as 12:30
        /// UTC.
        /// </summary>
        public static ImageRecipeActivationLiteDto ToLiteDto(this ImageRecipeActivation activation)
        {
            return new ImageRecipeActivationLiteDto
            {
                Identifier = activation.Identifier,
                BundleId = activation.BundleId,
                RecipeId = activation.RecipeId,
                RecipeName = activation.RecipeName,
                SourceId = activation.SourceId,
                SourceLabel = activation.SourceLabel,
                SourceIsHeightmap = activation.SourceIsHeightmap,
                RecipeHash = activation.RecipeHash,
                Metrics = activation.Metrics.Select(metric => new ImageRecipeActivationMetricLiteDto
                {
                    Key = metric.Key,
                    Label = metric.Label,
                    Unit = metric.Unit
                }).ToList(),
                AppliedAt = activation.AppliedAt.UtcDateTime
            };
        }

        /// <summary>
        /// AppliedAt is relabelled as UTC and wrapped in a DateTimeOffset with zero offset, so the
        /// 12:30 UTC example returns as 12:30 +00:00: the same instant, though the original +02:00
        /// offset is not kept.
        /// </summary>
        public static ImageRecipeActivation ToEntity(this ImageRecipeActivationLiteDto liteDto)
        {
            return new ImageRecipeActivation
            {
                Identifier = liteDto.Identifier,
                BundleId = liteDto.BundleId,
                RecipeId = liteDto.RecipeId,
                RecipeName = liteDto.RecipeName,
                SourceId = liteDto.SourceId,
                SourceLabel = liteDto.SourceLabel,
                SourceIsHeightmap = liteDto.SourceIsHeightmap,
                RecipeHash = liteDto.RecipeHash,
                Metrics = liteDto.Metrics.Select(metric => new ImageRecipeActivationMetric
                {
                    Key = metric.Key,
                    Label = metric.Label,
                    Unit = metric.Unit
                }).ToList(),
                AppliedAt = new DateTimeOffset(DateTime.SpecifyKind(liteDto.AppliedAt, DateTimeKind.Utc))
            };
        }

        #endregion

        #region TopographyResultLiteDto

        /// <summary>
        /// Stores one topography computation for a measurement. ComputedAt is stored as UTC, and
        /// Values and Error are copied as they stand, so a failed computation keeps its Error text
        /// alongside any values.
        /// </summary>
        public static TopographyResultLiteDto ToLiteDto(this TopographyResult result)
        {
            return new TopographyResultLiteDto
            {
                Identifier = result.Identifier,
                MeasurementId = result.MeasurementId,
                SourceMetricId = result.SourceMetricId,
                AlgorithmVersion = result.AlgorithmVersion,
                Values = result.Values,
                Error = result.Error,
                ComputedAt = result.ComputedAt.UtcDateTime
            };
        }

        /// <summary>
        /// Restores ComputedAt as a zero-offset DateTimeOffset by relabelling the stored value as
        /// UTC, the same way as for activations.
        /// </summary>
        public static TopographyResult ToEntity(this TopographyResultLiteDto liteDto)
        {
            return new TopographyResult
            {
                Identifier = liteDto.Identifier,
                MeasurementId = liteDto.MeasurementId,
                SourceMetricId = liteDto.SourceMetricId,
                AlgorithmVersion = liteDto.AlgorithmVersion,
                Values = liteDto.Values,
                Error = liteDto.Error,
                ComputedAt = new DateTimeOffset(DateTime.SpecifyKind(liteDto.ComputedAt, DateTimeKind.Utc))
            };
        }

        #endregion

        #region ImageRecipeResultLiteDto

        /// <summary>
        /// Stores a recipe result keyed by ActivationId and MeasurementId. RecipeHash is copied so
        /// the result can later be compared with the activation's hash. ComputedAt is normalised to
        /// UTC as in the other result converters.
        /// </summary>
        public static ImageRecipeResultLiteDto ToLiteDto(this ImageRecipeResult result)
        {
            return new ImageRecipeResultLiteDto
            {
                Identifier = result.Identifier,
                ActivationId = result.ActivationId,
                MeasurementId = result.MeasurementId,
                RecipeHash = result.RecipeHash,
                Values = result.Values,
                Warnings = result.Warnings,
                Error = result.Error,
                ComputedAt = result.ComputedAt.UtcDateTime
            };
        }

        /// <summary>
        /// Inverse of the recipe-result write. Values, Warnings and Error are assigned as stored,
        /// and ComputedAt gets a zero offset.
        /// </summary>
        public static ImageRecipeResult ToEntity(this ImageRecipeResultLiteDto liteDto)
        {
            return new ImageRecipeResult
            {
                Identifier = liteDto.Identifier,
                ActivationId = liteDto.ActivationId,
                MeasurementId = liteDto.MeasurementId,
                RecipeHash = liteDto.RecipeHash,
                Values = liteDto.Values,
                Warnings = liteDto.Warnings,
                Error = liteDto.Error,
                ComputedAt = new DateTimeOffset(DateTime.SpecifyKind(liteDto.ComputedAt, DateTimeKind.Utc))
            };
        }

        #endregion

        #region ExtensionResultLiteDto

        /// <summary>
        /// Stores one extension's output for a measurement together with SourceKey,
        /// ConfigurationHash and AlgorithmVersion, which identify the inputs the values were
        /// computed from. ComputedAt is written as its UTC DateTime.
        /// </summary>
        public static ExtensionResultLiteDto ToLiteDto(this ExtensionResult result)
        {
            return new ExtensionResultLiteDto
            {
                Identifier = result.Identifier,
                MeasurementId = result.MeasurementId,
                ExtensionId = result.ExtensionId,
                SourceKey = result.SourceKey,
                ConfigurationHash = result.ConfigurationHash,
                AlgorithmVersion = result.AlgorithmVersion,
                Error = result.Error,
                ComputedAt = result.ComputedAt.UtcDateTime,
                Values = result.Values
            };
        }

        /// <summary>
        /// Inverse of the extension-result write. ComputedAt is re-anchored as UTC, and Values is
        /// assigned as stored without conversion.
        /// </summary>
        public static ExtensionResult ToEntity(this ExtensionResultLiteDto liteDto)
        {
            return new ExtensionResult
            {
                Identifier = liteDto.Identifier,
                MeasurementId = liteDto.MeasurementId,
                ExtensionId = liteDto.ExtensionId,
                SourceKey = liteDto.SourceKey,
                ConfigurationHash = liteDto.ConfigurationHash,
                AlgorithmVersion = liteDto.AlgorithmVersion,
                Error = liteDto.Error,
                ComputedAt = new DateTimeOffset(DateTime.SpecifyKind(liteDto.ComputedAt, DateTimeKind.Utc)),
                Values = liteDto.Values
            };
        }

        #endregion
    }
}
