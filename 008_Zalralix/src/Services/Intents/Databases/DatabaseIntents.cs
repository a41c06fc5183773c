using System.ComponentModel;

namespace Zalralix.Services.Intents.Databases;

/// <summary>The databases Zalralix knows: the one open and the recently opened ones, as the database menu of the start window lists them.</summary>
[Intent(
	"list_databases",
	"List databases",
	Access = IntentAccess.Read,
	History = IntentHistory.None)]
[Description("Lists the databases Zalralix knows, as the database menu of the start window does: the open one (active) and the recently opened ones, each with name and folder path. switch_database opens another.")]
public sealed record ListDatabases : IIntent;

/// <summary>Opens another database. Every window closes; the start window opens with the named database.</summary>
[Intent(
	"switch_database",
	"Switch to another database",
	Access = IntentAccess.Write,
	History = IntentHistory.None,
	Needs = IntentSpecialRight.SwitchDatabase)]
[Description("Opens another database, by its name or folder path from list_databases. Every window closes and the start window opens with the other database; table and measurement ids of the old database are not valid in the new one. Refused while an import runs or a workflow window is open. Needs a key with the right Switch database; unless the key may switch without asking, the user is asked first.")]
public sealed record SwitchDatabase(
	[property: Description("Name or folder path of the database (list_databases).")] string Database) : IIntent;

/// <summary>Lists the known databases.</summary>
public sealed class ListDatabasesHandler : IntentHandler<ListDatabases>
{
	#region Fields

	private IDatabaseSwitchService _databases;

	#endregion

	#region Constructor

	/// <inheritdoc cref="ListDatabasesHandler"/>
	/// <param name="databases">The known databases and the switch between them.</param>
	public ListDatabasesHandler(IDatabaseSwitchService databases)
	{
		_databases = databases;
	}

	#endregion

	#region Methods

	protected override ValueTask<IReadOnlyList<Prerequisite>> CheckAsync(
		ListDatabases intent,
		IntentContext context)
	{
		// A host that cannot switch databases cannot list them either.
		IReadOnlyList<Prerequisite> result = _databases.IsAvailable
			? new[] { Prerequisite.Met("databases") }
			: new[] { Prerequisite.Unmet("databases", "This Zalralix works on a fixed database.") };

		return ValueTask.FromResult(result);
	}

	protected override async Task RunAsync(ListDatabases intent, IntentContext context)
	{
		var output = context.Output;
		var databases = await _databases.GetKnownDatabases().ConfigureAwait(false);

		output["databases"] = databases
			.Select(database => new
				{
					name = database.Name ?? Path.GetFileName(database.Path),
					path = database.Path,
					active = database.IsActive,
					encrypted = database.IsEncrypted,
				})
			.ToList();
	}

	#endregion
}

/// <summary>Opens another database. The start window reopens with the other one; the windows of the old one are gone, and table and measurement ids of the old database mean nothing in the new one.</summary>
public sealed class SwitchDatabaseHandler : IntentHandler<SwitchDatabase>
{
	#region Fields

	private IDatabaseSwitchService _databases;

	#endregion

	#region Constructor

	/// <inheritdoc cref="SwitchDatabaseHandler"/>
	/// <param name="databases">The known databases and the switch between them.</param>
	public SwitchDatabaseHandler(IDatabaseSwitchService databases)
	{
		_databases = databases;
	}

	#endregion

	#region Methods

	protected override async ValueTask<IReadOnlyList<Prerequisite>> CheckAsync(
		SwitchDatabase intent,
		IntentContext context)
	{
		if (!_databases.IsAvailable)
		{
			return new[] { Prerequisite.Unmet("databases", "This Zalralix works on a fixed database.") };
		}

		var (target, problem) = await Find(intent.Database).ConfigureAwait(false);

		if (problem != null)
		{
			return new[] { problem };
		}

		// Switching to the open database would close every window for nothing.
		if (target!.IsActive)
		{
			return new[] { Prerequisite.Unmet("database", $"'{Name(target)}' is the open database already.") };
		}

		// The busy test comes last so that an unknown or already open database is reported first.
		var busy = Busy();

		return busy == null ? new[] { Prerequisite.Met("database") } : new[] { busy };
	}

	protected override async Task RunAsync(SwitchDatabase intent, IntentContext context)
	{
		// Everything is looked up again: the list or the work in progress may have changed since
		// the check.
		var (target, problem) = await Find(intent.Database).ConfigureAwait(false);

		if (problem != null)
		{
			throw new InvalidOperationException(problem.Reason);
		}

		var busy = Busy();

		if (busy != null)
		{
			throw new InvalidOperationException(busy.Reason);
		}

		context.Step($"switch to '{Name(target!)}' ({target!.Path})");
		await _databases.SwitchToDatabase(target.Path).ConfigureAwait(false);

		// The switch may fall back to the old database; only the database now active proves the
		// result.
		var now = await _databases.GetActiveDatabase().ConfigureAwait(false);

		// If the paths differ the target failed to open and the previous one was reopened.
		if (!DatabasePaths.Equal(now.Path, target.Path))
		{
			throw new InvalidOperationException($"'{Name(target)}' could not be opened; '{Name(now)}' is open again.");
		}

		context.Output["name"] = Name(now);
		context.Output["path"] = now.Path;
	}

	/// <summary>What keeps the database from being switched right now, or null when nothing does.</summary>
	private static Prerequisite? Busy()
	{
		// A null or empty list both mean no work is in progress.
		var active = WorkInProgress.Current;

		return active == null || active.Count == 0
			? null
			: Prerequisite.Unmet("busy", $"Zalralix is busy ({string.Join(", ", active)}); switch the database when that has finished.");
	}

	/// <summary>The database called <paramref name="database"/> in the list — the folder path exactly, the name case-insensitively — or why it is not there.</summary>
	private async Task<(DatabaseInfo? Database, Prerequisite? Problem)> Find(string? database)
	{
		if (string.IsNullOrWhiteSpace(database))
		{
			return (null, Prerequisite.Unmet("database", "Pass the name or folder path of the database (list_databases)."));
		}

		var known = await _databases.GetKnownDatabases().ConfigureAwait(false);
		var wanted = database.Trim();
		// An exact path match wins over names, so a path always picks one database even when
		// several share a name.
		var exact = known.FirstOrDefault(candidate => DatabasePaths.Equal(candidate.Path, wanted));

		if (exact != null)
		{
			return (exact, null);
		}

		// Names compare case-insensitively; two matches are refused rather than guessed.
		var named = known.Where(candidate => string.Equals(Name(candidate), wanted, StringComparison.OrdinalIgnoreCase)).ToList();

		return named.Count switch
		{
			1 => (named[0], null),
			0 => (null, Prerequisite.Unmet("database", $"Zalralix knows no database '{wanted}'. Known: {string.Join(", ", known.Select(candidate => $"{Name(candidate)} ({candidate.Path})"))}.")),
			_ => (null, Prerequisite.Unmet("database", $"Several databases are called '{wanted}'; pass the folder path: {string.Join(", ", named.Select(candidate => candidate.Path))}.")),
		};
	}

	private static string Name(DatabaseInfo database) => database.Name ?? Path.GetFileName(database.Path);

	#endregion
}

/// <summary>Compares folder paths the way the file system does: one folder, separators and case aside.</summary>
internal static class DatabasePaths
{
	/// <summary>
	/// Null never equals anything, not even null, so a database without a path never matches.
	/// </summary>
	public static bool Equal(string? a, string? b) =>
		a != null && b != null && string.Equals(Normalise(a), Normalise(b), StringComparison.OrdinalIgnoreCase);

	private static string Normalise(string path)
	{
		try
		{
			// GetFullPath resolves relative parts and mixed separators, and the trailing separator
			// is dropped, so "C:\Db\" and "C:/Db" compare equal.
			return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
		}
		catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
		{
			// A path GetFullPath rejects is compared as typed, trimmed, and then matches only the
			// same text.
			return path.Trim();
		}
	}
}
