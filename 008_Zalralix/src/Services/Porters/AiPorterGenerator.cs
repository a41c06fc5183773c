using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

using Microsoft.Extensions.AI;

using Zalralix.Porters;
using Zalralix.Services.Ai.Providers;

namespace Zalralix.Services.Porters;

/// <summary>
/// Writes an importer for a file whose format Zalralix does not know: the sample and what the user
/// says about it go to the agent, its answer is compiled as a project, run on the same file and
/// corrected up to three times until it imports the data without a problem.
/// </summary>
public sealed partial class AiPorterGenerator(IChatClientFactory ai, PorterProjectService porters)
{
    /// <summary>The attempts after the first one; four in total.</summary>
    public const int MaxFixes = 3;

    /// <summary>What of the file is shown to the agent: so many lines, and the first rows split.</summary>
    private const int SampleLines = 60, SampleRows = 3;

    /// <summary>Where the drafts the porter agent writes and builds are kept.</summary>
    public static string DraftsRoot =>
        Path.Combine(Path.GetTempPath(), "zalralix-ai-porter");

    /// <summary>Deletes the draft a folder belongs to; folders outside <see cref="DraftsRoot"/> are left alone.</summary>
    public static void DeleteDraft(string? draftFolder)
    {
        // The separator is trimmed so the prefix test below works whether or not the temp path
        // ends in one.
        var root = Path.GetFullPath(DraftsRoot).TrimEnd(Path.DirectorySeparatorChar);
        var full = draftFolder is null ? null : Path.GetFullPath(draftFolder);
        // Requiring the root plus a separator keeps a sibling folder such as "zalralix-ai-porter2"
        // and the root itself from matching; the comparison ignores case.
        if (full is null || !full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            return;

        // Only the first segment below the root is kept, so a path to an attempt folder deletes
        // the whole draft it belongs to, every attempt with it.
        var draft = Path.Combine(root, full[(root.Length + 1)..].Split(Path.DirectorySeparatorChar)[0]);
        try
        {
            // A draft still in use or locked stays behind; the stale sweep removes it once it is a
            // day old.
            Directory.Delete(draft, recursive: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>Deletes the drafts that were last written more than a day ago.</summary>
    private static void DeleteStaleDrafts()
    {
        if (!Directory.Exists(DraftsRoot))
            return;
        foreach (var folder in Directory.EnumerateDirectories(DraftsRoot))
        {
            try
            {
                // Age is taken from the folder's last write time, so a draft still being written
                // to is not swept by another run.
                if (Directory.GetLastWriteTimeUtc(folder) < DateTime.UtcNow.AddDays(-1))
                    Directory.Delete(folder, recursive: true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>Writes a porter for <paramref name="fileName"/>, builds it, tests it on <paramref name="sample"/> and corrects it until it works or the attempts run out.</summary>
    /// <param name="sibling">The bytes of the other files a file of this format keeps beside it, by name.</param>
    /// <param name="description">What the user says about the files, often the source of a manufacturer's format.</param>
    public async Task<AiPorterResult> Generate(string fileName, byte[] sample, Func<string, byte[]?> sibling, string description,
                                               IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        var client = await ai.RequireClient();
        var title = TitleFor(fileName);
        // Each run clears old drafts first, so the temp folder does not grow without bound across
        // sessions.
        DeleteStaleDrafts();
        // A fresh folder per run keeps parallel generations apart; each attempt gets a numbered
        // subfolder below it.
        var draftRoot = Path.Combine(DraftsRoot, Guid.NewGuid().ToString("N"));

        var conversation = new List<ChatMessage>();
        var attempts = new List<AiPorterAttempt>();
        string message = FirstMessage(fileName, sample, description, title);
        LoadedPorter? last = null;
        PorterTestResult? test = null;
        string? lastFolder = null;

        // Attempt 1 writes the porter, attempts 2 to 4 correct it; with MaxFixes = 3 the agent is
        // asked four times at most.
        for (var attempt = 1; attempt <= 1 + MaxFixes; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(attempt == 1 ? "Writing the porter…" : $"Correcting the porter (attempt {attempt} of {1 + MaxFixes})…");

            // The whole conversation is sent every turn, so the agent sees its earlier code and
            // the problems reported on it.
            conversation.Add(new(ChatRole.User, message));
            var response = await client.GetResponseAsync(conversation, new() { Instructions = SystemPrompt(title) }, cancellationToken);
            conversation.AddMessages(response);

            var code = ExtractCode(response.Text);
            // The previous build is discarded before the next is made, so only one loaded draft is
            // held at a time.
            if (last is not null)
                PorterProjectService.Discard(last);
            lastFolder = PorterScaffolder.CreateFromSource(Path.Combine(draftRoot, attempt.ToString(CultureInfo.InvariantCulture)), title,
                typeof(PorterImporter).Assembly.Location, code, Path.GetExtension(fileName));
            progress?.Report("Compiling and trying it on the file…");
            last = await porters.BuildDraft(lastFolder);
            // A test runs only on a successful build; a null test then reads as "not run" in
            // Assess.
            test = last.Succeeded ? await PorterProjectService.Test(last, fileName, sample, sibling, cancellationToken) : null;

            var problem = Assess(last, test);
            attempts.Add(new(attempt, code, problem));
            if (problem is null)
                return new(lastFolder, last, test, attempts, Succeeded: true);

            // The next turn carries the problem and what the importer read, so the agent fixes
            // against concrete output.
            message = FixMessage(problem, test);
        }

        // The loop runs at least once, so the last folder and build are set here; the result is
        // returned unaccepted for the user to decide.
        return new(lastFolder!, last!, test, attempts, Succeeded: false);
    }

    /// <summary>What is wrong with an importer build and its test, or null when it is fine.</summary>
    public static string? Assess(LoadedPorter porter, PorterTestResult? test)
    {
        if (!porter.Succeeded)
        {
            var errors = porter.Diagnostics.Where(diagnostic => diagnostic.IsError).Select(diagnostic => $"{diagnostic.Location}: {diagnostic.Message}").ToList();
            // When the build fails without compiler errors, the manifest error or a missing
            // importer class is reported so the message is never empty.
            return "The code does not compile:\n" + string.Join("\n", errors.Count is > 0 ? errors : [porter.ManifestError ?? "no importer class found"]);
        }
        if (test is null || test.Error is not null)
            return "Running it on the sample file failed: " + (test?.Error ?? "not run");

        // A test without an error is taken to carry a context.
        var context = test.Context!;
        if (context.Measurements.Count == 0)
            return "It ran but imported no row from the sample file.";

        // Ordinal comparison: metric ids differing only in case count as different columns.
        var filled = context.Measurements.SelectMany(measurement => measurement.Values).Select(value => value.MetricId).ToHashSet(StringComparer.Ordinal);
        var empty = context.Metrics.Where(metric => !filled.Contains(metric.Id)).Select(metric => metric.Id).ToList();
        var undeclared = filled.Where(id => context.Metrics.All(metric => metric.Id != id)).ToList();

        var problems = new List<string>();
        if (empty.Count > 0)
            problems.Add("These declared columns got no value in any row: " + string.Join(", ", empty) + ".");
        if (undeclared.Count > 0)
            problems.Add("These columns are filled but never declared with context.Metric: " + string.Join(", ", undeclared) + ".");
        // At most ten warnings go back, so one warning per row does not flood the message.
        if (context.Warnings.Count > 0)
            problems.Add("The importer warned: " + string.Join(" | ", context.Warnings.Take(10)) + ".");
        // Null means accepted: the build works, rows were read, every declared column is filled,
        // nothing undeclared and no warnings.
        return problems.Count == 0 ? null : string.Join("\n", problems);
    }

    /// <summary>What the importer produced, in short, for the user to confirm and for a chat message.</summary>
    public static string Summary(PorterTestResult? test)
    {
        var context = test?.Context;
        if (context is null)
            return "";
        var text = new StringBuilder();
        // Example: "Rows read: 12. Columns: RA (Number, µm), NAME (Text)."
        text.AppendLine(CultureInfo.InvariantCulture, $"Rows read: {context.Measurements.Count}. Columns: {string.Join(", ", context.Metrics.Select(metric => $"{metric.Id} ({metric.Type}{(metric.Unit is null ? "" : ", " + metric.Unit)})"))}.");
        foreach (var measurement in context.Measurements.Take(SampleRows))
        {
            var values = string.Join("; ", measurement.Values.Select(value => value.MetricId + "=" + Format(value.Value)));
            text.AppendLine(CultureInfo.InvariantCulture, $"- {measurement.Name ?? "(no name)"}: {values}");
        }
        return text.ToString();
    }

    /// <summary>
    /// Large values are summarised (a count, a file name, a size) so a row stays one short line.
    /// </summary>
    private static string Format(object value) => value switch
    {
        double number => number.ToString("G6", CultureInfo.InvariantCulture),
        IReadOnlyList<double> numbers => $"[{numbers.Count} numbers]",
        PorterFileValue file => "file " + file.FileName,
        PorterHeightmap heightmap => $"heightmap {heightmap.Columns}x{heightmap.Rows}",
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? "",
    };

    private static string TitleFor(string fileName)
    {
        // Example: "roughness_2024_scan-07.txt" gives "Roughness Scan format"; all-digit words are
        // dropped and three words kept at most.
        var words = WordSplit().Split(Path.GetFileNameWithoutExtension(fileName))
            .Where(word => word.Length > 0 && !word.All(char.IsDigit)).Take(3).ToList();
        return words.Count == 0 ? "Imported format" : string.Join(" ", words.Select(word => char.ToUpperInvariant(word[0]) + word[1..])) + " format";
    }

    /// <summary>
    /// The title is fixed here and in the scaffold, so the porter's name does not depend on what
    /// the agent writes.
    /// </summary>
    private static string SystemPrompt(string title) => $"""
        You write Zalralix porters: C# importers that read a measurement file format into Zalralix.
        Write exactly one C# file with one public sealed class derived from PorterImporter, in a
        namespace of your choice, against this contract and nothing else:

        {PorterScaffolder.AgentsContract}

        Rules:
        - Detect returns Certain only for files that have the structure of the sample (a header line,
          a signature, a column layout), Possible for the right extension with an unclear structure,
          and None otherwise. It must be cheap.
        - Declare every column with context.Metric before filling it; ids are stable, upper case,
          without spaces. Give units where the file states them. Numbers are numbers (PorterFile.Number
          accepts either decimal separator), not text.
        - One row per measurement; set a SourceId that stays the same when the file is imported again.
        - Never invent values. Skip what you cannot read with context.Warn.
        - The porter is called "{title}".
        Reply with ONLY the complete code in a single ```csharp fenced block.
        """;

    private static string FirstMessage(string fileName, byte[] sample, string description, string title) => $"""
        Write a porter for files like {Describe(fileName, sample)}.
        What the user says about them: {(string.IsNullOrWhiteSpace(description) ? "(nothing)" : description.Trim())}

        The beginning of the file:
        ```
        {SampleExcerpt(fileName, sample)}
        ```
        """;

    /// <summary>
    /// A zero byte in the first 4096 bytes marks the file as binary; a text file with a late zero
    /// byte still counts as text.
    /// </summary>
    private static bool LooksText(byte[] sample) => sample.Take(4096).All(b => b != 0);

    private static string Describe(string fileName, byte[] sample) =>
        $"\"{fileName}\" ({sample.Length} bytes{(LooksText(sample) ? $", {new PorterFile(fileName, sample, null).Lines.Count} lines" : "")})";

    /// <summary>The beginning of the file, in a form the agent can read: the lines of a text file, the printable strings of a binary one.</summary>
    public static string SampleExcerpt(string fileName, byte[] sample)
    {
        if (!LooksText(sample))
            return $"Binary file of {sample.Length} bytes. First 256 bytes as hex:\n{Convert.ToHexString(sample.Take(256).ToArray())}\nPrintable strings: {string.Join(" | ", PrintableStrings(sample).Take(20))}";
        // Only the first 60 lines go to the agent, which keeps the prompt short for large files.
        return string.Join("\n", new PorterFile(fileName, sample, null).Lines.Take(SampleLines));
    }

    /// <summary>
    /// The same project as a chat context: the porter, its files and the last test. The whole
    /// project goes in every turn, because the agent answers with complete files and must not
    /// lose the rest of what it wrote.
    /// </summary>
    public static string EditorPrompt(LoadedPorter porter, string openFile, IReadOnlyDictionary<string, string> files,
                                      PorterTestResult? test, string? sampleName, byte[]? sample)
    {
        var text = new StringBuilder();
        text.AppendLine(CultureInfo.InvariantCulture, $"""
            You help write an Zalralix porter: C# importers (and optionally job exporters) that read a measurement
            file format into Zalralix. The porter project "{porter.Title}" is compiled against this contract and nothing else:

            {PorterScaffolder.AgentsContract}

            Rules:
            - Detect is cheap and returns Certain only for files with the structure the porter reads.
            - Declare every column with context.Metric before filling it; ids are stable, upper case, without spaces.
              Numbers are numbers (PorterFile.Number accepts either decimal separator), not text.
            - One row per measurement with a SourceId that stays the same when the file is imported again.
            - Never invent values; report what cannot be read with context.Warn.
            - Keep what the user did not ask to change.

            The files of the project:
            """);
        foreach (var (path, content) in files)
        {
            // The open file is marked because the reply must replace exactly that file.
            text.AppendLine(CultureInfo.InvariantCulture, $"--- {path}{(path == openFile ? " (open in the editor: the file you change)" : "")}");
            text.AppendLine(LanguageFence(path));
            text.AppendLine(content);
            text.AppendLine("```");
        }
        var problems = porter.Diagnostics.Select(diagnostic => $"{diagnostic.Location}: {diagnostic.Message}")
            .Concat(porter.ManifestError is { } error ? [error] : []).Take(30).ToList();
        if (problems.Count > 0)
        {
            text.AppendLine("Messages of the last build:");
            problems.ForEach(problem => text.AppendLine(problem));
        }
        if (sampleName is not null && sample is not null)
        {
            text.AppendLine(CultureInfo.InvariantCulture, $"The user tests the porter with {Describe(sampleName, sample)}. Its beginning:");
            text.AppendLine("```");
            text.AppendLine(SampleExcerpt(sampleName, sample));
            text.AppendLine("```");
        }
        if (test is not null)
        {
            text.AppendLine(test.Error is null ? "The last test read:" : "The last test failed: " + test.Error);
            text.Append(Summary(test));
            foreach (var warning in test.Context?.Warnings.Take(10) ?? [])
                text.AppendLine(CultureInfo.InvariantCulture, $"Warning: {warning}");
        }
        // The reply is read as one fenced block replacing the open file, so the agent is held to
        // that file and its language.
        text.AppendLine(CultureInfo.InvariantCulture, $"Reply with a short explanation and the complete new content of {openFile} in a single {LanguageFence(openFile)} fenced block. Change only {openFile}.");
        return text.ToString();
    }

    /// <summary>The fence language for a file of the project, so the agent writes what the reply is read as.</summary>
    private static string LanguageFence(string file) =>
        file.EndsWith(".cs", StringComparison.OrdinalIgnoreCase) ? "```csharp" : file.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? "```json" : "```";

    private static string FixMessage(string problem, PorterTestResult? test) => $"""
        The porter is not right yet.
        {problem}
        {Summary(test)}
        Fix it and reply with ONLY the complete corrected code in a single ```csharp fenced block. No explanation.
        """;

    private static IEnumerable<string> PrintableStrings(byte[] data)
    {
        var current = new StringBuilder();
        // Only the first 64 KiB are scanned; runs shorter than four characters are dropped as
        // noise.
        foreach (var b in data.Take(65536))
            if (b is >= 32 and < 127)
                current.Append((char)b);
            else
            {
                if (current.Length >= 4)
                    yield return current.ToString();
                current.Clear();
            }
        if (current.Length >= 4)
            yield return current.ToString();
    }

    /// <summary>The C# inside the fenced block of the reply, or the whole reply when there is no fence, as a porter class is code and nothing else.</summary>
    public static string ExtractCode(string response)
    {
        // The first fenced block is taken, with any language tag; an unfenced reply is used as
        // code whole.
        var match = CodeBlock().Match(response ?? "");
        return (match.Success ? match.Groups["code"].Value : response ?? "").Trim();
    }

    /// <summary>
    /// Lazy match, so a reply with two blocks yields only the first.
    /// </summary>
    [GeneratedRegex(@"```[a-zA-Z#]*\s*\n(?<code>[\s\S]*?)```")]
    private static partial Regex CodeBlock();

    [GeneratedRegex(@"[^A-Za-z0-9]+")]
    private static partial Regex WordSplit();
}
