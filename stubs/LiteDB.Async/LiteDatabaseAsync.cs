// Stand-in for LiteDB.Async: the members Database.Lite calls, each handed on to LiteDB 5's synchronous API.
using LiteDB.Engine;

namespace LiteDB.Async;

public class LiteDatabaseAsync : IDisposable
{
    public LiteDatabaseAsync(string connectionString) : this(new ConnectionString(connectionString)) { }

    /// <summary>
    /// One synchronous LiteDatabase is wrapped, and every call runs on the caller's thread, unlike
    /// LiteDB.Async, which hands the work to a background thread of its own.
    /// </summary>
    public LiteDatabaseAsync(ConnectionString connectionString) => UnderlyingDatabase = new LiteDatabase(connectionString);

    private ILiteDatabase UnderlyingDatabase { get; }

    public ILiteCollectionAsync<T> GetCollection<T>(string name) => new LiteCollectionAsync<T>(UnderlyingDatabase, UnderlyingDatabase.GetCollection<T>(name));

    public ILiteCollectionAsync<BsonDocument> GetCollection(string name, BsonAutoId autoId = BsonAutoId.ObjectId) =>
        new LiteCollectionAsync<BsonDocument>(UnderlyingDatabase, UnderlyingDatabase.GetCollection(name, autoId));

    public Task<long> RebuildAsync(RebuildOptions? options = null) => Task.FromResult(UnderlyingDatabase.Rebuild(options));

    public void Dispose() => UnderlyingDatabase.Dispose();
}

/// <summary>Index settings as LiteDB keeps them in its $indexes system collection.</summary>
public record IndexCreationOptions(string Name, string Expression, bool Unique);

public interface ILiteCollectionAsync<T>
{
    string Name { get; }
    ILiteQueryableAsync<T> Query();
    Task<BsonValue> InsertAsync(T entity);
    Task<int> InsertBulkAsync(IEnumerable<T> entities, int batchSize = 5000);
    Task<bool> UpdateAsync(T entity);
    Task<bool> UpdateAsync(BsonValue id, T entity);
    Task<bool> UpsertAsync(T entity);
    Task<int> UpsertAsync(IEnumerable<T> entities);
    Task<bool> DeleteAsync(BsonValue id);
    Task<int> DeleteManyAsync(Expression<Func<T, bool>> predicate);
    Task<int> DeleteManyAsync(BsonExpression predicate);
    Task<int> DeleteManyAsync(string predicate, params BsonValue[] args);
    Task<int> DeleteAllAsync();
    Task<T> FindByIdAsync(BsonValue id);
    Task<T> FindOneAsync(Expression<Func<T, bool>> predicate);
    Task<T> FindOneAsync(BsonExpression predicate);
    Task<int> CountAsync();
    Task<int> CountAsync(Expression<Func<T, bool>> predicate);
    Task<int> CountAsync(BsonExpression predicate);
    Task<bool> EnsureIndexAsync<TKey>(Expression<Func<T, TKey>> keySelector, bool unique = false);
    Task<bool> EnsureIndexAsync(BsonExpression expression, bool unique = false);
    Task<bool> EnsureIndexAsync(string name, BsonExpression expression, bool unique = false);
    Task<bool> DropIndexAsync(string name);
    Task<bool> IndexExistsAsync(string name);
    Task<IndexCreationOptions?> GetIndexCreationOptionsAsync(string name);
}

internal sealed class LiteCollectionAsync<T>(ILiteDatabase database, ILiteCollection<T> collection) : ILiteCollectionAsync<T>
{
    public string Name => collection.Name;
    public ILiteQueryableAsync<T> Query() => new LiteQueryableAsync<T>(collection.Query());
    /// <summary>
    /// Task.FromResult evaluates the LiteDB call before the Task exists, so the operation has
    /// already finished and any LiteDB exception is thrown from this call itself, not carried by
    /// the returned Task as in LiteDB.Async.
    /// </summary>
    public Task<BsonValue> InsertAsync(T entity) => Task.FromResult(collection.Insert(entity));
    public Task<int> InsertBulkAsync(IEnumerable<T> entities, int batchSize = 5000) => Task.FromResult(collection.InsertBulk(entities, batchSize));
    public Task<bool> UpdateAsync(T entity) => Task.FromResult(collection.Update(entity));
    public Task<bool> UpdateAsync(BsonValue id, T entity) => Task.FromResult(collection.Update(id, entity));
    public Task<bool> UpsertAsync(T entity) => Task.FromResult(collection.Upsert(entity));
    public Task<int> UpsertAsync(IEnumerable<T> entities) => Task.FromResult(collection.Upsert(entities));
    public Task<bool> DeleteAsync(BsonValue id) => Task.FromResult(collection.Delete(id));
    public Task<int> DeleteManyAsync(Expression<Func<T, bool>> predicate) => Task.FromResult(collection.DeleteMany(predicate));
    public Task<int> DeleteManyAsync(BsonExpression predicate) => Task.FromResult(collection.DeleteMany(predicate));
    public Task<int> DeleteManyAsync(string predicate, params BsonValue[] args) => Task.FromResult(collection.DeleteMany(predicate, args));
    public Task<int> DeleteAllAsync() => Task.FromResult(collection.DeleteAll());
    public Task<T> FindByIdAsync(BsonValue id) => Task.FromResult(collection.FindById(id));
    public Task<T> FindOneAsync(Expression<Func<T, bool>> predicate) => Task.FromResult(collection.FindOne(predicate));
    public Task<T> FindOneAsync(BsonExpression predicate) => Task.FromResult(collection.FindOne(predicate));
    public Task<int> CountAsync() => Task.FromResult(collection.Count());
    public Task<int> CountAsync(Expression<Func<T, bool>> predicate) => Task.FromResult(collection.Count(predicate));
    public Task<int> CountAsync(BsonExpression predicate) => Task.FromResult(collection.Count(predicate));
    public Task<bool> EnsureIndexAsync<TKey>(Expression<Func<T, TKey>> keySelector, bool unique = false) => Task.FromResult(collection.EnsureIndex(keySelector, unique));
    public Task<bool> EnsureIndexAsync(BsonExpression expression, bool unique = false) => Task.FromResult(collection.EnsureIndex(expression, unique));
    public Task<bool> EnsureIndexAsync(string name, BsonExpression expression, bool unique = false) => Task.FromResult(collection.EnsureIndex(name, expression, unique));
    public Task<bool> DropIndexAsync(string name) => Task.FromResult(collection.DropIndex(name));
    public async Task<bool> IndexExistsAsync(string name) => await GetIndexCreationOptionsAsync(name) is not null;

    public Task<IndexCreationOptions?> GetIndexCreationOptionsAsync(string name)
    {
        var index = database.GetCollection("$indexes").Query()
            .Where("$.collection = @0 AND $.name = @1", collection.Name, name)
            .FirstOrDefault();
        return Task.FromResult(index is null ? null : new IndexCreationOptions(name, index["expression"].AsString, index["unique"].AsBoolean));
    }
}
