/*
 * Splits one height map into several wavelength bands and computes roughness parameters for each.
 * CalculateResults transforms the row-major map to the frequency domain once. Each configured band
 * then gets its own copy of that spectrum, which ProcessBand filters, transforms back, normalizes
 * and measures. Heights for every band are written into one shared buffer, and the results are
 * keyed by band name.
 */
using System;
using System.Collections.Generic;
using MathNet.Numerics;
using Jalsavo.SolneLia.Business.Tams.Models;
using Jalsavo.SolneLia.Business.Tams;

namespace Jalsavo.SolneLia.Business.Tams
{
    public class BandCalculation
    {
        /// <summary>
        /// Heights in row-major order: sample (x, y) sits at y * _dimX + x.
        /// </summary>
        private readonly double[] _map;
        private readonly int _dimX;
        private readonly int _dimY;
        private readonly int _nbPt;
        private readonly double _res;
        private readonly List<BandStructure> _bandStructures;

        public Dictionary<string, BandResult> Results { get; private set; }

        public BandCalculation(
            double[] data, 
            int width, 
            int height, 
            List<BandStructure> bandConfigs,
            double resolution = 0.037)
        {
            _map = data ?? throw new ArgumentNullException(nameof(data));
            _dimX = width;
            _dimY = height;
            // Sample count; the constructor rejects data of any other length, e.g. width 4 and
            // height 3 need exactly 12 values.
            _nbPt = _dimX * _dimY;
            // Sample spacing passed to every filter call and to the Rsm calculation; the other
            // parameters don't receive it.
            _res = resolution;
            _bandStructures = bandConfigs ?? throw new ArgumentNullException(nameof(bandConfigs));
            Results = new Dictionary<string, BandResult>();

            if (data.Length != _nbPt)
            {
                throw new ArgumentException($"Data length ({data.Length}) does not match width * height ({_nbPt})");
            }
        }

        /// <summary>
        /// Calculate results for each band configuration
        /// </summary>
        /// <returns>Dictionary of band names and their calculated results</returns>
        public Dictionary<string, BandResult> CalculateResults()
        {
            // Built separately and assigned to Results only after every band succeeds, so an
            // exception in one band leaves Results as it was.
            var results = new Dictionary<string, BandResult>();
            
            // Working buffers for calculations
            var altitude_tps = new double[_nbPt];
            // One wavelength array per axis, sized to the X and Y sample counts, filled below by
            // ComputeWavelengths.
            var wavelength = new double[2][];
            wavelength[0] = new double[_dimX];
            wavelength[1] = new double[_dimY];
            
            // Prepare the traditional data format for FFT
            var data = new Complex32[_dimX, _dimY];
            
            // Copy input data to working buffer
            for (int j = 0; j < _dimY; j++)
            {
                for (int i = 0; i < _dimX; i++)
                {
                    // Turns the flat map into [x, y] indexing with a zero imaginary part; heights
                    // are narrowed to float.
                    data[i, j] = new Complex32((float)_map[j * _dimX + i], 0.0f);
                }
            }
            
            // Single FFT calculation!
            data = FourierTransform.PerformForward2DFFT(data, _dimX, _dimY);

            // Compute wavelengths
            wavelength = Filtering.ComputeWavelengths(wavelength, _dimX, _dimY);

            // For each band structure, filter and calculate parameters
            foreach (var bandConfig in _bandStructures)
            {
                // Reset our data buffer from the original FFT result to avoid accumulating filter effects
                var workingData = (Complex32[,])data.Clone();
                
                // Process this band
                var bandResult = ProcessBand(workingData, altitude_tps, wavelength, bandConfig);
                // A later band with the same Name replaces the earlier entry.
                results[bandConfig.Name] = bandResult;
            }

            Results = results;
            return results;
        }

        /// <summary>
        /// Process Calculation of surface parameters (like Sa amplitude etc) for a filtered data 
        /// </summary>
        private BandResult ProcessBand(
            Complex32[,] data,
            double[] altitude_tps,
            double[][] wavelength,
            BandStructure config)
        {
            // Apply filter based on configuration
            string filterTypeLower = config.FilterType.ToLower();

            // Matching ignores case, but the original FilterType string is passed to the filter.
            // High-pass uses only LowCutoff and low-pass only HighCutoff, with 0 in the unused
            // slot; band-pass uses both.
            switch (filterTypeLower)
            {
                case "hpf":
                    Filtering.Field2DGaussFilteringBis(data, wavelength, new[] { _dimX, _dimY }, config.LowCutoff, 0, _res, config.FilterType);
                    break;
                case "lpf":
                    Filtering.Field2DGaussFilteringBis(data, wavelength, new[] { _dimX, _dimY }, 0, config.HighCutoff, _res, config.FilterType);
                    break;
                case "bpf":
                    Filtering.Field2DGaussFilteringBis(data, wavelength, new[] { _dimX, _dimY }, config.LowCutoff, config.HighCutoff, _res, config.FilterType);
                    break;
                default:
                    // The exception aborts the whole CalculateResults run, not just this band.
                    throw new ArgumentException($"Unknown filter type: {config.FilterType}");
            }

            // Inverse FFT
            data =  FourierTransform.PerformInverse2DFFT(data, _dimX, _dimY);

            // Convert data to double array
            for (int j = 0; j < _dimY; j++)
            {
                for (int i = 0; i < _dimX; i++)
                {
                    // Only the real part is kept; the buffer is shared by all bands and is fully
                    // overwritten here before any parameter reads it.
                    altitude_tps[j * _dimX + i] = data[i, j].Real;
                }
            }

            // Normalize the filtered data
            Filtering.NormalizeArray(altitude_tps, _nbPt);
            
            // Calculate parameters
            var result = new BandResult();

            // Each parameter is computed only when its flag is set; the others keep whatever a new
            // BandResult holds.
            if (config.Sa)
            {
                result.Sa = Calculations.SaCalculation(altitude_tps, _dimX, _dimY);
            }

            if (config.RaX)
            {
                result.RaX = Calculations.RaXCalculation(altitude_tps, _dimX, _dimY);
            }

            if (config.RaY)
            {
                result.RaY = Calculations.RaYCalculation(altitude_tps, _dimX, _dimY);
            }
            
            if (config.RSM)
            {
                result.Rsm = Calculations.Rsm2DCalculation(altitude_tps, _dimX, _dimY, _res);
            }
            return result;
        }
    }
}
