using Zalralix.Services.CodeTrust;
using Zalralix.Services.ImageLab.Projects;

namespace Zalralix.Services.Intents.ImageLab;

/// <summary>The step-project follow-ups that several intents end with: find a project by name or path, reject any other file than one of the project's own, say what is waiting for the user to allow, and report the compile diagnostics.</summary>
public static class StepProjectIntentSupport
{
	/// <summary>Project files an agent may write besides the step and project descriptions: C# sources and Markdown.</summary>
	static readonly string[] WritableExtensions =
	[
		".cs", ".md"
	];

	/// <summary>Finds a registered project by its name or by its folder path; matching by name is refused unless exactly one project answers to it.</summary>
	public static LoadedStepProject Find(StepProjectService projects, string project)
	{
		// Trim keeps stray spaces from turning a full path into a relative name.
		var name = project.Trim();
		if (Path.IsPathFullyQualified(name))
		{
			var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(name));
			// Both sides are normalised and their trailing separators dropped, so "C:\p\" and
			// "C:\p" match; the first hit wins if two projects share a folder.
			return projects.Projects.FirstOrDefault(candidate => string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(candidate.Path)), full, StringComparison.OrdinalIgnoreCase));
		}

		// A name may match a project's display name or its folder name; two projects answering to
		// it give null, the same as none.
		var hits = projects.Projects.Where(candidate => string.Equals(candidate.Name, name, StringComparison.OrdinalIgnoreCase) || string.Equals(Path.GetFileName(candidate.Path), name, StringComparison.OrdinalIgnoreCase)).ToList();
		return hits.Count == 1 ? hits[0] : null;
	}

	/// <summary>The error message for a project that is not registered.</summary>
	public static string NotFound(StepProjectService projects, string project)
	{
		var known = projects.Projects.Select(candidate => $"'{candidate.Name}' ({candidate.Path})").ToList();
		return $"There is no registered step project '{project}'. Projects: {(known.Count == 0 ? "none; create_image_lab_step_project makes one" : string.Join(", ", known))}.";
	}

	/// <summary>Resolves a file of a project to its full path, refusing anything that is not one of the project's own files: nothing outside its folder, and nothing in a folder Zalralix does not read; when <paramref name="forWriting"/> is set, only C# sources, Markdown, step.json and project.json are accepted. On failure the result names the mistake and the path is null.</summary>
	public static (string FilePath, string Error) Resolve(StepProjectService projects, string project, string file, bool allowMissingFile = false)
	{
		var loaded = Find(projects, project);
		if (loaded is null)
			return (null, NotFound(projects, project));
		// A rooted path would make Combine discard the project folder, so it is refused before
		// combining.
		if (string.IsNullOrWhiteSpace(file) || Path.IsPathRooted(file))
			return (null, "Give the file as a path relative to the project folder, e.g. \"my-step/MyStep.cs\".");

		var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(loaded.Path));
		// GetFullPath collapses "..", so "../other/x.cs" ends up outside the root and fails the
		// next check.
		var full = Path.GetFullPath(Path.Combine(root, file));
		// The separator is appended so that a sibling folder sharing the prefix, such as "MyStep2"
		// beside "MyStep", does not count as inside; the root itself is refused as well.
		if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
			return (null, $"'{file}' lies outside the project folder.");
		// Only the folders between the root and the file are checked, not the file name itself;
		// "build/x.cs" is refused while a file named like a skipped folder at the root passes.
		if (Path.GetRelativePath(root, full).Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).SkipLast(1).Any(StepProjectScanner.IsSkippedFolder))
			return (null, $"'{file}' lies in a build or hidden folder that Zalralix does not read.");

		// A file that may not exist yet is one being written (or deleted), so only writable kinds pass.
		if (allowMissingFile)
		{
			var name = Path.GetFileName(full);
			// Extensions are matched case-insensitively against the end of the name, so "Step.CS"
			// counts as a C# source.
			if (!(WritableExtensions.Any(extension => name.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
				|| name.Equals("step.json", StringComparison.OrdinalIgnoreCase)
				|| name.Equals("project.json", StringComparison.OrdinalIgnoreCase)))
				return (null, $"Only C# sources (.cs), step.json, project.json and Markdown (.md) can be written; '{name}' is none of them.");
		}

		return (full, null);
	}

	/// <summary>Puts the compile diagnostics of a project on the intent's output: the error count, one entry per diagnostic, the project's steps and whether it still waits for the user's approval.</summary>
	public static void Report(StepProjectService projects, string projectPath, IntentContext context)
	{
		var project = Find(projects, projectPath);
		// An unknown project leaves the output untouched rather than reporting an error.
		if (project is null)
			return;

		var diagnostics = Diagnostics(project);
		context.Output["errors"] = diagnostics.Count(diagnostic => diagnostic.IsError);
		context.Output["diagnostics"] = diagnostics.Select(diagnostic => Diagnostic(project, diagnostic)).ToList();
		context.Output["steps"] = project.Packages.SelectMany(package => package.Steps).Select(step => new { step.TypeId, step.DisplayName }).ToList();
		context.Output["approval"] = Approval(projects, project);
	}

	/// <summary>Describes a project for the intents: its packages and steps, its compile diagnostics and whether it still has to be allowed.</summary>
	public static object Describe(StepProjectService projects, LoadedStepProject project) => new
	{
		project.Name,
		project.Path,
		project.Enabled,
		Approval = Approval(projects, project),
		Packages = project.Packages.Select(package => new
		{
			package.Id,
			package.Title,
			package.DisplayVersion,
			Path = Relative(project.Path, package.FolderPath),
			Files = package.SourceFiles.Select(file => Relative(project.Path, file)).ToList(),
			Steps = package.Steps.Select(step => new { step.TypeId, step.DisplayName }).ToList()
		}).ToList(),
		Errors = Diagnostics(project).Count(diagnostic => diagnostic.IsError),
		Diagnostics = Diagnostics(project).Select(diagnostic => Diagnostic(project, diagnostic)).ToList()
	};

	/// <summary>Says that the project still waits for the user to allow it, and what that means for the agent; null once everything of it has been approved.</summary>
	public static string Approval(StepProjectService projects, LoadedStepProject project)
	{
		// The pattern matches only a non-null review, so a project with nothing pending yields
		// null.
		if (project.PendingReview is not CodeReview review)
			return null;

		var files = review.Changes.Count;
		// With files = 1 the text reads "1 file", otherwise "files", "0 files" included.
		return $"Waiting for the user: {files} file{(files == 1 ? "" : "s")} of '{project.Name}' {(review.NeverApproved ? "not allowed yet" : "changed since the project was last allowed")}. Its steps are compiled to report errors but do not run until the user allows the code in Zalralix (start window, or Image Lab > Step projects). Fix every error first, then ask the user to allow it.";
	}

	static List<StepDiagnostic> Diagnostics(LoadedStepProject project)
	{
		var diagnostics = new List<StepDiagnostic>();
		// Project-level diagnostics come first, then those of each package in package order.
		diagnostics.AddRange(project.Diagnostics);
		diagnostics.AddRange(project.Packages.SelectMany(package => package.Diagnostics));
		return diagnostics;
	}

	static object Diagnostic(LoadedStepProject project, StepDiagnostic diagnostic) => new
	{
		File = Path.IsPathFullyQualified(diagnostic.File) ? Relative(project.Path, diagnostic.File) : diagnostic.File,
		Line = diagnostic.Line > 0 ? diagnostic.Line : default(int?),
		Column = diagnostic.Column > 0 ? diagnostic.Column : default(int?),
		Severity = diagnostic.IsError ? "error" : "warning",
		diagnostic.Message
	};

	/// <summary>The name a written line carries: the app's caller, else the machine's user, the AI assistant or another program.</summary>
	public static string Writer(IntentContext context) => context.Start.Caller?.Name
		?? (context.Origin == IntentOrigin.Ai ? "AI Assistant"
			: context.Origin == IntentOrigin.UserInterface ? Environment.UserName
			: "another program");

	/// <summary>A path relative to a project folder, with forward slashes whatever the operating system uses.</summary>
	public static string Relative(string root, string path) => Path.GetRelativePath(root, path).Replace(Path.DirectorySeparatorChar, '/');
}
