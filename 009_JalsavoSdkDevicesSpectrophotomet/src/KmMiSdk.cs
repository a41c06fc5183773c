using Konicaminolta;
using Jalsavo.Sdk.Devices.Business.Errors;
using Jalsavo.Sdk.Devices.Spectrophotometers.Business.Errors;

namespace Jalsavo.Sdk.Devices.Spectrophotometers.Business;

/// <summary>
/// Thin helpers over the singleton CM-MISDK "icma" assembly. The SDK is not guaranteed thread-safe,
/// so each call is serialized with a gate and executed off the async continuation thread.
/// </summary>
internal static class KmMiSdk
{
    /// <summary>
    /// With a single slot, only one SDK call runs at a time; later callers wait their turn here.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    public static async Task<T> Run<T>(Func<ColorManagementMISDK, T> action)
    {
        await Gate.WaitAsync();
        try
        {
            // The gate is held until the pool-thread action finishes, so the next call cannot
            // start while this one is still inside the SDK.
            return await Task.Run(() => action(ColorManagementMISDK.GetInstance()));
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>
    /// The null result only satisfies the generic overload and is discarded.
    /// </summary>
    public static Task Run(Action<ColorManagementMISDK> action)
        => Run<object>(sdk => { action(sdk); return null!; });

    public static void EnsureSuccess(ReturnMessage result, string operation)
    {
        if (ErrorDefine.IsNormalCode(result.errorCode))
            return;
        // Surface the KM SDK error code (N0080/N0079/T0209/etc.) through the thrown message so the
        // reason is visible in the UI; don't drop it.
        throw new DeviceCommunicationException(
            SpectrophotometerErrorCodes.E62SdkError,
            $"CM-MISDK call '{operation}' failed with error code {result.errorCode}.");
    }
}
