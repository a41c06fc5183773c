using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using CorUI.Services.Window;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

namespace CorUI
{
    /// <summary>
    /// Base class for defining windows in CorUI.
    /// Windows are reusable UI containers that can be opened from anywhere in the application.
    /// </summary>
    [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicProperties)]
    public abstract class CorWindow : ComponentBase
    {
        /// <summary>
        /// Shared by every window type and every open path. It stays null until Initialize runs,
        /// and until then each Open overload throws InvalidOperationException.
        /// </summary>
        private static IWindowService? _windowService;
        
        /// <summary>
        /// Initializes the window service. Called by the window service implementation.
        /// </summary>
        public static void Initialize(IWindowService windowService)
        {
            // Overwrites any earlier service. Every later Open on any CorWindow type uses the last
            // service passed in.
            _windowService = windowService;
        }

        /// <summary>
        /// The title displayed in the window's titlebar.
        /// </summary>
        [Parameter]
        public virtual string Title { get; set; } = "";

        /// <summary>
        /// The initial width of the window in pixels.
        /// </summary>
        [Parameter]
        public virtual int Width { get; set; } = 800;

        /// <summary>
        /// The initial height of the window in pixels.
        /// </summary>
        [Parameter]
        public virtual int Height { get; set; } = 600;

        /// <summary>
        /// Whether the window can be closed (default: true).
        /// </summary>
        [Parameter]
        public virtual bool CanClose { get; set; } = true;

        /// <summary>
        /// Whether the window can be minimized (default: true).
        /// </summary>
        [Parameter]
        public virtual bool CanMinimize { get; set; } = true;

        /// <summary>
        /// Whether the window can be maximized/made fullscreen (default: true).
        /// </summary>
        [Parameter]
        public virtual bool CanMaximize { get; set; } = true;

        /// <summary>
        /// Whether the window can be resized by dragging edges/corners (default: true).
        /// </summary>
        [Parameter]
        public virtual bool CanResize { get; set; } = true;

        /// <summary>
        /// Whether to show the close button (default: true).
        /// </summary>
        [Parameter]
        public virtual bool ShowCloseButton { get; set; } = true;

        /// <summary>
        /// Whether to show the minimize button (default: true).
        /// </summary>
        [Parameter]
        public virtual bool ShowMinimizeButton { get; set; } = true;

        /// <summary>
        /// Whether to show the maximize/restore button (default: true).
        /// </summary>
        [Parameter]
        public virtual bool ShowMaximizeButton { get; set; } = true;

        /// <summary>
        /// Whether the window should start in full-screen (maximized) mode.
        /// </summary>
        [Parameter]
        public virtual bool IsFullScreen { get; set; } = false;

        /// <summary>
        /// Whether the window can be dismissed with the Escape key.
        /// </summary>
        [Parameter]
        public virtual bool DismissWithEscape { get; set; }

        /// <summary>
        /// Window-specific options for macOS titlebar configuration.
        /// </summary>
        [Parameter]
        public virtual MacWindowOptions MacWindowOptions { get; set; } = new();

        /// <summary>
        /// Window-specific options for Windows configuration.
        /// </summary>
        [Parameter]
        public virtual WindowsWindowOptions WindowsWindowOptions { get; set; } = new();

        /// <summary>
        /// Whether the window can be dragged by the user (default: true).
        /// </summary>
        [Parameter]
        public virtual bool EnableDrag { get; set; } = true;

        /// <summary>
        /// The URL path for router-based navigation in the window content.
        /// If null or empty, uses component hierarchy instead.
        /// Example: "/home", "/web?url=https://wikipedia.org", or "/admin/users"
        /// </summary>
        public string? ContentPath { get; set; }

        /// <summary>
        /// If true, forces router-based navigation even without ContentPath.
        /// </summary>
        public bool UseRouterNavigation { get; set; } = false;

        /// <summary>
        /// Opens this window by applying this instance's configuration and displaying it.
        /// </summary>
        /// <param name="asMainWindow">Whether this should be the main application window</param>
        /// <param name="parentServices">Parent service provider passed to the window configuration.</param>
        /// <param name="sharedServices">Service types passed to the window configuration as shared services.</param>
        /// <returns>A handle to control and interact with the opened window</returns>
        /// <example>
        /// <code>
        /// // Open current instance (after configuring properties)
        /// var handle = await this.Open();
        /// </code>
        /// </example>
        public Task<WindowHandle> Open(
            bool asMainWindow = false,
            System.IServiceProvider? parentServices = null,
            IReadOnlyCollection<System.Type>? sharedServices = null)
        {
            // The instance Open needs the service too, so this check runs before any handle or id
            // is created.
            if (_windowService == null)
            {
                throw new InvalidOperationException(
                    "Window system not initialized. Ensure the window service is registered.");
            }

            // The "N" format gives 32 hex digits with no hyphens. The same id goes into both the
            // handle and the config, so they refer to the same window.
            string windowId = Guid.NewGuid().ToString("N");
            var handle = new WindowHandle(windowId, _windowService);
            
            // Automatically determine routing: use router if ContentPath is set or UseRouterNavigation flag
            bool useRouter = UseRouterNavigation || !string.IsNullOrEmpty(ContentPath);

            // The mode is exclusive. Router mode sends ContentPath and leaves ComponentType and
            // Parameters null. Component mode sends the type and its [Parameter] values, and
            // ContentPath falls back to "/".
            var config = new WindowConfiguration
            {
                Id = windowId,
                ContentPath = ContentPath ?? "/",
                ComponentType = useRouter ? null : GetType(),
                WindowType = GetType(),
                Handle = handle,
                Title = Title,
                Width = Width,
                Height = Height,
                CanClose = CanClose,
                CanMinimize = CanMinimize,
                CanMaximize = CanMaximize,
                CanResize = CanResize,
                ShowCloseButton = ShowCloseButton,
                ShowMinimizeButton = ShowMinimizeButton,
                ShowMaximizeButton = ShowMaximizeButton,
                IsFullScreen = IsFullScreen,
                MacWindowOptions = MacWindowOptions,
                WindowsWindowOptions = WindowsWindowOptions,
                EnableDrag = EnableDrag,
                DismissWithEscape = DismissWithEscape,
                Parameters = useRouter ? null : ExtractParametersFromInstance(), // Only extract parameters for component-based routing
                ParentServices = parentServices,
                SharedServiceTypes = sharedServices
            };

            // The returned task is already complete once OpenWindow returns, so awaiting it waits
            // for nothing further.
            _windowService.OpenWindow(config, asMainWindow);
            return Task.FromResult(handle);
        }

        /// <summary>
        /// Reflects over the runtime type, so [Parameter] properties declared on subclasses are
        /// included along with the base ones such as Title and Width.
        /// </summary>
        private Dictionary<string, object?> ExtractParametersFromInstance()
        {
            var parameters = new Dictionary<string, object?>();
            
            // Find all [Parameter] properties on this instance
            var parameterProperties = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.GetCustomAttribute<ParameterAttribute>() != null);
            
            foreach (var prop in parameterProperties)
            {
                try
                {
                    // Indexer assignment lets a later property with the same name overwrite the
                    // earlier one instead of throwing. This can happen when one property hides
                    // another with "new". If a getter throws, that property is left out of the
                    // dictionary.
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
        /// Static helper method to create and open a window of type TWindow.
        /// </summary>
        /// <typeparam name="TWindow">The window type to open</typeparam>
        /// <param name="parentServices">Parent service provider passed to the window configuration.</param>
        /// <param name="sharedServices">Service types passed to the window configuration as shared services.</param>
        /// <example>
        /// <code>
        /// await CorWindow.Open&lt;SettingsWindow&gt;(w => w.Width = 900);
        /// 
        /// // With a parent service provider
        /// await CorWindow.Open&lt;UserWindow&gt;(parentServices: serviceProvider);
        /// 
        /// // With shared services
        /// await CorWindow.Open&lt;UserEditor&gt;(
        ///     parentServices: serviceProvider,
        ///     sharedServices: [typeof(IUserService)]);
        /// </code>
        /// </example>
        public static Task<WindowHandle> Open<[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicProperties)] TWindow>(
            Action<TWindow>? configure = null,
            bool asMainWindow = false,
            System.IServiceProvider? parentServices = null,
            IReadOnlyCollection<System.Type>? sharedServices = null)
            where TWindow : CorWindow, new()
        {
            // Create window instance manually
            var instance = new TWindow();
            
            // Apply configuration if provided
            configure?.Invoke(instance);
            
            // Extract route from [Route] attribute and replace parameters
            var routeAttr = typeof(TWindow).GetCustomAttribute<Microsoft.AspNetCore.Components.RouteAttribute>();
            // Stays null when TWindow has no [Route]. OpenWindowInternal then uses component mode
            // and passes the properties as parameters.
            string? resolvedUrl = null;
            
            if (routeAttr != null)
            {
                resolvedUrl = routeAttr.Template;
                
                // Extract parameters and replace in URL
                var parameters = ExtractParameters(instance);
                // Configure runs twice: once here to fill the route, and again inside
                // OpenWindowInternal on a fresh instance. Any side effects in it therefore happen
                // twice. All [Parameter] properties take part, including Title and Width.
                foreach (var param in parameters)
                {
                    // A null value leaves its placeholder in place. An optional one is then
                    // removed below, while a required one stays in the URL as literal text.
                    if (param.Value != null)
                    {
                        // Names match case-insensitively, so "{id}" takes property Id. The
                        // "{Name}", "{Name?}" and constrained "{Name:constraint}" forms are
                        // replaced. For example, "/user/{id}" with Id = 42 becomes "/user/42".
                        resolvedUrl = System.Text.RegularExpressions.Regex.Replace(resolvedUrl, @"\{" + System.Text.RegularExpressions.Regex.Escape(param.Key) + @"(?::[^}]*)?\}", _ => param.Value.ToString() ?? "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        resolvedUrl = resolvedUrl.Replace("{" + param.Key + "?}", param.Value.ToString() ?? "", StringComparison.OrdinalIgnoreCase);
                    }
                }
                
                // Remove unreplaced optional parameters
                resolvedUrl = System.Text.RegularExpressions.Regex.Replace(resolvedUrl, @"/\{[^}]+\?\}", "");
                // The order matters. The first pattern drops the slash together with a leftover
                // optional segment, so "/user/{tab?}" becomes "/user". The second then clears any
                // optional placeholder that had no leading slash. Run the other way round, the
                // result would keep a trailing "/".
                resolvedUrl = System.Text.RegularExpressions.Regex.Replace(resolvedUrl, @"\{[^}]+\?\}", "");
            }
            
            // Use resolved URL from [Route] attribute
            return OpenWindowInternal(resolvedUrl, configure, asMainWindow, parentServices, sharedServices);
        }

        /// <summary>
        /// Opens a window and maps positional arguments to the route parameters in order.
        /// </summary>
        public static Task<WindowHandle> Open<[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicProperties)] TWindow>(
            object[] args,
            bool asMainWindow = false,
            System.IServiceProvider? parentServices = null,
            IReadOnlyCollection<System.Type>? sharedServices = null)
            where TWindow : CorWindow, new()
        {
            // Get route and map positional arguments to route parameters
            var routeAttr = typeof(TWindow).GetCustomAttribute<Microsoft.AspNetCore.Components.RouteAttribute>();
            // Without a route, args are ignored and the window opens in component mode with
            // default property values.
            if (routeAttr == null)
            {
                return Open<TWindow>(asMainWindow: asMainWindow, parentServices: parentServices, sharedServices: sharedServices);
            }

            string resolvedUrl = routeAttr.Template;
            // Matches every placeholder in template order, whether required, optional or
            // constrained.
            var routeParamNames = System.Text.RegularExpressions.Regex.Matches(resolvedUrl, @"\{[^}]+\}");
            
            // Extra args are ignored. Placeholders with no matching arg stay in the URL, and only
            // the optional ones are stripped below.
            for (int i = 0; i < routeParamNames.Count && i < args.Length; i++)
            {
                // Replaces every occurrence of that exact placeholder text, and a null arg becomes
                // "". For example, "/order/{id}/{tab?}" with [7] gives "/order/7/{tab?}", which
                // the cleanup below turns into "/order/7".
                resolvedUrl = resolvedUrl.Replace(routeParamNames[i].Value, args[i]?.ToString() ?? "");
            }
            
            // Remove unreplaced optional parameters
            resolvedUrl = System.Text.RegularExpressions.Regex.Replace(resolvedUrl, @"/\{[^}]+\?\}", "");
            resolvedUrl = System.Text.RegularExpressions.Regex.Replace(resolvedUrl, @"\{[^}]+\?\}", "");

            // No configure is passed, so the window's title, size and flags come from its
            // defaults.
            return OpenWindowInternal<TWindow>(resolvedUrl, null, asMainWindow, parentServices, sharedServices);
        }

        /// <summary>
        /// Opens an existing window instance if one of this type is already open,
        /// otherwise creates and opens a new window.
        /// </summary>
        /// <typeparam name="TWindow">The window type to open or show</typeparam>
        /// <example>
        /// <code>
        /// await CorWindow.OpenOrShow&lt;SettingsWindow&gt;();
        /// </code>
        /// </example>
        public static async Task OpenOrShow<[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicProperties)] TWindow>() 
            where TWindow : CorWindow, new()
        {
            // Check if window of this type is already open
            var visibilityController = _windowService as IWindowVisibilityController;
            // When the service does not implement IWindowVisibilityController, or is null, a new
            // window is always opened. With a null service, Open then throws.
            var windowShown = visibilityController != null && await visibilityController.ShowWindowOfType(typeof(TWindow));

            // If not shown, create and open a new one
            if (!windowShown)
            {
                await Open<TWindow>();
            }
        }

        /// <summary>
        /// Opens a window from a configuration record.
        /// </summary>
        /// <param name="config">Complete window configuration including ComponentType</param>
        /// <param name="asMainWindow">Whether this should be the main application window</param>
        /// <returns>A handle to control and interact with the opened window</returns>
        public static Task<WindowHandle> Open(WindowConfiguration config, bool asMainWindow = false)
        {
            // Same guard as the instance Open. The config is never touched before the service is
            // known to exist.
            if (_windowService == null)
            {
                throw new InvalidOperationException(
                    "Window system not initialized. Ensure the window service is registered.");
            }

            // Create handle and add it to config
            var handle = new WindowHandle(config.Id, _windowService);
            // The "with" copy leaves the caller's record unchanged and replaces any Handle it
            // already carried. config.Id is used as given and is not checked for uniqueness.
            var configWithHandle = config with { Handle = handle };
            
            // Routing is left as the caller set it: ContentPath, ComponentType and Parameters are
            // passed through unchanged.
            _windowService.OpenWindow(configWithHandle, asMainWindow);
            return Task.FromResult(handle);
        }

        /// <summary>
        /// Internal method to open a window with optional route and configuration.
        /// </summary>
        private static Task<WindowHandle> OpenWindowInternal<[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicProperties)] TWindow>(
            string? contentPath = null,
            Action<TWindow>? configure = null,
            bool asMainWindow = false,
            System.IServiceProvider? parentServices = null,
            IReadOnlyCollection<System.Type>? sharedServices = null)
            where TWindow : CorWindow, new()
        {
            if (_windowService == null)
            {
                throw new InvalidOperationException(
                    "Window system not initialized. Ensure the window service is registered.");
            }

            // Create window instance manually
            var instance = new TWindow();
            
            // Apply configuration if provided
            configure?.Invoke(instance);
            
            // Create window configuration
            string windowId = Guid.NewGuid().ToString("N");
            // The handle exists before the config so the config can carry it.
            var handle = new WindowHandle(windowId, _windowService);
            
            // Automatically determine routing based on whether a route was specified
            // Use router if route exists, otherwise fall back to component type
            bool useRouter = !string.IsNullOrEmpty(contentPath);

            // A null path becomes "/". An empty path, such as a template made only of an optional
            // placeholder, selects component mode and is stored as "", because ?? replaces only
            // null.
            var config = new WindowConfiguration
            {
                Id = windowId,
                ContentPath = contentPath ?? "/",
                ComponentType = useRouter ? null : typeof(TWindow),
                WindowType = typeof(TWindow),
                Handle = handle,
                Title = instance.Title,
                Width = instance.Width,
                Height = instance.Height,
                CanClose = instance.CanClose,
                CanMinimize = instance.CanMinimize,
                CanMaximize = instance.CanMaximize,
                CanResize = instance.CanResize,
                ShowCloseButton = instance.ShowCloseButton,
                ShowMinimizeButton = instance.ShowMinimizeButton,
                ShowMaximizeButton = instance.ShowMaximizeButton,
                IsFullScreen = instance.IsFullScreen,
                MacWindowOptions = instance.MacWindowOptions,
                WindowsWindowOptions = instance.WindowsWindowOptions,
                EnableDrag = instance.EnableDrag,
                DismissWithEscape = instance.DismissWithEscape,
                Parameters = useRouter ? null : ExtractParameters(instance),
                ParentServices = parentServices,
                SharedServiceTypes = sharedServices
            };

            // As with the other overloads, the handle is returned without waiting for the window
            // to appear.
            _windowService.OpenWindow(config, asMainWindow);
            return Task.FromResult(handle);
        }

        /// <summary>
        /// Reflects over typeof(TWindow) rather than the runtime type. Every caller shown passes an
        /// instance created with new TWindow(), so the two are the same.
        /// </summary>
        private static Dictionary<string, object?> ExtractParameters<[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicProperties)] TWindow>(TWindow instance)
            where TWindow : CorWindow
        {
            var parameters = new Dictionary<string, object?>();
            
            // Find all [Parameter] properties on this instance
            var parameterProperties = typeof(TWindow).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.GetCustomAttribute<ParameterAttribute>() != null);
            
            foreach (var prop in parameterProperties)
            {
                try
                {
                    // A getter that throws is skipped so one bad property does not stop the window
                    // opening. Duplicate names keep the last value.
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
}
