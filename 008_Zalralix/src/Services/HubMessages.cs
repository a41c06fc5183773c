using Microsoft.Extensions.Localization;

namespace Zalralix.Services
{
    /// <summary>
    /// Turns Elements Hub failures into user-facing text. When the Hub cannot be reached, the
    /// message names the failing address instead of showing the raw exception text.
    /// </summary>
    public static class HubMessages
    {
        /// <summary>
        /// The message to show for an operation that failed while talking to the Hub at
        /// <paramref name="hubUrl"/>.
        /// </summary>
        public static string For(Exception exception, string hubUrl, IStringLocalizer localizer)
        {
            if (IsUnreachable(exception))
            {
                // The hub address is passed as format argument {0} of the localized text.
                return localizer["Elements Hub is not reachable at {0}", hubUrl];
            }

            return exception.Message;
        }

        // The exception itself or its inner exception is an HTTP or socket failure.
        private static bool IsUnreachable(Exception exception) =>
            exception is HttpRequestException or System.Net.Sockets.SocketException ||
            exception?.InnerException is HttpRequestException or System.Net.Sockets.SocketException;
    }
}
