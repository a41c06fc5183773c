using Jalsavo.DataVault.Entities.Business.Measurements;

namespace Jalsavo.ElementsHub.Business.Devices;

/// <summary>
/// A measurement component as it was logged, including the database id.
/// </summary>
public sealed record LoggedMeasurement(long Id, MeasurementComponent Component, DateTimeOffset PublishedAt);
