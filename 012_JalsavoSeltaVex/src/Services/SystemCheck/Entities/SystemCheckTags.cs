namespace Jalsavo.SeltaVex.Services.SystemCheck.Entities
{
    /// <summary>
    /// Well-known system check tags.
    /// </summary>
    public static class SystemCheckTags
    {
        public const string Windows = "platform:windows";
        public const string Linux = "platform:linux";
        public const string MacOs = "platform:macos";
        public const string Hardware = "kind:hardware";

        /// <summary>
        /// The platform tag of this host, or null on any other platform.
        /// </summary>
        public static string? CurrentPlatform()
            => OperatingSystem.IsWindows() ? Windows
                : OperatingSystem.IsLinux() ? Linux
                : OperatingSystem.IsMacOS() ? MacOs
                : null;
    }
}
