/*
 * Holds the JobRunner window's state and renders its outer Page: a title, a toolbar, and the main
 * content, which is delegated to RenderContent. The toolbar stays empty until a job exists and the
 * setup stage is over. After that it shows the job's verdict badge, a spacer and an overflow menu
 * whose entries depend on the current stage and on IsRunning. Menu clicks hand off to other
 * methods of the class. A small helper, dtc, rewrites numeric header values as invariant-culture
 * text.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CorUI;
using CorUI.Controls;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Zalralix.Components.Jobs;
using Zalralix.Services.Jobs;
using InfiniLore.Lucide;
using Jalsavo.DataVault.Entities.Business.Schemas;
using Jalsavo.DataVault.Entities.Business.CompactMeasurement;
using Jalsavo.DataVault.Entities.Business.Jobs;
using Schema;

namespace Zalralix.Pages
{
    public partial class JobRunner : ZalralixWindow, IDisposable
    {
        /// <summary>
        /// Attribute name added to raw elements and markup so the component's scoped CSS rules
        /// match them. It has to equal the scope the component's stylesheet uses, or those elements
        /// lose their styling.
        /// </summary>
        private const string CssScope = "b-wb7wplsm7g";

        [Inject]
        IStringLocalizer<Global> L { get; set; } = null!;

        /// <summary>
        /// Static, so every JobRunner instance in the process shares one dictionary. The concurrent
        /// type lets it be read and written from more than one thread without extra locking.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Func<Task>> OpenWindows = new();

        /// <summary>
        /// Default window size of 1200 by 800, overriding the base window's values.
        /// </summary>
        public override int Width { get; set; } = 1200;
        public override int Height { get; set; } = 800;

        /// <summary>
        /// Starts true, so the first render happens in the loading state before any data has been
        /// fetched.
        /// </summary>
        private bool _loading = true;
        private List<JobTemplate> _templates = [];
        private List<MeasurementBundle> _bundles = [];
        private readonly Dictionary<string, string> _header = [];
        private string _jobName = "";
        private string _operator = "";
        private List<StepView> _steps = [];
        private readonly Dictionary<string, JobReading> _readings = [];
        private readonly Dictionary<string, ReferenceTolerance> _references = [];
        private readonly Dictionary<string, string> _partImages = [];
        private readonly List<DeviceSchema> _schemas = [];
        private readonly Dictionary<string, Metric> _tableMetrics = [];
        /// <summary>
        /// Initialised to an empty evaluation so code reading it never sees null before a real
        /// evaluation is assigned.
        /// </summary>
        private JobEvaluation _evaluation = new();
        private readonly Dictionary<string, string> _manual = [];
        private List<CompactMeasurement> _existing = [];
        private readonly List<Toast> _toasts = [];
        private IReadOnlyList<JobExportFormat> _formats = [];
        private List<IssueList.Issue> _setupIssues = [];
        private readonly Dictionary<string, Part> _partsById = [];

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The integer sequence numbers let Blazor diff successive renders. They must stay
            // constant and unique within this method, so new elements need fresh numbers rather
            // than renumbering the existing ones.
            builder.OpenComponent<Page>(0);
            builder.AddComponentParameter(1, "Title", Title);
            builder.AddComponentParameter(2, "TitleIcon", "clipboard-check");
            builder.AddAttribute(3, "ToolbarItems", (RenderFragment)(toolbar =>
            {
                // During setup, or before a job exists, the toolbar fragment emits nothing, so
                // neither the verdict badge nor the menu appears.
                if (_job is null || _stage == Stage.Setup)
                {
                    return;
                }

                toolbar.OpenComponent<VerdictBadge>(4);
                toolbar.AddComponentParameter(5, "Verdict", _job.OverallVerdict);
                // Relies on JobStatus ordering: any status whose value is at or below Draft marks
                // the verdict as provisional.
                toolbar.AddComponentParameter(6, "Provisional", _job.Status <= JobStatus.Draft);
                toolbar.CloseComponent();
                // Literal whitespace between the toolbar children, kept as raw markup.
                toolbar.AddMarkupContent(7, "\r\n            ");
                toolbar.OpenComponent<Spacer>(8);
                toolbar.CloseComponent();
                toolbar.AddMarkupContent(9, "\r\n            ");
                toolbar.OpenComponent<Menu>(10);
                toolbar.AddComponentParameter(11, "ButtonClass", "jr-menu-button");
                toolbar.AddAttribute(12, "MenuButton", (RenderFragment)(button =>
                {
                    button.OpenElement(13, "span");
                    // Tooltip for the icon-only menu button, localized through L.
                    button.AddAttribute(14, "title", (string)L["More"]);
                    button.AddAttribute(15, CssScope);
                    button.OpenComponent<LucideIcon>(16);
                    button.AddComponentParameter(17, "Name", "ellipsis");
                    button.AddComponentParameter(18, "Size", 18);
                    button.CloseComponent();
                    button.CloseElement();
                }));
                toolbar.AddAttribute(19, "MenuContent", (RenderFragment)(menu =>
                {
                    menu.OpenElement(20, "div");
                    menu.AddAttribute(21, "class", "menu-list button-list");
                    menu.AddAttribute(22, CssScope);

                    // The first entry switches with the stage. In Run it offers to go to the
                    // summary; in any other stage past setup it offers a way back to the step
                    // list.
                    if (_stage == Stage.Run)
                    {
                        menu.OpenElement(23, "button");
                        menu.AddAttribute(24, "class", "menu-item");
                        menu.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToSummary()));
                        menu.AddAttribute(26, CssScope);
                        menu.OpenComponent<LucideIcon>(27);
                        menu.AddComponentParameter(28, "Name", "clipboard-check");
                        menu.AddComponentParameter(29, "Size", 14);
                        menu.CloseComponent();
                        menu.AddContent(30, " ");
                        menu.AddContent(31, (string)L["Review and finish"]);
                        menu.CloseElement();
                    }
                    else
                    {
                        menu.OpenElement(32, "button");
                        menu.AddAttribute(33, "class", "menu-item");
                        menu.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BackToSteps));
                        menu.AddAttribute(35, CssScope);
                        menu.OpenComponent<LucideIcon>(36);
                        menu.AddComponentParameter(37, "Name", "list-ordered");
                        menu.AddComponentParameter(38, "Size", 14);
                        menu.CloseComponent();
                        menu.AddContent(39, " ");
                        menu.AddContent(40, (string)L["Steps"]);
                        menu.CloseElement();
                    }

                    // Opening the result table and connecting a device are offered in every
                    // non-setup stage.
                    menu.OpenElement(41, "button");
                    menu.AddAttribute(42, "class", "menu-item");
                    menu.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenResultTable()));
                    menu.AddAttribute(44, CssScope);
                    menu.OpenComponent<LucideIcon>(45);
                    menu.AddComponentParameter(46, "Name", "table-2");
                    menu.AddComponentParameter(47, "Size", 14);
                    menu.CloseComponent();
                    menu.AddContent(48, " ");
                    menu.AddContent(49, (string)L["Open table"]);
                    menu.CloseElement();
                    menu.AddMarkupContent(50, "\r\n                        ");

                    menu.OpenElement(51, "button");
                    menu.AddAttribute(52, "class", "menu-item");
                    menu.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenHubConnect()));
                    menu.AddAttribute(54, CssScope);
                    menu.OpenComponent<LucideIcon>(55);
                    menu.AddComponentParameter(56, "Name", "plug-zap");
                    menu.AddComponentParameter(57, "Size", 14);
                    menu.CloseComponent();
                    menu.AddContent(58, " ");
                    menu.AddContent(59, (string)L["Connect Device"]);
                    menu.CloseElement();

                    // Aborting is only offered while the job is running, and it is separated from
                    // the other entries by a divider.
                    if (IsRunning)
                    {
                        // The divider is raw markup, so the scope attribute is written into the
                        // string instead of being added with AddAttribute.
                        menu.AddMarkupContent(60, "<span class=\"menu-divider\" " + CssScope + "></span>\r\n                            ");
                        menu.OpenElement(61, "button");
                        menu.AddAttribute(62, "class", "menu-item");
                        menu.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AbortJob()));
                        menu.AddAttribute(64, CssScope);
                        menu.OpenComponent<LucideIcon>(65);
                        menu.AddComponentParameter(66, "Name", "circle-slash");
                        menu.AddComponentParameter(67, "Size", 14);
                        menu.CloseComponent();
                        menu.AddContent(68, " ");
                        menu.AddContent(69, (string)L["Abort job"]);
                        menu.CloseElement();
                    }

                    menu.CloseElement();
                }));
                toolbar.CloseComponent();
            }));
            // The page body is produced entirely by RenderContent, passed as the Content fragment.
            builder.AddAttribute(70, "Content", (RenderFragment)RenderContent);
            builder.CloseComponent();
        }

        /// <summary>
        /// Returns a header entry's display text. Values of Number fields are reformatted with the
        /// invariant culture, and every other value passes through unchanged. For example, if
        /// ParseNumber yields 12.5, the result is "12.5" whatever the UI culture is.
        /// </summary>
        private string dtc(KeyValuePair<string, string> pair)
        {
            // Finds the field definition by id. If ids repeat, the first definition wins. A key
            // with no definition gives null, which fails the Number check and returns the raw
            // value.
            var fieldDefinition = SetupTemplate.HeaderFields.FirstOrDefault(field => field.FieldId == pair.Key);
            if (fieldDefinition?.Kind != JobFieldKind.Number)
            {
                return pair.Value;
            }

            // If ParseNumber returns null, meaning the text could not be read as a number, the
            // original text is kept rather than blanked.
            var number = ParseNumber(pair.Value);
            return number?.ToString(CultureInfo.InvariantCulture) ?? pair.Value;
        }
    }
}
