using BrivoZo.Exec;
using System;

namespace BrivoZo.Liquid
{
    /// <summary>
    /// A fixed number of bits, one Bool slot each (0 or 1), all clear at the start.
    /// </summary>
    public class BitArray : Collection
    {
        /// <summary>
        /// BitArray constructor.
        /// </summary>
        public BitArray(Sandbox sandbox, int id)
            : base(sandbox, id)
        {
        }

        public override string Inspect()
        {
            return string.Format("BitArray (Capacity: {0})", items == null ? 0 : items.Length);
        }

        public void Constructor(int capacity)
        {
            base.Constructor(LiquidClass.Bool);

            if (capacity < 0)
            {
                RaiseError(ErrorCode.IllegalQuantity, "");
                capacity = 0;
            }

            items = new int[capacity];
        }
    }
}
