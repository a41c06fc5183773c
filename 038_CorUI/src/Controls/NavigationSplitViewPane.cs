namespace CorUI.Controls
{
    /// <summary>
    /// Identifies which side of a <see cref="NavigationSplitView"/> a sidebar pane occupies.
    /// </summary>
    public enum NavigationSplitViewPane
    {
        /// <summary>The leading sidebar (sidebar/source-list), on the left under LTR.</summary>
        Primary,

        /// <summary>The trailing sidebar (inspector), on the right under LTR.</summary>
        Secondary,
    }
}
