/*
 * Lists the device schemas held by the schema service in a window, with built-in schemas first and
 * the rest sorted by name ignoring case. The user can rename, edit, duplicate, import, export or
 * delete them. On start the window subscribes to the service's change event, which reloads the
 * list, awaits GetBuiltInSchema, and then loads. Renaming takes two steps: StartNameEdit marks the
 * row and requests focus, and the next render moves focus into the input. Dispose removes the
 * subscription.
 */
using CorUI;
using CorUI.Controls;
using CorUI.Services.Alert;
using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Zalralix;
using Zalralix.Helpers;
using Zalralix.Services;
using Jalsavo.DataVault.Entities.Business.Schemas;

namespace Zalralix.Pages;

[Route("/schema-manager")]
public partial class SchemaManager : ZalralixWindow, IDisposable
{
    [Inject] private IStringLocalizer<Global> L { get; set; }
    [Inject] private ISchemaService SchemaService { get; set; }
    [Inject] private IAlertService AlertService { get; set; }

    public override int Width { get; set; } = 780;
    public override int Height { get; set; } = 700;

    private List<DeviceSchema> _schemas = new();
    private string _editingNameId;
    private ElementReference _renameInput;
    private bool _focusRenameInput;
    /// <summary>
    /// The handler is kept in a field so that Dispose can unsubscribe the same delegate instance,
    /// because a new lambda would not match it.
    /// </summary>
    private Action _onSchemasChanged;

    protected override async Task OnInitializedAsync()
    {
        Title = L["Schemas"];
        // InvokeAsync runs the reload on the component's dispatcher, so a change event raised on
        // another thread can still update the UI.
        _onSchemasChanged = () => InvokeAsync(Load);
        SchemaService.OnSchemasChanged += _onSchemasChanged;
        await SchemaService.GetBuiltInSchema();
        await Load();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Focus has to wait until after a render because the rename input exists only once the row
        // renders in edit mode. The flag is cleared first so that later renders do not steal focus
        // again.
        if (_focusRenameInput)
        {
            _focusRenameInput = false;
            await _renameInput.FocusAsync();
        }
    }

    private async Task Load()
    {
        var schemas = await SchemaService.GetAllSchemas();
        _schemas = schemas
            .OrderByDescending(schema => schema.IsBuiltIn)
            .ThenBy(schema => schema.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        StateHasChanged();
    }

    private string DisplayName(DeviceSchema schema) =>
        string.IsNullOrEmpty(schema.Name) ? L["Unnamed schema"] : schema.Name;

    /// <summary>
    /// A 64-character hash shows only its first 8 characters, and a 5-character hash shows whole.
    /// </summary>
    private static string ShortHash(string hash) =>
        hash.Length > 8 ? hash[..8] : hash;

    /// <summary>
    /// For example, three hashes starting "abcdef12…" show as "abcdef12 +2", and no hashes show as
    /// a dash.
    /// </summary>
    private string HashSummary(DeviceSchema schema) => schema.Hashes.Count switch
    {
        0 => "—",
        1 => ShortHash(schema.Hashes[0]),
        _ => ShortHash(schema.Hashes[0]) + $" +{schema.Hashes.Count - 1}"
    };

    private void StartNameEdit(DeviceSchema schema)
    {
        // Built-in schemas never enter rename mode.
        if (schema.IsBuiltIn)
        {
            return;
        }

        _editingNameId = schema.Identifier;
        _focusRenameInput = true;
    }

    private async Task UpdateName(DeviceSchema schema, string name)
    {
        _editingNameId = null;

        // The editor closes in every case, but a blank or unchanged name saves nothing.
        if (string.IsNullOrWhiteSpace(name) || name == schema.Name)
        {
            return;
        }

        schema.Name = name.Trim();
        // A name set by hand clears the best-guess flag.
        schema.IsBestGuess = false;

        await SchemaService.UpdateSchema(schema);
    }

    private async Task EditSchema(DeviceSchema schema)
    {
        await CorWindow.Open<SchemaEditor>(editor => editor.SchemaId = schema.Identifier);
    }

    private async Task ImportSchemaFile()
    {
        var imported = await SchemaService.ImportSchema();
        if (imported is null)
        {
            return;
        }

        await Load();
    }

    private async Task ExportSchemaFile(DeviceSchema schema)
    {
        await SchemaService.ExportSchema(schema.Identifier);
    }

    private async Task DuplicateSchema(DeviceSchema schema)
    {
        // The copy starts with no hashes and gets its own list of the same metric objects. Version
        // is carried over, and Identifier is not set here.
        var copy = new DeviceSchema
        {
            Name = L["{0} (copy)", DisplayName(schema)],
            Version = schema.Version,
            Hashes = new List<string>(),
            Metrics = schema.Metrics.ToList()
        };

        await SchemaService.CreateSchema(copy);
        await Load();
    }

    private async Task DeleteSchema(DeviceSchema schema)
    {
        var confirmed = await AlertService.ShowConfirm(
            L["Delete schema?"],
            L["\"{0}\" will be deleted permanently. Existing tables keep their columns.", DisplayName(schema)],
            new AlertConfirmOptions
            {
                ConfirmButton = L["Delete"],
                CancelButton = L["Cancel"],
                Style = AlertStyle.Danger
            });

        // Nothing is deleted unless the user confirms the danger-styled dialog.
        if (!confirmed)
        {
            return;
        }

        await SchemaService.DeleteSchema(schema.Identifier);
        await Load();
    }

    public void Dispose()
    {
        if (_onSchemasChanged is not null)
        {
            SchemaService.OnSchemasChanged -= _onSchemasChanged;
        }
    }
}
