/*
 * Relays each reported error synchronously to ErrorOccurred subscribers; without subscribers,
 * reports are dropped.
 */
namespace CorUI.Services.Errors;

/// <inheritdoc cref="IUnhandledUiErrorService" />
public sealed class UnhandledUiErrorService : IUnhandledUiErrorService
{
    public event Action<UnhandledUiError>? ErrorOccurred;

    public void Report(UnhandledUiError error) => ErrorOccurred?.Invoke(error);
}
