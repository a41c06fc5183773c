/*
 * Pairs a Report method with an ErrorOccurred event for UnhandledUiError values.
 */
using System;

namespace CorUI.Services.Errors
{
    public interface IUnhandledUiErrorService
    {
        event Action<UnhandledUiError>? ErrorOccurred;

        void Report(UnhandledUiError error);
    }
}
