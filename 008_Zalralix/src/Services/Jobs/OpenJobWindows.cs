using System.Collections.Concurrent;

namespace Zalralix.Services.Jobs
{
    // The workflow run ids a measurement job window is open for, counted rather than collected so
    // opening the same run twice and closing one of them leaves it registered. The bundle delete
    // asks this before it goes through.
    public static class OpenJobWindows
    {
        private static readonly ConcurrentDictionary<string, int> Open = new(StringComparer.Ordinal);

        public static IDisposable Register(string jobId)
        {
            // A count, not a set: two windows on one run need two disposals before IsOpen turns
            // false.
            Open.AddOrUpdate(jobId, 1, (_, count) => count + 1);
            return new Handle(jobId);
        }

        public static bool IsOpen(string? jobId)
        {
            return jobId is not null && Open.TryGetValue(jobId, out var count) && count > 0;
        }

        private sealed class Handle(string jobId) : IDisposable
        {
            private int _disposed;
            public void Dispose()
            {
                // A second Dispose is ignored, so one handle can never take away another window's
                // count.
                if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
                // Removes the entry only while its value is still 0, so a Register that raced in
                // between is not lost.
                if (Open.AddOrUpdate(jobId, 0, (_, count) => count - 1) <= 0)
                    Open.TryRemove(new KeyValuePair<string, int>(jobId, 0));
            }
        }
    }
}
