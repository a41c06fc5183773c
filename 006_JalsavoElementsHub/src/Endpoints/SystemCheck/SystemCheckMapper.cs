/*
 * Extension methods that map a system check run and its results into V1 DTOs. The run mapping
 * calls the result mapping once per result, keeping their order.
 */
using Jalsavo.SeltaVex.Helpers;
using Jalsavo.SeltaVex.Services.SystemCheck.Entities;

namespace Jalsavo.ElementsHub.Endpoints.SystemCheck;

public static class SystemCheckMapper
{
    public static SystemCheckResultDtoV1 ToV1Dto(this SystemCheckResult result)
    {
        return new SystemCheckResultDtoV1
        {
            RunIdentifier = result.RunIdentifier,
            Name = result.Check.LocalizedName,
            Status = result.Status.ToLowerCamelCase(),
            Details = result.Details
        };
    }

    public static SystemCheckRunDtoV1 ToV1Dto(this SystemCheckRun run)
    {
        // Runs is not assigned here, so the DTO type must create the list itself before Add is
        // called. A run with no results yields an empty Runs list.
        var dto = new SystemCheckRunDtoV1
        {
            Passed = run.Passed
        };
        foreach (var result in run.Results)
        {
            dto.Runs.Add(result.ToV1Dto());
        }
        return dto;
    }
}
