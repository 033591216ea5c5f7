using BrivoZo.DSL;

namespace BrivoZo.Exec
{
    /// <summary>
    /// The longs of the running programs: the virtual machine passes a long around as the id of
    /// its slot here (0 reads as 0). Each value belongs to the object that made it, so the values
    /// an object leaves behind are freed with it (FreeLeftover).
    /// </summary>
    public class LongPool
    {
        private readonly Pool<long> bag = new Pool<long>();

        public long this[int id]
        {
            get { return this.bag[id]; }
            set { this.bag[id] = value; }
        }

        public int New(int parentId, long value = 0)
        {
            return this.bag.New(parentId, LiquidClass.Long, value);
        }

        public void Free(int id) { this.bag.Free(id); }

        public void FreeLeftover(int parentId) { this.bag.FreeLeftover(parentId); }
    }
}
