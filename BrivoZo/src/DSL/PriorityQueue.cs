using System;
using System.Collections.Generic;

namespace BrivoZo.DSL
{
    /// <summary>
    /// Dequeue and Peek give the smallest item by CompareTo; items that compare equal leave in
    /// the order they came in.
    /// </summary>
    public class PriorityQueue<T> where T : IComparable<T>
    {
        private readonly List<T> items = new List<T>();

        public int Count
        {
            get
            {
                return items.Count;
            }
        }

        public void Enqueue(T item)
        {
            // Binary search for the first item greater than the new one.
            int lo = 0, hi = items.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (items[mid].CompareTo(item) > 0)
                    hi = mid;
                else
                    lo = mid + 1;
            }
            items.Insert(lo, item);
        }

        public void Add(T item)
        {
            Enqueue(item);
        }

        public T Peek()
        {
            return items[0];
        }

        public T Dequeue()
        {
            T item = items[0];
            items.RemoveAt(0);
            return item;
        }
    }
}
