/*
 * Marks a tool as reading or writing; Read is the zero default.
 */
namespace Zalralix.Services.Ai.Tools;

public enum AiToolAccess
{
    Read,
    Write
}
