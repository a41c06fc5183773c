/*
 * Request and response shapes for image streams. The start and configure requests carry the same
 * settings, all nullable. The response gives scale, MIME type, quality and status fixed defaults
 * (1.0, PNG, 0.85, "active").
 */
using System.ComponentModel.DataAnnotations;

namespace Jalsavo.ElementsHub.Endpoints.ImageStreams.Satellite
{
    public class StartImageStreamRequestV1Dto
    {
        public double? ExposureTimeMilliseconds { get; set; }
        public double? ScaleFactor { get; set; }
        public string? MimeType { get; set; }
        public double? Quality { get; set; }
    }

    public class ConfigureImageStreamRequestV1Dto
    {
        public double? ExposureTimeMilliseconds { get; set; }
        public double? ScaleFactor { get; set; }
        public string? MimeType { get; set; }
        public double? Quality { get; set; }
    }

    public class ImageStreamResponseV1Dto
    {
        public required string DeviceId { get; set; }
        public required string SourceKey { get; set; }
        /// <summary>
        /// Unlike the other settings, exposure has no default and stays null when not set.
        /// </summary>
        public double? ExposureTimeMilliseconds { get; set; }
        public double ScaleFactor { get; set; } = 1.0;
        public string MimeType { get; set; } = "image/png";
        public double Quality { get; set; } = 0.85;
        public string Status { get; set; } = "active";
        public DateTimeOffset StartedAt { get; set; }
    }
}
