using BrivoZo.Exec;
using System;

namespace BrivoZo.Liquid
{
    /// <summary>
    /// The base of every collection. Each item is an int slot holding a value, a pool handle
    /// (long, double, string) or an object id, as itemLiquidClass says. The copy, compare and
    /// free delegates follow the item class, so a collection owns copies of its pooled values
    /// and holds counted references to its objects.
    /// </summary>
    public class Collection : Object
    {
        protected int[] items;
        protected LiquidClass itemLiquidClass;
        protected CopyDelegate copyDelegate;
        protected CompareDelegate compareDelegate;
        protected FreeDelegate freeDelegate;

        /// <summary>
        /// The enumerator's position: -1 before the first EnumNext.
        /// </summary>
        protected int enumIndex;
        protected bool isModified;

        /// <summary>
        /// The slot the next element of an initializer list is written to.
        /// </summary>
        protected int initIndex;

        /// <summary>
        /// The item slots. The virtual machine reads and writes them directly.
        /// </summary>
        public int[] Items
        {
            get
            {
                return items;
            }
        }

        public LiquidClass ItemLiquidClass
        {
            get
            {
                return itemLiquidClass;
            }
        }

        /// <summary>
        /// True when the collection changed since EnumInit.
        /// </summary>
        public bool IsModified
        {
            get
            {
                return isModified;
            }
        }

        /// <summary>
        /// Collection constructor.
        /// </summary>
        public Collection(Sandbox sandbox, int id)
            : base(sandbox, id)
        {
        }

        public override string Inspect()
        {
            return "Collection";
        }

        /// <summary>
        /// Sets the item class and the delegates that go with it. The slots are left to the
        /// subclass.
        /// </summary>
        public void Constructor(LiquidClass liquidClass)
        {
            Constructor();

            itemLiquidClass = liquidClass;
            items = null;
            enumIndex = -1;
            isModified = false;
            initIndex = 0;

            switch (liquidClass)
            {
                case LiquidClass.Long:
                    copyDelegate = (parentId, id) => sandbox.NewLong(parentId, sandbox.GetLong(id));
                    compareDelegate = (lhs, rhs) => sandbox.GetLong(lhs).CompareTo(sandbox.GetLong(rhs));
                    freeDelegate = id => { if (id != 0) sandbox.FreeLong(id); };
                    break;
                case LiquidClass.Double:
                    copyDelegate = (parentId, id) => sandbox.NewDouble(parentId, sandbox.GetDouble(id));
                    compareDelegate = (lhs, rhs) => sandbox.GetDouble(lhs).CompareTo(sandbox.GetDouble(rhs));
                    freeDelegate = id => { if (id != 0) sandbox.FreeDouble(id); };
                    break;
                case LiquidClass.String:
                case LiquidClass.Path:
                    copyDelegate = (parentId, id) => sandbox.NewString(parentId, sandbox.GetString(id));
                    compareDelegate = (lhs, rhs) => string.CompareOrdinal(sandbox.GetString(lhs), sandbox.GetString(rhs));
                    freeDelegate = id => { if (id != 0) sandbox.FreeString(id); };
                    break;
                case LiquidClass.Float:
                    compareDelegate = (lhs, rhs) => Util.Int2Float(lhs).CompareTo(Util.Int2Float(rhs));
                    break;
                default:
                    if (liquidClass > LiquidClass.None)
                    {
                        // Objects are shared: a copy is one more reference to the same id, and
                        // freeing drops one. The object's own Compare orders them; 0 sorts first.
                        copyDelegate = (parentId, id) => sandbox.ObjectPool.Copy(id);
                        compareDelegate = (lhs, rhs) => lhs == 0 ? (rhs == 0 ? 0 : -1) : sandbox.ObjectPool[lhs].VCompare(rhs);
                        freeDelegate = id => sandbox.ObjectPool.Free(id);
                    }
                    else
                    {
                        compareDelegate = compare;
                    }
                    break;
            }
        }

        /// <summary>
        /// Marks every object the slots refer to. Value items hold no references.
        /// </summary>
        public virtual void MarkCollection()
        {
            if (items != null && itemLiquidClass > LiquidClass.None)
            {
                for (int i = 0; i < items.Length; i++)
                {
                    sandbox.GarbageCollector.MarkObject(items[i]);
                }
            }
        }

        /// <summary>
        /// Adds one element of an initializer list: { a, b, c } fills slots 0, 1 and 2 with copies.
        /// </summary>
        public virtual void InitNext(int item)
        {
            if (items == null || initIndex >= items.Length)
            {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return;
            }

            if (copyDelegate != null && item != 0)
                item = copyDelegate(thisId, item);

            // The slot was empty, so nothing is freed.
            items[initIndex++] = item;
            isModified = true;
        }

        /// <summary>
        /// Ends an initializer list of count elements, so a later list starts again at slot 0.
        /// </summary>
        public virtual void InitStop(int count)
        {
            initIndex = 0;
        }

        /// <summary>
        /// Resets the enumerator before the first slot and clears isModified.
        /// </summary>
        public virtual void EnumInit()
        {
            enumIndex = -1;
            isModified = false;
        }

        /// <summary>
        /// Returns the slot index of the current element.
        /// </summary>
        public virtual int EnumLoad()
        {
            return enumIndex;
        }

        /// <summary>
        /// The slots enumerated: all of them, or the live ones where a collection counts them.
        /// </summary>
        protected virtual int enumCount => items == null ? 0 : items.Length;

        /// <summary>
        /// Moves to the next slot. Returns false past the last one.
        /// </summary>
        public virtual bool EnumNext()
        {
            if (enumIndex >= enumCount - 1)
                return false;

            enumIndex++;
            return true;
        }

        protected override void shutdown()
        {
            items = null;

            base.shutdown();
        }
    }
}
