using BrivoZo.Exec;
using System;

namespace BrivoZo.Liquid
{
    /// <summary>
    /// A priority-ordered data structure. Each element contains an item with a 
    /// key value representing its priority.
    /// </summary>
    public class PriorityQueue : Collection
    {
        /// <summary>
        /// Binary heap stored in the list. Index 0 is the top; the children of i are at 2i + 1 and
        /// 2i + 2, and its parent is at (i - 1) / 2.
        /// </summary>
        protected List list;

        /// <summary>
        /// The number of the elements contained in the queue.
        /// </summary>
        public int Count
        {
            get
            {
                return list.Count;
            }
        }

        /// <summary>
        /// Indicates whether the queue is empty.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                return list.Count == 0;
            }
        }


        /// <summary>
        /// PriorityQueue constructor.
        /// </summary>
        public PriorityQueue(Sandbox sandbox, int id)
            : base(sandbox, id)
        {
        }


        /// <summary>
        /// Returns a string containing the raw data for debugging purpose.
        /// </summary>
        public override string Inspect()
        {
            return string.Format("PriorityQueue (Count: {0}, Capacity: {1})", 
                list.Count, list.Capacity);
        }

        public void Constructor(LiquidClass liquidClass)
        {
            base.Constructor(liquidClass);

            list = sandbox.ObjectFactory.NewList(liquidClass, thisId);
        }

        /// <summary>
        /// Moves the item toward the root while compareDelegate ranks it above its parent. Items
        /// that compare greater therefore come out first.
        /// </summary>
        private void bubbleUp(int index)
        {
            int item = list.GetItem(index);
            // Integer division truncates toward zero, so index 5 has parent 2, index 2 has parent
            // 0, and index 0 maps to 0. The loop's index > 0 test stops at the root.
            int parentIndex = (index - 1) / 2;
            int parentItem = list.GetItem(parentIndex);
            int result = compareDelegate(item, parentItem);

            while ((index > 0) && (result > 0))
            {
                // Parents are shifted down into the hole, and the item itself is written only
                // once, after the loop.
                list.SetItem(index, parentItem);
                index = parentIndex;
                parentIndex = (index - 1) / 2;
                parentItem = list.GetItem(parentIndex);
                result = compareDelegate(item, parentItem);
            }

            list.SetItem(index, item);
        }

        /// <summary>
        /// The hole at the root is driven down to a leaf, always toward the greater child, without
        /// comparing against the item. The item is placed there and bubbled back up.
        /// </summary>
        private void trickleDown()
        {
            int holeIndex = 0;
            int item = list.GetItem(0);
            int last = list.Count - 1;
            int childIndex = holeIndex * 2 + 1;

            while (childIndex <= last)
            {
                // The right child is taken when the left compares lower, so the greater child
                // fills the hole.
                if (childIndex + 1 <= last && compareDelegate(list.GetItem(childIndex), list.GetItem(childIndex + 1)) < 0)
                {
                    childIndex++;
                }

                list.SetItem(holeIndex, list.GetItem(childIndex));
                holeIndex = childIndex;
                childIndex = holeIndex * 2 + 1;
            }

            list.SetItem(holeIndex, item);

            bubbleUp(holeIndex);
        }


        /// <summary>
        /// Calls the registered GC delegate with the reference to each item, 
        /// so that the garbage collector knows which items are referenced by 
        /// other objects.
        /// </summary>
        public override void MarkCollection()
        {
            if (itemLiquidClass > LiquidClass.Primitive)
                list.MarkCollection();
        }

        /// <summary>
        /// Called by object factory to initialize the iterator. The current 
        /// value is used to initialize the state.
        /// </summary>
        /// <param name="item">An item to initialize the iterator with.</param>
        public override void InitNext(int item)
        {
            Enqueue(item);
        }


        /// <summary>
        /// Removes all elements from the queue.
        /// </summary>
        public void Clear()
        {
            list.Clear();
            list.SetCount(0);
        }

        /// <summary>
        /// Removes and returns the next item in priority list.
        /// </summary>
        /// <returns>The next item in priority list.</returns>
        public int Dequeue()
        {
            int end = list.Count;

            // On an empty queue, ItemNotFound is raised and 0 is returned.
            if (end == 0)
            {
                RaiseError(ErrorCode.ItemNotFound, "");
                return 0;
            }

            int item = list.GetItem(0);

            // One or two elements need no sifting. With two, the remaining one simply becomes the
            // top.
            if (end == 1)
            {
                list.SetCount(0);
                return item;
            }

            if (end == 2)
            {
                list.SetItem(0, list.GetItem(1));
                list.SetCount(1);
                return item;
            }

            // The last element fills the root, the count shrinks, and trickleDown then restores
            // the heap order.
            list.SetItem(0, list.Last());
            list.SetCount(end - 1);

            trickleDown();

            return item;
        }

        /// <summary>
        /// Inserts the specified item into the priority queue.
        /// </summary>
        /// <param name="item">The item to enqueue.</param>
        public void Enqueue(int item)
        {
            // Item 0 is stored as is. Any other item is stored as a copy owned by this queue.
            if (copyDelegate != null && item != 0)
                item = copyDelegate(thisId, item);

            list.Add(item);

            bubbleUp(list.Count - 1);
        }

        /// <summary>
        /// Returns the next item in priority queue.
        /// </summary>
        /// <returns>The next item in priority queue.</returns>
        public int Peek()
        {
            if (list.Count == 0)
            {
                RaiseError(ErrorCode.ItemNotFound, "");
                return 0;
            }

            int item = list.First();

            // Peek hands out a copy when copyDelegate is set, while Dequeue returns the stored
            // item itself.
            if (copyDelegate != null && item != 0)
                item = copyDelegate(thisId, item);

            return item;
        }

        protected override void shutdown()
        {
            // The backing list goes back to the object pool and must not be used afterwards.
            sandbox.ObjectPool.Free(list);
            list = null;

            base.shutdown();
        }
    }
}
