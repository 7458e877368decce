/*
 * Keeps a bounded set of recently used values. A dictionary maps each value to a node in a doubly
 * linked list whose head is the most recent and whose tail is evicted when a new value arrives at
 * capacity. Add and Contains both move the touched node to the head, and Remove unlinks it. Each
 * of these public methods locks on the dictionary. Enumeration yields dictionary keys, not recency
 * order.
 */
using System.Collections;
using System.Collections.Generic;

namespace HelpDesk.BusinessLayer
{
    public class LRUList<T> : IEnumerable<T>
    {
        // Defining a linked-list of nodes - the head will be the most recently-used item:
        private class Node
        {
            public Node Next { get; set; }
            public Node Previous { get; set; }
            public T Value { get; set; }
        }

        // We'll keep a linked-list of the most recently used objects:
        public LRUList(int capacity = 16)
        {
            this._capacity = capacity;
            this._entries = new Dictionary<T, Node>();
            this._head = null;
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

        // Find the value, and move it to the head of the list. Optionally adds a new entry.
        public void Add(T value)
        {
            lock (_entries)
            {
                Node entry;
                if (!_entries.TryGetValue(value, out entry))
                {
                    entry = new Node
                    {
                        Value = value
                    };
                    // Eviction happens before inserting, so the count never exceeds capacity. For
                    // example, with capacity 2, adding A, B, then C drops A and leaves B as the
                    // tail.
                    if (_entries.Count == _capacity)
                    {
                        // Somewhat annoyingly (to me) we have to messily remove the tail:
                        _entries.Remove(_tail.Value);
                        _tail = _tail.Previous;
                        if (_tail != null)
                        {
                            _tail.Next = null;
                        }
                        else
                        {
                            // The evicted node was the only one, so the list is now empty.
                            _head = null;
                        }
                    }
                    _entries.Add(value, entry);
                }
                MoveToHead(entry);
                // On the first insert, the new head is also the tail.
                if (_tail == null)
                {
                    this._tail = this._head;
                }
            }
        }

        public bool Contains(T value)
        {
            lock (_entries)
            {
                Node entry;
                if (!_entries.TryGetValue(value, out entry))
                {
                    return false;
                }
                // A successful lookup counts as a use and refreshes recency.
                MoveToHead(entry);
                return true;
            }
        }

        public void Remove(T value)
        {
            lock (_entries)
            {
                Node entry;
                if (_entries.TryGetValue(value, out entry))
                {
                    _entries.Remove(value);
                    // This bit is (slightly) ugly, without a reference count, we also need to catch the
                    // case of a removed entry being pointed to by the head or tail of the list:
                    if (_tail == entry)
                    {
                        // Head and tail are updated before relinking, so neither ever points at
                        // the removed node.
                        _tail = entry.Previous;
                    }
                    if (_head == entry)
                    {
                        _head = entry.Next;
                    }
                    if (entry.Previous != null)
                    {
                        entry.Previous.Next = entry.Next;
                    }
                    if (entry.Next != null)
                    {
                        entry.Next.Previous = entry.Previous;
                    }
                }
            }
        }

        private void MoveToHead(Node entry)
        {
            // A node already at the head needs no relinking.
            if (entry == _head || entry == null)
            {
                return;
            }

            // Neighbours are captured before rewiring, because entry's links are overwritten
            // below.
            var entryNext = entry.Next;
            var entryPrevious = entry.Previous;

            if (entryNext != null)
            {
                entryNext.Previous = entry.Previous;
            }

            if (entryPrevious != null)
            {
                entryPrevious.Next = entry.Next;
            }

            entry.Previous = null;
            entry.Next = _head;
            if (_head != null)
            {
                _head.Previous = entry;
            }
            _head = entry;

            // If the tail moved to the front, its old predecessor becomes the tail. For example,
            // A-B-C with C moved gives C-A-B with tail B.
            if (_tail == entry)
            {
                _tail = entryPrevious;
            }
        }

        #region Pretty Printing
        /// <summary>
        /// Yields the dictionary's keys, so the order does not reflect recency, and no lock is
        /// taken.
        /// </summary>
        public IEnumerator<T> GetEnumerator() { return _entries.Keys.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return _entries.Keys.GetEnumerator(); }
        #endregion


        /// <summary>
        /// Maps each value to its list node, and also serves as the lock object for every mutation.
        /// </summary>
        private readonly Dictionary<T, Node> _entries;
        private readonly int _capacity;
        /// <summary>
        /// Most recently used node, or null when empty.
        /// </summary>
        private Node _head;
        /// <summary>
        /// Least recently used node, removed first on overflow.
        /// </summary>
        private Node _tail;
    }
}
