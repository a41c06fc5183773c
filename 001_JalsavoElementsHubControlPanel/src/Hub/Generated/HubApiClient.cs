
namespace Jalsavo.ElementsHub.ControlPanel.Hub.Generated {
    #nullable enable annotations
    #pragma warning disable CS0108 // Member hides inherited member

    using System.Net.Http;
    using System.Runtime.CompilerServices;
    using System.CodeDom.Compiler;
    using System.Diagnostics.CodeAnalysis;
    using System.ComponentModel.DataAnnotations;

    /// <summary>Status of a Hub managed measurement run.</summary>
    [GeneratedCode("NJsonSchema", "14.7.1.0 (NJsonSchema v11.6.1.0 (Newtonsoft.Json v13.0.0.0))")]
    public class MeasurementRunStatus {
        /// <summary>Gets or sets the identifier.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("identifier")]
        
        public string? Identifier { get; set; }
    
        /// <summary>Gets or sets the device identifier.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("deviceIdentifier")]
        
        public string? DeviceIdentifier { get; set; }
    
        /// <summary>Gets or sets the device class.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("deviceClass")]
        
        public string? DeviceClass { get; set; }
    
        /// <summary>Gets or sets the serial number.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("serialNumber")]
        
        public string? SerialNumber { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("state")]
        [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter<MeasurementRunState>))]
        
        public MeasurementRunState? State { get; set; }
    
        /// <summary>Gets or sets the started at.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("startedAt")]
        
        public System.DateTimeOffset? StartedAt { get; set; }
    
        /// <summary>Gets or sets the ended at.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("endedAt")]
        
        public System.DateTimeOffset? EndedAt { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("endReason")]
        [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter<MeasurementRunEndReason>))]
        
        public MeasurementRunEndReason? EndReason { get; set; }
    
        /// <summary>Gets or sets the readings.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("readings")]
        
        public long? Readings { get; set; }
    
        /// <summary>Gets or sets the failures.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("failures")]
        
        public long? Failures { get; set; }
    
        /// <summary>Gets or sets the consecutive failures.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("consecutiveFailures")]
        
        public int? ConsecutiveFailures { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("lastError")]
        
        public MeasurementRunError? LastError { get; set; }

        /// <summary>Gets or sets the last sequence.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("lastSequence")]
        
        public long? LastSequence { get; set; }

        /// <summary>Gets or sets the readings per second.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("readingsPerSecond")]
        
        public double? ReadingsPerSecond { get; set; }

        /// <summary>Gets or sets the pending deliveries.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("pendingDeliveries")]
        
        public int? PendingDeliveries { get; set; }
    
        /// <summary>Gets or sets the connected device identifier.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("connectedDeviceIdentifier")]
        
        public string? ConnectedDeviceIdentifier { get; set; }

        /// <summary>Gets or sets the interruptions.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("interruptions")]
        
        public int? Interruptions { get; set; }

        /// <summary>Gets or sets whether this run is currently active.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("isActive")]
        
        public bool? IsActive { get; set; }
    
        /// <summary>Gets or sets the settings.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("settings")]
        [System.ComponentModel.DataAnnotations.Required]
        public MeasurementRunSettings Settings { get; set; } = new MeasurementRunSettings();
    
    }
    
    /// <summary>Image-capture directive sent in the run settings.</summary>
    [GeneratedCode("NJsonSchema", "14.7.1.0 (NJsonSchema v11.6.1.0 (Newtonsoft.Json v13.0.0.0))")]
    public class MeasurementRunImages {
        [System.Text.Json.Serialization.JsonPropertyName("mode")]
        [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter<MeasurementRunImageMode>))]
        
        public MeasurementRunImageMode? Mode { get; set; }
    
        /// <summary>Gets or sets the n.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("n")]
        
        public int? N { get; set; }
    
    }
    
    /// <summary>Configuration for a Hub managed measurement run.</summary>
    [GeneratedCode("NJsonSchema", "14.7.1.0 (NJsonSchema v11.6.1.0 (Newtonsoft.Json v13.0.0.0))")]
    public class MeasurementRunSettings {
        /// <summary>Gets or sets the measurement key.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("measurementKey")]
        
        public string? MeasurementKey { get; set; }
    
        /// <summary>Gets or sets the profile id.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("profileId")]
        
        public string? ProfileId { get; set; }

        /// <summary>Gets or sets the count.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("count")]
        
        public int? Count { get; set; }

        /// <summary>Gets or sets the duration seconds.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("durationSeconds")]
        
        public double? DurationSeconds { get; set; }

        /// <summary>Gets or sets the interval ms.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("intervalMs")]
        
        public int? IntervalMs { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("images")]
        public MeasurementRunImages? Images { get; set; }
    
        /// <summary>Gets or sets the max consecutive failures.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("maxConsecutiveFailures")]
        
        public int? MaxConsecutiveFailures { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("meta")]
        public MeasurementRunMeta? Meta { get; set; }

        /// <summary>Gets or sets whether to auto-resume.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("autoResume")]
        
        public bool? AutoResume { get; set; }

        /// <summary>Gets or sets the minimum free disk mb.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("minimumFreeDiskMb")]
        
        public int? MinimumFreeDiskMb { get; set; }
    
    }
    
    /// <summary>Request to start a Hub managed measurement run.</summary>
    [GeneratedCode("NJsonSchema", "14.7.1.0 (NJsonSchema v11.6.1.0 (Newtonsoft.Json v13.0.0.0))")]
    public class StartMeasurementRunRequest {
        /// <summary>Gets or sets the measurement key.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("measurementKey")]
        
        public string? MeasurementKey { get; set; }

        /// <summary>Gets or sets the profile id.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("profileId")]
        
        public string? ProfileId { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("parameters")]
        
        public System.Collections.Generic.ICollection<DeviceOperationParameter>? Parameters { get; set; }

        /// <summary>Gets or sets the count.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("count")]
        
        public int? Count { get; set; }

        /// <summary>Gets or sets the duration seconds.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("durationSeconds")]
        
        public double? DurationSeconds { get; set; }

        /// <summary>Gets or sets the interval ms.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("intervalMs")]
        
        public int? IntervalMs { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("images")]
        public MeasurementRunImages? Images { get; set; }
    
        /// <summary>Gets or sets the max consecutive failures.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("maxConsecutiveFailures")]
        
        public int? MaxConsecutiveFailures { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("meta")]
        public MeasurementRunMeta? Meta { get; set; }

        /// <summary>Gets or sets whether to auto-resume.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("autoResume")]
        
        public bool? AutoResume { get; set; }

        /// <summary>Gets or sets the minimum free disk mb.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("minimumFreeDiskMb")]
        
        public int? MinimumFreeDiskMb { get; set; }
    
    }
    
    /// <summary>Categorical source information for a managed run.</summary>
    [GeneratedCode("NJsonSchema", "14.7.1.0 (NJsonSchema v11.6.1.0 (Newtonsoft.Json v13.0.0.0))")]
    public class IMeasurementSource {
        /// <summary>Gets or sets the device identifier.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("deviceIdentifier")]
        
        public string? DeviceIdentifier { get; set; }

        /// <summary>Gets or sets the location name.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("locationName")]
        
        public string? LocationName { get; set; }

        /// <summary>Gets or sets the latitude.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("latitude")]
        
        public string? Latitude { get; set; }

        /// <summary>Gets or sets the longitude.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("longitude")]
        
        public string? Longitude { get; set; }
    
    }
    
    /// <summary>A measurement component and its measurement meta.</summary>
    [GeneratedCode("NJsonSchema", "14.7.1.0 (NJsonSchema v11.6.1.0 (Newtonsoft.Json v13.0.0.0))")]
    public class MeasurementComponentMetaTuple {
        [System.Text.Json.Serialization.JsonPropertyName("meta")]
        [System.ComponentModel.DataAnnotations.Required]
        public MeasurementMeta Meta { get; set; } = new MeasurementMeta();
    
        [System.Text.Json.Serialization.JsonPropertyName("component")]
        [System.ComponentModel.DataAnnotations.Required]
        public MeasurementComponent Component { get; set; } = new MeasurementComponent();
    
    }
    
    /// <summary>Match devices of a class, optionally narrowed by serial or IP.</summary>
    [GeneratedCode("NJsonSchema", "14.7.1.0 (NJsonSchema v11.6.1.0 (Newtonsoft.Json v13.0.0.0))")]
    public class ScanFilter {
        /// <summary>Gets or sets the device class.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("deviceClass")]
        [System.ComponentModel.DataAnnotations.Required]
        public string? DeviceClass { get; set; }

        /// <summary>Gets or sets the serial number filter.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("serialNumberFilter")]
        
        public string? SerialNumberFilter { get; set; }

        /// <summary>Gets or sets the ip address filter.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("ipAddressFilter")]
        
        public string? IpAddressFilter { get; set; }
    
    }
    
    /// <summary>The body of a scan request.</summary>
    [GeneratedCode("NJsonSchema", "14.7.1.0 (NJsonSchema v11.6.1.0 (Newtonsoft.Json v13.0.0.0))")]
    public class StartScanRequest {
        /// <summary>Gets or sets the device class.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("deviceClass")]
        [System.ComponentModel.DataAnnotations.Required]
        public string? DeviceClass { get; set; }

        /// <summary>Gets or sets the serial number filter.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("serialNumberFilter")]
        
        public string? SerialNumberFilter { get; set; }

        /// <summary>Gets or sets the ip address filter.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("ipAddressFilter")]
        
        public string? IpAddressFilter { get; set; }
    
    }

}

#pragma warning restore  108
#nullable restore
