using System;
using System.Collections.Generic;
using System.Linq;
using Jalsavo.SolneLia.Entities;

namespace Jalsavo.SolneLia.Business.Particles
{
    /// <summary>
    /// Statistical summaries of a particle distribution.
    /// </summary>
    public static class ParticleStatistics
    {
        /// <summary>
        /// Summary of a one-dimensional distribution (particle intensity, area, area share).
        /// </summary>
        public sealed record DistributionSummary(
            int Count,
            double Mean,
            double StdDev,
            double Cv,
            double Min,
            double Max,
            double D10,
            double D50,
            double D90,
            double Span);

        /// <summary>
        /// Classification of the particles' spatial arrangement.
        /// </summary>
        public enum SpatialPattern
        {
            Undetermined,
            /// <summary>Particles lie closer together than in a random arrangement.</summary>
            Clustered,
            /// <summary>Spatially independent arrangement.</summary>
            Random,
            /// <summary>Evenly dispersed particles.</summary>
            Uniform,
        }

        /// <summary>
        /// Spatial statistics of the particle centroids over the examined area.
        /// </summary>
        public sealed record SpatialSummary(
            double MeanNearestNeighborPixels,
            double ClarkEvansIndex,
            double ZScore,
            SpatialPattern Pattern);

        /// <summary>
        /// Histogram of a one-dimensional distribution with explicit bin edges.
        /// </summary>
        public sealed record HistogramBins(IReadOnlyList<double> Edges, IReadOnlyList<int> Counts);

        /// <summary>
        /// Computes a robust distribution summary of the given values including the median,
        /// the 10th/90th percentiles and the span.
        /// </summary>
        public static DistributionSummary Summarize(IReadOnlyList<double> values)
        {
            int count = values.Count;
            if (count == 0)
            {
                // An empty input yields a summary with count 0 and every statistic set to NaN.
                return new DistributionSummary(0, double.NaN, double.NaN, double.NaN,
                    double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN);
            }

            var data = new double[count];
            for (int i = 0; i < count; i++) data[i] = values[i];
            // The values are copied before sorting so the caller's list stays unchanged.
            // Percentile requires ascending order.
            Array.Sort(data);

            double sum = 0;
            foreach (var value in data) sum += value;
            double mean = sum / count;

            double variance = 0;
            foreach (var value in data)
            {
                double delta = value - mean;
                variance += delta * delta;
            }
            // This is the population standard deviation: it divides by count, not count - 1.
            double stdDev = Math.Sqrt(variance / count);

            double min = data[0];
            double max = data[^1];
            double d10 = Percentile(data, 10);
            double d50 = Percentile(data, 50);
            double d90 = Percentile(data, 90);

            return new DistributionSummary(
                Count: count,
                Mean: mean,
                StdDev: stdDev,
                Cv: mean != 0 ? stdDev / mean : double.NaN,
                Min: min,
                Max: max,
                D10: d10,
                D50: d50,
                D90: d90,
                Span: d50 != 0 ? (d90 - d10) / d50 : double.NaN);
        }

        /// <summary>
        /// Analyzes the spatial distribution of particle centroids and derives the Clark-Evans
        /// nearest-neighbor index including a z-score against a random Poisson arrangement.
        /// </summary>
        /// <param name="centroids">Centroid coordinates in the working image.</param>
        /// <param name="width">Width of the analyzed area in pixels.</param>
        /// <param name="height">Height of the analyzed area in pixels.</param>
        public static SpatialSummary AnalyzeSpatial(IReadOnlyList<PointFloat> centroids, double width, double height)
        {
            int count = centroids.Count;
            // At least two centroids are needed for a nearest neighbor to exist. The negated
            // comparisons also reject a NaN width or height.
            if (count < 2 || !(width > 0) || !(height > 0))
            {
                return null;
            }

            double sum = 0;
            for (int i = 0; i < count; i++)
            {
                double nearest = double.MaxValue;
                for (int j = 0; j < count; j++)
                {
                    if (j == i) continue;
                    double dx = centroids[i].X - centroids[j].X;
                    double dy = centroids[i].Y - centroids[j].Y;
                    // This keeps the squared distance and takes the square root only once per
                    // centroid after the inner loop. Identical centroids give a nearest distance
                    // of 0. The loop compares every pair, so the cost grows with count squared.
                    double distance = dx * dx + dy * dy;
                    if (distance < nearest) nearest = distance;
                }
                sum += Math.Sqrt(nearest);
            }

            double meanNearestNeighborPixels = sum / count;
            double intensity = count / (width * height);
            // Under a random Poisson arrangement the expected mean nearest-neighbor distance is
            // 0.5 / sqrt(density). For example, 100 centroids on 1000 x 1000 pixels give a density
            // of 1e-4 and an expected distance of 50 px.
            double expectedNearestNeighborPixels = 0.5 / Math.Sqrt(intensity);
            double meanNearestNeighbor = expectedNearestNeighborPixels > 0
                ? meanNearestNeighborPixels / expectedNearestNeighborPixels
                : double.NaN;

            // This is the Clark-Evans standard error of the mean distance. For the same 100
            // centroids it is 0.26136 / sqrt(0.01) = 2.6136 px.
            double standardError = 0.26136 / Math.Sqrt(count * intensity);
            double zScore = standardError > 0
                ? (meanNearestNeighborPixels - expectedNearestNeighborPixels) / standardError
                : double.NaN;

            // The ±1.96 thresholds are the two-sided 5% level. Below it the centroids are closer
            // than random (clustered); above it they are more evenly spread. A NaN z-score fails
            // both comparisons and falls through to Random.
            SpatialPattern pattern = zScore < -1.96 ? SpatialPattern.Clustered
                : zScore > 1.96 ? SpatialPattern.Uniform
                : SpatialPattern.Random;

            return new SpatialSummary(
                MeanNearestNeighborPixels: meanNearestNeighborPixels,
                ClarkEvansIndex: meanNearestNeighbor,
                ZScore: zScore,
                Pattern: pattern);
        }

        /// <summary>
        /// Builds a histogram with a fixed number of equally wide bins spanning the value range.
        /// </summary>
        public static HistogramBins Histogram(IReadOnlyList<double> values, int binCount, double? min = null, double? max = null)
        {
            int bins = Math.Max(1, binCount);
            if (values.Count == 0)
            {
                // An empty input yields a single bin with zero count on edges [0, 0].
                return new HistogramBins(new[] { 0d, 0d }, new int[] { 0 });
            }

            double lower = min ?? values.Min();
            double upper = max ?? values.Max();
            // If all values are equal, or the bounds are reversed or NaN, this forces a range of
            // width 1 so that the bin width is never zero.
            if (!(upper > lower)) upper = lower + 1;

            double width = (upper - lower) / bins;
            var edges = new double[bins + 1];
            for (int i = 0; i <= bins; i++)
            {
                edges[i] = lower + i * width;
            }

            var counts = new int[bins];
            foreach (var value in values)
            {
                // Values outside an explicitly given range are dropped rather than clamped.
                if (value < lower || value > upper) continue;
                int index = (int)((value - lower) / width);
                // A value equal to upper would index one past the end, so it is counted in the
                // last bin, which makes that bin closed on both sides.
                if (index >= bins) index = bins - 1;
                counts[index]++;
            }

            return new HistogramBins(edges, counts);
        }

        /// <summary>
        /// Computes a weighted mean, e.g. the mean intensity weighted by pixel count.
        /// </summary>
        public static double WeightedMean(IReadOnlyList<double> values, IReadOnlyList<double> weights)
        {
            if (values.Count != weights.Count || values.Count == 0)
            {
                return double.NaN;
            }

            double sum = 0;
            double totalWeight = 0;
            for (int i = 0; i < values.Count; i++)
            {
                double weight = weights[i];
                // Zero, negative and NaN weights are skipped, so they affect neither the sum nor
                // the total weight.
                if (!(weight > 0)) continue;
                sum += values[i] * weight;
                totalWeight += weight;
            }

            return totalWeight > 0 ? sum / totalWeight : double.NaN;
        }

        /// <summary>
        /// Linear interpolation percentile over a sorted ascending array.
        /// </summary>
        public static double Percentile(double[] sortedAscending, double percentile)
        {
            int count = sortedAscending.Length;
            if (count == 0) return double.NaN;

            // The rank runs from 0 to count - 1 on the sorted array. For example, 5 values at the
            // 90th percentile give rank 3.6, so the result is data[3] + 0.6 * (data[4] - data[3]).
            double rank = (count - 1) * Math.Clamp(percentile, 0, 100) / 100.0;
            int lower = (int)Math.Floor(rank);
            // The 100th percentile, or a single element, has no upper neighbor to interpolate
            // with.
            if (lower >= count - 1) return sortedAscending[count - 1];

            double weight = rank - lower;
            return sortedAscending[lower] + weight * (sortedAscending[lower + 1] - sortedAscending[lower]);
        }
    }
}
