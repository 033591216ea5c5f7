using BrivoZo.DSL;

namespace BrivoZo.Exec
{
    /// <summary>
    /// The doubles of the running programs, kept like LongPool: a double travels as the id of its
    /// slot here (0 reads as 0.0) and belongs to the object that made it.
    /// </summary>
    public class DoublePool
    {
        private readonly Pool<double> bag = new Pool<double>();

        public double this[int id]
        {
            get { return this.bag[id]; }
            set { this.bag[id] = value; }
        }

        public int New(int parentId, double value = 0)
        {
            return this.bag.New(parentId, LiquidClass.Double, value);
        }

        public void Free(int id) { this.bag.Free(id); }

        public void FreeLeftover(int parentId) { this.bag.FreeLeftover(parentId); }
    }
}
