// Stand-in for System.Collections.Generic.PriorityQueue<TElement, TPriority>, which net48 lacks and no
// served package provides. A binary min-heap with only the members FileAgent calls.
namespace System.Collections.Generic;

internal sealed class PriorityQueue<TElement, TPriority>
{
    private readonly List<(TElement Element, TPriority Priority)> _heap = [];
    /// <summary>
    /// The comparer is always the default one here; the .NET class can also take a custom comparer.
    /// </summary>
    private readonly IComparer<TPriority> _comparer = Comparer<TPriority>.Default;

    public int Count => _heap.Count;

    /// <summary>
    /// Each read here copies the heap into a new array, unlike .NET, whose UnorderedItems is a live
    /// view over the queue.
    /// </summary>
    public IReadOnlyCollection<(TElement Element, TPriority Priority)> UnorderedItems => _heap.ToArray();

    public void Enqueue(TElement element, TPriority priority)
    {
        _heap.Add((element, priority));
        var index = _heap.Count - 1;
        while (index > 0)
        {
            var parent = (index - 1) / 2;
            if (_comparer.Compare(_heap[index].Priority, _heap[parent].Priority) >= 0)
            {
                break;
            }

            (_heap[index], _heap[parent]) = (_heap[parent], _heap[index]);
            index = parent;
        }
    }

    public TElement Dequeue()
    {
        if (_heap.Count == 0)
        {
            throw new InvalidOperationException("Die Warteschlange ist leer.");
        }

        var head = _heap[0].Element;
        var last = _heap.Count - 1;
        _heap[0] = _heap[last];
        _heap.RemoveAt(last);
        var index = 0;
        while (true)
        {
            var smallest = index;
            foreach (var child in new[] { 2 * index + 1, 2 * index + 2 })
            {
                if (child < _heap.Count && _comparer.Compare(_heap[child].Priority, _heap[smallest].Priority) < 0)
                {
                    smallest = child;
                }
            }

            if (smallest == index)
            {
                return head;
            }

            (_heap[index], _heap[smallest]) = (_heap[smallest], _heap[index]);
            index = smallest;
        }
    }

    public bool TryPeek(out TElement element, out TPriority priority)
    {
        if (_heap.Count == 0)
        {
            element = default!;
            priority = default!;
            return false;
        }

        (element, priority) = _heap[0];
        return true;
    }
}
