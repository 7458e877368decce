/*
 * Keeps a bounded set of recently used values, with a dictionary from each value to its node in a
 * doubly linked list. The head of the list is the most recently used value and the tail is the
 * least recently used one. Add and Contains both move the value to the head, and Add drops the
 * tail value once the set is full. Every public method except enumeration locks on _entries.
 */
using System.Collections;
using System.Collections.Generic;

namespace Jitbit.Utils
{
	public class LRUList<T> : IEnumerable<T>
	{
		readonly Dictionary<T, Node> _entries;
		readonly int _capacity;
		Node? _head;
		Node? _tail;

		public LRUList(int capacity = 16)
		{
			_capacity = capacity;
			_entries = [];
			_head = null;
		}

		public void Clear()
		{
			lock (_entries)
			{
				_head = null;
				_tail = null;
				_entries.Clear();
			}
		}

		public void Add(T value)
		{
			lock (_entries)
			{
				if (!_entries.TryGetValue(value, out var entry))
				{
					entry = new Node() { Value = value };

					//we ran out of capacity?
					if (_entries.Count == _capacity)
					{
						//remove an element from the tail
						_entries.Remove(_tail!.Value);
						_tail = _tail.Previous;
						if (_tail != null)
							_tail.Next = null;
						else
							_head = null;
					}

					_entries.Add(value, entry);
				}

				// At any rate, since this node was just accessed, move it to head.
				MoveToHead(entry);

				// The first value ever added becomes both head and tail.
				if (_tail == null)
					_tail = _head;
			}
		}

		public bool Contains(T value)
		{
			lock (_entries)
			{
				if (!_entries.TryGetValue(value, out var entry))
					return false;

				MoveToHead(entry);

				return true;
			}
		}

		public void Remove(T value)
		{
			lock (_entries)
			{
				if (_entries.Remove(value, out var node))
				{
					if (ReferenceEquals(_tail, node))
						_tail = node.Previous;

					if (ReferenceEquals(_head, node))
						_head = node.Next;

					if (node.Previous != null)
						node.Previous.Next = node.Next;

					if (node.Next != null)
						node.Next.Previous = node.Previous;
				}
			}
		}

		void MoveToHead(Node? entry)
		{
			// A value that is already the head, or a null entry, leaves the list unchanged.
			if (ReferenceEquals(entry, _head) || entry == null)
				return;

			var previous = entry.Previous;
			var next = entry.Next;

			if (next != null)
				next.Previous = entry.Previous;

			if (previous != null)
				previous.Next = entry.Next;

			entry.Previous = null;
			entry.Next = _head;

			if (_head != null)
				_head.Previous = entry;

			_head = entry;

			// check for tail update
			if (ReferenceEquals(_tail, entry))
				_tail = previous;
		}

		public IEnumerator<T> GetEnumerator()
		{
			// Keys come back in dictionary order, not in recency order, and enumeration does not
			// take the lock.
			return _entries.Keys.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return _entries.Keys.GetEnumerator();
		}

		private class Node
		{
			public Node? Next { get; set; }
			public Node? Previous { get; set; }
			public T Value { get; set; }
		}
	}
}
