using Zalralix.Services.Ai;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace Zalralix.Services.Porters;

/// <summary>One try at a porter, as the model wrote it and as far as it got.</summary>
/// <remarks>
/// The code is kept alongside the problem it ran into.
/// </remarks>
public sealed record AiPorterAttempt(int Number, string Code, string? Problem);

/// <summary>What came out of a request to write a porter: the porter if one was written, plus how that went.</summary>
/// <param name="DraftFolder">The folder the attempt was tested from.</param>
/// <remarks>
/// The porter, its test result and the folder it came from travel together.
/// </remarks>
public sealed record AiPorterResult(string DraftFolder, LoadedPorter Porter, PorterTestResult Test, IReadOnlyList<AiPorterAttempt> Attempts, bool Succeeded);
