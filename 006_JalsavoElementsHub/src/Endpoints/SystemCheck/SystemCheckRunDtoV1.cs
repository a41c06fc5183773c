/*
 * Defines the version 1 response shape of a system check run: an overall pass flag and per-check
 * results.
 */
using Jalsavo.SeltaVex.Services.SystemCheck.Entities;

namespace Jalsavo.ElementsHub.Endpoints.SystemCheck;

public record SystemCheckRunDtoV1
{
    public bool Passed { get; init; }
    public IList<SystemCheckResultDtoV1> Runs { get; } = new List<SystemCheckResultDtoV1>();
}
