using System.Diagnostics;
using CorUI.Services;

namespace CorUI.Wpf;

public sealed class WpfExternalLinkService : IExternalLinkService
{
    public Task<bool> OpenAsync(string url, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(url))
            return Task.FromResult(false);

        try
        {
            // UseShellExecute hands the string to the shell, which opens it with its registered
            // default handler.
            var info = new ProcessStartInfo(url) { UseShellExecute = true };
            using var process = Process.Start(info);
            // The shell may hand the link to a running process and return no handle; that still
            // counts as opened. Returns false only when an exception is caught below.
            return Task.FromResult(true);
        }
        catch (Exception)
        {
            return Task.FromResult(false);
        }
    }
}
