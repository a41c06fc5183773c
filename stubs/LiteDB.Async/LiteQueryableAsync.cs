// Stand-in for LiteDB.Async: query builders that hand each call on to LiteDB 5's ILiteQueryable.
namespace LiteDB.Async;

public interface ILiteQueryableAsyncResult<T>
{
    ILiteQueryableAsyncResult<T> Skip(int offset);
    ILiteQueryableAsyncResult<T> Offset(int offset);
    ILiteQueryableAsyncResult<T> Limit(int limit);
    Task<List<T>> ToListAsync();
    Task<IEnumerable<T>> ToEnumerableAsync();
    Task<T> FirstOrDefaultAsync();
    Task<int> CountAsync();
    IEnumerable<T> ToEnumerable();
}

public interface ILiteQueryableAsync<T> : ILiteQueryableAsyncResult<T>
{
    ILiteQueryableAsync<T> Where(Expression<Func<T, bool>> predicate);
    ILiteQueryableAsync<T> Where(BsonExpression predicate);
    ILiteQueryableAsync<T> Where(string predicate, params BsonValue[] parameters);
    ILiteQueryableAsync<T> OrderBy<TKey>(Expression<Func<T, TKey>> keySelector);
    ILiteQueryableAsync<T> OrderBy(BsonExpression keySelector, int order = Query.Ascending);
    ILiteQueryableAsync<T> OrderByDescending<TKey>(Expression<Func<T, TKey>> keySelector);
    ILiteQueryableAsync<T> OrderByDescending(BsonExpression keySelector);
    ILiteQueryableAsyncResult<BsonDocument> Select(BsonExpression selector);
    ILiteQueryableAsyncResult<TResult> Select<TResult>(Expression<Func<T, TResult>> selector);
}

internal class LiteQueryableAsyncResult<T>(ILiteQueryableResult<T> result) : ILiteQueryableAsyncResult<T>
{
    public ILiteQueryableAsyncResult<T> Skip(int offset) => new LiteQueryableAsyncResult<T>(result.Skip(offset));
    public ILiteQueryableAsyncResult<T> Offset(int offset) => new LiteQueryableAsyncResult<T>(result.Offset(offset));
    public ILiteQueryableAsyncResult<T> Limit(int limit) => new LiteQueryableAsyncResult<T>(result.Limit(limit));
    /// <summary>
    /// Runs the query on the calling thread and returns an already completed Task, whereas
    /// LiteDB.Async runs it on its background thread.
    /// </summary>
    public Task<List<T>> ToListAsync() => Task.FromResult(result.ToList());
    public Task<IEnumerable<T>> ToEnumerableAsync() => Task.FromResult<IEnumerable<T>>(result.ToList());
    public Task<T> FirstOrDefaultAsync() => Task.FromResult(result.FirstOrDefault());
    public Task<int> CountAsync() => Task.FromResult(result.Count());
    public IEnumerable<T> ToEnumerable() => result.ToEnumerable();
}

internal sealed class LiteQueryableAsync<T>(ILiteQueryable<T> query) : LiteQueryableAsyncResult<T>(query), ILiteQueryableAsync<T>
{
    public ILiteQueryableAsync<T> Where(Expression<Func<T, bool>> predicate) => new LiteQueryableAsync<T>(query.Where(predicate));
    public ILiteQueryableAsync<T> Where(BsonExpression predicate) => new LiteQueryableAsync<T>(query.Where(predicate));
    public ILiteQueryableAsync<T> Where(string predicate, params BsonValue[] parameters) => new LiteQueryableAsync<T>(query.Where(predicate, parameters));
    public ILiteQueryableAsync<T> OrderBy<TKey>(Expression<Func<T, TKey>> keySelector) => new LiteQueryableAsync<T>(query.OrderBy(keySelector));
    public ILiteQueryableAsync<T> OrderBy(BsonExpression keySelector, int order = Query.Ascending) => new LiteQueryableAsync<T>(query.OrderBy(keySelector, order));
    public ILiteQueryableAsync<T> OrderByDescending<TKey>(Expression<Func<T, TKey>> keySelector) => new LiteQueryableAsync<T>(query.OrderByDescending(keySelector));
    public ILiteQueryableAsync<T> OrderByDescending(BsonExpression keySelector) => new LiteQueryableAsync<T>(query.OrderByDescending(keySelector));
    public ILiteQueryableAsyncResult<BsonDocument> Select(BsonExpression selector) => new LiteQueryableAsyncResult<BsonDocument>(query.Select(selector));
    public ILiteQueryableAsyncResult<TResult> Select<TResult>(Expression<Func<T, TResult>> selector) => new LiteQueryableAsyncResult<TResult>(query.Select(selector));
}
