namespace Zalralix.Services;

/// <summary>
/// Whether Zalralix may be used.
/// </summary>
/// <remarks>
/// Outside Beta this says yes without asking the licence service, and so it does where the licence
/// service is not available. In Beta the answer is read from the licences and dropped again when they
/// change or when it no longer unlocks.
/// </remarks>
public interface IZalralixLicence {
    /// <summary>Fires when the licences change, so a page that computed a verdict can look again.</summary>
    event EventHandler Changed;

    /// <summary>Whether a valid licence currently covers the feature.</summary>
    Task<bool> IsUnlocked();

    /// <summary>Throws unless a licence stands: the single pattern every gated service repeats.</summary>
    async Task EnsureUnlocked() {
        if (!await IsUnlocked()) throw ZalralixLicence.Required();
    }
}

public sealed class ZalralixLicence : IZalralixLicence {
    /// <summary>Zalralix's feature licence target.</summary>
    public const string FeatureId = "e7246157-e0fe-4e8a-9427-e3cb0e297a08";

    public const string RequiredMessage = "An Zalralix licence is required. Install it in the licence manager.";

    public event EventHandler? Changed;

    /// <summary>
    /// The pending read is cached as a task, so concurrent callers share one request to the licence
    /// service.
    /// </summary>
    private Task<DateTimeOffset?>? unlockedUntil;

    private readonly object gate = new();
    private readonly ILicenceManagerService licences;
    private readonly Func<DateTimeOffset> now;
    public ZalralixLicence(ILicenceManagerService licences, Func<DateTimeOffset>? now = null) {
        this.licences = licences;
        this.now = now ?? (() => DateTimeOffset.UtcNow);
        // Clearing the cache before raising Changed lets a handler that asks again read fresh
        // licences.
        this.licences.LicencesChanged += (_, _) => { lock (gate) unlockedUntil = null; Changed?.Invoke(this, EventArgs.Empty); };
    }

    public async Task<bool> IsUnlocked() {
        // With the gate off, or no licence service, every feature is unlocked.
        if (!BetaGate || !licences.IsAvailable) return true;
        Task<DateTimeOffset?> unlockedUntil;
        lock (gate) unlockedUntil = this.unlockedUntil ??= ReadUnlockedUntil();
        DateTimeOffset? until = await unlockedUntil;
        // The expiry is checked on every call, so a cached licence stops unlocking once its time
        // passes without any change event.
        if (until is { } expiry && expiry > now()) return true;
        // The cache is cleared only if it still holds this task, so a newer read started after a
        // change is not thrown away.
        lock (gate) if (ReferenceEquals(this.unlockedUntil, unlockedUntil)) this.unlockedUntil = null;
        return false;
    }

    private async Task<DateTimeOffset?> ReadUnlockedUntil() {
        List<LicenceInfo> covering = [.. (await licences.GetLicences())
            .Where(licence => licence.IsValid && licence.Type == "Feature"
                && string.Equals(licence.TargetId, FeatureId, StringComparison.OrdinalIgnoreCase))];
        // A covering licence with no end date counts as never expiring; with several, the latest
        // end applies.
        return covering.Count == 0 ? null : covering.Max(licence => licence.ValidUntil ?? DateTimeOffset.MaxValue);
    }

    /// The exception thrown where a licence is required and none stands; <see cref="IsRequired"/>
    /// tells it apart from any other <see cref="UserMessageException"/>.
    public static UserMessageException Required() => new(RequiredMessage);
    /// <summary>
    /// The check compares the template with the constant message, so a different text of the same
    /// exception type is not mistaken for it.
    /// </summary>
    public static bool IsRequired(Exception exception) => exception is UserMessageException { Template: RequiredMessage };

    /// Whether the licence is checked at all.
    public static bool BetaGate { get; } = true;
}
