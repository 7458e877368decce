/*
 * Adds extension methods over MemoryCache that store each entry under prefix plus key with an
 * absolute expiry. Every prefixed key is also recorded in a static per-prefix set, so ClearPrefix
 * can later evict a whole group at once.
 */
using System.Runtime.Caching;
using System.Collections.Concurrent;

namespace Jitbit.Utils;

public static class CacheUtils
{
  private static ConcurrentDictionary<string, HashSet<string>> _prefixKeys = new ConcurrentDictionary<string, HashSet<string>>();

  /// <summary>
  /// Reads prefix + key; a null prefix concatenates as empty, so prefix "h1" with key "u" reads
  /// "h1u". A missing entry or one of another type counts as a miss.
  /// </summary>
  public static bool TryGet<T>(this MemoryCache cache, string key, out T value, string prefix = null)
  {
    value = default(T);
    object tempValue = cache[prefix + key];
    if (tempValue == null)
      return false;
    if (tempValue is not T)
      return false;
    value = (T)tempValue;
    return true;
  }

  public static T Get<T>(this MemoryCache cache, string key, string prefix = null)
  {
    if (cache.TryGet(key, out T val, prefix)) return val;
    else return default(T);
  }

  public static void Set<T>(this MemoryCache cache, string key, T value, TimeSpan absoluteExpiration, string prefix = null) => AddWithPrefix(cache, key, value, absoluteExpiration, prefix);

  /// <summary>
  /// Check-then-add is not atomic, so two callers missing at once both run the delegate and the
  /// later write wins.
  /// </summary>
  public static T GetOrAdd<T>(this MemoryCache cache, string key, Func<T> calculateDelegate, TimeSpan absoluteExpiration, string prefix = null)
  {
    if (cache.TryGet(key, out T value, prefix)) return value;

    value = calculateDelegate();
    AddWithPrefix(cache, key, value, absoluteExpiration, prefix);
    return value;
  }

  public static async Task<T> GetOrAddAsync<T>(this MemoryCache cache, string key, Func<Task<T>> calculateDelegate, TimeSpan absoluteExpiration, string prefix = null)
  {
    if (cache.TryGet(key, out T value, prefix)) return value;

    value = await calculateDelegate();
    AddWithPrefix(cache, key, value, absoluteExpiration, prefix);
    return value;
  }

  private static void AddWithPrefix(this MemoryCache cache, string key, object value, TimeSpan absoluteExpiration, string prefix)
  {
    if (!string.IsNullOrEmpty(prefix)) //if we ever generate a high number of unique prefixes, this may lead to a memory leak, but we're not going to generate a lot prefixes on a single server
    {
      key = prefix + key;
      // HashSet is not thread-safe, so each prefix's set is locked while a key is added.
      var keys = _prefixKeys.GetOrAdd(prefix, x => new HashSet<string>());
      lock (keys)
      {
        keys.Add(key);
      }
    }

    // Expiry is fixed from now, e.g. 30 seconds gives UtcNow+30s regardless of later reads.
    cache.Set(key, value, DateTimeOffset.UtcNow.Add(absoluteExpiration));
  }

  public static void ClearPrefix(this MemoryCache cache, string prefix)
  {
    // Detaching the set first means later adds under this prefix start a new set; listed keys that
    // already expired are removed harmlessly.
    if (_prefixKeys.TryRemove(prefix, out var keys) && keys != null)
    {
      foreach (var key in keys)
      {
        cache.Remove(key);
      }
    }
  }
}
