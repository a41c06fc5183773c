/*
 * Exposes the AI tools on offer as a read-only list.
 */
namespace Zalralix.Services.Ai.Tools;

public interface IAiToolset
{
    IReadOnlyList<AiTool> Tools { get; }
}
