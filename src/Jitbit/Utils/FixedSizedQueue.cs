using System.Collections.Concurrent;

namespace Jitbit.Utils;

/// <summary>
/// Keeps the last <c>size</c> items: enqueuing past the size drops the oldest.
/// </summary>
public class FixedSizedQueue<T>
{
    private readonly ConcurrentQueue<T> _queue = new();
    private readonly int _size;

    public FixedSizedQueue(int size)
    {
        _size = size;
    }

    public void Enqueue(T item)
    {
        _queue.Enqueue(item);
        while (_queue.Count > _size)
            _queue.TryDequeue(out _);
    }

    public T[] ToArray() => _queue.ToArray();
}
