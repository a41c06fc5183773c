namespace Jalsavo.SeltaVex.Services.Dialog
{
    /// <summary>
    /// The process step handler interface.
    /// </summary>
    public interface IProcessProgressHandler
    {
        /// <summary>
        /// Sets the progress of the current step on the progress window.
        /// </summary>
        /// <param name="progress">The progress percentage</param>
        /// <param name="step">The step the progress is for.</param>
        void SetProgress(double progress, int step = 0);

        /// <summary>
        /// Sets the title of the progress window.
        /// </summary>
        /// <param name="title">The title to display.</param>
        void SetTitle(string title);

        /// <summary>
        /// Closes the progress window.
        /// </summary>
        void Close();

        /// <summary>
        /// Sets the steps of the progress window.
        /// </summary>
        /// <param name="stepTitles">The titles of the steps to display on the window.</param>
        void SetSteps(IEnumerable<string> stepTitles);

        /// <summary>
        /// A <see cref="CancellationTokenSource"/> for cancelling the progress bar window.
        /// </summary>
        CancellationTokenSource CancellationTokenSource { get; set; }
    }
}
