namespace Zalralix.Services.Ai.Permissions;

/// <summary>What the person is asked once a tool is about to run.</summary>
public enum AiPermissionDecision
{
    /// <summary>Apply it this time; ask again next time.</summary>
    Allow,

    /// <summary>Apply it and remember the decision for every later tool round.</summary>
    AllowAlways,

    /// <summary>Do not apply it.</summary>
    Deny
}
