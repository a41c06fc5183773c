/*
 * Exercises the runtime directory, which keeps one descriptor file per running hub process. One
 * instance writes a descriptor, and a second instance over the same folder must read it back as
 * alive. Descriptors whose process has exited, or whose start time does not match the live
 * process, must be dropped by reads and deleted by pruning. Each test uses its own temporary
 * folder, removed on dispose. Two theories pin how a descriptor picks a local base URL and how the
 * requester text is normalized.
 */
using System.Diagnostics;
using Jalsavo.ElementsHub.Runtime;

namespace Runtime.Tests;

public sealed class HubRuntimeDirectoryTests : IDisposable
{
    /// <summary>
    /// A GUID-named folder per instance keeps tests from seeing each other's descriptor files.
    /// </summary>
    private readonly string _path = Path.Combine(Path.GetTempPath(), "hub-runtime-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // The existence check matters because a test may finish without anything having created
        // the folder.
        if (Directory.Exists(_path)) Directory.Delete(_path, true);
    }

    /// <summary>
    /// Fixes version, environment and starter, so each test varies only the pid, the start time and
    /// the URLs.
    /// </summary>
    private static HubRuntimeDescriptor Descriptor(int processId, DateTimeOffset startedAt, params string[] urls) => new()
    {
        ProcessId = processId,
        Urls = urls,
        Version = "1.0.0",
        Environment = HubRuntimeDirectory.EnvironmentName,
        StartedAt = startedAt,
        StartedBy = HubStartedBy.ControlPanel,
    };

    [Fact]
    public void DescriptorWrittenByOneInstanceIsFoundAliveByAnotherReader()
    {
        // The next test shows that liveness is judged from pid and start time together, so the
        // current process supplies a real matching pair.
        using var self = Process.GetCurrentProcess();
        new HubRuntimeDirectory(_path).Write(Descriptor(self.Id, self.StartTime, "http://127.0.0.1:5000"));

        var reader = new HubRuntimeDirectory(_path);
        var alive = Assert.Single(reader.ReadAlive());
        Assert.Equal(self.Id, alive.ProcessId);
        Assert.Equal(["http://127.0.0.1:5000"], alive.Urls);
        Assert.NotNull(reader.TryRead(self.Id));
        // No temporary sibling file may be left beside the descriptor once the write returns.
        Assert.False(File.Exists(reader.FileFor(self.Id) + ".tmp"));
    }

    [Fact]
    public void DeadOrReusedProcessIdIsNotAliveAndIsPruned()
    {
        using var self = Process.GetCurrentProcess();
        // Starting `true` and waiting for it to exit yields a pid with no running process behind
        // it; this needs a host where that command exists.
        using var child = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false })!;
        child.WaitForExit();
        var directory = new HubRuntimeDirectory(_path);
        // A process that has exited, and a live pid whose start time is not the descriptor's (pid reuse).
        directory.Write(Descriptor(child.Id, DateTimeOffset.Now, "http://127.0.0.1:5001"));
        directory.Write(Descriptor(self.Id, self.StartTime.AddHours(-1), "http://127.0.0.1:5002"));

        // Reads only filter the stale descriptors out, while PruneStale is expected to delete both
        // files and report 2, leaving the folder empty.
        Assert.Empty(directory.ReadAlive());
        Assert.Null(directory.TryRead(child.Id));
        Assert.Equal(2, directory.PruneStale());
        Assert.Empty(Directory.EnumerateFiles(_path));
    }

    [Theory]
    [InlineData("http://localhost:5000/", "https://localhost:5001", "http://0.0.0.0:5000")]
    [InlineData("http://localhost:8080/", "http://*:8080")]
    [InlineData("http://localhost:8080/", "http://+:8080/")]
    [InlineData("https://localhost:5001/", "https://[::]:5001")]
    [InlineData(null, "not a url")]
    [InlineData(null)]
    public void LocalBaseUrlPrefersPlainHttpAndMapsWildcardsToLocalhost(string? expected, params string[] urls)
    {
        Assert.Equal(expected, Descriptor(1, DateTimeOffset.Now, urls).LocalBaseUrl()?.ToString());
    }

    /// <summary>
    /// A null or whitespace-only value becomes null, and surrounding space is trimmed. The bell
    /// character disappears without leaving a second space. An over-long value comes back
    /// shortened, here to its leading run of letters.
    /// </summary>
    [Theory]
    [InlineData(null, null)]
    [InlineData(null, " \t\r\n ")]
    [InlineData("msi 2.1", "  msi\u0007 2.1\n")]
    [InlineData("aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa", "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa bbbbbbb")]
    public void RequestedByIsNormalizedToOneCappedForm(string? expected, string? value)
    {
        Assert.Equal(expected, HubStartedBy.NormalizeRequestedBy(value));
        // Normalizing an already normalized value, null included, must give the same result.
        Assert.Equal(expected, HubStartedBy.NormalizeRequestedBy(expected));
    }
}
