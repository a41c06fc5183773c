namespace Zalralix.Services.Intents
{
    using System.Text.Json.Serialization;
    using Zalralix.Services.Intents.Navigation;

    /// <summary>The rights one agent holds in a database. A door the user shut stays shut: “Ask” holds only when a permission is needed, and Zalralix never volunteers one.</summary>
    /// <param name="Read">Whether the agent is meant to read the database at all.</param>
    /// <param name="Write">Whether it may write data rows: measurements, tables, history.</param>
    /// <param name="Delete">Whether it may delete them.</param>
    /// <param name="SwitchDatabase">Whether it may open a database other than the user's.</param>
    /// <param name="Code">Whether it may write and run code: scripts and analyses.</param>
    /// <param name="Overwrite">Whether a file it produces may replace one with the same name.</param>
    public sealed record IntentCallerRights(bool Read = true, IntentPermission Write = IntentPermission.Ask, IntentPermission Delete = IntentPermission.Off, IntentPermission SwitchDatabase = IntentPermission.Off, IntentPermission Code = IntentPermission.Off, IntentPermission Overwrite = IntentPermission.Ask)
    {
        /// <summary>What an agent gets when the user has not said: the database to read, writing and overwriting files behind an Ask, the rest off.</summary>
        public static IntentCallerRights Default { get; } = new(true, IntentPermission.Ask, IntentPermission.Off, IntentPermission.Off, IntentPermission.Off, IntentPermission.Ask);

        /// <summary>Read the database, change nothing of it.</summary>
        public static IntentCallerRights ReadOnly { get; } = new(true, IntentPermission.Off, IntentPermission.Off, IntentPermission.Off, IntentPermission.Off, IntentPermission.Ask);

        /// <summary>Read and write data rows; delete, database switching and code stay off.</summary>
        public static IntentCallerRights ReadWrite { get; } = new(true, IntentPermission.WithoutAsking, IntentPermission.Off, IntentPermission.Off, IntentPermission.Off, IntentPermission.Ask);

        /// <summary>Nothing — not even to read: the caller is for intents that need no database.</summary>
        public static IntentCallerRights None { get; } = new(false, IntentPermission.Off, IntentPermission.Off, IntentPermission.Off, IntentPermission.Off, IntentPermission.Ask);

        /// <summary>The permission an intent of this right meets.</summary>
        public IntentPermission For(IntentRight right) => right switch
        {
            IntentRight.Read => Read ? IntentPermission.WithoutAsking : IntentPermission.Off,
            IntentRight.Write => Write,
            IntentRight.Delete => Delete,
            IntentRight.Code => Code,
            IntentRight.Overwrite => Overwrite,
            _ => SwitchDatabase,
        };

        /// <summary>A copy that decides one right a different way; Read stays an on-or-off switch.</summary>
        public IntentCallerRights With(IntentRight right, IntentPermission permission) => right switch
        {
            IntentRight.Read => this with { Read = permission != IntentPermission.Off },
            IntentRight.Write => this with { Write = permission },
            IntentRight.Delete => this with { Delete = permission },
            IntentRight.Code => this with { Code = permission },
            IntentRight.Overwrite => this with { Overwrite = permission },
            _ => this with { SwitchDatabase = permission },
        };

        /// <summary>Whether the rights give the agent any way to change anything.</summary>
        [JsonIgnore]
        public bool MayChange => Write != IntentPermission.Off || Delete != IntentPermission.Off || SwitchDatabase != IntentPermission.Off || Code != IntentPermission.Off;

        /// <summary>A right by a name the user or an agent can say.</summary>
        public static string NameOf(IntentRight right) => right switch
        {
            IntentRight.Read => "Read",
            IntentRight.Write => "Write",
            IntentRight.Delete => "Delete",
            IntentRight.Code => "Code",
            IntentRight.Overwrite => "Overwrite files",
            _ => "Switch database",
        };

        /// <summary>
        /// Read prints as on or off because it is a bool, while the other rights print their
        /// IntentPermission name.
        /// </summary>
        public override string ToString() => $"read {(Read ? "on" : "off")}, write {Write}, delete {Delete}, switch database {SwitchDatabase}, code {Code}, overwrite files {Overwrite}";
    }

    /// <summary>Who is asking an intent to be done.</summary>
    /// <param name="Id">The agent's identity; null when what is asks is not an agent at all, such as a running analysis.</param>
    /// <param name="Name">What the agent is called.</param>
    /// <param name="Rights">What this agent may do here.</param>
    /// <param name="Session">The session this agent runs in; null for one-off runs and other surfaces.</param>
    public sealed record IntentCaller(string Id, string Name, IntentCallerRights Rights, string Session = null)
    {
        /// <summary>The permission the caller's rights give for the right an intent's descriptor acts on.</summary>
        public IntentPermission Permission(IntentDescriptor descriptor) => Rights.For(descriptor.Right);
    }

    /// <summary>What an external agent has been told OK to once, so the user is asked each time only when they want to be.</summary>
    /// <remarks>Consent is kept in memory per agent and session only; nothing is written into Settings, and a restart asks again.</remarks>
    public sealed class ExternalCallerConsent
    {
        /// <summary>
        /// The session is part of the key: the same agent Id in another session, or with a null
        /// session, holds its own consents and never inherits these.
        /// </summary>
        private readonly record struct Holder(string KeyId, string Session);

        /// <summary>
        /// Consents live only in memory; clearing happens through Forget and ForgetKey.
        /// </summary>
        private readonly Dictionary<Holder, HashSet<string>> _allowed = [];
        private readonly HashSet<(Holder Holder, string Job)> _jobs = [];

        /// <summary>How many times each key has been forgotten.</summary>
        private readonly Dictionary<string, int> _generations = new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// One lock guards both consent collections and the generations, so a Forget cannot
        /// interleave with an Allow or an IsAllowed check.
        /// </summary>
        private readonly Lock _lock = new();

        /// <summary>The current generation of a caller's key, raised each time the key's consents are forgotten.</summary>
        public int Generation(IntentCaller caller)
        {
            using var hold = _lock.EnterScope();
            // GetValueOrDefault gives 0 for a key never forgotten, so a fresh caller and one at
            // generation 0 read the same.
            return _generations.GetValueOrDefault(caller.Id);
        }

        /// <summary>
        /// A holder is rebuilt from the caller each time, so two callers with equal Id and Session
        /// share consents regardless of Name or Rights.
        /// </summary>
        private static Holder Of(IntentCaller caller) => new(caller.Id, caller.Session);

        /// <summary>Records that this caller, identified by _Id_, may do the intent that is said as _intentName_ — called when the user has said yes once.</summary>
        public void Allow(IntentCaller caller, string intentName)
        {
            using var hold = _lock.EnterScope();
            // The holder set is created on the first yes for a caller; later yeses add to it, and
            // a repeated intent name is kept once.
            if (!_allowed.TryGetValue(Of(caller), out var names))
            {
                _allowed[Of(caller)] = names = new HashSet<string>(StringComparer.Ordinal);
            }

            names.Add(intentName);
        }

        /// <summary>Whether the user already said yes once to this caller doing this intent.</summary>
        public bool IsAllowed(IntentCaller caller, string intentName)
        {
            using var hold = _lock.EnterScope();
            // Intent names compare ordinally, so a name differing only in case counts as a
            // different intent.
            return _allowed.TryGetValue(Of(caller), out var names) && names.Contains(intentName);
        }

        /// <summary>Records that this caller may open _jobId_'s editor, like <see cref="Allow"/> for an analysis.</summary>
        public void AllowJob(IntentCaller caller, string jobId)
        {
            using var hold = _lock.EnterScope();
            // Adding the same job twice for one holder leaves a single entry.
            _jobs.Add((Of(caller), jobId));
        }

        /// <summary>Whether the user already said yes once to this caller opening _jobId_'s editor.</summary>
        public bool IsJobAllowed(IntentCaller caller, string jobId)
        {
            using var hold = _lock.EnterScope();
            return _jobs.Contains((Of(caller), jobId));
        }

        /// <summary>Forgets every consent the given session's caller gave — called when its session closes.</summary>
        public void Forget(string session)
        {
            using var hold = _lock.EnterScope();
            // The matching keys are copied with ToList first, because removing from a Dictionary
            // while enumerating its Keys throws.
            foreach (var holder in _allowed.Keys.Where(holder => holder.Session == session).ToList())
            {
                _allowed.Remove(holder);
            }

            // Job consents are kept in a separate set, so clearing only _allowed here would leave
            // editor consents alive after the session closes.
            _jobs.RemoveWhere(job => job.Holder.Session == session);
        }

        /// <summary>Forgets every consent given under this key and raises its generation, so the next thing it asks is as new as the key now is.</summary>
        public void ForgetKey(string keyId)
        {
            using var hold = _lock.EnterScope();
            _generations[keyId] = _generations.GetValueOrDefault(keyId) + 1;
            // Raising the generation before clearing lets a caller holding an older generation see
            // that its consents were dropped; a key never forgotten reads as generation 0.
            foreach (var holder in _allowed.Keys.Where(holder => holder.KeyId == keyId).ToList())
            {
                _allowed.Remove(holder);
            }

            _jobs.RemoveWhere(job => job.Holder.KeyId == keyId);
        }
    }

    /// <summary>Keeps intents away from a workbench without a valid licence: every intent but a navigation to home, settings or the Licence Manager stops at the _licence_ prerequisite, which offers to take the user to the Licence Manager.</summary>
    /// <remarks>Those navigations stay open because the Licence Manager is where a licence is entered.</remarks>
    public sealed class LicenceIntentGate(IZalralixLicence licence) : IIntentGate
    {
        /// <summary>What the prerequisite is called.</summary>
        public const string PrerequisiteName = "licence";

        /// <summary>
        /// Only these navigation targets pass without a licence; any other target, and every intent
        /// that is not a Navigate, goes on to the licence check.
        /// </summary>
        private static readonly HashSet<string> OpenTargets = ["home", "settings", "licence-manager"];

        /// <summary>Null when the intent is an open navigation or the licence is unlocked; otherwise the unmet licence prerequisite.</summary>
        public async Task<Prerequisite?> CheckAsync(IIntent intent, IntentDescriptor descriptor) =>
            intent is Navigate navigate && OpenTargets.Contains(navigate.Target)
                ? null
                : await licence.IsUnlocked()
                    ? null
                    : Prerequisite.Unmet(PrerequisiteName, ZalralixLicence.Required().Message, new Navigate("licence-manager"));

        /// <summary>Whether the result stopped at a missing licence.</summary>
        public static bool BlockedByLicence(IntentResult result) =>
            result.Outcome == IntentOutcome.Blocked
            && result.Unmet?.Any(prerequisite => prerequisite.Name == PrerequisiteName) == true;
    }
}
