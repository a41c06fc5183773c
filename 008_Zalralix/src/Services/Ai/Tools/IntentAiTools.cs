using Zalralix.Services.Ai.Tools;
using Zalralix.Services.Intents;
using Microsoft.Extensions.AI;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zalralix.Services.Intents.Navigation;

namespace Zalralix.Services.Ai.Tools;

/// <summary> Exposes the application's <see cref="IntentCatalog"/> to the assistant as function tools. </summary>
/// <remarks>
/// The <c>navigate</c> descriptor is left out; every other descriptor becomes one tool, ordered by name.
/// </remarks>
public sealed class IntentAiTools : IAiToolset
{
	private readonly IntentCatalog catalog;
	private readonly IIntentRunner runner;
	private readonly INavigationSurfaces surfaces;

	/// <summary>
	/// Built on first read and kept, so later changes to the catalog's intents are not picked up by
	/// this instance.
	/// </summary>
	private IReadOnlyList<AiTool>? _tools;

	/// <summary> Initializes a new instance. </summary>
	/// <param name="catalog"> The shared intent catalog. </param>
	/// <param name="runner"> The application's intent runner. </param>
	/// <param name="surfaces"> The application's navigation surfaces, consulted for the scope a tool call runs in. </param>
	public IntentAiTools(IntentCatalog catalog, IIntentRunner runner, INavigationSurfaces surfaces)
	{
		this.catalog = catalog;
		this.runner = runner;
		this.surfaces = surfaces;
	}

	/// <inheritdoc/>
	public IReadOnlyList<AiTool> Tools => _tools ??= catalog.Intents
		.Where(descriptor => descriptor.Name != "navigate")
		.OrderBy(descriptor => descriptor.Name, StringComparer.Ordinal)
		.Select(descriptor => new AiTool(
			new IntentFunction(descriptor, catalog, runner, surfaces),
			descriptor.Access == IntentAccess.Write ? AiToolAccess.Write : AiToolAccess.Read,
			descriptor.Title))
		.ToList();

	/// <summary> Bridges a descriptor's reflected parameter schema to an assistant function tool. </summary>
	private sealed class IntentFunction : AIFunction
	{
		private readonly IntentDescriptor descriptor;
		private readonly IntentCatalog catalog;
		private readonly IIntentRunner runner;
		private readonly INavigationSurfaces surfaces;

		/// <summary> Initializes a new instance. </summary>
		/// <param name="descriptor"> The descriptor to expose. </param>
		/// <param name="catalog"> The shared intent catalog. </param>
		/// <param name="runner"> The application's intent runner. </param>
		/// <param name="surfaces"> The application's navigation surfaces. </param>
		public IntentFunction(IntentDescriptor descriptor, IntentCatalog catalog, IIntentRunner runner, INavigationSurfaces surfaces)
		{
			this.descriptor = descriptor;
			this.catalog = catalog;
			this.runner = runner;
			this.surfaces = surfaces;
			// Computed once per descriptor, since the schema cannot change for the lifetime of the
			// function.
			JsonSchema = JsonSerializer.SerializeToElement(IntentSchema.Of(descriptor));
		}

		/// <inheritdoc/>
		public override string Name => descriptor.Name;

		/// <inheritdoc/>
		public override string Description => descriptor.Description;

		/// <inheritdoc/>
		public override JsonElement JsonSchema { get; }

		/// <inheritdoc/>
		protected override async ValueTask<object?> InvokeCoreAsync(AIFunctionArguments arguments, CancellationToken cancellationToken)
		{
			// Each argument is round-tripped through JSON so the catalog receives one uniform
			// object, whatever runtime type the client supplied; null arguments stay explicit JSON
			// nulls rather than being dropped.
			var argumentsJson = new JsonObject();
			foreach (var (name, value) in arguments)
				argumentsJson[name] = value is null ? null : JsonNode.Parse(JsonSerializer.Serialize(value));

			IIntent intent;
			// Bad arguments come back to the assistant as text it can correct, not as a thrown
			// error; exceptions of other types still propagate.
			try
			{
				intent = catalog.Create(descriptor.Name, JsonSerializer.SerializeToElement(argumentsJson));
			}
			catch (Exception exception) when (exception is JsonException or ArgumentException or NotSupportedException)
			{
				return descriptor.Name + ": the arguments are not valid: " + exception.Message;
			}

			// The resolved surface's scope is used when one matches the session key; otherwise the
			// call runs in the "app" scope.
			var scope = surfaces.Resolve(null, AiToolContext.GetSessionKey(arguments))?.Scope ?? "app";

			// Cancellation is not forwarded here, so a started intent runs to completion even if
			// the tool call is cancelled.
			return (await runner.RunAsync(intent, IntentStart.Ai(scope))).Summary();
		}
	}
}
