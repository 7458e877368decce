/*
 * Provides concurrency helpers: a SQL Server application lock that runs an action only when no
 * other session holds a named lock, and in-process debouncing and deduplication of async work
 * keyed by string. It also offers named semaphores that are created on first wait and dropped once
 * fully released, plus dictionary and list wrappers that add lazy creation, value lookup or
 * locking. Debouncer and NamedLock keep their state in static dictionaries, so every caller in the
 * process shares the same keys. Each NamedLock.WaitAsync should be paired with a Release under the
 * same name.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Jitbit.Utils;

public static class SqlApplicationLock
{
    /// <summary>
    /// Runs asyncAction only if this session gets the lock at once; otherwise it returns without
    /// running it and without waiting.
    /// </summary>
    public static async Task RunOrSkip(Func<Task> asyncAction, string lockname = "JitbitHD")
    {
        using SqlConnection cn = DBUtils.GetNewOpenConnection();

        SqlCommand cmd = new("sp_getapplock", cn)
        { CommandType = CommandType.StoredProcedure };
        cmd.Parameters.AddWithValue("Resource", lockname);
        // A Session owner ties the lock to the connection cn, so the release must use that same
        // connection, which the using keeps open until after the finally block.
        cmd.Parameters.AddWithValue("LockOwner", "Session");
        cmd.Parameters.AddWithValue("LockMode", "Exclusive");
        cmd.Parameters.AddWithValue("LockTimeout", 0); //timeout 0 -> exit immediately
        var returnParameter = cmd.Parameters.Add("ReturnValue", SqlDbType.Int);
        returnParameter.Direction = ParameterDirection.ReturnValue;
        cmd.ExecuteNonQuery();

        int returnCode = (int)returnParameter.Value;
        // sp_getapplock returns a negative code when the lock is not granted; with a zero timeout
        // that means another session holds it now, so the action is skipped.
        if (returnCode < 0)
        {
            return;
        }

        try
        {
            await asyncAction()
                .ConfigureAwait(false);
        }
        finally
        {
            // Releasing in finally frees the lock even when asyncAction throws.
            cmd = new SqlCommand("sp_releaseapplock", cn)
            { CommandType = CommandType.StoredProcedure };
            cmd.Parameters.AddWithValue("Resource", lockname);
            cmd.Parameters.AddWithValue("LockOwner", "Session");
            cmd.ExecuteNonQuery();
        }
    }
}

public static class Debouncer
{
    static ConcurrentDictionary<string, CancellationTokenSource> _tokens = new ConcurrentDictionary<string, CancellationTokenSource>();

    /// <summary>
    /// Each call for a key replaces and cancels the previous pending call, so the action runs only
    /// after milliseconds pass with no newer call for that key. For example, calls at 0 ms and 300
    /// ms with 500 ms run the action once, near 800 ms.
    /// </summary>
    public static void Debounce(string uniqueKey, Func<Task> action, int milliseconds, CancellationToken abortAllToken = default)
    {
        var tokenSource = _tokens.AddOrUpdate(
            uniqueKey,
            key => CancellationTokenSource.CreateLinkedTokenSource(abortAllToken),
            (key, existingToken) =>
            {
                // Cancelling the earlier source cancels its delay, and because the continuation is
                // bound to the same token, the earlier action never runs.
                existingToken.Cancel();
                return CancellationTokenSource.CreateLinkedTokenSource(abortAllToken);
            });

        Task
            .Delay(milliseconds, tokenSource.Token)
            .ContinueWith(async (task) =>
            {
                if (!task.IsCanceled)
                {
                    await action()
                        .ConfigureAwait(false);

                    // The entry is removed only after the action finishes, so a call arriving
                    // during the action still sees and cancels this source.
                    if (_tokens.TryRemove(uniqueKey, out var tokenSource))
                    {
                        tokenSource.Dispose();
                    }
                }
            }, tokenSource.Token);
    }

    //prevents running the same task simultaneously (in parallel), and runs it only once
    //all "sibling" tasks awating will be waiting on the SAME task object
    static Dictionary<string, Task> _tasks = new Dictionary<string, Task>();
    /// <summary>
    /// Callers with the same key await one shared task; the key is removed in finally, so a call
    /// made after the shared task ends starts func again.
    /// </summary>
    public static async Task RunOnce(string uniqueKey, Func<Task> func)
    {
        Task task = null;

        try
        {
            lock (_tasks)
                if (!_tasks.TryGetValue(uniqueKey, out task))
                {
                    task = func();

                    _tasks[uniqueKey] = task;
                }

            await task
                .ConfigureAwait(false);
        }
        finally
        {
            // Removal runs once per awaiting caller, and the first to finish clears the key for
            // everyone.
            lock (_tasks)
                _tasks.Remove(uniqueKey);
        }
    }
}

public static class NamedLock
{
    static Dictionary<string, SemaphoreSlimEnhanced> _semaphores = new Dictionary<string, SemaphoreSlimEnhanced>();
    public static Task WaitAsync(string name, int concurrentCount)
    {
        lock (_semaphores)
        {
            //create a new semaphore if not found
            var semaphore = _semaphores.GetOrAdd(name, () => new SemaphoreSlimEnhanced(concurrentCount, concurrentCount));
            // concurrentCount matters only when the name is first created; later calls reuse the
            // existing semaphore with its original count.
            return semaphore.WaitAsync();
        }
    }

    public static void Release(string name)
    {
        lock (_semaphores)
        {
            if (_semaphores.TryGetValue(name, out var semaphore))
            {
                semaphore.Release();

                // With concurrentCount 2, two waits bring CurrentCount to 0; the first release
                // gives 1 and the second gives 2, which matches the initial count, so the
                // semaphore is removed and the next WaitAsync creates a fresh one.
                if (semaphore.IsFullyAvailable())
                {
                    _semaphores.Remove(name);
                    semaphore.Dispose();
                }
            }
        }
    }
}

public class SemaphoreSlimEnhanced : SemaphoreSlim
{
    public SemaphoreSlimEnhanced(int initialCount, int maxCount) : base(initialCount, maxCount)
    {
        _initialCount = initialCount;
    }

    private int _initialCount;
    /// <summary>
    /// This hides rather than overrides Release, so it applies only through a SemaphoreSlimEnhanced
    /// reference, as NamedLock uses.
    /// </summary>
    public new int Release()
    {
        try
        {
            return base.Release();
        }
        catch
        {
            //in cases when this counting semaphore is no longer physically needed AND released, but someone attempts to release it again -- tjis is normal, just a race-condition, no need to crash
            return 0;
        }
    }

    /// <summary>
    /// True when no holder is waiting or holding, meaning every acquired slot has been released.
    /// </summary>
    public bool IsFullyAvailable()
    {
        return CurrentCount == _initialCount;
    }
}

public static class DictionaryHelpers
{
    //https://stackoverflow.com/a/25154344
    public static T2 GetOrAdd<T1, T2>(this Dictionary<T1, T2> dictionary, T1 key, Func<T2> calculateDelegate)
    {
        // This helper takes no lock itself; NamedLock calls it inside its own lock.
        if (dictionary.TryGetValue(key, out T2 val))
            return val;

        val = calculateDelegate();
        dictionary[key] = val;

        return val;
    }

    ////https://stackoverflow.com/questions/1406808/can-i-get-multiple-values-for-given-keys-from-a-dictionary-in-one-function-call
    public static IEnumerable<TValue> GetMultiple<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, IEnumerable<TKey> keysToSelect)
    {
        // Keys that are absent are skipped, and results follow the order of keysToSelect and are
        // produced lazily.
        foreach (TKey key in keysToSelect)
        {
            if (dictionary.TryGetValue(key, out TValue value))
                yield return value;
        }
    }
}

public class LazyConcurrentDictionary<TKey, TValue>
{
    readonly ConcurrentDictionary<TKey, Lazy<TValue>> _concurrentDictionary = new();

    /// <summary>
    /// The ConcurrentDictionary may build more than one Lazy under a race, but only the stored one
    /// is read, so valueFactory runs once per stored key.
    /// </summary>
    public TValue GetOrAdd(TKey key, Func<TKey, TValue> valueFactory) =>
        _concurrentDictionary
            .GetOrAdd(
                key,
                k => new Lazy<TValue>(() => valueFactory.Invoke(k)))
            .Value;

    public void Clear() => _concurrentDictionary.Clear();

    public bool TryRemove(TKey key, out TValue value)
    {
        bool success = _concurrentDictionary.TryRemove(key, out var lazyValue);
        // Reading Value here runs the factory if the removed entry was never evaluated.
        value = success ? lazyValue.Value : default;
        return success;
    }
}

public class ConcurrentDictionaryWithFastContains<TKey, TValue> : ConcurrentDictionary<TKey, TValue>
{
    HashSet<TValue> _valuesHashSet = new HashSet<TValue>();

    /// <summary>
    /// Each added value is also recorded in the hash set so ContainsValue avoids scanning all
    /// entries.
    /// </summary>
    public new TValue AddOrUpdate(TKey key, TValue value)
    {
        lock (_valuesHashSet)
            _valuesHashSet.Add(value);

        return base.AddOrUpdate(key, value, (x, y) => value);
    }

    public bool ContainsValue(TValue value)
    {
        // Lookup is a hash-set check rather than a scan of the dictionary values.
        return _valuesHashSet.Contains(value);
    }

    public new bool TryRemove(TKey key, out TValue value)
    {
        bool result = base.TryRemove(key, out value);

        if (result)
        {
            lock (_valuesHashSet)
                _valuesHashSet.Remove(value);
        }

        return result;
    }
}

public class DictionaryWithFactory<TKey, TValue>
{
    Func<TKey, Lazy<TValue>> _valueFactory;

    public DictionaryWithFactory(Func<TKey, TValue> valueFactory)
    {
        // Wrapping the factory in Lazy defers it until the indexer reads the entry and runs it
        // once per stored entry.
        _valueFactory = new Func<TKey, Lazy<TValue>>(k => new Lazy<TValue>(() => valueFactory(k)));
    }

    private ConcurrentDictionary<TKey, Lazy<TValue>> _dict = new();
    public TValue this[TKey key]
    {
        get => _dict.GetOrAdd(key, _valueFactory).Value;
        // Assigning stores an already-created value and bypasses the factory for that key.
        set => _dict[key] = new Lazy<TValue>(value);
    }

    public int Count => _dict.Count;
    public ICollection<TKey> Keys => _dict.Keys;
}

public class ConcurrentList<T>
{
    List<T> _list = new List<T>();

    /// <summary>
    /// Every operation locks the inner list, so concurrent callers never see it mid-change.
    /// </summary>
    internal void AddRange(List<T> att)
    {
        lock (_list)
            _list.AddRange(att);
    }

    internal void RemoveAll(Func<T, bool> match)
    {
        lock (_list)
            _list.RemoveAll(match.Invoke);
    }

    /// <summary>
    /// Returns a copy of the inner list taken under the lock, so callers can read it outside the lock.
    /// </summary>
    public List<T> ToList()
    {
        lock (_list)
            return new List<T>(_list);
    }
}

/// <summary>
/// A plain data holder for one attachment's name, bytes and content id.
/// </summary>
public class EmailAttachment : IFileAttachment
{
    public string FileName { get; set; }
    public byte[] FileData { get; set; }
    public string ContentId { get; set; }
}
