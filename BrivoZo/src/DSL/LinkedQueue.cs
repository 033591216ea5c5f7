using System.Collections;
using System.Collections.Generic;

namespace BrivoZo.DSL
{
    /// <summary>
    /// First-in first-out queue on a linked list, so an item can also be taken out from the
    /// middle (Remove, by reference) without disturbing the order of the rest.
    /// </summary>
    public class LinkedQueue<T> : IEnumerable<T> where T : class
    {
        private readonly LinkedList<T> items = new LinkedList<T>();

        public int Count
        {
            get
            {
                return items.Count;
            }
        }

        public void Enqueue(T item)
        {
            items.AddLast(item);
        }

        public T Dequeue()
        {
            T item = items.First.Value;
            items.RemoveFirst();
            return item;
        }

        /// <summary>
        /// Removes the first entry that is this very item; returns false when it is not queued.
        /// </summary>
        public bool Remove(T item)
        {
            for (var node = items.First; node != null; node = node.Next)
            {
                if (ReferenceEquals(node.Value, item))
                {
                    items.Remove(node);
                    return true;
                }
            }
            return false;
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
