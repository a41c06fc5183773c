using Jalsavo.SeltaVex.Logger;
using Jalsavo.SeltaVex.Services.Dialog;
using Jalsavo.SeltaVex.Services.Ioc;

namespace Jalsavo.SeltaVex.Extensions
{
    /// <summary>
    /// Contains extension methods for <see cref="Action"/> referenced methods.
    /// </summary>
    public static class MethodExtensions
    {
        /// <summary>
        /// Executes the extended <see cref="Action"/> method while catching and logging any exceptions that occur.
        /// </summary>
        /// <param name="action">The method to execute.</param>
        public static void CatchAndLogExceptions(this Action action)
        {
            try
            {
                action.Invoke();
            }
            catch (Exception ex)
            {
                // Exceptions are swallowed after logging, so callers cannot tell whether the
                // action succeeded.
                RLog.Error(ex, $"Caught exception executing {action.Method.Name}.");
            }
        }

        /// <summary>
        /// Executes the extended <see cref="Action"/> method while catching exceptions, informing the user to retry, and logging any exceptions that occur.
        /// </summary>
        /// <param name="action">The method to execute.</param>
        public static void CatchExceptionsAndInformToRetry(this Action action)
        {
            try
            {
                action.Invoke();
            }
            catch (Exception ex)
            {
                RLog.Error(ex, "Caught exception executing {MethodName}, informing user to retry.", action.Method.Name);

                // TryResolve allows running without a registered dialog service; the error is then
                // only logged.
                var dialog = Ioc.TryResolve<IDialogService>();
                // The exception message is passed as the format argument of the localized retry
                // text.
                dialog?.ShowErrorMessage(0, "LOC_Error", "LOC_Unable_To_Execute_Action_Try_Again", ex.Message, MessageIcons.Warning);
            }
        }

        /// <summary>
        /// Executes the extended <see cref="Func{T}"/> asynchronous method while catching exceptions, informing the user to retry, and logging any exceptions that occur.
        /// </summary>
        /// <param name="action">The method to execute.</param>
        public static async Task CatchExceptionsAndInformToRetry(this Func<Task> action)
        {
            try
            {
                // Awaiting inside the try makes exceptions from the asynchronous part land in this
                // catch as well.
                await action.Invoke();
            }
            catch (Exception ex)
            {
                RLog.Error(ex, "Caught exception executing {MethodName}, informing user to retry.", action.Method.Name);

                var dialog = Ioc.TryResolve<IDialogService>();
                dialog?.ShowErrorMessage(0, "LOC_Error", "LOC_Unable_To_Execute_Action_Try_Again", ex.Message, MessageIcons.Warning);
            }
        }
    }
}
