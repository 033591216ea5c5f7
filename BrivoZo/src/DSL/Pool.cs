using System.Collections.Generic;

namespace BrivoZo.DSL
{
    /// <summary>
    /// Items kept under integer ids from 1 up; id 0 is never handed out and means "none". Each
    /// live slot also records its parent id, its class and a reference count that starts at 1.
    /// Freed ids are reused oldest first and read back as default(T) with class Null. The cursor
    /// walk (Head, Next, Prev, Tail) visits live ids only, in id order, and ends at 0.
    /// </summary>
    public class Pool<T>
    {
        private T[] items = new T[256];
        private int[] parents = new int[256];
        private LiquidClass[] classes = new LiquidClass[256];
        private int[] references = new int[256];
        private bool[] used = new bool[256];
        private readonly Queue<int> freeIds = new Queue<int>();
        private int top = 1;
        private int count;
        private int cursor;

        public int Count
        {
            get
            {
                return count;
            }
        }

        /// <summary>
        /// Ids run from 0 to Capacity - 1; the pool grows when it is full.
        /// </summary>
        public int Capacity
        {
            get
            {
                return items.Length;
            }
        }

        public int Cursor
        {
            get
            {
                return cursor;
            }
        }

        public T this[int id]
        {
            get
            {
                return isLive(id) ? items[id] : default(T);
            }
            set
            {
                if (isLive(id)) items[id] = value;
            }
        }

        private bool isLive(int id)
        {
            return id > 0 && id < items.Length && used[id];
        }

        public int New(int parentId, LiquidClass liquidClass, T item)
        {
            int id;
            if (freeIds.Count != 0)
            {
                id = freeIds.Dequeue();
            }
            else
            {
                if (top == items.Length)
                {
                    int size = items.Length * 2;
                    System.Array.Resize(ref items, size);
                    System.Array.Resize(ref parents, size);
                    System.Array.Resize(ref classes, size);
                    System.Array.Resize(ref references, size);
                    System.Array.Resize(ref used, size);
                }
                id = top++;
            }

            items[id] = item;
            parents[id] = parentId;
            classes[id] = liquidClass;
            references[id] = 1;
            used[id] = true;
            count++;
            return id;
        }

        /// <summary>
        /// Freeing id 0 or an id that is not live does nothing, so an id is never queued twice.
        /// </summary>
        public void Free(int id)
        {
            if (!isLive(id)) return;

            items[id] = default(T);
            parents[id] = 0;
            classes[id] = LiquidClass.Null;
            references[id] = 0;
            used[id] = false;
            count--;
            freeIds.Enqueue(id);
        }

        public int GetParent(int id)
        {
            return isLive(id) ? parents[id] : 0;
        }

        public void SetParent(int id, int parentId)
        {
            if (isLive(id)) parents[id] = parentId;
        }

        public LiquidClass GetLiquidClass(int id)
        {
            return isLive(id) ? classes[id] : LiquidClass.Null;
        }

        public int GetReferenceCount(int id)
        {
            return isLive(id) ? references[id] : 0;
        }

        public void IncReferenceCount(int id)
        {
            if (isLive(id)) references[id]++;
        }

        /// <summary>
        /// Returns true while references remain after this one is dropped.
        /// </summary>
        public bool DecReferenceCount(int id)
        {
            if (!isLive(id)) return false;

            references[id]--;
            return references[id] > 0;
        }

        public int Head()
        {
            cursor = 0;
            return Next();
        }

        public int Next()
        {
            do
            {
                cursor++;
            }
            while (cursor < top && !used[cursor]);

            if (cursor >= top) cursor = 0;
            return cursor;
        }

        public int Prev()
        {
            do
            {
                cursor--;
            }
            while (cursor > 0 && !used[cursor]);

            if (cursor < 0) cursor = 0;
            return cursor;
        }

        public int Tail()
        {
            cursor = top;
            return Prev();
        }

        public T Read()
        {
            return this[cursor];
        }

        /// <summary>
        /// The live ids whose parent is parentId.
        /// </summary>
        public List<int> GetLeftover(int parentId)
        {
            var leftover = new List<int>();
            for (int id = 1; id < top; id++)
            {
                if (used[id] && parents[id] == parentId) leftover.Add(id);
            }
            return leftover;
        }

        public void FreeLeftover(int parentId)
        {
            foreach (int id in GetLeftover(parentId))
            {
                Free(id);
            }
        }
    }
}
