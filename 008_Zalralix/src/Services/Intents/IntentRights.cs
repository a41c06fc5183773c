namespace Zalralix.Services.Intents;

/// <summary>A typed command that the UI, the assistant, MCP, deep links and the command line share.</summary>
public interface IIntent;

/// <summary>How a caller may use one right: not at all, after asking the user, or without asking.</summary>
public enum IntentPermission
{
    Off,
    Ask,
    WithoutAsking
}

/// <summary>The right an intent acts on.</summary>
public enum IntentRight
{
    Read,
    Write,
    Delete,
    Code,
    Overwrite,
    SwitchDatabase
}

/// <summary>A right an intent needs beyond its read or write access.</summary>
public enum IntentSpecialRight
{
    None,
    Delete,
    SwitchDatabase,
    Code
}

/// <summary>A check every intent passes before its handler's own prerequisites.</summary>
public interface IIntentGate
{
    /// <summary>Null when the intent may go on; otherwise the unmet prerequisite.</summary>
    Task<Prerequisite?> CheckAsync(IIntent intent, IntentDescriptor descriptor);
}

/// <summary>An intent that carries code, such as script steps, which the Code right governs.</summary>
public interface ICodeCarryingIntent
{
    bool CarriesCode { get; }
}

/// <summary>An intent that writes a file which may replace an existing one.</summary>
public interface IOverwritingIntent
{
    string? OverwriteTarget { get; }
}
