/*
 * Holds one prediction input, an image given by path or bytes plus an optional label, set only at
 * initialization.
 */
namespace Zalralix.NativeCore.Services;

public class PredictionModelInput
    {
        public string? ImagePath { get; init; }

        public string? Label { get; init; }

        public byte[]? Image { get; init; }
    }
