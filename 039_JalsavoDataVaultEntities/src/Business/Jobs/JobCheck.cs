namespace Jalsavo.DataVault.Entities.Business.Jobs;

/// <summary>
/// What the operator has to do when a position reaches its instruction.
/// </summary>
public enum JobCheckKind
{
    /// <summary>Nothing to do; the position simply runs.</summary>
    None = 0x00,

    /// <summary>The operator confirms that they are ready or that the preparation is done.</summary>
    Confirm = 0x01,

    /// <summary>A simple yes or no answer.</summary>
    YesNo = 0x02,

    /// <summary>A free text answer.</summary>
    Text = 0x03,

    /// <summary>A number answer optionally checked against a specification.</summary>
    Number = 0x04,

    /// <summary>Choosing one option from a list.</summary>
    Choice = 0x05
}

/// <summary>
/// Values are explicit, so the numbers stay stable when kinds are added at the end.
/// </summary>
public enum JobFieldKind
{
    Text = 0x00,
    Number = 0x01,
    Date = 0x02,
    Choice = 0x03
}

/// <summary>
/// How an image analysis gets its photograph.
/// </summary>
public enum JobImageSource
{
    /// <summary>The operator takes or chooses a photograph.</summary>
    Photo = 0x00,

    /// <summary>The image is measured directly by a device using the bound measurement method.</summary>
    Device = 0x01
}

/// <summary>
/// The kind of a node within a job flow.
/// </summary>
public enum JobNodeKind
{
    /// <summary>A container of further work on one or more related objects.</summary>
    Group = 0x00,

    /// <summary>A position to measure on a sample, with an instruction and what is collected there.</summary>
    Position = 0x01,

    /// <summary>A step the operator confirms or reads before, between or after measurements.</summary>
    Instruction = 0x02,

    /// <summary>
    /// Repeats the members once per object in the same scope, varying one measurement dimension
    /// over that object's position grid. Yields a result per index.
    /// </summary>
    Series = 0x03,

    /// <summary>
    /// Captures a photograph (or a device measurement), has it analysed by a classification,
    /// severity, object-detection or OCR model, and turns the result into a verdict or a meaning
    /// value. The work is queued as an assignment and the member waits until it is done.
    /// </summary>
    ImageAnalysis = 0x04,

    /// <summary>
    /// A question the operator answers (a confirmation or a choice). Its verdict and completeness
    /// come from its children.
    /// </summary>
    Decision = 0x05
}

/// <summary>
/// Draft is zero, so a new or unset job reads as Draft. Keep the existing numbers when adding
/// states.
/// </summary>
public enum JobStatus
{
    Draft = 0x00,
    InProgress = 0x01,
    Completed = 0x02,
    Aborted = 0x03
}

/// <summary>
/// An aggregated verdict for a job or for one group within it.
/// </summary>
public enum JobVerdict
{
    /// <summary>
    /// Values rise with severity, so comparing verdicts numerically orders them from Pass to Fail.
    /// </summary>
    Pass = 0x00,
    Warning = 0x01,
    Fail = 0x02
}

/// <summary>
/// How a check is reduced across the positions it covers.
/// </summary>
public enum RuleStatistic
{
    /// <summary>Every position is tested on its own.</summary>
    Each = 0x00,

    /// <summary>
    /// From here on, each statistic reduces all covered positions to one number before the check is
    /// tested; only Each tests positions separately.
    /// </summary>
    Mean = 0x01,
    Median = 0x02,
    Min = 0x03,
    Max = 0x04,
    StdDev = 0x05,
    Range = 0x06,
    Count = 0x07,
    ShareBelow = 0x08,
    ShareAbove = 0x09,

    /// <summary>The step's Image Lab recipe reports a pass.</summary>
    ImageLabPass = 0x0A
}
