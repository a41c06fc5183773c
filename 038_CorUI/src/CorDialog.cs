/*
 * Base class for Blazor components that open themselves as dialogs through a dialog service kept
 * in a static field, which Initialize must set before any Open call or Open throws
 * InvalidOperationException. The instance Open and the static generic Open both create a handle
 * with a fresh id, copy the sizing and dismissal settings into a DialogConfiguration, collect the
 * values of [Parameter] properties by reflection, and pass the configuration to the service. The
 * generic form builds a new TDialog and lets a callback set its properties first. Close goes
 * through the cascaded DialogHandle, and OnClosingAsync is an overridable hook.
 */
using CorUI.Services.Dialog;
using InfiniLore.Lucide.Icons;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Reflection;

namespace CorUI;

/// <summary>
/// Tells the trimmer to keep public property metadata, which the parameter collection below reads
/// by reflection.
/// </summary>
[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicProperties)]
public abstract class CorDialog : ComponentBase
{
    /// <summary>
    /// Shared by every dialog type in the process, so the last Initialize call decides which
    /// service all dialogs use.
    /// </summary>
    private static IDialogService? _dialogService;

    public static void Initialize(IDialogService dialogService)
    {
        _dialogService = dialogService;
    }
    
    /// <summary>
    /// Supplied by the enclosing host as a cascading value named "Dialog"; when it is null, Close
    /// completes at once and does nothing.
    /// </summary>
    [CascadingParameter(Name = "Dialog")] 
    public DialogHandle? Dialog { get; set; }

    [Parameter] public virtual string Title { get; set; } = "";
    [Parameter] public virtual int Width { get; set; } = 500;
    [Parameter] public virtual int Height { get; set; } = 600;
    [Parameter] public virtual int MinWidth { get; set; } = 0;
    [Parameter] public virtual int MinHeight { get; set; } = 0;
    [Parameter] public virtual int? MaxWidth { get; set; } = null;
    [Parameter] public virtual int? MaxHeight { get; set; } = null;
    [Parameter] public virtual bool BackdropDismissable { get; set; } = true;
    [Parameter] public virtual bool DismissWithEscape { get; set; } = true;
    [Parameter] public virtual bool SingleInstance { get; set; } = true;

    public Task<DialogHandle> Open()
    {
        if (_dialogService == null)
        {
            throw new InvalidOperationException(
                "Dialog system not initialized. Ensure the dialog service is registered.");
        }
        
        // The "N" format gives 32 hex digits without hyphens, and the same id goes into both the
        // handle and the configuration.
        var dialogId = Guid.NewGuid().ToString("N");
        var handle = new DialogHandle(dialogId, _dialogService);

        // The settings are virtual, so a subclass override of, say, Width is the value copied
        // here.
        var config = new DialogConfiguration
        {
            Id = dialogId,
            Title = Title,
            Width = Width,
            Height = Height,
            MinWidth = MinWidth,
            MinHeight = MinHeight,
            MaxWidth = MaxWidth,
            MaxHeight = MaxHeight,
            BackdropDismissable = BackdropDismissable,
            DismissWithEscape = DismissWithEscape,
            SingleInstance = SingleInstance,
            ComponentType = GetType(),
            Handle = handle,
            Parameters = ExtractParametersFromInstance()
        };

        // The handle comes back as an already completed task right after OpenDialog returns, so
        // awaiting Open does not wait for the dialog to close.
        _dialogService.OpenDialog(config);
        
        return Task.FromResult(handle);
    }
    
    /// <summary>
    /// Uses the runtime type, so [Parameter] properties declared on a subclass are collected along
    /// with base ones such as Title and Width. A getter that throws is skipped and leaves no key
    /// for that name.
    /// </summary>
    private Dictionary<string, object?> ExtractParametersFromInstance()
    {
        var parameters = new Dictionary<string, object?>();
        
        var properties = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && 
                       p.GetCustomAttribute<ParameterAttribute>() != null &&
                       p.Name != "Dialog");

        foreach (var prop in properties)
        {
            try
            {
                parameters[prop.Name] = prop.GetValue(this);
            }
            catch
            {
                // Skip properties that can't be read
            }
        }

        return parameters;
    }

    /// <summary>
    /// The callback runs on the new instance before any value is read, so setting Width = 800 there
    /// yields 800 both in the configuration and as the Width entry in Parameters.
    /// </summary>
    public static Task<DialogHandle> Open<[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicProperties)]TDialog>(Action<TDialog>? configure = null)
        where TDialog : CorDialog, new()
    {
        if (_dialogService == null)
        {
            throw new InvalidOperationException(
                "Dialog system not initialized. Ensure the dialog service is registered.");
        }

        var instance = new TDialog();
        configure?.Invoke(instance);

        var dialogId = Guid.NewGuid().ToString("N");
        var handle = new DialogHandle(dialogId, _dialogService);

        var config = new DialogConfiguration
        {
            Id = dialogId,
            Title = instance.Title,
            Width = instance.Width,
            Height = instance.Height,
            MinWidth = instance.MinWidth,
            MinHeight = instance.MinHeight,
            MaxWidth = instance.MaxWidth,
            MaxHeight = instance.MaxHeight,
            BackdropDismissable = instance.BackdropDismissable,
            DismissWithEscape = instance.DismissWithEscape,
            SingleInstance = instance.SingleInstance,
            ComponentType = typeof(TDialog),
            Handle = handle,
            // Extract parameters from the configured instance
            Parameters = ExtractParameters<TDialog>(instance)
        };

        _dialogService.OpenDialog(config);
        
        return Task.FromResult(handle);
    }
    
    /// <summary>
    /// Same as passing no callback, so every setting keeps the default declared by TDialog.
    /// </summary>
    public static Task<DialogHandle> Open<[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicProperties)]TDialog>()
        where TDialog : CorDialog, new()
    {
        return Open<TDialog>(null);
    }

    public Task Close()
    {
        return Dialog?.Close() ?? Task.CompletedTask;
    }

    /// <summary>
    /// Overridable hook; the base version completes at once with true.
    /// </summary>
    protected internal virtual Task<bool> OnClosingAsync()
    {
        return Task.FromResult(true);
    }
    
    /// <summary>
    /// Reads properties from the static type TDialog rather than the runtime type, which here
    /// matches because the generic Open creates the instance with new TDialog().
    /// </summary>
    private static Dictionary<string, object?> ExtractParameters<[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicProperties)]TDialog>(TDialog instance) 
        where TDialog : CorDialog
    {
        var parameters = new Dictionary<string, object?>();
        
        var properties = typeof(TDialog).GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && 
                       p.GetCustomAttribute<ParameterAttribute>() != null &&
                       p.Name != "Dialog");
        
        foreach (var prop in properties)
        {
            try
            {
                parameters[prop.Name] = prop.GetValue(instance);
            }
            catch
            {
                // Skip properties that can't be read
            }
        }
        
        return parameters;
    }
}
