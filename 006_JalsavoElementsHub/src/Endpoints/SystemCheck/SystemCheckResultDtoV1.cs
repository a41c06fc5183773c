/*
 * One check's outcome for the API: run id and status are required, while name and details are
 * optional.
 */
namespace Jalsavo.ElementsHub.Endpoints.SystemCheck;

public record class SystemCheckResultDtoV1
{
    public required int RunIdentifier { get; init; }

    public string? Name { get; init; }

    public required string Status { get; init; }

    public string? Details { get; init; }
}
