namespace Zalralix.NativeCore.Utilities;

public static class AsyncEnumerableExtensions
{
    /// <summary>Hands an in-memory sequence to a consumer that reads asynchronously.</summary>
    public static async IAsyncEnumerable<T> AsAsyncEnumerable<T>(this IEnumerable<T> source)
    {
        foreach (var item in source)
            yield return item;
    }
}
