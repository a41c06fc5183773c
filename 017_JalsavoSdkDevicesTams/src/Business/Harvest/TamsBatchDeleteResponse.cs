using Jalsavo.Sdk.Devices.Tams.Business.Harvest.Contracts;

namespace Jalsavo.Sdk.Devices.Tams.Business.Harvest;

/// <summary>
/// The answer to a batch deletion.
///
/// Every HTTP answer a delete can carry is returned as this value rather than
/// thrown. The caller decides what each status means, and in particular
/// whether a failed batch may be retried.
/// </summary>
public sealed record TamsBatchDeleteResponse(
    int StatusCode,
    TamsBatchDeleteBody? Success,
    TamsErrorBody? Error,
    string RawBody);
