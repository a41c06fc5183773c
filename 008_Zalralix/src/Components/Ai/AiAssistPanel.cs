/*
 * Provides a Blazor panel where the user types a prompt, sees a chat model's reply stream in, and
 * hands the extracted result back to the host. On initialization it asks the client factory
 * whether a provider is configured. Until that answer arrives it shows a spinner, and when no
 * provider is configured it shows a settings button instead of the input. Run either streams one
 * reply or, when a Validator is set, goes through GenerateWithAutoFix, which keeps one
 * conversation and sends validation messages back as follow-up turns. The run methods and the
 * renderer share the _running, _response, _status, _error and _cancellation fields, and every
 * change reaches the screen through InvokeAsync(StateHasChanged).
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CorUI;
using CorUI.Controls;
using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Localization;
using Zalralix.Pages;
using Zalralix.Services.Ai.Providers;

namespace Zalralix.Components.Ai
{
    /// <summary>
    /// Implements IDisposable so that a run still streaming when the component is removed gets
    /// cancelled.
    /// </summary>
    public class AiAssistPanel : ComponentBase, IDisposable
    {
        private string _prompt = string.Empty;
        private string _response = string.Empty;
        /// <summary>
        /// Null or empty hides the error box; Run sets it from an exception message, and
        /// GenerateWithAutoFix sets it when the fix attempts run out.
        /// </summary>
        private string _error;
        /// <summary>
        /// Progress text shown only while running; in HideResponse mode a null value falls back to
        /// the localized "Generating..." text.
        /// </summary>
        private string _status;
        /// <summary>
        /// Blocks a second Run while one is in progress and switches the input row between the
        /// Generate and Cancel buttons.
        /// </summary>
        private bool _running;
        /// <summary>
        /// Stays false until OnInitializedAsync completes, so _configured is only read after the
        /// status query has answered.
        /// </summary>
        private bool _configurationChecked;
        private bool _configured;
        /// <summary>
        /// Provider display name, optionally followed by the model, passed on to OnApplied with
        /// each applied result.
        /// </summary>
        private string _model;
        /// <summary>
        /// Exists only during a run: Run creates it, then disposes it and sets it to null in
        /// finally, which is why CancelRun and Dispose use null-conditional calls.
        /// </summary>
        private CancellationTokenSource _cancellation;

        [Inject] private IChatClientFactory ChatClientFactory { get; set; }
        [Inject] private IStringLocalizer<Global> L { get; set; }

        /// <summary>
        /// Called at the start of each run rather than once, so the host can build the instructions
        /// from its current state.
        /// </summary>
        [Parameter, EditorRequired] public required Func<string> SystemPrompt { get; set; }
        [Parameter] public EventCallback<string> OnApply { get; set; }
        [Parameter] public EventCallback<AiAssistApplied> OnApplied { get; set; }
        /// <summary>
        /// When set, replaces ExtractCodeBlockOrAll both for the result shown and for the code
        /// passed to Validator.
        /// </summary>
        [Parameter] public Func<string, string> ResultExtractor { get; set; }
        [Parameter] public string Placeholder { get; set; }
        [Parameter] public string ApplyLabel { get; set; }
        [Parameter] public bool Monospace { get; set; }
        [Parameter] public bool HideResponse { get; set; }
        [Parameter] public bool ShowApply { get; set; } = true;

        /// <summary>
        /// Validates generated code. Return an empty list when the code is fine; return
        /// the compiler messages when it is not. If set, the panel loops internally:
        /// generate → validate → feed the messages back → generate again, until the code
        /// validates or <see cref="MaxFixAttempts"/> extra attempts are exhausted.
        /// </summary>
        [Parameter] public Func<string, Task<IReadOnlyList<string>>> Validator { get; set; }

        /// <summary>
        /// How many times the panel may ask the model to fix validation errors.
        /// 0 = never fix; 3 = up to 4 attempts in total. Ignored without a <see cref="Validator"/>.
        /// </summary>
        [Parameter] public int MaxFixAttempts { get; set; } = 3;

        /// <summary>
        /// While running, the raw streamed text is shown so partial output stays visible;
        /// afterwards the extracted result is shown. The extractor runs again on every read.
        /// </summary>
        private string ResultPreview => _running ? _response : ExtractResult();

        private string ExtractResult()
        {
            // Example: the response "Here:\n```csharp\nvar x = 1;\n```" gives "var x = 1;" with
            // the default extractor.
            return (ResultExtractor ?? ExtractCodeBlockOrAll)(_response);
        }

        protected override async Task OnInitializedAsync()
        {
            var status = await ChatClientFactory.GetStatus();
            _configured = status.IsConfigured;
            // Example: DisplayName "X" with an empty Model gives "X"; with Model "m" it gives "X
            // m".
            _model = string.IsNullOrWhiteSpace(status.Model)
                ? status.DisplayName
                : $"{status.DisplayName} {status.Model}";
            _configurationChecked = true;
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            // When not running, the class string is "ai-assist " with a trailing space, which the
            // browser ignores.
            builder.AddAttribute(1, "class", "ai-assist " + (_running ? "running" : null));

            if (!_configurationChecked)
            {
                builder.OpenComponent<Spinner>(2);
                builder.CloseComponent();
            }
            else if (!_configured)
            {
                // Regions give each helper its own sequence-number scope, so the helpers can
                // number from 0 without clashing with this method.
                builder.OpenRegion(3);
                RenderUnconfigured(builder);
                builder.CloseRegion();
            }
            else
            {
                builder.OpenRegion(4);
                RenderInputRow(builder);
                builder.CloseRegion();

                if (!string.IsNullOrEmpty(_error))
                {
                    builder.OpenElement(5, "div");
                    builder.AddAttribute(6, "class", "assist-error");
                    builder.AddContent(7, _error);
                    builder.CloseElement();
                }

                // The response area is shown as soon as a run starts, even before any text
                // arrives, so the status line and spinner can appear.
                if (!string.IsNullOrEmpty(_response) || _running)
                {
                    builder.OpenRegion(8);
                    RenderResponse(builder);
                    builder.CloseRegion();
                }
            }

            builder.CloseElement();
        }

        private void RenderUnconfigured(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "assist-unconfigured");

            builder.OpenComponent<AiGlyph>(2);
            builder.AddComponentParameter(3, "Size", 18);
            builder.CloseComponent();

            builder.AddMarkupContent(4, " ");
            builder.OpenElement(5, "span");
            builder.AddContent(6, L["The AI assistant is not configured yet."].Value);
            builder.CloseElement();

            builder.AddMarkupContent(7, " ");
            builder.OpenElement(8, "button");
            builder.AddAttribute(9, "class", "small");
            builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenSettings));
            builder.AddContent(11, L["Open settings"].Value);
            builder.CloseElement();

            builder.CloseElement();
        }

        private void RenderInputRow(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "assist-input-row");

            builder.OpenElement(2, "textarea");
            builder.AddAttribute(3, "placeholder", Placeholder);
            builder.AddAttribute(4, "rows", "2");
            builder.AddAttribute(5, "disabled", _running);
            // Manual two-way binding: the formatted _prompt goes into value, and the oninput
            // binder writes typed text back into _prompt.
            builder.AddAttribute(6, "value", BindConverter.FormatValue(_prompt));
            builder.AddAttribute(7, "oninput", EventCallback.Factory.CreateBinder(this, value => _prompt = value, _prompt));
            // Marks value as changed by the browser, so the renderer's diff does not overwrite
            // what the user is typing.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();

            if (_running)
            {
                builder.OpenElement(8, "button");
                builder.AddAttribute(9, "class", "small");
                builder.AddAttribute(10, "title", L["Cancel"].Value);
                builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelRun));
                RenderIcon(builder, 12, "square", null);
                builder.CloseElement();
            }
            else
            {
                builder.OpenComponent<AiButton>(13);
                builder.AddComponentParameter(14, "Size", AiButton.AiButtonSize.Small);
                builder.AddComponentParameter(15, "Label", L["Generate"].Value);
                // A blank prompt disables Generate; Run checks the same condition again in case it
                // is invoked anyway.
                builder.AddComponentParameter(16, "Disabled", string.IsNullOrWhiteSpace(_prompt));
                builder.AddComponentParameter(17, "OnClick", EventCallback.Factory.Create(this, Run));
                builder.CloseComponent();
            }

            builder.CloseElement();
        }

        private void RenderResponse(RenderTreeBuilder builder)
        {
            // In this mode only a status line is shown, never the response text itself.
            if (HideResponse)
            {
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "assist-response-hidden");
                if (_running)
                {
                    RenderIcon(builder, 2, "loader-circle", "spin");
                    builder.AddMarkupContent(3, " ");
                    builder.OpenElement(4, "span");
                    builder.AddContent(5, _status ?? L["Generating..."].Value);
                    builder.CloseElement();
                }
                else
                {
                    RenderIcon(builder, 6, "check", null);
                    builder.AddMarkupContent(7, " ");
                    builder.OpenElement(8, "span");
                    builder.AddContent(9, L["Script generated."].Value);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            else
            {
                if (_running && !string.IsNullOrEmpty(_status))
                {
                    builder.OpenElement(10, "div");
                    builder.AddAttribute(11, "class", "assist-status");
                    RenderIcon(builder, 12, "loader-circle", "spin");
                    builder.AddMarkupContent(13, " ");
                    builder.OpenElement(14, "span");
                    builder.AddContent(15, _status);
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.OpenElement(16, "div");
                builder.AddAttribute(17, "class", "assist-response " + (Monospace ? "monospace" : null));
                builder.AddContent(18, ResultPreview);
                builder.CloseElement();
            }

            // Apply and Discard appear only after the run ends and the extracted result is
            // non-empty, so a reply containing only an empty code block offers no actions.
            if (!_running && !string.IsNullOrEmpty(ResultPreview))
            {
                builder.OpenElement(19, "div");
                builder.AddAttribute(20, "class", "assist-actions");
                if (ShowApply)
                {
                    builder.OpenElement(21, "button");
                    builder.AddAttribute(22, "class", "primary small");
                    builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Apply));
                    builder.AddContent(24, ApplyLabel ?? L["Apply"].Value);
                    builder.CloseElement();
                }
                builder.OpenElement(25, "button");
                builder.AddAttribute(26, "class", "small");
                builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Discard));
                builder.AddContent(28, L["Discard"].Value);
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        private static void RenderIcon(RenderTreeBuilder builder, int sequence, string name, string cssClass)
        {
            // The region lets each call site use a single sequence number per icon; the Class
            // parameter is omitted when cssClass is null.
            builder.OpenRegion(sequence);
            builder.OpenComponent<LucideIcon>(0);
            builder.AddComponentParameter(1, "Name", name);
            if (cssClass is not null)
            {
                builder.AddComponentParameter(2, "Class", cssClass);
            }
            builder.AddComponentParameter(3, "Size", 14);
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>Lets the host seed the prompt box (eg. offering an analysis).</summary>
        public void SetPrompt(string prompt)
        {
            // Called by the host from outside the component's event flow, so it has to request a
            // re-render itself.
            _prompt = prompt;
            StateHasChanged();
        }

        private async Task Run()
        {
            // The _running check prevents overlapping runs that would share _response and
            // _cancellation.
            if (_running || string.IsNullOrWhiteSpace(_prompt))
            {
                return;
            }

            _running = true;
            _response = string.Empty;
            _error = null;
            _status = null;
            // A fresh source for each run; CancelRun and Dispose cancel only the current run.
            _cancellation = new CancellationTokenSource();
            var token = _cancellation.Token;

            try
            {
                if (Validator is null)
                {
                    await StreamCompletion(SystemPrompt(), _prompt, token);
                }
                else
                {
                    await GenerateWithAutoFix(token);
                }
            }
            catch (OperationCanceledException)
            {
                // The user cancelled; keep whatever was streamed so far.
            }
            catch (Exception exception)
            {
                // Any failure other than cancellation is reduced to its message; text streamed
                // before the failure stays in _response.
                _error = exception.Message;
            }
            finally
            {
                // Runs on success, cancellation and failure alike, so the panel always returns to
                // the idle state with Generate enabled.
                _running = false;
                _status = null;
                _cancellation?.Dispose();
                _cancellation = null;
                // Uses InvokeAsync because the awaited work may resume off the renderer's
                // synchronization context.
                await InvokeAsync(StateHasChanged);
            }
        }

        private Task StreamCompletion(string systemPrompt, string message, CancellationToken token)
        {
            // Starts from an empty conversation, so the model sees only the system instructions
            // and this single message.
            return StreamReply(new List<ChatMessage>(), systemPrompt, message, token);
        }

        /// <summary>
        /// Streams one reply that continues <paramref name="conversation"/> — the
        /// earlier turns are sent back to the model, so a follow-up can refine its
        /// previous answer. The reply is appended to the conversation for the next turn.
        /// </summary>
        private async Task StreamReply(List<ChatMessage> conversation, string systemPrompt,
                                       string message, CancellationToken token)
        {
            // The client is obtained for every reply, including each fix turn.
            var client = await ChatClientFactory.RequireClient();

            // The user turn is added before streaming starts, so it stays in the conversation even
            // if the stream throws.
            conversation.Add(new ChatMessage(ChatRole.User, message));

            var updates = new List<ChatResponseUpdate>();
            await foreach (var update in client.GetStreamingResponseAsync(conversation,
                new ChatOptions { Instructions = systemPrompt }, token))
            {
                // Every update is kept so that AddMessages can merge them into the assistant turn
                // once the stream ends.
                updates.Add(update);
                if (!string.IsNullOrEmpty(update.Text))
                {
                    _response += update.Text;
                    // Re-renders once per non-empty chunk so the text grows live in the response
                    // box.
                    await InvokeAsync(StateHasChanged);
                }
            }

            // Reached only when the stream completes; after a cancellation or failure the
            // assistant turn is never recorded.
            conversation.AddMessages(updates);
        }

        /// <summary>
        /// Generate → validate → feed compiler errors back → repeat, until the code
        /// validates or <see cref="MaxFixAttempts"/> extra attempts are used up. Each fix
        /// is a follow-up turn in the same conversation, so the model is asked to
        /// *correct* its previous answer rather than guess again from the original prompt.
        /// </summary>
        private async Task GenerateWithAutoFix(CancellationToken token)
        {
            var systemPrompt = SystemPrompt();
            var conversation = new List<ChatMessage>();
            var message = _prompt;
            // The loop allows MaxFixAttempts + 1 replies. Example with 3: attempts 0 to 3, and a
            // failure at attempt 3 ends with the error message reporting 4 attempts. A negative
            // value skips the loop entirely and leaves the response empty.
            var attempt = 0;

            while (attempt <= MaxFixAttempts)
            {
                // Cleared before each reply, so only the latest version is shown and extracted.
                _response = string.Empty;
                await InvokeAsync(StateHasChanged);

                await StreamReply(conversation, systemPrompt, message, token);

                var result = ExtractResult();
                // An empty result ends the loop with no validation and no error message.
                if (string.IsNullOrWhiteSpace(result))
                {
                    return;
                }

                _status = L["Checking the generated code..."];
                await InvokeAsync(StateHasChanged);

                var errors = await Validator(result);

                if (errors.Count == 0)
                {
                    _status = null;
                    return;
                }

                // The last allowed attempt failed, so the unvalidated code stays visible together
                // with an error.
                if (attempt == MaxFixAttempts)
                {
                    _error = L["The AI could not produce error-free code after {0} attempts. Showing the last version.", MaxFixAttempts + 1];
                    _status = null;
                    return;
                }

                // Example with MaxFixAttempts 3: the first fix shows "1/3" and the last one shows
                // "3/3".
                _status = L["Fixing errors (attempt {0}/{1})...", attempt + 1, MaxFixAttempts];
                await InvokeAsync(StateHasChanged);

                // The failed reply is already in the conversation, so this message is sent as a
                // correction of it rather than a new request.
                message = BuildFixMessage(result, errors);
                attempt++;
            }
        }

        private static string BuildFixMessage(string result, IReadOnlyList<string> errors)
        {
            // Errors are joined with "\n" while the surrounding text uses "\r\n"; the failed code
            // is wrapped in a fence so the model sees it verbatim.
            return $"The code you produced does not compile. The compiler reported:\r\n" +
                   $"{string.Join("\n", errors)}\r\n\r\n" +
                   $"The code that failed was:\r\n" +
                   $"```\r\n{result}\r\n```\r\n\r\n" +
                   "Fix the errors and reply with ONLY the complete corrected code in a single fenced code block. No explanation.";
        }

        private void CancelRun()
        {
            // Cancelling the token makes the streaming loop throw OperationCanceledException,
            // which Run catches while keeping the partial text.
            _cancellation?.Cancel();
        }

        private async Task Apply()
        {
            // Not running at this point, so this is the extracted result, not the raw reply.
            var result = ResultPreview;
            if (!string.IsNullOrWhiteSpace(result))
            {
                // OnApply receives only the text; OnApplied then also gets the trimmed prompt and
                // the model label.
                await OnApply.InvokeAsync(result);
                await OnApplied.InvokeAsync(new AiAssistApplied(_prompt.Trim(), result, _model));
            }

            // Clears the response even when nothing was applied; the prompt is kept for another
            // run.
            Discard();
        }

        private void Discard()
        {
            // The re-render after this event handler hides the response area and the actions,
            // because both depend on _response.
            _response = string.Empty;
            _error = null;
        }

        /// <summary>
        /// Matches the first fenced block with an optional tag made of letters, digits, underscores
        /// or hyphens, then optional whitespace and a newline. The code is captured lazily up to
        /// the next closing fence, and Singleline lets the capture span lines. Example: "```abc```"
        /// has no newline after the tag, so it does not match and the whole response is returned.
        /// </summary>
        private static readonly Regex CodeBlockRegex = new(
            @"```[a-zA-Z0-9_-]*\s*\n(?<code>.*?)```", RegexOptions.Compiled | RegexOptions.Singleline);

        /// <summary>
        /// Extracts generated code from a model response. Prefers a fenced code block;
        /// if the model replied without one, falls back to the trimmed response so that
        /// compact (single-line) code without newlines is not lost.
        /// </summary>
        private static string ExtractCodeBlockOrAll(string response)
        {
            var match = CodeBlockRegex.Match(response);
            return (match.Success ? match.Groups["code"].Value : response).Trim();
        }

        private static async Task OpenSettings()
        {
            // Opens the Settings page in its own window, or shows it if it is already open.
            await CorWindow.OpenOrShow<Settings>();
        }

        public void Dispose()
        {
            // Stops a run that is still streaming so it does not keep updating a removed
            // component.
            _cancellation?.Cancel();
            _cancellation?.Dispose();
        }
    }
}
