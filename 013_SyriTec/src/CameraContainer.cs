/*
 * Holds the state of one camera for the camera service: the peak device, data stream and node map
 * handles that OpenCamera fills, the sensor size and pixel depth it reads, and settings a view can
 * bind to. The CommunityToolkit source generator turns each [ObservableProperty] field into a
 * property such as UserName or Status that raises change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using peak.core;
using peak.core.nodes;
using peak.ipl;

namespace SyriTec
{
    public partial class CameraContainer : ObservableObject
    {
        /// <summary>
        /// Starts with Bgr8 output at 3 bytes per pixel and Status "Closed". Status holds an enum
        /// name as text, which the acquisition loop compares against "Running".
        /// </summary>
        public CameraContainer(string userName, string model, DeviceDescriptor deviceDescriptor)
        {
            _userName = userName;
            Model = model;
            _imageOutputFormat = OutputImageFormat.Bgr8;
            _imageOutputBytesPerPixel = 3;
            _status = CameraStatus.Closed.ToString();
            DeviceDescriptor = deviceDescriptor;
        }

        public DriverType InterfaceType { get; set; }
        public string? IpAddress { get; set; }
        public int? Port { get; set; }
        public string Model { get; set; }
        public int CameraPixelCount { get; set; }
        public int CameraBytesPerPixel { get; set; }
        public int CameraBitsPerPixel { get; set; }
        public int CameraHeight { get; set; }
        public int CameraWidth { get; set; }
        public DataStream? DataStream { get; set; }
        public NodeMap? NodeMap { get; set; }
        public DeviceDescriptor DeviceDescriptor { get; set; }
        public Device? DeviceHandle { get; set; }

        [ObservableProperty]
        private string _userName;

        [ObservableProperty]
        private OutputImageFormat _imageOutputFormat;
        
        [ObservableProperty]
        private int _imageOutputBytesPerPixel;
        
        [ObservableProperty]
        private double _integrationTime;

        [ObservableProperty]
        private string _status;
    }
}
