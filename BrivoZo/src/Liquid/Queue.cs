using BrivoZo.Exec;
using System;

namespace BrivoZo.Liquid
{
    /// <summary>
    /// A first-in, first-out data structure. Objects are stored and accessed 
    /// in a first-in, first-out fashion.
    /// </summary>
    public class Queue : Collection
    {
        /// <summary>
        /// Circular buffer. head is the front slot, tail is the next slot to write, and both wrap
        /// modulo capacity.
        /// </summary>
        protected int capacity;
        protected int count;
        protected int head;
        protected int tail;

        /// <summary>
        /// The number of the elements contained in the queue.
        /// </summary>
        public int Count
        {
            get
            {
                return count;
            }
        }

        /// <summary>
        /// Indicates whether the queue is empty.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                return (count == 0);
            }
        }


        /// <summary>
        /// Queue constructor.
        /// </summary>
        public Queue(Sandbox sandbox, int id)
            : base(sandbox, id)
        {
        }


        /// <summary>
        /// Returns a string containing the raw data for debugging purpose.
        /// </summary>
        public override string Inspect()
        {
            return string.Format("Queue (Count: {0}, Capacity: {1})", count, capacity);
        }

        public void Constructor(LiquidClass liquidClass)
        {
            base.Constructor(liquidClass);

            capacity = 16;
            count = 0;
            head = 0;
            tail = 0;

            // The array has one slot more than capacity; the wrap arithmetic below uses capacity
            // alone.
            items = new int[capacity + 1];
        }

        private void grow()
        {
            // Capacity grows by half each time: 16, 24, 36.
            capacity = capacity * 3 / 2;

            System.Array.Resize(ref items, capacity + 1);

            // With head at 0 the elements already lie from slot 0 upward, so only tail needs to
            // move to count.
            if (head == 0)
            {
                tail = count;
                return;
            }

            // Otherwise the elements from head to count - 1 are copied so they end at capacity -
            // 1, and head moves to the first of them.
            int dest = capacity, src = count - 1;

            while (src >= head)
            {
                items[--dest] = items[src--];
            }

            head = dest;
        }


        /// <summary>
        /// Calls the registered GC delegate with the reference to each item, 
        /// so that the garbage collector knows which items are referenced by 
        /// other objects.
        /// </summary>
        public override void MarkCollection()
        {
            if (itemLiquidClass > LiquidClass.Primitive)
            {
                for (int i = 0; i < count; i++)
                {
                    sandbox.GarbageCollector.MarkObject(items[(head + i) % capacity]);
                }
            }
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
        /// Enumerates the live items from head, in the order Dequeue returns them.
        /// </summary>
        public override int EnumLoad()
        {
            return (head + enumIndex) % capacity;
        }

        protected override int enumCount => count;


        /// <summary>
        /// Removes all elements from the queue.
        /// </summary>
        public void Clear()
        {
            if (count == 0)
                return;

            if (freeDelegate != null)
            {
                // When head is below tail the live elements are contiguous. Otherwise they run
                // from head to the end and from slot 0 up to tail.
                if (head < tail)
                {
                    for (int i = 0; i < count; i++)
                    {
                        freeDelegate(items[head + i]);
                    }
                }
                else
                {
                    for (int i = 0; i < tail; i++)
                    {
                        freeDelegate(items[i]);
                    }

                    for (int i = head; i < capacity; i++)
                    {
                        freeDelegate(items[i]);
                    }
                }
            }

            // Only the indices are reset; the array keeps its current size.
            count = 0;
            head = 0;
            tail = 0;
        }

        /// <summary>
        /// Removes and returns the next item in the queue.
        /// </summary>
        /// <returns>The next item in the queue.</returns>
        public int Dequeue()
        {
            if (count == 0)
            {
                RaiseError(ErrorCode.ItemNotFound, "");

                return 0;
            }

            int item = items[head];

            // The index wraps: with capacity 16, head 15 advances to 0. The item is returned
            // without a copy, so ownership passes to the caller.
            head = (head + 1) % capacity;
            count--;

            return item;
        }
        
        /// <summary>
        /// Adds the specified item to the queue.
        /// </summary>
        /// <param name="item">The item to enqueue.</param>
        public void Enqueue(int item)
        {
            // Item 0 is stored as is. Any other item is stored as a copy owned by this queue.
            if (copyDelegate != null && item != 0)
                item = copyDelegate(thisId, item);

            items[tail] = item;
            tail = (tail + 1) % capacity;

            count++;

            // tail meeting head after a write means every slot is filled, so the buffer grows at
            // once to give the next Enqueue room.
            if (tail == head)
            {
                grow();
            }
        }

        /// <summary>
        /// Returns the next item in the queue without removing it.
        /// </summary>
        /// <returns>The next item in the queue without removing it.</returns>
        public int Peek()
        {
            if (count == 0)
            {
                RaiseError(ErrorCode.ItemNotFound, "");

                return 0;
            }

            int item = items[head];

            // Peek hands out a copy when copyDelegate is set, while Dequeue returns the stored
            // item itself.
            if (copyDelegate != null && item != 0)
                item = copyDelegate(thisId, item);

            return item;
        }

        protected override void shutdown()
        {
            // Live elements are released through Clear before the base teardown.
            Clear();

            base.shutdown();
        }
    }
}
