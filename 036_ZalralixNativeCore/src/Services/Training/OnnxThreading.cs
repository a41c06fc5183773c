/*
 * Sets ML.NET's ONNX sessions to one inter-op thread and one or two intra-op threads, depending on
 * processor count.
 */
using Microsoft.ML;
using Microsoft.ML.Runtime;
using Microsoft.ML.Transforms.Onnx;

namespace Zalralix.NativeCore.Services.Training;

public static class OnnxThreading
{
    public static int IntraOpThreads(int processorCount)
    {
        // Below four processors (for example 2) the result is 1; four or more give 2.
        if (processorCount < 4)
            return 1;

        return 2;
    }

    public static MLContext Configure(MLContext context)
    {
        context.SetOnnxSessionOption(new OnnxSessionOptions
        {
            IntraOpNumThreads = IntraOpThreads(Environment.ProcessorCount),
            InterOpNumThreads = 1
        });

        return context;
    }
}
