namespace Zalralix.Services.ImageLab.Steps;

/// <summary>
/// A <see cref="CSharpScriptStep"/> whose code was written by an AI assistant.
/// </summary>
public sealed class AiGeneratedScriptStep : CSharpScriptStep
{
    /// <summary>
    /// Identifier used to recognise this step type; changing it breaks matching of steps already
    /// saved with it.
    /// </summary>
    public const string StepTypeId = "ai-script";

    public override string TypeId => StepTypeId;
    public override string DisplayName => "AI Generated";
    public override string Icon => "sparkles";
}
