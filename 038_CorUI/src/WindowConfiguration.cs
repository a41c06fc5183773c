namespace CorUI;

/// <summary>
/// Everything a window service needs to open one window: what it shows (a routed ContentPath or a
/// ComponentType with Parameters), its chrome and its size. Copies made with "with" share the
/// CloseGuard.
/// </summary>
public sealed record WindowConfiguration
{
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string? ContentPath { get; init; }
    public Type? ComponentType { get; init; }
    public Type? WindowType { get; init; }
    public WindowHandle? Handle { get; init; }
    public Dictionary<string, object?>? Parameters { get; init; }
    public IServiceProvider? ParentServices { get; init; }
    public IReadOnlyCollection<Type>? SharedServiceTypes { get; init; }

    public string Title { get; init; } = "";
    public int Width { get; init; } = 800;
    public int Height { get; init; } = 600;
    public bool CanClose { get; init; } = true;
    public bool CanMinimize { get; init; } = true;
    public bool CanMaximize { get; init; } = true;
    public bool CanResize { get; init; } = true;
    public bool ShowCloseButton { get; init; } = true;
    public bool ShowMinimizeButton { get; init; } = true;
    public bool ShowMaximizeButton { get; init; } = true;
    public bool IsFullScreen { get; init; }
    public bool EnableDrag { get; init; } = true;
    public bool DismissWithEscape { get; init; }
    public bool IsDialog { get; init; }
    public MacWindowOptions MacWindowOptions { get; init; } = new();
    public WindowsWindowOptions WindowsWindowOptions { get; init; } = new();
    public WindowCloseGuard CloseGuard { get; init; } = new();
}
