using Bunit;
using CorUI;
using Jalsavo.Vault.PdfReporting.Rendering;
using Jalsavo.Vault.PdfReporting.Templates;
using Microsoft.Extensions.DependencyInjection;
using PdfEditor;
using Xunit;

namespace PdfEditor.Tests;

/// <summary>The template editor over a template store in a temporary folder, as the program registers it.</summary>
public class PdfTemplateEditorTests : BunitContext, IAsyncLifetime
{
    private readonly PdfTemplateStore _store = new(Directory.CreateTempSubdirectory("pdf-templates-").FullName);

    public PdfTemplateEditorTests()
    {
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddCorUIWeb();
        Services.AddLocalization();
        Services.AddSingleton(_store);
        Services.AddSingleton<PdfReportRenderer>();
    }

    Task IAsyncLifetime.InitializeAsync() => Task.CompletedTask;

    // The web view storage only disposes asynchronously.
    async Task IAsyncLifetime.DisposeAsync() => await DisposeAsync();

    [Fact]
    public async Task NewTemplateIsStoredAndPreviewedWhileTheBuiltInOneStaysLocked()
    {
        var editor = Render<PdfTemplateEditor>();

        // The built-in template opens first, read-only: no save button and a disabled form.
        editor.WaitForAssertion(() => Assert.Contains("Default", editor.Find(".template-item.active").TextContent));
        Assert.Empty(editor.FindAll("button.nav.primary"));
        Assert.NotNull(editor.Find("fieldset[disabled]"));

        await editor.Find(".list-actions button.primary").ClickAsync(new());

        var templates = await _store.ListAsync();
        var created = Assert.Single(templates, template => !template.IsBuiltIn);
        Assert.Equal("New Template", created.Name);
        editor.WaitForAssertion(() => Assert.Contains("New Template", editor.Find(".template-item.active").TextContent));
        Assert.NotEmpty(editor.FindAll("button.nav.primary"));
        Assert.Contains("<html", editor.Find("iframe").GetAttribute("srcdoc"));
    }
}
