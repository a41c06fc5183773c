using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Threading;
using System.Threading.Tasks;

namespace Jalsavo.Sdk.Devices.Business.Services.DevicesImageStreaming
{
    [GeneratedCode("AutomaticInterface", "")]
    public interface IDevicesImageStreamingService
    {
        ImageStream StartStream(string deviceId,
                    string sourceKey,
                    double? exposureTimeMilliseconds = null,
                    double? scaleFactor = 1.0,
                    string mimeType = null,
                    double? quality = null);

        bool StopStream(string deviceId, string sourceKey);

        ImageStream GetStream(string deviceId, string sourceKey);

        ImageStream ConfigureStream(
                                    string deviceId,
                                    string sourceKey,
                                    double? exposureTimeMilliseconds = null,
                                    double? scaleFactor = null,
                                    string mimeType = null,
                                    double? quality = null);

        Task<(byte[] imageData, string mimeType)> GetSnapshot(
                                            string deviceId,
                                            string sourceKey);

        IAsyncEnumerable<(byte[] imageData, string mimeType, DateTimeOffset timestamp)> StreamImages(
                                            string deviceId,
                                            string sourceKey,
                                            CancellationToken cancellationToken);

        IEnumerable<ImageStream> GetAllStreams();
            
        void StopAllStreamsForDevice(string deviceId);
    }
}
