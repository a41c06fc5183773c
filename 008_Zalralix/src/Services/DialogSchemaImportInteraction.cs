/*
 * Each method turns a modal dialog into an awaitable answer. It creates a TaskCompletionSource and
 * passes it, with the context, to the dialog through the setup callback of CorDialog.Open. It then
 * waits on that source's task separately from the Open call. The method resumes only when the
 * dialog sets a result on the completion it was given.
 */
using CorUI;
using Jalsavo.DataVault.Entities.Business.Schemas;
using Jalsavo.SeltaVex.Logger;

namespace Zalralix.Services;

/// <summary>
/// Desktop <see cref="ISchemaImportInteraction"/>: opens the schema import dialogs and resolves
/// their task with the user's choice.
/// </summary>
public class DialogSchemaImportInteraction : ISchemaImportInteraction
{
	public async Task<DeviceSchema?> HandleUnknownSchema(UnknownSchemaContext context)
	{
		// RunContinuationsAsynchronously keeps the code after the await from running inline inside
		// the dialog's own call that sets the result.
		TaskCompletionSource<DeviceSchema?> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
		RLog.Info("Unknown schema {Hash}: opening dialog for {FileName}", context.Hash, context.FileName);
		await CorDialog.Open<Zalralix.Components.Schemas.UnknownSchemaDialog>(dialog =>
		{
			dialog.Context = context;
			dialog.Completion = completion;
		});
		RLog.Info("Unknown schema dialog opened, awaiting user choice");
		DeviceSchema? choice = await completion.Task;
		// A null choice is logged as the best-guess outcome; otherwise the log names the chosen
		// schema's Identifier.
		RLog.Info("Unknown schema dialog resolved: {Choice}", choice is null ? "best guess" : $"schema {choice.Identifier}");
		return choice;
	}

	public async Task<int?> ChooseImporter(ImporterChoiceContext context)
	{
		TaskCompletionSource<int?> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
		RLog.Info("Choosing an importer for {FileName} among {Count}", context.FileName, context.Options.Count);
		await CorDialog.Open<Zalralix.Components.Import.ImporterChoiceDialog>(dialog =>
		{
			dialog.Context = context;
			dialog.Completion = completion;
		});
		int? choice = await completion.Task;
		// A non-null choice is an index into context.Options, so 1 logs the second option's Label;
		// null is logged as cancelled.
		RLog.Info("Importer for {FileName}: {Choice}", context.FileName, choice is null ? "cancelled" : context.Options[choice.Value].Label);
		return choice;
	}

	public async Task<ReimportResolution> ResolveReimport(ReimportContext context)
	{
		TaskCompletionSource<ReimportResolution> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
		RLog.Info("Re-import of {FileName}: {Count} stored measurement(s) with different values, asking", context.FileName, context.Conflicts.Count);
		await CorDialog.Open<Zalralix.Components.Import.ReimportDialog>(dialog =>
		{
			dialog.Context = context;
			dialog.Completion = completion;
		});
		// The resolution is returned as the dialog set it, with no logging of the outcome.
		return await completion.Task;
	}
}
