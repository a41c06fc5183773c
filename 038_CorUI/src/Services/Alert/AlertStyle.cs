namespace CorUI.Services.Alert
{
    /// <summary>
    /// Severity or purpose of an alert, which selects its presentation.
    /// </summary>
    public enum AlertStyle
    {
        Informational,
        Warning,
        Critical,
        Question,

        // Other names the callers use for the same four presentations.
        Info = Informational,
        Information = Informational,
        Success = Informational,
        Error = Critical,
        Danger = Critical,
        Confirmation = Question
    }
}
