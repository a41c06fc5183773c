/*
 * Drives the job mode window, where operators start jobs, continue running ones, browse finished
 * results and manage job templates and parts. On initialization it subscribes one shared handler
 * to the part and job service change events and calls Load. Load refills every list from the
 * services, so each change event rebuilds the whole view. The filter and search properties are
 * recomputed from those lists on each render. Action methods either open other windows or confirm
 * and then call the services, and they rely on the change events to refresh the lists.
 */
using CorUI;
using CorUI.Controls;
using CorUI.Services;
using CorUI.Services.Alert;
using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Zalralix.Services;
using Zalralix.Helpers;
using Zalralix.Services.Jobs;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Jobs;

namespace Zalralix.Pages;

/// <summary>Windowed full page: "Job Mode" - measuring procedures for operators: start a job, continue
/// running ones, browse results, and build / administrate templates and part references.</summary>
[Route("/job-mode")]
public partial class JobMode : ZalralixWindow, IDisposable
{
	/// <summary>
	/// Tabs of the page; InitialTab chooses which one is shown first.
	/// </summary>
	public enum Tab { Start, Jobs, Templates, Parts }

	/// <summary>
	/// Status filter for the jobs tab; Running matches both draft and in-progress jobs.
	/// </summary>
	private enum JobFilter { All, Running, Pass, Warning, Fail }

	[Parameter]
	public Tab InitialTab { get; set; } = Tab.Start;

	[Inject]
	private IPartService PartService { get; set; } = null!;

	[Inject]
	private IJobService JobService { get; set; } = null!;

	[Inject]
	private IAlertService AlertService { get; set; } = null!;

	[Inject]
	private IFilePickerService FilePicker { get; set; } = null!;

	[Inject]
	private JobTemplateTransfer Transfer { get; set; } = null!;

	[Inject]
	private Services.Jobs.IJobImageAnalysisService Analysis { get; set; } = null!;

	[Inject]
	private IStringLocalizer<Zalralix.Global> L { get; set; } = null!;

	/// <summary>
	/// Current tab; initialized from InitialTab and changed by SelectTab or by a successful import.
	/// </summary>
	private Tab _tab;
	private JobFilter _filter;

	private bool _loading = true;
	private string _search = "";

	private List<Part> _parts = [];
	private List<JobTemplate> _templates = [];
	/// <summary>
	/// Identifiers of templates for which the validator reported at least one blocking problem,
	/// rebuilt on every Load.
	/// </summary>
	private HashSet<string> _broken = [];
	private List<Job> _jobs = [];
	/// <summary>
	/// At most four running jobs, newest first, in the order Load sorted _jobs.
	/// </summary>
	private List<Job> _running = [];
	/// <summary>
	/// At most five completed jobs, newest first.
	/// </summary>
	private List<Job> _recent = [];
	private IReadOnlyList<JobTemplateSample> _samples = [];

	/// <summary>
	/// Kept in a field so that Dispose can unsubscribe the same delegate instance that was
	/// subscribed.
	/// </summary>
	private Action? _onChanged;

	public override int Width { get; set; } = 1040;
	public override int Height { get; set; } = 720;

	/// <summary>
	/// Count is null for the Start tab; the other tabs show the size of their list.
	/// </summary>
	private IEnumerable<(Tab Tab, string Label, string Icon, int? Count)> Tabs =>
	[
		(Tab.Start, L["Start"], "circle-play", null),
		(Tab.Jobs, L["Jobs"], "clipboard-check", _jobs.Count),
		(Tab.Templates, L["Templates"], "layout-template", _templates.Count),
		(Tab.Parts, L["Parts"], "shapes", _parts.Count),
	];

	/// <summary>
	/// Counts are taken over all jobs and ignore the search text, so a badge can be larger than the
	/// filtered list.
	/// </summary>
	private IEnumerable<(JobFilter Filter, string Label, string Class, int Count)> Filters =>
	[
		(JobFilter.All, L["All"], "", _jobs.Count),
		(JobFilter.Running, L["In progress"], "running", _jobs.Count(job => IsRunning(job))),
		(JobFilter.Pass, L["Pass"], "pass", _jobs.Count(job => job.Status == JobStatus.Completed && job.OverallVerdict == JobVerdict.Pass)),
		(JobFilter.Warning, L["Warning"], "warn", _jobs.Count(job => job.Status == JobStatus.Completed && job.OverallVerdict == JobVerdict.Warning)),
		(JobFilter.Fail, L["Fail"], "fail", _jobs.Count(job => job.Status == JobStatus.Completed && job.OverallVerdict == JobVerdict.Fail)),
	];

	/// <summary>
	/// A blank search returns every template; otherwise the trimmed text is matched
	/// case-insensitively against the name or the description, and a null description never
	/// matches.
	/// </summary>
	private IEnumerable<JobTemplate> FilteredTemplates => _templates.Where(template =>
		string.IsNullOrWhiteSpace(_search) ||
		template.Name.Contains(_search.Trim(), StringComparison.OrdinalIgnoreCase) ||
		(template.Description?.Contains(_search.Trim(), StringComparison.OrdinalIgnoreCase) ?? false));

	/// <summary>
	/// The status filter is applied first, then the search; both must pass for a job to be listed.
	/// </summary>
	private IEnumerable<Job> FilteredJobs => _jobs
		.Where(job => _filter switch
		{
			JobFilter.Running => IsRunning(job),
			JobFilter.Pass => job is { Status: JobStatus.Completed, OverallVerdict: JobVerdict.Pass },
			JobFilter.Warning => job is { Status: JobStatus.Completed, OverallVerdict: JobVerdict.Warning },
			JobFilter.Fail => job is { Status: JobStatus.Completed, OverallVerdict: JobVerdict.Fail },
			_ => true
		})
		.Where(job => string.IsNullOrWhiteSpace(_search) ||
			SearchText(job).Contains(_search.Trim(), StringComparison.OrdinalIgnoreCase));

	protected override async Task OnInitializedAsync()
	{
		Title = L["Job Mode"];
		_tab = InitialTab;
		_samples = JobTemplateSamples.All(L);
		// InvokeAsync runs Load on the component's dispatcher, because the service events may be
		// raised from other threads.
		_onChanged = () => InvokeAsync(Load);
		// Subscribing before the first Load means a change that arrives during loading triggers
		// another reload.
		PartService.OnPartsChanged += _onChanged;
		JobService.OnTemplatesChanged += _onChanged;
		JobService.OnJobsChanged += _onChanged;
		await Load();
	}

	public void Dispose()
	{
		// The null check covers disposal before OnInitializedAsync has run, when nothing was
		// subscribed.
		if (_onChanged != null)
		{
			PartService.OnPartsChanged -= _onChanged;
			JobService.OnTemplatesChanged -= _onChanged;
			JobService.OnJobsChanged -= _onChanged;
		}
	}

	private async Task Load()
	{
		// An InvalidOperationException partway through leaves the earlier lists refreshed and the
		// later ones at their previous values.
		try
		{
			var parts = await PartService.GetParts();
			_parts = parts.OrderBy(part => part.Name).ToList();
			var templates = await JobService.GetTemplates();
			_templates = templates.OrderBy(template => template.Name).ToList();
			// A new validator is created on each Load, so the broken set follows the current parts
			// and analyses.
			var validator = await JobTemplateValidator.Create(L, PartService, Analysis);
			_broken = _templates.Where(template => validator.Blocking(template).Any())
				.Select(template => template.Identifier).ToHashSet();
			var jobs = await JobService.GetJobs();
			// Jobs are sorted by their latest known time: CompletedAt, or StartedAt if it is
			// missing, or CreatedAt. A job started at 10:00 and never completed therefore sorts by
			// 10:00.
			_jobs = jobs.OrderByDescending(job => job.CompletedAt ?? job.StartedAt ?? job.CreatedAt).ToList();
			_running = _jobs.Where(IsRunning).Take(4).ToList();
			_recent = _jobs.Where(job => job.Status == JobStatus.Completed).Take(5).ToList();
		}
		catch (InvalidOperationException)
		{
		}
		// Runs even after a caught exception, so the loading state always ends.
		_loading = false;
		StateHasChanged();
	}

	/// <summary>
	/// A template without an identifier is never shown as needing fixes.
	/// </summary>
	private bool NeedsFixing(JobTemplate template) => template.Identifier != null && _broken.Contains(template.Identifier);

	private void SelectTab(Tab tab)
	{
		_tab = tab;
		// The search box is shared by all tabs, so its text is cleared to stop it filtering the
		// new tab.
		_search = "";
	}

	private static bool IsRunning(Job job)
	{
		return job.Status is JobStatus.InProgress or JobStatus.Draft;
	}

	/// <summary>
	/// Null name, template name or operator become empty strings in the join; the header values are
	/// included so that they can be searched too.
	/// </summary>
	private static string SearchText(Job job) => string.Join(' ',
		new[] { job.Name, job.TemplateSnapshot?.Name, job.Operator }
			.Concat(job.HeaderValues.Values));

	private static (int Checked, int Total) Progress(Job job)
	{
		// Evaluates with an empty readings dictionary and a lookup that returns null, so
		// completion comes only from what the evaluator finds on the job itself.
		var evaluation = JobEvaluator.Evaluate(job, new Dictionary<string, JobReading>(), _ => null);
		// Group nodes are containers and are left out of both counts.
		var steps = JobExportBuilder.Walk(job.TemplateSnapshot?.Nodes ?? []).Where(node => node.Kind != JobNodeKind.Group).ToList();
		// Nodes missing from NodeComplete count as unchecked; for example, two complete out of
		// five steps gives (2, 5).
		return (steps.Count(step => evaluation.NodeComplete.GetValueOrDefault(step.NodeId)), steps.Count);
	}

	private string Ago(DateTime time)
	{
		// A time in the future gives a negative span and shows "just now".
		var span = DateTime.Now - time;
		if (span.TotalMinutes < 1)
			return L["just now"];
		if (span.TotalHours < 1)
			return L["{0} min ago", (int)span.TotalMinutes];
		// For example, 90 minutes gives "1 h ago"; from one day on, the culture's short date is
		// shown.
		if (span.TotalDays < 1)
			return L["{0} h ago", (int)span.TotalHours];
		return time.ToString("d");
	}

	private static int StepCount(JobTemplate template)
	{
		return JobExportBuilder.Walk(template.Nodes).Count(node => node.Kind != JobNodeKind.Group);
	}

	private static int RuleCount(JobTemplate template) => JobExportBuilder.AllRules(template).Count();

	private string StepSummary(JobTemplate template)
	{
		// Counts every walked node by kind; groups and any kinds not listed below are left out of
		// the summary.
		var counts = JobExportBuilder.Walk(template.Nodes).GroupBy(node => node.Kind)
			.ToDictionary(group => group.Key, group => group.Count());
		var parts = new List<string>();
		if (counts.GetValueOrDefault(JobNodeKind.Position) > 0)
			parts.Add(L.Plural(counts[JobNodeKind.Position], "{0} point", "{0} points"));
		if (counts.GetValueOrDefault(JobNodeKind.Series) > 0)
			parts.Add(L.Plural(counts[JobNodeKind.Series], "{0} series", "{0} series"));
		if (counts.GetValueOrDefault(JobNodeKind.ImageAnalysis) > 0)
			parts.Add(L.Plural(counts[JobNodeKind.ImageAnalysis], "{0} image analysis", "{0} image analyses"));
		if (counts.GetValueOrDefault(JobNodeKind.Instruction) > 0)
			parts.Add(L.Plural(counts[JobNodeKind.Instruction], "{0} check", "{0} checks"));
		return parts.Count == 0 ? L["No steps yet"] : string.Join(" · ", parts);
	}

	private static string TemplateIcon(JobTemplate template)
	{
		var kinds = JobExportBuilder.Walk(template.Nodes).Select(node => node.Kind).ToHashSet();
		// The first match wins in this order, so a template containing any group gets the group
		// icon even if it also has image analysis.
		return kinds.Contains(JobNodeKind.Group) ? "shapes" :
			kinds.Contains(JobNodeKind.ImageAnalysis) ? "scan-eye" :
			kinds.Contains(JobNodeKind.Series) ? "chart-no-axes-column" :
			"list-checks";
	}

	private static Task StartTemplate(JobTemplate template) => JobRunner.OpenSetup(template.Identifier);

	private static Task OpenJob(Job job) => JobRunner.OpenFor(job.Identifier);

	private async Task DeleteJob(Job job)
	{
		// The job is deleted only when the user confirms; a cancelled dialog does nothing.
		if (await AlertService.ShowConfirm(L["Delete job?"], L["\"{0}\" will be deleted. The measurements in the linked table are kept.", job.Name],
				new AlertConfirmOptions { ConfirmButton = L["Delete"], CancelButton = L["Cancel"], Style = AlertStyle.Danger }))
			await JobService.DeleteJob(job.Identifier);
	}

	private static Task NewTemplate() => TemplateDesigner.OpenFor(null);

	private static Task EditTemplate(JobTemplate template) => TemplateDesigner.OpenFor(template.Identifier);

	private async Task DuplicateTemplate(JobTemplate template)
	{
		// The new name is made unique against the names of all loaded templates, using the
		// localized "Copy" text.
		var name = JobTemplateNames.Unique(template.Name, L["Copy"], _templates.Select(existing => existing.Name));
		var copy = await JobService.DuplicateTemplate(template.Identifier!, name);
		// If the service returns null, no designer is opened.
		if (copy != null)
			await TemplateDesigner.OpenFor(copy.Identifier);
	}

	private async Task AddSample(JobTemplateSample sample, bool edit)
	{
		var template = sample.Create();
		// Renames only on a case-insensitive name clash, so a first added sample keeps its own
		// name.
		if (_templates.Any(existing => string.Equals(existing.Name, template.Name, StringComparison.OrdinalIgnoreCase)))
			template.Name = JobTemplateNames.Unique(template.Name, L["Copy"], _templates.Select(existing => existing.Name));
		var created = await JobService.CreateTemplate(template);
		if (edit)
			await TemplateDesigner.OpenFor(created.Identifier);
	}

	private async Task CopyStartLink(JobTemplate template)
	{
		// Uses the template name when there is no identifier; both are URL-escaped.
		var link = "zalralix://intent/start_job?template=" + Uri.EscapeDataString(template.Identifier ?? template.Name);
		foreach (var field in template.HeaderFields.Where(field => field.Required))
			link += "&header." + Uri.EscapeDataString(field.FieldId) + "=";
		await TextCopy.ClipboardService.SetTextAsync(link);
		await AlertService.ShowMessage(L["Start link copied"], L["The link starts \"{0}\" in Zalralix; values after header.<field>= fill in the header.", template.Name] + "\n\n" + link);
	}

	private async Task DeleteTemplate(JobTemplate template)
	{
		if (await AlertService.ShowConfirm(L["Delete template?"], L["\"{0}\" will be deleted. Existing jobs keep their own copy of the template.", template.Name],
				new AlertConfirmOptions { ConfirmButton = L["Delete"], CancelButton = L["Cancel"], Style = AlertStyle.Danger }))
			await JobService.DeleteTemplate(template.Identifier!);
	}

	private async Task ExportTemplate(JobTemplate template)
	{
		if (!FilePicker.CanSaveFile)
		{
			await AlertService.ShowError(L["Not possible"], L["Saving files is not supported on this device."]);
			return;
		}
		var path = await FilePicker.SaveFileAsync(new FileSaveOptions
		{
			Title = L["Export template"],
			DefaultFileName = new string(template.Name.Select(character => Path.GetInvalidFileNameChars().Contains(character) ? '_' : character).ToArray()) + ".ojt",
			Filter = "Zalralix Job Template|*.ojt"
		});
		// A null path means the user cancelled the save dialog.
		if (path == null)
			return;
		try
		{
			await File.WriteAllTextAsync(path, await Transfer.Export(template));
		}
		catch (Exception ex)
		{
			// Write or export errors are shown to the user instead of propagating.
			await AlertService.ShowError(L["Not possible"], ex.Message);
		}
	}

	private async Task ImportTemplate()
	{
		var files = await FilePicker.PickFilesAsync(new FilePickerOptions()
		{
			Title = L["Import template..."],
			Filter = "Zalralix Job Template|*.ojt|All files|*.*"
		});
		// Only the first picked file is imported.
		if (files.Count == 0)
			return;
		try
		{
			var imported = await Transfer.Import(await File.ReadAllTextAsync(files[0]), L["Copy"]);
			// Switches to the templates tab so that the imported template is in view after the
			// designer closes.
			_tab = Tab.Templates;
			await TemplateDesigner.OpenFor(imported.Identifier);
		}
		catch (InvalidDataException)
		{
			await AlertService.ShowError(L["Not possible"], L["The file is not a valid job template."]);
		}
		catch (Exception ex)
		{
			await AlertService.ShowError(L["Not possible"], ex.Message);
		}
	}

	private async Task AddPart()
	{
		var name = await AlertService.ShowInput(L["Add part"], L["Part name"],
			new AlertInputOptions { ConfirmButton = L["Create"], CancelButton = L["Cancel"] });
		// A cancelled or blank input creates no part; the stored name is trimmed.
		if (string.IsNullOrWhiteSpace(name))
			return;
		var part = await PartService.CreatePart(new Part { Name = name.Trim() });
		await OpenPartEditor(part.Identifier);
	}

	private static Task EditPart(Part part) => OpenPartEditor(part.Identifier);

	private static async Task OpenPartEditor(string partId)
	{
		// The part identifier is set on the new editor window through its PartId property.
		await CorWindow.Open<PartEditor>(editor => editor.PartId = partId);
	}

	private async Task DeletePart(Part part)
	{
		if (await AlertService.ShowConfirm(L["Delete part?"], L["\"{0}\" will be deleted. Job templates that use this part lose the link.", part.Name],
				new AlertConfirmOptions { ConfirmButton = L["Delete"], CancelButton = L["Cancel"], Style = AlertStyle.Danger }))
			await PartService.DeletePart(part.Identifier);
	}
}
