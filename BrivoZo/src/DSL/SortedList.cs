using System;
using System.Collections;
using System.Collections.Generic;

namespace BrivoZo.DSL
{
    /// <summary>
    /// Items kept in ascending CompareTo order; an item goes after those that compare equal to
    /// it, so equals keep the order they were added in. Contains and Remove go by reference.
    /// </summary>
    public class SortedList<T> : IEnumerable<T> where T : class, IComparable<T>
    {
        private readonly List<T> items = new List<T>();

        public int Count
        {
            get
            {
                return items.Count;
            }
        }

        public SortedList(T item)
        {
            items.Add(item);
        }

        public void Enqueue(T item)
        {
            int i = items.Count;
            while (i > 0 && items[i - 1].CompareTo(item) > 0)
            {
                i--;
            }
            items.Insert(i, item);
        }

        public bool Contains(T item)
        {
            return items.FindIndex(x => ReferenceEquals(x, item)) != -1;
        }

        public void Remove(T item)
        {
            int i = items.FindIndex(x => ReferenceEquals(x, item));
            if (i != -1)
            {
                items.RemoveAt(i);
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
