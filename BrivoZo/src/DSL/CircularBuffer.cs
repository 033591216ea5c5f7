namespace BrivoZo.DSL
{
    /// <summary>
    /// Fixed-capacity queue: index 0 is the oldest item and Count - 1 the newest. Enqueueing into
    /// a full buffer pushes the oldest item out and returns it, otherwise it returns default(T).
    /// </summary>
    public class CircularBuffer<T>
    {
        private readonly T[] items;
        private int head;
        private int count;

        public int Count
        {
            get
            {
                return count;
            }
        }

        public T this[int index]
        {
            get
            {
                return items[(head + index) % items.Length];
            }
            set
            {
                items[(head + index) % items.Length] = value;
            }
        }

        public CircularBuffer(int capacity)
        {
            items = new T[capacity];
        }

        public T Enqueue(T item)
        {
            T pushedOut = default(T);

            if (count == items.Length)
            {
                pushedOut = Dequeue();
            }

            items[(head + count) % items.Length] = item;
            count++;
            return pushedOut;
        }

        public T Dequeue()
        {
            T item = items[head];
            items[head] = default(T);
            head = (head + 1) % items.Length;
            count--;
            return item;
        }

        public void Clear()
        {
            System.Array.Clear(items, 0, items.Length);
            head = 0;
            count = 0;
        }
    }
}
