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
        Question
    }
}
