namespace SyriTec
{
    public enum OutputImageFormat
    {
        /// <summary>
        /// Raw is the first member, so it is the enum's default (zero) value.
        /// </summary>
        Raw,
        Mono8,
        Mono12,
        Bgr8,
        Rgb8,

        /// <summary>
        /// Names the device drivers use for the camera's own mono format, passed on unconverted.
        /// </summary>
        Mono = Raw,
        U16 = Raw
    }
}
