namespace Jalsavo.SeltaVex.Services.Dialog;

/// <summary>
/// Provides an interface for the dialog service.
/// </summary>
public interface IDialogService
{
    /// <summary>
    /// Initializes the required variables on the dialog service.
    /// </summary>
    /// <param name="appVersion">The current application version.</param>
    /// <param name="parentWindow">The parent window for opening dialogs on.</param>
    /// <param name="dispatcher">The dispatcher to run dialog open/close events on.</param>
    void Initialize(string appVersion, object parentWindow, object dispatcher);

    /// <summary>
    /// Displays a localized message box with an optionally specified icon.
    /// </summary>
    /// <param name="titleKey">The localization key of the title.</param>
    /// <param name="messageKey">The localization key of the message.</param>
    /// <param name="icon">The icon to display for the message.</param>
    void ShowMessageBox(string titleKey, string messageKey, MessageIcons? icon = null);

    /// <summary>
    /// Displays a localized message box with an optionally specified icon.
    /// </summary>
    /// <param name="titleKey">The localization key of the title.</param>
    /// <param name="messageKey">The localization key of the message.</param>
    /// <param name="argument">An argument for the string format localization.</param>
    /// <param name="icon">The icon to display for the message.</param>
    void ShowMessageBox(string titleKey, string messageKey, object argument, MessageIcons? icon = null);

    /// <summary>
    /// Displays a localized message box with an optionally specified icon.
    /// </summary>
    /// <param name="titleKey">The localization key of the title.</param>
    /// <param name="messageKey">The localization key of the message.</param>
    /// <param name="arguments">An array of arguments for the string format localization.</param>
    /// <param name="icon">The icon to display for the message.</param>
    void ShowMessageBox(string titleKey, string messageKey, object[] arguments, MessageIcons? icon = null);

    /// <summary>
    /// Displays a localized message to the user.
    /// </summary>
    /// <param name="errorCode">The error code for the application.</param>
    /// <param name="titleKey">The localization key of the title.</param>
    /// <param name="messageKey">The localization key of the message.</param>
    /// <param name="argument">An argument for the string format localization.</param>
    /// <param name="icon">The icon to display for the message.</param>
    void ShowErrorMessage(int errorCode, string titleKey, string messageKey, object argument,
                                 MessageIcons? icon = null);

    /// <summary>
    /// Displays a localized message to the user.
    /// </summary>
    /// <param name="errorCode">The error code for the application.</param>
    /// <param name="titleKey">The localization key of the title.</param>
    /// <param name="messageKey">The localization key of the message.</param>
    /// <param name="arguments">An array of arguments for the string format localization.</param>
    /// <param name="icon">The icon to display for the message.</param>
    void ShowErrorMessage(int errorCode, string titleKey, string messageKey, object[] arguments,
                               MessageIcons? icon = null);

    /// <summary>
    /// Displays a localized Yes No dialog to the user.
    /// </summary>
    /// <param name="titleKey">The localization key of the title.</param>
    /// <param name="messageKey">The localization key of the message.</param>
    /// <param name="icon">The icon to display for the message.</param>
    /// <returns>Returns whether the user selected Yes (true) or No (false).</returns>
    bool ShowYesNoMessageBox(string titleKey, string messageKey, MessageIcons? icon = null);

    /// <summary>
    /// Displays a localized Yes No dialog to the user.
    /// </summary>
    /// <param name="titleKey">The localization key of the title.</param>
    /// <param name="messageKey">The localization key of the message.</param>
    /// <param name="argument">An argument for the string format localization.</param>
    /// <param name="icon">The icon to display for the message.</param>
    /// <returns>Returns whether the user selected Yes (true) or No (false).</returns>
    bool ShowYesNoMessageBox(string titleKey, string messageKey, object argument, MessageIcons? icon = null);

    /// <summary>
    /// Displays a localized Yes No dialog to the user.
    /// </summary>
    /// <param name="titleKey">The localization key of the title.</param>
    /// <param name="messageKey">The localization key of the message.</param>
    /// <param name="arguments">An array of arguments for the string format localization.</param>
    /// <param name="icon">The icon to display for the message.</param>
    /// <returns>Returns whether the user selected Yes (true) or No (false).</returns>
    bool ShowYesNoMessageBox(string titleKey, string messageKey, object[] arguments, MessageIcons? icon = null);

    /// <summary>
    /// Asks the user to input a value through a prompt.
    /// </summary>
    /// <param name="titleKey">The localization key of the title.</param>
    /// <param name="messageKey">The localization key of the message.</param>
    /// <param name="defaultValue">The value initially shown in the prompt.</param>
    /// <param name="customActionText">The text of an optional custom action.</param>
    /// <param name="customAction">An optional custom action the user can trigger.</param>
    /// <param name="closeOnCustomAction">Whether the prompt closes when the custom action is triggered.</param>
    /// <returns>Returns the value entered by the user.</returns>
    string Prompt(string titleKey, string messageKey, string? defaultValue = null, string? customActionText = null,
                         Action? customAction = null, bool? closeOnCustomAction = false);

    /// <summary>
    /// Shows a window dialog.
    /// </summary>
    /// <param name="dialog">The window to show.</param> 
    /// <returns>Returns True if the user presses ok, false if the user presses cancel otherwise null.</returns>
    bool? ShowDialog(object dialog);

    /// <summary>
    /// Opens a dialog of the given type <typeparamref name="TDialog"/> with the given <typeparamref name="TViewModel"/> as view model for the dialog content.
    /// </summary>
    /// <typeparam name="TDialog">The type of the dialog window (which derives from Window) to open.</typeparam>
    /// <typeparam name="TViewModel">The type of the view model to which the content should be bound to.</typeparam>
    /// <returns>Returns True if the user presses ok, false if the user presses cancel otherwise null.</returns>
    bool? ShowDialog<TDialog, TViewModel>() where TDialog : class where TViewModel : class;
    
    /// <summary>
    /// Shows the progress window containing a progress bar and optional steps text.
    /// </summary>
    /// <param name="title">The title of the progress window</param>
    /// <param name="stepTitles">An optional list of steps which can be displayed on the progress window.</param>
    /// <returns>Returns a progress handler which can be used to change the progress or close the window through code.</returns>
    IProcessProgressHandler ShowProgressWindow(string title, IEnumerable<string>? stepTitles = null);
}
