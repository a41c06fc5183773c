/*
 * Runs the single-instance quit hand-off and the console pipe viewer inside the test process,
 * within one named collection.
 */
using System.Text;
using Jalsavo.ElementsHub.ControlPanel;
using Jalsavo.ElementsHub.ControlPanel.Hub;

namespace ControlPanel.Tests;

/// <summary>
/// The single-instance hand-off ("--quit") and the console viewer ("--console"), in-process.
/// </summary>
[Collection("process-wide")]
public class InstanceTests
{
    [Fact]
    public async Task Quit_request_reaches_the_running_instance()
    {
        using SingleInstance owner = SingleInstance.TryAcquire(requestQuit: false)!;
        TaskCompletionSource quit = new();
        owner.Listen(onActivate: () => { }, onQuit: () => quit.TrySetResult(), onStartHub: _ => { });

        // The owner already holds the instance, so this returns null and sends the quit request,
        // which the owner's onQuit must receive within ten seconds.
        SingleInstance? second = SingleInstance.TryAcquire(requestQuit: true);

        Assert.Null(second);
        await quit.Task.WaitAsync(TimeSpan.FromSeconds(10), TestContext.Current.CancellationToken);
    }

    [Fact]
    public async Task Console_viewer_prints_the_served_output()
    {
        HubOutputBuffer output = new();
        output.Append("[12:00:00 INF] Hub started");
        using CancellationTokenSource serving = new();
        ConsolePipe.Serve(output, serving.Token);

        StringWriter printed = new();
        TextWriter original = Console.Out;
        // The viewer prints to Console.Out, so output is captured here and the original writer is
        // restored in finally.
        Console.SetOut(printed);
        try
        {
            Task<int> viewer = Task.Run(() => ConsolePipe.RunViewer("test"), TestContext.Current.CancellationToken);
            // The pause lets the viewer connect and print the existing line before a live one is
            // appended.
            await Task.Delay(500, TestContext.Current.CancellationToken);
            output.Append("[12:00:01 INF] Live line");
            await Task.Delay(300, TestContext.Current.CancellationToken);
            // Cancelling the server ends the viewer, which must then return 0.
            serving.Cancel();

            Assert.Equal(0, await viewer.WaitAsync(TimeSpan.FromSeconds(10), TestContext.Current.CancellationToken));
        }
        finally
        {
            Console.SetOut(original);
        }

        Assert.Contains("Hub started", printed.ToString());
        Assert.Contains("Live line", printed.ToString());
    }
}
