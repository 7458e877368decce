using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Jitbit.Utils;

public static class LinqUtils
{
    public static bool ContainsIgnoreCase(IEnumerable<string> list, string value) =>
        list.Contains(value, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Page numbers (1-based) for a pager: the first, the last and two either side of the current one; null stands for a gap ("...").
    /// </summary>
    public static IEnumerable<int?> SmartPages(int curPage, int pageCount)
    {
        int? previous = null;
        for (var i = 1; i <= pageCount; i++)
        {
            if (i != 1 && i != pageCount && Math.Abs(i - curPage) > 2)
                continue;
            if (previous != null && i - previous > 1)
                yield return null;
            yield return i;
            previous = i;
        }
    }

    /// <summary>
    /// Runs the action on each item, pausing a second after every <paramref name="itemsPerOneBatch"/> items so that a bulk job does not hog the database.
    /// </summary>
    /// <param name="instanceId">no effect</param>
    public static async Task ForEachWithPause<T>(this IEnumerable<T> items, Func<T, Task> action, int itemsPerOneBatch = 100, int? instanceId = null)
    {
        var count = 0;
        foreach (var item in items)
        {
            await action(item);
            if (++count % itemsPerOneBatch == 0)
                await Task.Delay(1000);
        }
    }

    public static Task ForEachWithPause<T>(this IEnumerable<T> items, Action<T> action, int itemsPerOneBatch = 100, int? instanceId = null) =>
        items.ForEachWithPause(item => { action(item); return Task.CompletedTask; }, itemsPerOneBatch, instanceId);

    public static bool IsSubsetOf<T>(this IEnumerable<T> items, IEnumerable<T> of) => !items.Except(of).Any();

    /// <summary>
    /// ToDictionary that does not throw on a repeated key: the last item with that key wins.
    /// </summary>
    public static Dictionary<TKey, TValue> SafeToDictionary<T, TKey, TValue>(this IEnumerable<T> items, Func<T, TKey> key, Func<T, TValue> value)
    {
        var result = new Dictionary<TKey, TValue>();
        foreach (var item in items)
            result[key(item)] = value(item);
        return result;
    }

    public static string StringJoin<T>(this IEnumerable<T> items, string separator) => string.Join(separator, items);

    public static string StringJoin<T>(this IEnumerable<T> items, char separator) => string.Join(separator, items);

    /// <summary>
    /// "1,2,3"; "" for null.
    /// </summary>
    public static string ToStr<T>(this IEnumerable<T> items) => items == null ? "" : string.Join(",", items);

    public static bool IsNullOrEmpty<T>(this IEnumerable<T> items) => items == null || !items.Any();

    /// <summary>
    /// The page with 0-based index <paramref name="pageIndex"/>.
    /// </summary>
    public static IEnumerable<T> GetPage<T>(this IEnumerable<T> items, int pageSize, int pageIndex) =>
        items.Skip(pageSize * pageIndex).Take(pageSize);

    /// <summary>
    /// The middle value; for an even count the mean of the two middle values.
    /// </summary>
    public static long Median(this IEnumerable<long> items)
    {
        var sorted = items.Order().ToArray();
        var mid = sorted.Length / 2;
        return sorted.Length % 2 == 1 ? sorted[mid] : (sorted[mid - 1] + sorted[mid]) / 2;
    }
}
