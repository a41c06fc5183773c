/*
 * Resolves the application's configuration directory: a path set through
 * ConfigureApplicationConfigPath takes precedence, otherwise a fixed vendor and product folder
 * under the user's local application data is used, and either way an absolute path is returned.
 */
using System;
using System.IO;

namespace Zalralix.NativeCore
{
    public static class Constants
    {
        /// <summary>
        /// Null or empty means no override, so setting it back to null or an empty string restores
        /// the default location.
        /// </summary>
        private static string _applicationConfigPathOverride;

        public static void ConfigureApplicationConfigPath(string path)
        {
            _applicationConfigPathOverride = path;
        }

        public static bool IsApplicationConfigPathOverridden => !string.IsNullOrEmpty(_applicationConfigPathOverride);

        public static string ApplicationConfigPath
        {
            get
            {
                if (!string.IsNullOrEmpty(_applicationConfigPathOverride))
                {
                    // GetFullPath resolves a relative override against the current working
                    // directory on each read.
                    return Path.GetFullPath(_applicationConfigPathOverride);
                }

                return Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Jalsavo Instruments Ltd", "Jalsavo Zalralix"));
            }
        }
    }
}
