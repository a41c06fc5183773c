using System.Diagnostics;
using Zalralix.ImageLab;

namespace Zalralix.Services.ImageLab;

/// <summary>
/// Executes an ordered recipe of steps as a pipeline: each enabled step takes the stack
/// produced by the previous one, transforms it, and contributes diagnostics read from the
/// stage it passed through. The result always includes a synthetic source stage carrying the
/// unmodified original, so the dashboard can show what went in as well as what came out; a
/// failing step stops the run at that point rather than discarding the stages already computed.
///
/// Every stage also carries the stack it produced, so an overlay can draw on any layer
/// <i>within</i> the pipeline rather than only the original source. The number of stacks
/// retained is bounded by <see cref="MemoryBudgetBytes"/>; see <see cref="TrimToBudget"/> for
/// how the older ones are released rather than kept.
/// </summary>
public sealed class ImageLabPipelineRunner
{
    /// <summary>
    /// The id the synthetic source stage is reported under, so the browser can tell it apart
    /// from a step's <see cref="ImageLabStep.InstanceId"/> and select it by that name.
    /// </summary>
    public const string SourceStageId = "source";

    /// <summary>
    /// Intermediate stacks are kept until their estimated size exceeds this budget, then
    /// released — oldest first, always sparing the newest. A released stage keeps its preview
    /// but no longer its stack. Configurable because it is a resource choice, not a rule.
    /// </summary>
    // 1 GiB.
    public long MemoryBudgetBytes { get; set; } = 1L * 1024 * 1024 * 1024;

    /// <summary>
    /// Runs the recipe off the calling thread and returns once the whole pipeline has finished
    /// (or stopped at a failing step). The loop is compute-bound, so it runs on the thread
    /// pool rather than the thread that called this; <paramref name="cancellationToken"/> is
    /// checked between steps so a long multi-step run can be abandoned part-way through.
    /// </summary>
    public Task<ImageLabRunResult> Run(global::Zalralix.ImageLab.LayerStack source,
        IReadOnlyList<ImageLabStep> steps, CancellationToken cancellationToken)
    {
        // Passing the token to Task.Run as well means a token already cancelled before the work
        // starts gives a cancelled task without running any step.
        return Task.Run(() =>
        {
            // The source stage is always first and keeps the original stack, so trimming can later
            // release it like any other older stage.
            var stages = new List<ImageLabStageResult>
            {
                new(SourceStageId, "Source", LayerImaging.EncodePng(source), source.Width,
                    source.Height, Array.Empty<ImageLabMetric>(), Array.Empty<ImageLabOverlay>(),
                    Array.Empty<string>(), Array.Empty<ImageLabHistogram>(), source, TimeSpan.Zero)
            };

            // current is the stack handed from one step to the next; after the loop it is the
            // final output, or the last good stack when a step failed.
            var current = source;
            var storedStages = 0;
            // Disabled steps are filtered out here, so they add no stage at all rather than a
            // pass-through stage.
            foreach (var step in steps.Where(step => step.Enabled))
            {
                // Checked before each step, not inside it; a step only stops mid-way if it watches
                // the token it gets through its context.
                cancellationToken.ThrowIfCancellationRequested();

                var stopwatch = Stopwatch.StartNew();
                try
                {
                    // If RunStep throws, current is left unchanged, so the failure stage below
                    // shows the input the failing step received.
                    var context = RunStep(step, current, cancellationToken);
                    stopwatch.Stop();
                    current = context.Stack;
                    stages.Add(new ImageLabStageResult(step.InstanceId, step.DisplayName,
                        LayerImaging.EncodePng(current), current.Width, current.Height,
                        context.Metrics, context.Overlays, context.Warnings,
                        context.Histograms, current, stopwatch.Elapsed)
                    {
                        Texts = context.Texts,
                        SavedImages = context.SavedImages,
                    });
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown so it ends the whole run instead of being recorded
                    // as a failed stage by the general handler below.
                    throw;
                }
                catch (Exception ex)
                {
                    // Stop at a failing step, but keep what the pipeline has produced so far
                    // for inspection rather than discarding it.
                    stopwatch.Stop();
                    // The failed stage repeats the previous stack and preview and carries the
                    // error message, so the dashboard can show where the run stopped.
                    stages.Add(new ImageLabStageResult(step.InstanceId, step.DisplayName,
                        LayerImaging.EncodePng(current), current.Width, current.Height,
                        Array.Empty<ImageLabMetric>(), Array.Empty<ImageLabOverlay>(),
                        Array.Empty<string>(), Array.Empty<ImageLabHistogram>(), current,
                        stopwatch.Elapsed, ex.Message));
                    // Leaving here skips TrimToBudget for this pass, so stacks added since the
                    // last trim stay held in the result.
                    break;
                }

                // Trimming runs after each stage is added, which keeps the budget check bounded by
                // the newest stage rather than the whole run.
                storedStages += TrimToBudget(stages);
            }

            return new ImageLabRunResult(stages, current, DescribeDropped(storedStages, stages));
        }, cancellationToken);
    }

    /// <summary>
    /// The per-step body of <see cref="Run"/>.
    ///
    /// Resolves the step's declared input layer first — so a step that declares one sees that
    /// layer rather than whatever happens to be displayed — and falls back to the displayed
    /// layer only when the step does not require a specific one. It throws rather than runs
    /// when a <i>required</i> input is missing, because running it anyway would produce a
    /// plausible-looking but wrong stage.
    /// </summary>
    public static StepContext RunStep(ImageLabStep step, global::Zalralix.ImageLab.LayerStack stack,
        CancellationToken cancellationToken)
    {
        var layers = step.Layers;
        // An input that resolves to null falls through to the optional-input check rather than
        // failing straight away.
        var input = stack.Resolve(layers.Input);
        if (input == null)
        {
            if (layers.RequiresInput)
                throw new InvalidOperationException(
                    $"This step needs a {Describe(layers.Input)} layer, but the stack has none.");

            // Only optional inputs reach this fallback, so a step with no declared need runs
            // against whatever layer is active.
            input = stack.Active;
        }

        var context = new StepContext(stack, input, layers, step.DisplayName, cancellationToken);
        step.Execute(context);
        return context;
    }

    /// <summary>
    /// Releases the stacks of older stages, oldest first, while the estimated footprint of the
    /// stacks retained exceeds <see cref="MemoryBudgetBytes"/>. The newest stage is never
    /// eligible. Returns how many stages were trimmed, so the caller can say so.
    /// </summary>
    private int TrimToBudget(List<ImageLabStageResult> stages)
    {
        var trimmed = 0;
        // The bound excludes the last index, so the newest stage's stack is never released even if
        // it alone is over budget.
        for (var index = 0; index < stages.Count - 1; index++)
        {
            // The total is measured again on every pass, so the loop stops as soon as enough has
            // been released; with a 1 GiB budget and three 400 MiB stacks, only the oldest one is
            // released.
            if (LayerMemory.Measure(stages.Where(stage => stage.Stack != null).Select(stage => stage.Stack!)) <= MemoryBudgetBytes)
                break;

            // Stages released on an earlier call are skipped without counting, so the returned
            // number only counts new releases.
            if (stages[index].Stack == null)
                continue;

            // A record copy with Stack set to null keeps the preview and metrics while letting the
            // stack be collected.
            stages[index] = stages[index] with { Stack = null };
            trimmed++;
        }

        return trimmed;
    }

    /// <summary>
    /// What the result panel says when stages have been trimmed — or <c>null</c> when none
    /// were, which is the common case and should stay silent.
    /// </summary>
    private static string? DescribeDropped(int dropped, IReadOnlyList<ImageLabStageResult> stages)
    {
        // Zero gives null rather than a message, so a run that stayed within budget shows no
        // notice.
        if (dropped == 0)
            return null;

        var retained = LayerMemory.Measure(stages.Where(stage => stage.Stack != null).Select(stage => stage.Stack!));
        return $"The layers of {dropped} earlier {(dropped == 1 ? "stage" : "stages")} were released to stay " +
               $"within the memory budget ({LayerMemory.Describe(retained)} kept). Their previews are still available; " +
               "re-run the pipeline to work from one of them again.";
    }

    /// <summary>
    /// Any is left out so that a combined flag names only its single kinds, such as "mask or
    /// label"; it relies on LayerKind values being bit flags.
    /// </summary>
    private static string Describe(LayerKind kind)
        => string.Join(" or ", Enum.GetValues<LayerKind>()
            .Where(candidate => candidate != LayerKind.Any && (kind & candidate) != 0)
            .Select(candidate => candidate.ToString().ToLowerInvariant()));
}
