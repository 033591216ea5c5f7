using BrivoZo.Exec;
using System;
using System.Collections.Generic;

namespace BrivoZo.Liquid
{
    /// <summary>
    /// Items stored under string keys. Each key maps to the slot of its item, which the virtual
    /// machine reads and writes through Index.
    /// </summary>
    public class HashTable : Collection
    {
        /// <summary>
        /// items[0] to items[count - 1] are live; keys maps each key to its slot.
        /// </summary>
        protected Dictionary<string, int> keys;
        protected int count;

        /// <summary>
        /// HashTable constructor.
        /// </summary>
        public HashTable(Sandbox sandbox, int id)
            : base(sandbox, id)
        {
        }

        public override string Inspect()
        {
            return string.Format("HashTable (Count: {0})", count);
        }

        public void Constructor(LiquidClass liquidClass)
        {
            base.Constructor(liquidClass);

            keys = new Dictionary<string, int>();
            count = 0;

            items = new int[16];
        }

        /// <summary>
        /// An initializer list gives items without keys, so it is refused.
        /// </summary>
        public override void InitNext(int item)
        {
            RaiseError(ErrorCode.NotInitializable, "");
        }

        protected override int enumCount => count;

        /// <summary>
        /// Returns the slot of the key's item, or -1 when the key is absent.
        /// </summary>
        public int Index(string key)
        {
            int index;

            if (keys.TryGetValue(key, out index))
                return index;

            return -1;
        }

        protected override void shutdown()
        {
            if (freeDelegate != null)
            {
                for (int i = 0; i < count; i++)
                {
                    freeDelegate(items[i]);
                }
            }

            keys = null;
            count = 0;

            base.shutdown();
        }
    }
}
