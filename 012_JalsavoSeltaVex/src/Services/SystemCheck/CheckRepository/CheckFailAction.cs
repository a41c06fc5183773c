namespace Jalsavo.SeltaVex.Services.SystemCheck.CheckRepository
{
    /// <summary>
    /// An action offered to the user when a check fails: a caption, an icon name and what it does.
    /// </summary>
    public class CheckFailAction
    {
        public CheckFailAction(string label, string iconName, Func<Task> action)
        {
            Label = label;
            IconName = iconName;
            Action = action;
        }

        public string Label { get; }

        public string IconName { get; }

        public Func<Task> Action { get; }
    }
}
