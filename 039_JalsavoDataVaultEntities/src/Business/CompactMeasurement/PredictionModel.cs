using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Jalsavo.DataVault.Entities.Business.ImageLab;

namespace Jalsavo.DataVault.Entities.Business.CompactMeasurement
{
    /// <summary>A stored Vision Lab prediction model.</summary>
    public class PredictionModel
    {
        /// <summary>
        /// May be null; metric ids are then built with an empty model id.
        /// </summary>
        public string? Identifier { get; set; }

        public string Name { get; set; } = "";

        public string FileName { get; set; } = "";

        /// <summary>Data-source id of the image file the model consumes.</summary>
        public string ImageSourceId { get; set; } = "";

        public List<string> Labels { get; set; } = new();

        /// <summary>
        /// Switches predicted metrics to Float32, parses labels as numbers and adds the weighted
        /// metrics.
        /// </summary>
        public bool HasNumericLabels { get; set; }

        public DateTime ImportedAt { get; set; }

        public List<PredictionModelSourceRecipe> SourceRecipes { get; set; } = new();

        /// <summary>The numeric metrics the model takes beside the image, in input order.</summary>
        public List<string> NumericMetricIds { get; set; } = new();

        /// <summary>The range each numeric input covered in training.</summary>
        public List<Training.NumericInputRange> NumericRanges { get; set; } = new();

        /// <summary>The height scales of the heightmaps the model was trained on.</summary>
        public List<Training.HeightmapScaleRange> HeightScales { get; set; } = new();

        /// <summary>The model's pipeline for a given data source, or null when there is none for it.</summary>
        public PredictionModelSourceRecipe? RecipeFor(string sourceId) => SourceRecipes.FirstOrDefault(recipe => recipe.SourceId == sourceId);
    }

    /// <summary>One data source's preprocessing pipeline within a prediction model.</summary>
    public class PredictionModelSourceRecipe
    {
        public string SourceId { get; set; } = "";

        public string RecipeName { get; set; } = "";

        public List<ImageRecipeStep> Steps { get; set; } = new();
    }
}
