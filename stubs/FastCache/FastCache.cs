// Stands in for the FastCache package: a thread-safe cache whose items expire after their own TTL.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace Jitbit.Utils
{
	public class FastCache<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>, IDisposable
	{
		private readonly ConcurrentDictionary<TKey, (TValue Value, long ExpiresAt)> _dict = new ConcurrentDictionary<TKey, (TValue, long)>();
		private readonly Timer _cleanUpTimer;

		/// <param name="cleanupJobInterval">milliseconds between sweeps that drop expired items</param>
		public FastCache(int cleanupJobInterval)
		{
			_cleanUpTimer = new Timer(_ => EvictExpired(), null, cleanupJobInterval, cleanupJobInterval);
		}

		private void EvictExpired()
		{
			var now = Environment.TickCount64;
			foreach (var p in _dict)
				if (p.Value.ExpiresAt <= now)
					_dict.TryRemove(p); //only if not updated meanwhile
		}

		private static long ExpiresAt(TimeSpan ttl) => Environment.TickCount64 + (long)ttl.TotalMilliseconds;

		public void AddOrUpdate(TKey key, TValue value, TimeSpan ttl) => _dict[key] = (value, ExpiresAt(ttl));

		public bool TryGet(TKey key, out TValue value)
		{
			if (_dict.TryGetValue(key, out var item) && item.ExpiresAt > Environment.TickCount64)
			{
				value = item.Value;
				return true;
			}
			value = default;
			return false;
		}

		/// <summary>Adds unless a live item has the key; an expired one is replaced.</summary>
		public bool TryAdd(TKey key, TValue value, TimeSpan ttl)
		{
			if (TryGet(key, out _)) return false;
			var item = (value, ExpiresAt(ttl));
			return _dict.TryAdd(key, item) || (_dict.TryGetValue(key, out var old) && old.ExpiresAt <= Environment.TickCount64 && _dict.TryUpdate(key, item, old));
		}

		public TValue GetOrAdd(TKey key, Func<TKey, TValue> valueFactory, TimeSpan ttl)
		{
			if (TryGet(key, out var value)) return value;
			value = valueFactory(key);
			return TryAdd(key, value, ttl) || !TryGet(key, out var other) ? value : other;
		}

		public void Remove(TKey key) => _dict.TryRemove(key, out _);

		public void Clear() => _dict.Clear();

		public void Dispose() => _cleanUpTimer.Dispose();

		/// <summary>The items that have not expired.</summary>
		public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
		{
			var now = Environment.TickCount64;
			foreach (var p in _dict)
				if (p.Value.ExpiresAt > now)
					yield return new KeyValuePair<TKey, TValue>(p.Key, p.Value.Value);
		}

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
