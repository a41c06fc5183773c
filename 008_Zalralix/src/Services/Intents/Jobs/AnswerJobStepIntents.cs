/*
 * Handles the answer_job_step intent, which records an answer for one instruction step of a job.
 * CheckAsync looks up the job and the step. For steps that expect a value, it also checks that the
 * answer normalizes without a problem. RunAsync looks the job and step up again and either
 * completes the step or stores the normalized answer through the recorder. It then reports that
 * step's verdict. RunAsync uses the null-forgiving operator, so it assumes the job and step still
 * resolve after the check.
 */
using Zalralix.Services.Jobs;

namespace Zalralix.Services.Intents.Jobs;

/// <summary>Answers an instruction step of a running job.</summary>
[Intent("answer_job_step", "Answer a job step",
    Access = IntentAccess.Write, History = IntentHistory.None)]
[Description("Answers an instruction step of a running job: 'true' confirms, 'yes'/'no', a choice, a number or text.")]
public sealed record AnswerJobStep(
    [property: Description("Job id.")] string JobId,
    [property: Description("Step id or exact step name.")] string Step,
    [property: Description("The answer: true for a confirmation, yes/no (ja/nein), a number (decimal point or comma), one of the step's choices, or text.")]
    string Answer) : IJobScopedIntent;

/// <summary>Records a step's answer (or merely completes an info step).</summary>
public sealed class AnswerJobStepHandler : IntentHandler<AnswerJobStep>
{
    private readonly IJobService jobs;
    private readonly JobRecorder recorder;

    public AnswerJobStepHandler(IJobService jobs, JobRecorder recorder)
    {
        this.jobs = jobs;
        this.recorder = recorder;
    }

    protected override async ValueTask<IReadOnlyList<Prerequisite>> CheckAsync(
        AnswerJobStep intent, IntentContext context)
    {
        var job = await jobs.GetJob(intent.JobId);
        var step = job is null ? null : JobLookup.Step(job, intent.Step);
        // One unmet prerequisite covers three cases: a missing job, an unknown step, and a node
        // that is not an instruction.
        if (job is null || step is null || step.Kind != JobNodeKind.Instruction)
            return new[] { Prerequisite.Unmet("step",
                $"There is no instruction step '{intent.Step}' in job '{intent.JobId}'.") };

        // None and Confirm steps take no value, so any Answer text passes here.
        if (step.Check is not (JobCheckKind.None or JobCheckKind.Confirm))
        {
            // Only the problem matters at this point; the normalized value is discarded, and
            // RunAsync normalizes the answer again.
            JobAnswers.Normalize(step, intent.Answer, out var problem);
            if (problem is not null)
                return new[] { Prerequisite.Unmet("answer", problem) };
        }
        return new[] { Prerequisite.Met("step") };
    }

    protected override async Task RunAsync(AnswerJobStep intent, IntentContext context)
    {
        var job = (await jobs.GetJob(intent.JobId))!;
        var step = JobLookup.Step(job, intent.Step)!;

        // None and Confirm steps are completed without storing the answer. Other steps store the
        // normalized value. The problem output is ignored here because CheckAsync has already
        // rejected a faulty answer.
        var updated = step.Check is JobCheckKind.None or JobCheckKind.Confirm
            ? await recorder.CompleteStep(intent.JobId, step.NodeId)
            : await recorder.SetAnswer(intent.JobId, step.NodeId,
                JobAnswers.Normalize(step, intent.Answer, out _));

        // Reports null when the recorder returns null, when there is no result for this node, or
        // when that result has no verdict yet.
        context.Output["stepVerdict"] = updated?.Results.FirstOrDefault(result => result.NodeId == step.NodeId)?.Verdict?.ToString();
    }
}
