using BrivoZo.DSL;

namespace BrivoZo.Exec
{
    /// <summary>
    /// The strings of the running programs, kept like LongPool: a string travels as the id of its
    /// slot here, and id 0 (a null string) reads as "".
    /// </summary>
    public class StringPool
    {
        private readonly Pool<string> bag = new Pool<string>();

        public string this[int id]
        {
            get { return this.bag[id] ?? ""; }
            set { this.bag[id] = value; }
        }

        public int New(int parentId, string value = "")
        {
            return this.bag.New(parentId, LiquidClass.String, value ?? "");
        }

        /// <summary>
        /// A new slot with the same text, owned by parentId.
        /// </summary>
        public int Copy(int parentId, int id)
        {
            return New(parentId, this[id]);
        }

        /// <summary>
        /// Appends text to the string at id, in place.
        /// </summary>
        public void Add(int id, string text)
        {
            this.bag[id] = this[id] + text;
        }

        public void SetParent(int id, int parentId) { this.bag.SetParent(id, parentId); }

        public void Free(int id) { this.bag.Free(id); }

        public void FreeLeftover(int parentId) { this.bag.FreeLeftover(parentId); }
    }
}
