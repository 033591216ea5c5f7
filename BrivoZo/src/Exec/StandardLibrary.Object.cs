namespace BrivoZo.Exec
{
    public partial class StandardLibrary
    {
        #region Object

        /// <summary>
        /// Every program class chains its Constructor() and Shutdown() to its base's through the
        /// virtual slots Object gives the classes below it.
        /// </summary>
        private void bindObject()
        {
            var liquidClass = LiquidClass.Object;

            addVirtualMethod(liquidClass, "Constructor", "()", LiquidClass.None, LiquidClass.None, objectConstructor = constructor);
            // The native teardown of the object's runtime class.
            addVirtualMethod(liquidClass, "Shutdown", "()", LiquidClass.None, LiquidClass.None, native(LiquidClass.None, call => { call.This.VShutdown(LiquidClass.Object); return null; }));
        }

        /// <summary>
        /// A collection's Constructor() (new int[] { … }, new List<string>()) takes its item class
        /// from the Subclass the VM was given before New.
        /// </summary>
        private void bindCollection()
        {
            addMethod<Liquid.Array>(LiquidClass.Array, "Constructor", "()", (o, call) => o.Constructor(call.Process.PCB.SC, null));
            addMethod<Liquid.List>(LiquidClass.List, "Constructor", "()", (o, call) => o.Constructor(call.Process.PCB.SC));
            addMethod<Liquid.HashSet>(LiquidClass.HashSet, "Constructor", "()", (o, call) => o.Constructor(call.Process.PCB.SC));
            addMethod<Liquid.Stack>(LiquidClass.Stack, "Constructor", "()", (o, call) => o.Constructor(call.Process.PCB.SC));
            addMethod<Liquid.Queue>(LiquidClass.Queue, "Constructor", "()", (o, call) => o.Constructor(call.Process.PCB.SC));
            addMethod<Liquid.Deque>(LiquidClass.Deque, "Constructor", "()", (o, call) => o.Constructor(call.Process.PCB.SC));
            addMethod<Liquid.PriorityQueue>(LiquidClass.PriorityQueue, "Constructor", "()", (o, call) => o.Constructor(call.Process.PCB.SC));
        }

        // Object's own Constructor() routine, as registered
        private FunctionDelegate objectConstructor;

        /// <summary>
        /// The Constructor() of the standard class called (or of the nearest one below a program's
        /// class), where that class registers one; Object's own otherwise.
        /// </summary>
        private void constructor(Sandbox sandbox, Liquid.Process process, LiquidClass liquidClass, int a0, int[] stack, ref int sp)
        {
            while (liquidClass > LiquidClass.Last)
            {
                liquidClass = sandbox.ClassPool[liquidClass].BaseLiquidClass;
            }
            FunctionDelegate function = GetFunctionDelegate(sandbox.ClassPool.GetTag(liquidClass) + "|:Constructor()");
            if (function != objectConstructor)
            {
                function(sandbox, process, liquidClass, a0, stack, ref sp);
            }
            else
            {
                sandbox.ObjectPool[a0].Constructor();
            }
        }

        #endregion
    }
}
