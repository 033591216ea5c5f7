using BrivoZo.Exec;
using System;

namespace BrivoZo.Liquid
{
    /// <summary>
    /// A last-in, first-out data structure. Objects are stored and accessed 
    /// in a last-in, first-out fashion.
    /// </summary>
    public class Stack : Collection
    {
        /// <summary>
        /// items[0] to items[count - 1] are live, with the top at count - 1.
        /// </summary>
        protected int capacity;
        protected int count;

        /// <summary>
        /// The number of the elements contained in the stack.
        /// </summary>
        public int Count
        {
            get
            {
                return count;
            }
        }

        /// <summary>
        /// Indicates whether the stack is empty.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                return (count == 0);
            }
        }

        /// <summary>
        /// Stack constructor.
        /// </summary>
        public Stack(Sandbox sandbox, int id)
            : base(sandbox, id)
        {
        }


        /// <summary>
        /// Returns a string containing the raw data for debugging purpose.
        /// </summary>
        public override string Inspect()
        {
            return string.Format("Stack (Count: {0}, Capacity: {1})", count, capacity);
        }

        public void Constructor(LiquidClass liquidClass)
        {
            base.Constructor(liquidClass);

            capacity = 16;
            count = 0;

            items = new int[capacity + 1];
        }

        private void grow()
        {
            // Capacity grows by half each time: 16, 24, 36.
            capacity = (capacity * 3) / 2;

            System.Array.Resize(ref items, capacity + 1);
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
                    sandbox.GarbageCollector.MarkObject(items[i]);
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
            Push(item);
        }

        /// <summary>
        /// Enumerates the live items top first, in the order Pop returns them.
        /// </summary>
        public override int EnumLoad()
        {
            return count - 1 - enumIndex;
        }

        protected override int enumCount => count;


        /// <summary>
        /// Removes all elements from the stack.
        /// </summary>
        public void Clear()
        {
            if (count == 0)
                return;

            // Only the first count slots hold live items, so only those are released.
            if (freeDelegate != null)
            {
                for (int i = 0; i < count; i++)
                {
                    freeDelegate(items[i]);
                }
            }

            count = 0;
        }

        /// <summary>
        /// Returns the last item in the stack without removing it.
        /// </summary>
        /// <returns>The last item in the stack without removing it.</returns>
        public int Peek()
        {
            if (count == 0)
            {
                RaiseError(ErrorCode.ItemNotFound, "");

                return 0;
            }

            int item = items[count - 1];

            // Peek hands out a copy when copyDelegate is set, while Pop returns the stored item
            // itself.
            if (copyDelegate != null && item != 0)
                item = copyDelegate(thisId, item);

            return item;
        }

        /// <summary>
        /// Removes and returns the next item in the stack.
        /// </summary>
        /// <returns>The last item in the stack.</returns>
        public int Pop()
        {
            if (count == 0)
            {
                RaiseError(ErrorCode.ItemNotFound, "");

                return 0;
            }

            // The item leaves without being freed or copied, so ownership moves to the caller.
            return items[--count];
        }

        /// <summary>
        /// Adds the specified item to the stack.
        /// </summary>
        /// <param name="item">The item to push.</param>
        public void Push(int item)
        {
            // Growing before the write keeps index count inside the array.
            if (count == capacity)
                grow();

            // Item 0 is stored as is. Any other item is stored as a copy owned by this stack.
            if (copyDelegate != null && item != 0)
                item = copyDelegate(thisId, item);

            items[count++] = item;
        }

        protected override void shutdown()
        {
            Clear();
            
            base.shutdown();
        }
    }
}
