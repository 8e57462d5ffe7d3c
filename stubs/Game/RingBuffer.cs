// Stand-in for the game's RingBuffer<T> and RingBufferSimple<T> (the game can't be had here): only what the plug-in calls.
/// <summary>Fixed-capacity buffer: adding past capacity overwrites the oldest; index 0 is the oldest.</summary>
public partial class RingBuffer<T>
{
    private readonly T[] items;
    private int start, count;

    public RingBuffer(int capacity = 8) { items = new T[capacity]; }

    public int Length => count;
    public T this[int i] => items[(start + i) % items.Length];

    /// <summary>Adds an item; returns the one pushed out (default if none).</summary>
    public T Add(T item)
    {
        T dropped = default;
        if (count == items.Length) { dropped = items[start]; items[start] = item; start = (start + 1) % items.Length; }
        else items[(start + count++) % items.Length] = item;
        return dropped;
    }
}

public partial class RingBufferSimple<T> : RingBuffer<T>
{
    public RingBufferSimple(int capacity = 4) : base(capacity) { }
}
