using System;
using System.Collections.Generic;

namespace CorUI
{
    /// <summary>
    /// Internal configuration for displaying a dialog.
    /// </summary>
    public sealed record DialogConfiguration
    {
        /// <summary>
        /// Unique identifier for this dialog instance.
        /// </summary>
        public required string Id { get; init; }
        
        /// <summary>
        /// Title displayed in the dialog header.
        /// </summary>
        public string Title { get; init; } = "";
        
        /// <summary>
        /// Initial width in pixels.
        /// </summary>
        public int Width { get; init; } = 500;
        
        /// <summary>
        /// Initial height in pixels.
        /// </summary>
        public int Height { get; init; } = 600;
        
        /// <summary>
        /// Minimum width in pixels.
        /// </summary>
        public int MinWidth { get; init; } = 0;
        
        /// <summary>
        /// Minimum height in pixels.
        /// </summary>
        public int MinHeight { get; init; } = 0;
        
        /// <summary>
        /// Maximum width in pixels (null = unlimited).
        /// </summary>
        public int? MaxWidth { get; init; }
        
        /// <summary>
        /// Maximum height in pixels (null = unlimited).
        /// </summary>
        public int? MaxHeight { get; init; }
        
        /// <summary>
        /// Whether clicking the backdrop dismisses the dialog (default: true).
        /// </summary>
        public bool BackdropDismissable { get; init; } = true;
        
        /// <summary>
        /// Whether pressing Escape dismisses the dialog (default: true).
        /// </summary>
        public bool DismissWithEscape { get; init; } = true;
        
        /// <summary>
        /// Whether only one instance of this dialog can be open at a time (default: true).
        /// </summary>
        public bool SingleInstance { get; init; } = true;
        
        /// <summary>
        /// Component type to render inside the dialog.
        /// </summary>
        public required Type ComponentType { get; init; }
        
        /// <summary>
        /// Handle for dialog lifecycle and state management.
        /// </summary>
        public required DialogHandle Handle { get; init; }
        
        /// <summary>
        /// Parameters to pass to the component.
        /// </summary>
        public Dictionary<string, object>? Parameters { get; init; }
        
        /// <summary>
        /// Whether the dialog may be presented in any window (default: false).
        /// </summary>
        public bool PresentInAnyWindow { get; init; } = false;
    }
}
