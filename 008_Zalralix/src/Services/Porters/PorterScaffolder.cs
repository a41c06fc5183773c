/*
 * Generates the folder of a porter project from a title. Create builds a full starter set from
 * fixed templates, while CreateFromSource wraps a supplied source file in a smaller set. Both
 * derive the porter id with Slug and the class and namespace names with Pascal, which is built on
 * Slug. Each file goes through Write. The templates are plain text in which Create replaces the
 * {{...}} markers by simple string replacement; no C# is parsed.
 */
using System.IO;
using System.Text;
using Zalralix.Porters;

namespace Zalralix.Services.Porters;

/// <summary>
/// Creates the file set of a new porter: the porter.json manifest, a commented importer
/// stub with a working example, a job exporter stub, the project file for editing, a README
/// and the contract for AI tools.
/// </summary>
public static class PorterScaffolder
{
    /// <summary>
    /// Importer source with the markers {{Namespace}}, {{Title}}, {{ClassName}} and
    /// {{MetricPrefix}}. Its Detect accepts only .csv and .txt, which matches the Extensions that
    /// Create puts in the manifest. {{Title}} appears here only inside doc comments, so Create
    /// inserts it unescaped.
    /// </summary>
    private const string ImporterTemplate = "using Zalralix.Porters;\r\n\r\nnamespace {{Namespace}};\r\n\r\n/// <summary>\r\n/// Reads {{Title}} files. Detect decides whether a file is ours, Import turns it into\r\n/// measurements. The example reads a semicolon- or comma-separated table whose first line\r\n/// holds the column names \"Sample\" and \"Gloss 60\"; replace it with your format.\r\n/// </summary>\r\npublic sealed class {{ClassName}} : PorterImporter\r\n{\r\n    public override PorterConfidence Detect(PorterFile file)\r\n    {\r\n        if (file.Extension is not (\".csv\" or \".txt\"))\r\n        {\r\n            return PorterConfidence.None;\r\n        }\r\n\r\n        var header = file.Lines.Count > 0 ? file.Lines[0] : \"\";\r\n        return header.Contains(\"Sample\") && header.Contains(\"Gloss 60\")\r\n            ? PorterConfidence.Certain\r\n            : PorterConfidence.None;\r\n    }\r\n\r\n    public override void Import(PorterFile file, PorterImportContext context)\r\n    {\r\n        var gloss = context.Metric(\"{{MetricPrefix}}GLOSS_60\", \"Gloss 60°\", PorterValueType.Number, \"GU\");\r\n        gloss.Category = \"gloss\";\r\n        gloss.Decimals = 1;\r\n        gloss.Names[\"de-DE\"] = \"Glanz 60°\";\r\n\r\n        var separator = file.Lines[0].Contains(';') ? ';' : ',';\r\n        var columns = file.Lines[0].Split(separator).Select(column => column.Trim()).ToList();\r\n        var sampleColumn = columns.IndexOf(\"Sample\");\r\n        var glossColumn = columns.IndexOf(\"Gloss 60\");\r\n\r\n        foreach (var line in file.Lines.Skip(1).Where(line => line.Trim().Length > 0))\r\n        {\r\n            var cells = line.Split(separator);\r\n            if (cells.Length <= Math.Max(sampleColumn, glossColumn))\r\n            {\r\n                context.Warn($\"Skipped a short line: {line}\");\r\n                continue;\r\n            }\r\n\r\n            var measurement = context.Measurement(cells[sampleColumn].Trim());\r\n            if (PorterFile.Number(cells[glossColumn]) is { } value)\r\n            {\r\n                measurement.Value(gloss.Id, value);\r\n            }\r\n        }\r\n    }\r\n}";

    /// <summary>
    /// Job exporter source. {{Title}} appears once as a quoted string literal (DisplayName) and
    /// once in a doc comment, which is why Create handles the two forms separately.
    /// </summary>
    private const string JobExporterTemplate = "using System.Globalization;\r\nusing System.Text;\r\nusing Zalralix.Porters;\r\n\r\nnamespace {{Namespace}};\r\n\r\n/// <summary>\r\n/// Writes a Job Mode result as {{Title}} file: one line per reading with the job's header fields,\r\n/// the step and its verdict. Adapt the columns to what the receiving system expects; delete this\r\n/// file if the porter only imports.\r\n/// </summary>\r\npublic sealed class {{ClassName}} : PorterJobExporter\r\n{\r\n    public override string DisplayName => \"{{Title}}\";\r\n\r\n    public override string FileExtension => \".txt\";\r\n\r\n    public override void Export(PorterJob job, PorterExportContext context)\r\n    {\r\n        var text = new StringBuilder();\r\n        text.AppendLine($\"JOB\\t{job.Name}\\t{job.TemplateName}\\t{job.Verdict ?? \"-\"}\");\r\n        foreach (var field in job.Header)\r\n        {\r\n            text.AppendLine($\"HEADER\\t{field.Label}\\t{field.Value}\");\r\n        }\r\n\r\n        foreach (var step in job.AllSteps())\r\n        {\r\n            foreach (var reading in step.Readings)\r\n            {\r\n                var values = string.Join(\"\\t\", job.Metrics.Select(metric =>\r\n                    reading.Values.TryGetValue(metric.Id, out var value) ? value.ToString(\"0.###\", CultureInfo.InvariantCulture) : \"\"));\r\n                text.AppendLine($\"READING\\t{step.Name}\\t{step.Verdict ?? \"-\"}\\t{reading.Timestamp:yyyy-MM-dd HH:mm:ss}\\t{values}\");\r\n            }\r\n        }\r\n\r\n        context.WriteText(text.ToString());\r\n    }\r\n}";
    /// <summary>
    /// Markdown text written as AGENTS.md by both Create and CreateFromSource and also returned by
    /// AgentsContract, so all three share this one string.
    /// </summary>
    private const string Agents = "# Zalralix porter: contract for AI tools\r\n\r\nThis folder is an Zalralix porter project. Zalralix compiles every `.cs` file here with Roslyn\r\nagainst the porter SDK (`Zalralix.Porter.Sdk`, namespace `Zalralix.Porters`) and nothing else\r\nof Zalralix. Implicit usings: System, System.Collections.Generic, System.IO, System.Linq,\r\nSystem.Net.Http, System.Threading, System.Threading.Tasks. No NuGet packages; extra\r\nassemblies go into `lib/*.dll`.\r\n\r\n## Importer\r\n\r\n```csharp\r\npublic sealed class MyImporter : PorterImporter\r\n{\r\n    public override PorterConfidence Detect(PorterFile file);   // None, Possible, Certain; cheap, runs for every opened file\r\n    public override void Import(PorterFile file, PorterImportContext context);   // throw with a clear message on bad input\r\n}\r\n```\r\n\r\n`PorterFile`: `Name`, `Extension` (lower case, with dot), `Bytes`, `Text` (BOM-aware, UTF-8, Latin-1 fallback),\r\n`Lines`, `StartsWith(text)`, `Sibling(relativePath)` (a file next to it, or null), static `Number(text)`\r\n(either decimal separator, null if not a number).\r\n\r\n`PorterImportContext`:\r\n- `Metric(id, name, type = Number, unit = null)` declares a column and returns a `PorterMetric`\r\n  (`Category`, `Decimals`, `Display` Normal/Technical/Hidden, `Names[\"de-DE\"]`, `Description`). Declare\r\n  every metric you fill; ids are stable, upper case, e.g. `ACME_GLOSS_60`.\r\n- `Measurement(name, timestamp)` starts a row; set `Batch`, `Comment`, `SourceId` (stable id across files,\r\n  e.g. serial + time, so re-opening updates instead of duplicating).\r\n- Row values: `Value(metricId, double | long | string | DateTime | bool)`, `Array(metricId, IEnumerable<double>)`,\r\n  `File(metricId, fileName, bytes, mimeType)`, `Heightmap(metricId, columns, rows, heights, pixelSizeXmm, pixelSizeYmm)`.\r\n- `Warn(message)` for skipped lines and the like; `CancellationToken` for long files.\r\n\r\nValue types (`PorterValueType`): Number, Integer, Text, Date, Boolean, NumberArray, File, Heightmap.\r\n\r\n## Job exporter (porter API 1.1)\r\n\r\n```csharp\r\npublic sealed class MyJobExporter : PorterJobExporter\r\n{\r\n    public override string DisplayName => \"Customer system\";   // shown in the job's export list\r\n    public override string FileExtension => \".xml\";\r\n    public override void Export(PorterJob job, PorterExportContext context);   // write to context.Output\r\n}\r\n```\r\n\r\n`PorterJob`: `Name`, `TemplateName`, `Status`, `Verdict` (Pass/Warning/Fail or null), `Operator`,\r\n`StartedAt`, `CompletedAt`, `Header` (label + value per field), `Metrics` (id, name, unit), `Rules`\r\n(job-wide criteria), `Steps` in template order and `AllSteps()` depth first. A `PorterJobStep` has\r\n`Name`, `Kind` (Group, Position, Series, Instruction, ImageAnalysis), `Group`, `Verdict`, `Complete`,\r\n`Skipped`, `Answer`, `Notes`, `X`/`Y` on the part image, `Readings` (values and texts by metric id,\r\ntimestamp), `Rules` (value, count, limits, verdict), `Photos` and `PartImage` (`Load()` returns the bytes).\r\n\r\n`PorterExportContext`: `Output` (the file), `WriteText(text, byteOrderMark)`, `WriteBytes(bytes)`,\r\n`Culture` (the user's, for human-readable numbers), `Warn(message)`, `CancellationToken`.";

    /// <summary>
    /// Creates the porter folder under <paramref name="parent"/>. Fails rather than
    /// overwriting a non-empty folder, whose name comes from the title.
    /// </summary>
    /// <param name="sdkAssemblyPath">Path of Zalralix.Porter.Sdk.dll,
    /// referenced by the project file for IntelliSense.</param>
    public static string Create(string parent, string title, string sdkAssemblyPath)
    {
        // Both the folder name and the manifest id come from the slug, so two titles with the same
        // slug, such as "Acme Gloss" and "acme-gloss", map to the same folder.
        var id = Slug(title);
        var directory = Path.Combine(parent, id);
        // A folder that exists but is empty is reused; only a folder with at least one file or
        // subfolder is refused.
        if (Directory.Exists(directory) && Directory.EnumerateFileSystemEntries(directory).Any())
        {
            throw new IOException("The folder \"" + directory + "\" exists and is not empty.");
        }

        // Has no effect when the folder already exists, which is the empty-folder case allowed
        // above.
        Directory.CreateDirectory(directory);
        // For the title "Acme Gloss" these give AcmeGlossImporter, AcmeGlossJobExporter and the
        // namespace Porters.AcmeGloss.
        var className = Pascal(title) + "Importer";
        var jobClass = Pascal(title) + "JobExporter";
        var ns = "Porters." + Pascal(title);
        // Extensions lists the two endings the importer template's Detect checks for.
        var manifest = new PorterManifest
        {
            Id = id, Title = title,
            Description = "Reads " + title + " files into Zalralix.",
            Version = "1.0.0",
            ApiVersion = PorterSdkVersion.Current,
            Extensions = [".csv", ".txt"],
        };

        Write(Path.Combine(directory, "porter.json"), manifest.ToJson());
        // The title is inserted verbatim into comments of the template, and as an escaped literal
        // where the template quotes it.
        Write(Path.Combine(directory, className + ".cs"), ImporterTemplate
            .Replace("{{Namespace}}", ns)
            .Replace("{{Title}}", title)
            .Replace("{{ClassName}}", className)
            .Replace("{{MetricPrefix}}", id.ToUpperInvariant().Replace('-', '_') + "_"));
        // The quoted marker must be replaced before the bare one. Otherwise the bare replacement
        // would also fill the DisplayName literal, and a title such as My "X" would end the string
        // early. FormatLiteral turns it into "My \"X\"".
        Write(Path.Combine(directory, jobClass + ".cs"), JobExporterTemplate
            .Replace("{{Namespace}}", ns)
            .Replace("\"{{Title}}\"", Microsoft.CodeAnalysis.CSharp.SymbolDisplay.FormatLiteral(title, quote: true))
            .Replace("{{Title}}", title)
            .Replace("{{ClassName}}", jobClass));
        // The project file is named after the id, for example acme-gloss.csproj.
        Write(Path.Combine(directory, id + ".csproj"), Csproj(sdkAssemblyPath));
        Write(Path.Combine(directory, "README.md"), Readme(title));
        Write(Path.Combine(directory, "AGENTS.md"), Agents);
        // Keeps the IDE build output of the .csproj out of version control.
        Write(Path.Combine(directory, ".gitignore"), "bin/\nobj/\n");
        return directory;
    }

    /// <summary>The porter SDK contract as AI tools are given it (the AGENTS.md of a project).</summary>
    public static string AgentsContract => Agents;

    /// <summary>
    /// Writes a porter project in <paramref name="directory"/> around one source file that someone
    /// other than the user wrote, such as a draft of the AI porter writer. An existing folder is replaced.
    /// </summary>
    public static string CreateFromSource(string directory, string title, string sdkAssemblyPath, string code, string extension)
    {
        // Unlike Create, this deletes the whole existing tree, including files the user added,
        // before writing.
        if (Directory.Exists(directory))
        {
            Directory.Delete(directory, recursive: true);
        }

        Directory.CreateDirectory(directory);
        // The id only fills the manifest and names the .csproj. The folder is whatever the caller
        // passed, not a name derived from the title.
        var id = Slug(title);
        var manifest = new PorterManifest
        {
            Id = id, Title = title,
            Description = "Reads " + title + " files into Zalralix.",
            Version = "1.0.0",
            ApiVersion = PorterSdkVersion.Current,
            Extensions = string.IsNullOrEmpty(extension) ? [] : [extension.ToLowerInvariant()],
        };
        Write(Path.Combine(directory, "porter.json"), manifest.ToJson());
        // The code is written as given, with no marker replacement. The file is always named
        // <Pascal>Importer.cs, even if the code declares a different class.
        Write(Path.Combine(directory, Pascal(title) + "Importer.cs"), code);
        Write(Path.Combine(directory, id + ".csproj"), Csproj(sdkAssemblyPath));
        // No README, job exporter stub or .gitignore is written here, unlike Create.
        Write(Path.Combine(directory, "AGENTS.md"), Agents);
        return directory;
    }

    /// <summary>
    /// Writes every file as UTF-8 without a byte order mark.
    /// </summary>
    private static void Write(string path, string content)
    {
        // The content goes to a sibling .tmp file first. Only after that write completes is it
        // moved over the target, so a failed write does not leave a half-written target.
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, content, new UTF8Encoding(false));
        // overwrite lets the move replace a file of the same name, which CreateFromSource and a
        // reused empty folder can otherwise run into.
        File.Move(temporary, path, overwrite: true);
    }

    /// <summary>
    /// The id of a porter: lower case letters and digits, dash separated, never empty.
    /// </summary>
    public static string Slug(string title)
    {
        var builder = new StringBuilder();
        // Trimming and lower-casing happen first, so "  Acme Gloss " and "acme gloss" give the
        // same slug.
        foreach (var character in title.Trim().ToLowerInvariant())
        {
            // Only ASCII letters and digits are kept. Accented or other non-ASCII letters count as
            // separators, so "Glänzer" gives "gl-nzer".
            if (char.IsAsciiLetterOrDigit(character))
            {
                builder.Append(character);
            }
            else if (builder.Length > 0 && builder[^1] != '-')
            {
                builder.Append('-');
            }
        }

        // Removes the one trailing dash a title ending in punctuation leaves: "Meter 2!" goes from
        // "meter-2-" to "meter-2".
        var result = builder.ToString().Trim('-');
        // A title with no ASCII letter or digit, for example "***", falls back to the id "porter".
        return result.Length == 0 ? "porter" : result;
    }

    private static string Pascal(string title)
    {
        // Working from the slug means the result has only ASCII letters and digits, which keeps it
        // a valid C# identifier apart from a leading digit.
        var parts = Slug(title).Split('-', StringSplitOptions.RemoveEmptyEntries);
        // Each part is capitalized and the parts are joined, so "acme-gloss-meter-2" becomes
        // "AcmeGlossMeter2".
        var name = string.Concat(parts.Select(part => char.ToUpperInvariant(part[0]) + part[1..]));
        // Identifiers cannot start with a digit, so "3D Scan" (slug "3d-scan", name "3dScan")
        // becomes "P3dScan".
        return name.Length == 0 || char.IsDigit(name[0]) ? "P" + name : name;
    }

    /// <summary>
    /// The SDK path is XML-escaped so that characters such as &amp; or &lt; in it keep the project
    /// file well-formed.
    /// </summary>
    private static string Csproj(string sdkAssemblyPath) =>
        "<Project Sdk=\"Microsoft.NET.Sdk\">\r\n"
        + "  <!-- For IDE support only: Zalralix compiles the .cs files itself and ignores this file. -->\r\n"
        + "  <PropertyGroup>\r\n"
        + "    <TargetFramework>net10.0</TargetFramework>\r\n"
        + "    <Nullable>enable</Nullable>\r\n"
        + "    <ImplicitUsings>enable</ImplicitUsings>\r\n"
        + "    <OutputType>Library</OutputType>\r\n"
        + "  </PropertyGroup>\r\n"
        + "  <ItemGroup>\r\n"
        + "    <Reference Include=\"Zalralix.Porter.Sdk\">\r\n"
        + "      <HintPath>" + System.Security.SecurityElement.Escape(sdkAssemblyPath) + "</HintPath>\r\n"
        + "    </Reference>\r\n"
        + "  </ItemGroup>\r\n"
        + "</Project>";

    /// <summary>
    /// The title is inserted into the Markdown unescaped, both in the heading and in the first
    /// sentence.
    /// </summary>
    private static string Readme(string title) =>
        $"# {title}\r\n\r\n"
        + $"An Zalralix porter: it teaches Zalralix to open {title} files.\r\n\r\n"
        + "- `porter.json` names the porter and the file extensions it looks at.\r\n"
        + "- Every public class derived from `PorterImporter` is an importer. `Detect` decides whether a file is ours; `Import` reads it.\r\n"
        + "- Zalralix compiles the `.cs` files itself whenever one of them changes. The `.csproj` is only there so an IDE offers IntelliSense.\r\n"
        + "- Test it in Zalralix: Porter editor, \"Test with file\".";

}
