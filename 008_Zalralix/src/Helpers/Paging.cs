namespace Zalralix.Helpers;

/// <summary>Page arithmetic of the paged tables.</summary>
public static class Paging
{
    /// <summary>How many pages <paramref name="total"/> rows fill at <paramref name="limit"/> a page; an empty table is one page.</summary>
    public static int TotalPages(int total, int limit) =>
        limit <= 0 || total <= 0 ? 1 : (total + limit - 1) / limit;
}
