using System;
using System.IO;
using System.Linq;

namespace CorUI
{
    /// <summary>
    /// Represents the options for initializing a BlazorWebView component.
    /// </summary>
   public record BlazorWebViewOptions
    {
        public BlazorWebViewOptions()
        {
            // Set here rather than as an initializer default so an init value can replace it. With
            // the default, ContentRoot is the base directory's wwwroot folder and RelativeHostPath
            // is "index.html".
            HostPath = Path.Combine("wwwroot", "index.html");
        }

        /// <summary>
        /// Gets the type of the root component for the BlazorWebView component.
        /// </summary>
        public required Type RootComponent { get; init; }

        /// <summary>
        /// Gets the relative path to the host page from the application base directory.
        /// If not specified, the default value is 'wwwroot/index.html'.
        /// </summary>
        public string HostPath { get; init; }

        /// <summary>
        /// Get the full host path from the application base directory for the blazor webview.
        /// </summary>
        private string FullHostPath 
            => Path.GetFullPath(HostPath, AppContext.BaseDirectory);

        /// <summary>
        /// Gets the content root path.
        /// </summary>
        public string? ContentRoot 
            => Path.GetDirectoryName(FullHostPath);

        /// <summary>
        /// Gets the RelativeHostPath
        /// </summary>
        public string RelativeHostPath 
            => Path.GetRelativePath(ContentRoot!, FullHostPath);
    }
}
