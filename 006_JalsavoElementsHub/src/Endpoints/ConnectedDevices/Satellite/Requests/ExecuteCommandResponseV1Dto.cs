namespace Jalsavo.ElementsHub.Endpoints.ConnectedDevices.Satellite.Requests;

/// <param name="CommandKey">The key of the executed command.</param>
/// <param name="Success">Whether the command was executed.</param>
public record ExecuteCommandResponseV1Dto
{
    public required string CommandKey { get; init; }

    public required bool Success { get; init; }
}
