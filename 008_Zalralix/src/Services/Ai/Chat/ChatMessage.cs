using Zalralix.Services.Ai.Presentation;

namespace Zalralix.Services.Ai.Chat;

/// <summary>Reasoning the model wrote before acting.</summary>
public sealed class ReasoningItem : AiChatItem
{
    /// <summary>
    /// Defaults to empty so the text is never null before it is set.
    /// </summary>
    public string Text { get; set; } = string.Empty;
}

/// <summary>A chart the assistant put in the conversation.</summary>
public sealed class ChartItem : AiChatItem
{
    /// <summary>
    /// The chart is kept as passed; the item exposes it read-only with no setter.
    /// </summary>
    public ChartItem(AiChart chart) => Chart = chart;

    public AiChart Chart { get; }
}

/// <summary>A table the assistant put in the conversation.</summary>
public sealed class TableItem : AiChatItem
{
    public TableItem(AiTable table) => Table = table;

    public AiTable Table { get; }
}

/// <summary>A message shown in the conversation besides the assistant's answer.</summary>
public sealed class NoticeItem : AiChatItem
{
    /// <summary>
    /// The message is fixed at construction; the item has no way to change it later.
    /// </summary>
    public NoticeItem(string message) => Message = message;

    public string Message { get; }
}
