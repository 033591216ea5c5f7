using System;

namespace BrivoZo.Exec
{
    /// <summary>
    /// A native routine's arguments and result in the virtual machine's convention. The caller
    /// pushes the arguments last to first, so argument 0 stands on top of the stack and argument
    /// i at stack[sp - i], and pops and frees them after the call; the object is in a0. The routine
    /// pushes its result, which the caller pops: ints, bools and colours as they are, floats as
    /// their bits, longs, doubles and strings as LongPool, DoublePool and StringPool ids, objects
    /// as ObjectPool ids.
    /// </summary>
    public class NativeCall
    {
        public readonly Sandbox Sandbox;
        public readonly Liquid.Process Process;
        public readonly int ThisId;

        private readonly int[] stack;
        private readonly int sp;

        public NativeCall(Sandbox sandbox, Liquid.Process process, int thisId, int[] stack, int sp)
        {
            Sandbox = sandbox;
            Process = process;
            ThisId = thisId;
            this.stack = stack;
            this.sp = sp;
        }

        public Liquid.Object This => Sandbox.ObjectPool[ThisId];

        public int Int(int i) => stack[sp - i];
        public bool Bool(int i) => Int(i) != 0;
        public uint Color(int i) => (uint)Int(i);
        public float Float(int i) => Util.Int2Float(Int(i));
        public long Long(int i) => Sandbox.LongPool[Int(i)];
        public double Double(int i) => Sandbox.DoublePool[Int(i)];
        public string String(int i) => Sandbox.StringPool[Int(i)];
        public Liquid.Object Object(int i) => Sandbox.ObjectPool[Int(i)];

        /// <summary>
        /// The stack value of a result of the class. Longs, doubles and strings go into their
        /// pools for the process; an object is handed on as a new reference, and an int stands
        /// for the id of an object the routine made itself.
        /// </summary>
        public int Result(LiquidClass liquidClass, object value)
        {
            switch (liquidClass)
            {
                case LiquidClass.Float:
                    return Util.Float2Int(Convert.ToSingle(value));
                case LiquidClass.Long:
                    return Sandbox.LongPool.New(Process.ThisId, Convert.ToInt64(value));
                case LiquidClass.Double:
                    return Sandbox.DoublePool.New(Process.ThisId, Convert.ToDouble(value));
                case LiquidClass.String:
                case LiquidClass.Path:
                    return Sandbox.StringPool.New(Process.ThisId, (string)value ?? "");
                case LiquidClass.Bool:
                case LiquidClass.Byte:
                case LiquidClass.Short:
                case LiquidClass.Int:
                case LiquidClass.Char:
                case LiquidClass.Color:
                    return value is bool b ? (b ? 1 : 0) : value is uint u ? (int)u : Convert.ToInt32(value);
                default:
                    return value is Liquid.Object o ? Sandbox.ObjectPool.Copy(o.ThisId) : value is int id ? id : 0;
            }
        }
    }

    public partial class StandardLibrary
    {
        /// <summary>
        /// A routine with no result on the object of class T.
        /// </summary>
        private static FunctionDelegate call<T>(Action<T, NativeCall> body) where T : Liquid.Object
        {
            return native(LiquidClass.None, c => { body((T)c.This, c); return null; });
        }

        /// <summary>
        /// A routine giving the result of a body on the object of class T.
        /// </summary>
        private static FunctionDelegate get<T>(LiquidClass returnClass, Func<T, NativeCall, object> body) where T : Liquid.Object
        {
            return native(returnClass, c => body((T)c.This, c));
        }

        /// <summary>
        /// A native routine from a body that reads its arguments through a NativeCall and returns
        /// its result (anything for a routine without one). While the body leaves the process
        /// waiting, the virtual machine calls it again with the same arguments, so the result is
        /// pushed only once the process runs.
        /// </summary>
        private static FunctionDelegate native(LiquidClass returnClass, Func<NativeCall, object> body)
        {
            return (Sandbox sandbox, Liquid.Process process, LiquidClass liquidClass, int a0, int[] stack, ref int sp) =>
            {
                var call = new NativeCall(sandbox, process, a0, stack, sp);
                object result = body(call);
                if (returnClass != LiquidClass.None && process.IsRunning)
                {
                    stack[++sp] = call.Result(returnClass, result);
                }
            };
        }
    }
}
