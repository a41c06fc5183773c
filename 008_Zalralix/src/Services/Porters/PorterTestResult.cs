/*
 * Captures one file's porter test: detections, chosen importer, context or error, and elapsed
 * time.
 */
namespace Zalralix.Services.Porters;

using System;
using System.Collections.Generic;
using Zalralix.Porters;

public sealed record PorterTestResult(
    string FileName,
    IReadOnlyList<(PorterImporter Importer, PorterConfidence Confidence)> Detections,
    PorterImporter? Importer,
    PorterImportContext? Context,
    string? Error,
    TimeSpan Elapsed)
{
    /// <summary>
    /// Needs both a null error and a non-null context.
    /// </summary>
    public bool Succeeded => Error is null && Context is not null;
}
