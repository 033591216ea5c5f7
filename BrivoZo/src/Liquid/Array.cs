using BrivoZo.Exec;
using System;
using System.Collections.Generic;

namespace BrivoZo.Liquid
{
    /// <summary>
    /// A fixed-size sequence of slots 0 to capacity - 1. An array made without a capacity is not
    /// dimensioned until ReDim. Bad indices and ranges raise NotDimensioned or BadSubscript and
    /// leave the array unchanged.
    /// </summary>
    public class Array : Collection
    {
        protected int capacity;
        protected bool isDimensioned;

        /// <summary>
        /// The number of slots.
        /// </summary>
        public int Capacity
        {
            get
            {
                return capacity;
            }
        }

        public bool IsDimensioned
        {
            get
            {
                return isDimensioned;
            }
        }

        /// <summary>
        /// Array constructor.
        /// </summary>
        public Array(Sandbox sandbox, int id)
            : base(sandbox, id)
        {
        }

        public override string Inspect()
        {
            return string.Format("Array (Capacity: {0})", capacity);
        }

        /// <summary>
        /// The delegates follow the item class. A null capacity leaves the array undimensioned.
        /// </summary>
        public void Constructor(LiquidClass liquidClass, int? capacity)
        {
            base.Constructor(liquidClass);

            dimension(capacity);
        }

        /// <summary>
        /// The caller supplies the item handling, e.g. the BASIC interpreter's value pool.
        /// </summary>
        public void Constructor(CopyDelegate copyDelegate, CompareDelegate compareDelegate, FreeDelegate freeDelegate, int? capacity)
        {
            base.Constructor(LiquidClass.None);

            this.copyDelegate = copyDelegate;
            this.compareDelegate = compareDelegate;
            this.freeDelegate = freeDelegate;

            dimension(capacity);
        }

        private void dimension(int? capacity)
        {
            this.capacity = 0;
            isDimensioned = false;

            if (capacity == null)
                return;

            if (capacity < 0)
            {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return;
            }

            this.capacity = (int)capacity;
            items = new int[this.capacity];
            isDimensioned = true;
        }

        private void free(int first, int last)
        {
            if (freeDelegate == null)
                return;

            for (int i = first; i <= last; i++)
            {
                if (items[i] != 0)
                    freeDelegate(items[i]);
            }
        }

        private bool checkIndex(int index)
        {
            if (!isDimensioned)
            {
                RaiseError(ErrorCode.NotDimensioned, "");
                return false;
            }

            if (index < 0 || index >= capacity)
            {
                RaiseError(ErrorCode.BadSubscript, "");
                return false;
            }

            return true;
        }

        /// <summary>
        /// start and end are both inclusive: (2, 4) covers slots 2, 3 and 4.
        /// </summary>
        private bool checkRange(int start, int end)
        {
            if (!checkIndex(start) || !checkIndex(end))
                return false;

            if (start > end)
            {
                RaiseError(ErrorCode.BadSubscript, "");
                return false;
            }

            return true;
        }

        /// <summary>
        /// An initializer list longer than the array makes it grow.
        /// </summary>
        public override void InitNext(int item)
        {
            if (initIndex >= capacity)
                ReDimPreserve(initIndex + 1);

            base.InitNext(item);
        }

        /// <summary>
        /// Stores the item itself in the slot, which now owns it, and releases the item it
        /// replaces.
        /// </summary>
        public void Assign(int index, int item)
        {
            if (!checkIndex(index))
                return;

            int old = items[index];
            if (old != 0 && old != item && freeDelegate != null)
                freeDelegate(old);

            items[index] = item;
            isModified = true;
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
        /// Releases the item at index and moves the later items down one slot. The last slot is
        /// left empty (0); the capacity does not change.
        /// </summary>
        public void Delete(int index)
        {
            if (!checkIndex(index))
                return;

            free(index, index);
            System.Array.Copy(items, index + 1, items, index, capacity - index - 1);
            items[capacity - 1] = 0;

            isModified = true;
        }

        /// <summary>
        /// Moves the items from index up one slot and stores the item at index. The last item
        /// falls off the end and is released; the capacity does not change.
        /// </summary>
        public void Insert(int index, int item)
        {
            if (!checkIndex(index))
                return;

            free(capacity - 1, capacity - 1);
            System.Array.Copy(items, index, items, index + 1, capacity - index - 1);
            items[index] = item;

            isModified = true;
        }

        /// <summary>
        /// Releases every item and makes capacity empty slots.
        /// </summary>
        public void ReDim(int capacity)
        {
            if (capacity < 0)
            {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return;
            }

            if (isDimensioned)
                free(0, this.capacity - 1);

            dimension(capacity);
            isModified = true;
        }

        /// <summary>
        /// Keeps the items that still fit and releases the rest. New slots are empty: growing from
        /// 10 to 15 keeps slots 0 to 9 and adds 10 to 14.
        /// </summary>
        public void ReDimPreserve(int capacity)
        {
            if (capacity < 0)
            {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return;
            }

            if (isDimensioned)
                free(capacity, this.capacity - 1);

            System.Array.Resize(ref items, capacity);

            this.capacity = capacity;
            isDimensioned = true;
            isModified = true;
        }

        /// <summary>
        /// Releases every item and leaves the array undimensioned.
        /// </summary>
        public void UnDim()
        {
            if (isDimensioned)
                free(0, capacity - 1);

            items = null;
            capacity = 0;
            isDimensioned = false;
            isModified = true;
        }

        public void Reverse()
        {
            // A dimensioned array of 0 slots has nothing to reverse.
            if (capacity > 0 || !isDimensioned)
                Reverse(0, capacity - 1);
        }

        public void Reverse(int start, int end)
        {
            if (!checkRange(start, end))
                return;

            System.Array.Reverse(items, start, end - start + 1);
            isModified = true;
        }

        public void Shuffle()
        {
            if (capacity > 0 || !isDimensioned)
                Shuffle(0, capacity - 1);
        }

        /// <summary>
        /// Fisher-Yates over the range: every order is equally likely.
        /// </summary>
        public void Shuffle(int start, int end)
        {
            if (!checkRange(start, end))
                return;

            for (int i = end; i > start; i--)
            {
                int j = Program.Random.Range(start, i);
                int tmp = items[i];
                items[i] = items[j];
                items[j] = tmp;
            }

            isModified = true;
        }

        public void Sort()
        {
            if (capacity > 0 || !isDimensioned)
                Sort(0, capacity - 1);
        }

        /// <summary>
        /// Sorts the range in ascending order of compareDelegate.
        /// </summary>
        public void Sort(int start, int end)
        {
            if (!checkRange(start, end))
                return;

            System.Array.Sort(items, start, end - start + 1, Comparer<int>.Create((lhs, rhs) => compareDelegate(lhs, rhs)));
            isModified = true;
        }

        protected override void shutdown()
        {
            UnDim();

            base.shutdown();
        }
    }
}
