using System;
using BrivoZo.Liquid;

namespace BrivoZo.Exec
{
    public partial class StandardLibrary
    {
        /// <summary>
        /// The receiver or one argument of a TileSet, TileMap or TextMap routine: its stack value,
        /// read as the routine's signature says (an object, a colour, a bool, a long...).
        /// </summary>
        private class MapArgument
        {
            public readonly NativeCall Call;
            public readonly int Value;

            public MapArgument(NativeCall call, int value)
            {
                Call = call;
                Value = value;
            }

            public bool Bool => Value != 0;
            public long Long => Call.Sandbox.LongPool[Value];
            public double Double => Call.Sandbox.DoublePool[Value];

            public static explicit operator uint(MapArgument d) => (uint)d.Value;
            public static explicit operator Image(MapArgument d) => d.Call.Sandbox.ObjectPool[d.Value] as Image;
            public static explicit operator TileSet(MapArgument d) => d.Call.Sandbox.ObjectPool[d.Value] as TileSet;
            public static explicit operator TileMap(MapArgument d) => d.Call.Sandbox.ObjectPool[d.Value] as TileMap;
            public static explicit operator TextMap(MapArgument d) => d.Call.Sandbox.ObjectPool[d.Value] as TextMap;
        }

        private delegate object MapMethod(MapArgument _this, MapArgument[] arguments);
        private delegate object MapFunction(MapArgument[] arguments);

        private static int Int32Value(MapArgument argument) => argument.Value;
        private static string StringValue(MapArgument argument) => argument.Call.Sandbox.StringPool[argument.Value];
        private static long Int64Wrap(int value) => value;

        /// <summary>
        /// How many parameters a signature such as "(int,string)" has.
        /// </summary>
        private static int arguments(string parameters) => (parameters.Length > 2) ? parameters.Split(',').Length : 0;

        /// <summary>
        /// The routine's arguments, one for each parameter of its signature.
        /// </summary>
        private static MapArgument[] mapArguments(NativeCall call, int count)
        {
            var arguments = new MapArgument[count];
            for (int i = 0; i < count; i++)
            {
                arguments[i] = new MapArgument(call, call.Int(i));
            }
            return arguments;
        }

        /// <summary>
        /// A routine with a result may leave its process waiting (TextMap input): it runs again
        /// then, and gives its result only once the process runs.
        /// </summary>
        private void addMethod(LiquidClass liquidClass, string name, string parameters, LiquidClass returnClass, LiquidClass returnSubclass, MapMethod method)
        {
            int count = arguments(parameters);
            Func<NativeCall, object> body = call =>
            {
                caller = call.Process;
                return method(new MapArgument(call, call.ThisId), mapArguments(call, count));
            };
            addMethod(liquidClass, name, parameters, returnClass, returnSubclass, native(returnClass, body));
        }

        private void addFunction(LiquidClass liquidClass, string name, string parameters, LiquidClass returnClass, LiquidClass returnSubclass, MapFunction function)
        {
            int count = arguments(parameters);
            addFunction(liquidClass, name, parameters, returnClass, returnSubclass, native(returnClass, call =>
            {
                caller = call.Process;
                return function(mapArguments(call, count));
            }));
        }

        /// <summary>
        /// The line typed at the text map's cursor: the first call starts the input and leaves the
        /// process waiting; the call after Return gives the text.
        /// </summary>
        private static string InputLine(TextMap textMap) => textMap.InputLine() ? null : textMap.InputBuffer;

        private static double InputNumber(TextMap textMap) => textMap.InputNumber() ? 0 : Util.Double(textMap.InputBuffer);
    }
}
