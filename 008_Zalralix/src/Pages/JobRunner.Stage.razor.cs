namespace Zalralix.Pages;

/// <summary>
/// The job runner: walks the operator through a job's steps one at a time. One page, three stages - Setup
/// (identify the job), Run (measure and analyse each step in turn), Summary (the finished report).
/// </summary>
public partial class JobRunner : ZalralixWindow, IDisposable
{
    /// <summary>
    /// Stages run in order Setup, Run, Summary; the explicit values keep that order numeric.
    /// </summary>
    public enum Stage
    {
        Setup = 0,
        Run = 1,
        Summary = 2,
    }
}
