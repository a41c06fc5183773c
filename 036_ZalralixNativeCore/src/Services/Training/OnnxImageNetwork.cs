using System.Security.Cryptography;
using Microsoft.ML.OnnxRuntime;
using Zalralix.Services;

namespace Zalralix.NativeCore.Services.Training;

/// <summary>
/// What an ONNX image network presents: its id (the first 16 hex digits of the file's SHA-256), its image
/// input and its feature output.
/// </summary>
public static class OnnxImageNetwork
{
    /// <summary>The side an input of open size is fed at.</summary>
    private const int DefaultSide = 224;

    public static string IdOf(byte[] model) => Convert.ToHexStringLower(SHA256.HashData(model))[..16];

    public static OnnxNetworkDescription Inspect(byte[] model, string name, string fileName)
    {
        using var session = new InferenceSession(model);
        var (inputName, input) = session.InputMetadata.First();
        var (outputName, output) = session.OutputMetadata.First();

        // [batch, channels, height, width], or [batch, height, width, channels] when the last axis holds 3.
        var dims = input.Dimensions;
        if (dims.Length != 4)
            throw new InvalidDataException($"{fileName}: the input {inputName} is not an image batch.");
        var channelsLast = dims[3] == 3;
        int Side(int size) => size > 0 ? size : DefaultSide;

        // [batch, features], [batch, tokens, features] (a class token first) or [batch, features, h, w].
        var outputDims = output.Dimensions;
        var (pooling, features) = outputDims.Length switch
        {
            3 => (OnnxOutputPooling.ClassToken, outputDims[2]),
            4 => (OnnxOutputPooling.Mean, outputDims[1]),
            _ => (OnnxOutputPooling.None, outputDims[^1]),
        };

        return new OnnxNetworkDescription
        {
            Id = IdOf(model),
            Name = name,
            FileName = fileName,
            SizeBytes = model.LongLength,
            InputName = inputName,
            OutputName = outputName,
            Width = Side(channelsLast ? dims[2] : dims[3]),
            Height = Side(channelsLast ? dims[1] : dims[2]),
            ChannelsLast = channelsLast,
            Pooling = pooling,
            FeatureCount = features,
            Normalization = OnnxInputNormalization.ImageNet,
            ImportedAt = DateTime.UtcNow,
        };
    }
}
