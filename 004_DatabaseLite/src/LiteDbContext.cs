/*
 * Opens a LiteDB async database from a connection string, after first checking that the file can
 * be opened for read-write, and turns sharing failures into VaultFileAccessException. Both
 * Configure overloads take the same path: file probe, open, then a one-time setup of the global
 * BsonMapper. That setup makes ObjectId the id member of four DTO types. A lock and a flag make
 * the setup run once per process, even when several databases are opened concurrently.
 */
using Database.Lite.Entities;
using Jalsavo.Vault.Database.Exceptions;
using System.Threading;
using LiteDB;
using LiteDB.Async;

namespace Database.Lite;

/// <summary>
/// Static class to configure a LiteDB connection object.
/// </summary>
public static class LiteDbContext
{
    private static readonly Lock _mapperLock = new();
    /// <summary>
    /// Set inside the lock only after every registration has finished, so any later call returns
    /// early.
    /// </summary>
    private static bool _mapperConfigured;
    /// <summary>
    /// Configure the LiteDB connection object.
    /// </summary>
    /// <param name="connectionString">The filename of the database file.</param>
    public static LiteDatabaseAsync Configure(string connectionString)
    {
        return Configure(new ConnectionString(connectionString));
    }

    /// <summary>
    /// Configure the LiteDB connection object.
    /// </summary>
    public static LiteDatabaseAsync Configure(ConnectionString connectionString)
    {
        CheckFileAccess(connectionString.Filename);

        LiteDatabaseAsync context;
        try
        {
            context = new LiteDatabaseAsync(connectionString);
        }
        catch (IOException ex)
        {
            throw new VaultFileAccessException("Unable to open the database. It is probably open in another process.", ex);
        }

        // Runs only after the open succeeds, so a failed open leaves the global mapper as it was.
        ConfigureGlobalMapper();

        return context;
    }

    private static void ConfigureGlobalMapper()
    {
        using var scope = _mapperLock.EnterScope();
        if (_mapperConfigured)
        {
            return;
        }

        var mapper = BsonMapper.Global;
        // BsonMapper.Global is process-wide, so these settings apply to every LiteDB use of the
        // global mapper, not just this database.
        mapper.MaxDepth = 2000;
        mapper.SerializeNullValues = false;

        RegisterEntity<VaultLiteDto>(mapper, record => record.ObjectId);
        RegisterEntity<MeasurementMetaLiteDto>(mapper, record => record.ObjectId);
        RegisterEntity<MeasurementComponentLiteDto>(mapper, record => record.ObjectId);
        RegisterEntity<MeasurementBundleLiteDto>(mapper, record => record.ObjectId);

        _mapperConfigured = true;
    }

    private static void RegisterEntity<TDto>(BsonMapper mapper, System.Linq.Expressions.Expression<Func<TDto, ObjectId>> idMember)
    {
        mapper.Entity<TDto>().Id(idMember);
    }


    private static void CheckFileAccess(string filename)
    {
        try
        {
            // A missing or empty filename is not an error here: the probe is skipped and LiteDB
            // handles the open.
            if (string.IsNullOrEmpty(filename) || !File.Exists(filename))
            {
                return;
            }

            // Opening for ReadWrite throws IOException when another process holds the file in a
            // conflicting share mode. The handle is closed at once so it does not block the real
            // open that follows.
            using var handle = new FileStream(filename, FileMode.Open, FileAccess.ReadWrite);
            handle.Close();
        }
        catch (IOException)
        {
            throw new VaultFileAccessException($"Unable to open {filename}. It is probably open in another process.");
        }
    }
}
