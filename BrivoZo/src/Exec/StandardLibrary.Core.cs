using System.Collections.Generic;
using System.Reflection;

namespace BrivoZo.Exec
{
    /// <summary>
    /// The runtime library: each native method and function is registered under the tag the
    /// compiler writes for it, "Class|ret:Name(params)" (Console|:Print(string),
    /// String|int:Length()), and a program's stubs are bound through those tags as it loads.
    /// </summary>
    public partial class StandardLibrary
    {
        private readonly Sandbox sandbox;
        private readonly Dictionary<string, FunctionDelegate> functions = new Dictionary<string, FunctionDelegate>();

        public StandardLibrary(Sandbox sandbox)
        {
            this.sandbox = sandbox;

            // Each class's binder (bindObject, bindProcess...) runs in LiquidClass order, which
            // lists every base before the classes that extend it; then the global functions.
            for (var liquidClass = LiquidClass.Object; liquidClass <= LiquidClass.Last; liquidClass++)
            {
                bind("bind" + sandbox.ClassPool.GetTag(liquidClass));
            }
            bind("bindAPI");
        }

        private void bind(string binder)
        {
            GetType().GetMethod(binder, BindingFlags.Instance | BindingFlags.NonPublic)?.Invoke(this, null);
        }

        /// <summary>
        /// The native routine registered under tag; a class that does not register it itself
        /// gets its nearest base's. Null if there is none.
        /// </summary>
        public FunctionDelegate GetFunctionDelegate(string tag)
        {
            FunctionDelegate function;
            int bar = tag.IndexOf('|');
            LiquidClass liquidClass = (bar > 0) ? sandbox.ClassPool.Find(tag.Substring(0, bar)) : LiquidClass.None;
            string member = tag.Substring(bar + 1);

            while (!functions.TryGetValue(tag, out function) && sandbox.ClassPool[liquidClass] != null &&
                   (liquidClass = sandbox.ClassPool[liquidClass].BaseLiquidClass) > LiquidClass.None)
            {
                tag = sandbox.ClassPool.GetTag(liquidClass) + "|" + member;
            }
            return function;
        }

        private string getTag(LiquidClass liquidClass, string name, string parameters, LiquidClass returnClass, LiquidClass returnSubclass)
        {
            string returnTag = sandbox.ClassPool.GetTag(returnClass);
            if (returnSubclass != LiquidClass.None)
            {
                returnTag += "<" + sandbox.ClassPool.GetTag(returnSubclass) + ">";
            }
            return sandbox.ClassPool.GetTag(liquidClass) + "|" + returnTag + ":" + name + parameters;
        }

        private void addMethod(LiquidClass liquidClass, string name, string parameters, LiquidClass returnClass, LiquidClass returnSubclass, FunctionDelegate function)
        {
            functions[getTag(liquidClass, name, parameters, returnClass, returnSubclass)] = function;
        }

        /// <summary>
        /// Also gives the class, and those below it, the method's virtual slot.
        /// </summary>
        private void addVirtualMethod(LiquidClass liquidClass, string name, string parameters, LiquidClass returnClass, LiquidClass returnSubclass, FunctionDelegate function)
        {
            string tag = getTag(liquidClass, name, parameters, returnClass, returnSubclass);
            functions[tag] = function;
            sandbox.ClassPool.AddVirtualMethod(liquidClass, name, parameters, new LiquidType(returnClass, returnSubclass), tag, function);
        }

        private void addFunction(LiquidClass liquidClass, string name, string parameters, LiquidClass returnClass, LiquidClass returnSubclass, FunctionDelegate function)
        {
            functions[getTag(liquidClass, name, parameters, returnClass, returnSubclass)] = function;
        }
    }
}
