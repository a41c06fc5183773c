namespace Zalralix.Services.ImageLab;

/// <summary>What an intent changes in an open Image Lab: its source, its recipe or steps, or only a reload of its marks.</summary>
public sealed record ImageLabChange(
    string? SourceId = null,
    Jalsavo.DataVault.Entities.Business.ImageLab.ImageRecipe? Recipe = null,
    bool RecipeLoaded = false,
    IReadOnlyList<Zalralix.ImageLab.ImageLabStep>? Steps = null,
    bool ReloadMarks = false);

/// <summary>An open Image Lab window as intents see it.</summary>
public interface IImageLabSession
{
    /// <summary>The window scope the lab is open in.</summary>
    string Scope { get; }

    string? BundleId { get; }

    string? MeasurementId { get; }

    IReadOnlyList<ImageLabSource> Sources { get; }

    /// <summary>Whether the lab holds steps that are in no saved recipe.</summary>
    bool HasUnsavedSteps { get; }

    Task Apply(ImageLabChange change);

    /// <summary>The lab's state as an intent reports it.</summary>
    Task<object> Describe();
}

/// <summary>The Image Lab windows that are open; each registers itself while it is open.</summary>
public sealed class ImageLabSessions
{
    private readonly Lock _lock = new();
    private readonly List<IImageLabSession> _open = [];

    public IReadOnlyList<IImageLabSession> Open
    {
        get
        {
            using var hold = _lock.EnterScope();
            return [.. _open];
        }
    }

    public void Register(IImageLabSession session)
    {
        using var hold = _lock.EnterScope();
        _open.Remove(session);
        _open.Add(session);
    }

    public void Unregister(IImageLabSession session)
    {
        using var hold = _lock.EnterScope();
        _open.Remove(session);
    }

    /// <summary>The lab open in the scope; the only open lab when the scope is not a lab's; otherwise why none.</summary>
    public (IImageLabSession? Session, string? Error) Find(string scope)
    {
        var open = Open;
        if (open.FirstOrDefault(session => session.Scope == scope) is { } own)
        {
            return (own, null);
        }
        return open.Count switch
        {
            0 => (null, "No Image Lab is open; open one with navigate (target image-lab-window)."),
            1 => (open[0], null),
            _ => (null, $"{open.Count} Image Labs are open; run the intent from the one it is meant for.")
        };
    }
}
