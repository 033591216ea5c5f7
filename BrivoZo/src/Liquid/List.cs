using BrivoZo.Exec;
using System;

namespace BrivoZo.Liquid
{
    /// <summary>
    /// A growable sequence of items in insertion order. HashSet and PriorityQueue keep their
    /// elements in one.
    /// </summary>
    public class List : Collection
    {
        /// <summary>
        /// items[0] to items[count - 1] are live.
        /// </summary>
        protected int capacity;
        protected int count;

        /// <summary>
        /// The number of the elements contained in the list.
        /// </summary>
        public int Count
        {
            get
            {
                return count;
            }
        }

        public int Capacity
        {
            get
            {
                return capacity;
            }
        }

        /// <summary>
        /// List constructor.
        /// </summary>
        public List(Sandbox sandbox, int id)
            : base(sandbox, id)
        {
        }

        public override string Inspect()
        {
            return string.Format("List (Count: {0}, Capacity: {1})", count, capacity);
        }

        public void Constructor(LiquidClass liquidClass)
        {
            base.Constructor(liquidClass);

            capacity = 16;
            count = 0;

            items = new int[capacity];
        }

        private void grow()
        {
            // Capacity grows by half each time: 16, 24, 36.
            capacity = (capacity * 3) / 2;

            System.Array.Resize(ref items, capacity);
        }

        private bool checkIndex(int index)
        {
            if (index < 0 || index >= count)
            {
                RaiseError(ErrorCode.BadSubscript, "");
                return false;
            }

            return true;
        }

        public override void MarkCollection()
        {
            if (itemLiquidClass > LiquidClass.None)
            {
                for (int i = 0; i < count; i++)
                {
                    sandbox.GarbageCollector.MarkObject(items[i]);
                }
            }
        }

        public override void InitNext(int item)
        {
            Enqueue(item);
        }

        protected override int enumCount => count;

        /// <summary>
        /// Appends the item itself: the list takes it over (PriorityQueue hands over the copy it
        /// made).
        /// </summary>
        public void Add(int item)
        {
            if (count == capacity)
                grow();

            items[count++] = item;
            isModified = true;
        }

        /// <summary>
        /// Appends a copy of the item owned by this list. Item 0 is stored as is.
        /// </summary>
        public void Enqueue(int item)
        {
            if (copyDelegate != null && item != 0)
                item = copyDelegate(thisId, item);

            Add(item);
        }

        /// <summary>
        /// Releases every live item and empties the list. The capacity is kept.
        /// </summary>
        public void Clear()
        {
            if (freeDelegate != null)
            {
                for (int i = 0; i < count; i++)
                {
                    freeDelegate(items[i]);
                }
            }

            count = 0;
            isModified = true;
        }

        /// <summary>
        /// Returns the index of the first item that compares equal, or -1.
        /// </summary>
        public int IndexOf(int item)
        {
            for (int i = 0; i < count; i++)
            {
                if (compareDelegate(items[i], item) == 0)
                    return i;
            }

            return -1;
        }

        public bool Contains(int item)
        {
            return IndexOf(item) != -1;
        }

        /// <summary>
        /// Removes and releases the first item that compares equal. Returns its index, or -1
        /// when there is none.
        /// </summary>
        public int Remove(int item)
        {
            int index = IndexOf(item);
            if (index == -1)
                return -1;

            if (freeDelegate != null)
                freeDelegate(items[index]);

            count--;
            System.Array.Copy(items, index + 1, items, index, count - index);
            items[count] = 0;

            isModified = true;
            return index;
        }

        /// <summary>
        /// Returns the stored item itself, not a copy.
        /// </summary>
        public int GetItem(int index)
        {
            if (!checkIndex(index))
                return 0;

            return items[index];
        }

        /// <summary>
        /// Stores the item as is, without copying it or releasing the one it replaces, so items
        /// can be moved between slots (the heap of PriorityQueue does).
        /// </summary>
        public void SetItem(int index, int item)
        {
            if (!checkIndex(index))
                return;

            items[index] = item;
            isModified = true;
        }

        /// <summary>
        /// Shortens (or lengthens within capacity) the live range without releasing anything:
        /// items cut off belong to the caller.
        /// </summary>
        public void SetCount(int count)
        {
            if (count < 0 || count > capacity)
            {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return;
            }

            this.count = count;
            isModified = true;
        }

        public int First()
        {
            if (count == 0)
            {
                RaiseError(ErrorCode.ItemNotFound, "");
                return 0;
            }

            return items[0];
        }

        public int Last()
        {
            if (count == 0)
            {
                RaiseError(ErrorCode.ItemNotFound, "");
                return 0;
            }

            return items[count - 1];
        }

        protected override void shutdown()
        {
            Clear();

            base.shutdown();
        }
    }
}
