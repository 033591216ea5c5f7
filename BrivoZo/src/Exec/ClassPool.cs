using System;
using System.Collections.Generic;
using System.Reflection;

namespace BrivoZo.Exec
{
    /// <summary>
    /// The runtime class table, indexed by LiquidClass: every standard class 1..Last (process id
    /// 0), then the classes the loaded programs define (New, Bind), freed with their process
    /// (FreeLeftover). A class knows its base, its object size, which data slots hold objects,
    /// the code addresses of its script routines (-1: the native one runs) and its virtual
    /// methods. A virtual method keeps one position (slot) in every class, numbered by name and
    /// parameters, so the position found through a base class reaches the override in any class
    /// below it.
    /// </summary>
    public class ClassPool
    {
        private static readonly string[] routines =
            { "Clone", "Compare", "MessageHandler", "EventHandler", "Interrupt", "Update", "Render", "Destructor", "Dispose", "Shutdown" };

        private readonly List<RuntimeClass> classes = new List<RuntimeClass>();
        private readonly Dictionary<string, LiquidClass> standard = new Dictionary<string, LiquidClass>();
        private readonly Dictionary<string, int> slots = new Dictionary<string, int>();
        /// <summary>
        /// (class, slot) pairs the class defines itself; every other filled slot is inherited.
        /// </summary>
        private readonly HashSet<long> own = new HashSet<long>();

        public RuntimeClass this[LiquidClass liquidClass]
        {
            get
            {
                int i = (int)liquidClass;
                return (i > 0 && i < classes.Count) ? classes[i] : null;
            }
        }

        /// <summary>
        /// Seeds the standard classes under their LiquidClass names, each with the base its
        /// runtime type in BrivoZo.Liquid derives from (Object when there is no such type).
        /// </summary>
        public ClassPool()
        {
            classes.AddRange(new RuntimeClass[(int)LiquidClass.Last + 1]);
            foreach (FieldInfo field in typeof(LiquidClass).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                var liquidClass = (LiquidClass)field.GetValue(null);
                // Last is another name of the last class.
                if (liquidClass > LiquidClass.None && field.Name != "Last")
                {
                    standard.Add(field.Name, liquidClass);
                    classes[(int)liquidClass] = newClass(field.Name, 0);
                }
            }
            standard.Add("bool", LiquidClass.Bool);
            standard.Add("byte", LiquidClass.Byte);
            standard.Add("short", LiquidClass.Short);
            standard.Add("int", LiquidClass.Int);
            standard.Add("long", LiquidClass.Long);
            standard.Add("float", LiquidClass.Float);
            standard.Add("double", LiquidClass.Double);
            standard.Add("string", LiquidClass.String);
            standard.Add("path", LiquidClass.Path);
            standard.Add("color", LiquidClass.Color);
            standard.Add("subclass", LiquidClass.Subclass);

            Assembly assembly = typeof(ClassPool).Assembly;
            types[(int)LiquidClass.Object] = typeof(Liquid.Object);
            for (var liquidClass = LiquidClass.Object + 1; liquidClass <= LiquidClass.Last; liquidClass++)
            {
                LiquidClass baseClass = LiquidClass.Object;
                Type type = types[(int)liquidClass] = assembly.GetType("BrivoZo.Liquid." + this[liquidClass].Tag);
                if (type != null)
                {
                    baseClass = LiquidClass.None;
                    for (Type baseType = type.BaseType; baseType != null; baseType = baseType.BaseType)
                    {
                        if (baseType.Namespace == "BrivoZo.Liquid" && standard.TryGetValue(baseType.Name, out baseClass)) break;
                    }
                }
                this[liquidClass].BaseLiquidClass = baseClass;
            }
        }

        // the C# class of each standard class, null where it has none
        private readonly Type[] types = new Type[(int)LiquidClass.Last + 1];

        /// <summary>
        /// The C# class a standard class's objects are made as; null for a program's class or a
        /// standard class without one of its own.
        /// </summary>
        public Type RuntimeType(LiquidClass liquidClass)
        {
            return liquidClass > LiquidClass.None && liquidClass <= LiquidClass.Last ? types[(int)liquidClass] : null;
        }

        private static RuntimeClass newClass(string tag, int processId)
        {
            return new RuntimeClass
            {
                ProcessId = processId, Tag = tag, BaseLiquidClass = LiquidClass.None,
                Clone = -1, Compare = -1, MessageHandler = -1, EventHandler = -1, Interrupt = -1,
                Update = -1, Render = -1, Destructor = -1, Dispose = -1, Shutdown = -1,
                Fields = new List<Field>(), Methods = new List<Method>(), Functions = new List<Function>()
            };
        }

        /// <summary>
        /// A standard class or a value type by its tag ("Console", "int"); None if unknown.
        /// </summary>
        public LiquidClass Find(string tag)
        {
            LiquidClass liquidClass;
            return standard.TryGetValue(tag, out liquidClass) ? liquidClass : LiquidClass.None;
        }

        /// <summary>
        /// A standard class, or a class the process processId defined.
        /// </summary>
        public LiquidClass Find(string tag, int processId)
        {
            return find(tag, processId);
        }

        /// <summary>
        /// A type tag as the compiler writes it, "Class" or "Class&lt;Subclass&gt;"; a program's
        /// class is taken from the latest one of that name.
        /// </summary>
        public void Find(string tag, out LiquidClass liquidClass, out LiquidClass liquidSubclass)
        {
            liquidSubclass = LiquidClass.None;
            int start = tag.IndexOf('<');
            if (start != -1)
            {
                liquidSubclass = find(tag.Substring(start + 1).Trim(' ', '<', '>'), null);
                tag = tag.Substring(0, start);
            }
            liquidClass = find(tag, null);
        }

        /// <summary>
        /// A standard class, else the latest program class of that tag (of processId, if given).
        /// </summary>
        private LiquidClass find(string tag, int? processId)
        {
            LiquidClass liquidClass = Find(tag);
            for (int i = classes.Count - 1; liquidClass == LiquidClass.None && i > (int)LiquidClass.Last; i--)
            {
                if (classes[i] != null && classes[i].Tag == tag && (processId == null || classes[i].ProcessId == processId)) liquidClass = (LiquidClass)i;
            }
            return liquidClass;
        }

        public string GetTag(LiquidClass liquidClass)
        {
            switch (liquidClass)
            {
                case LiquidClass.None: return "";
                case LiquidClass.Null: return "null";
            }
            if (liquidClass < LiquidClass.None)
            {
                foreach (var pair in standard)
                {
                    if (pair.Value == liquidClass) return pair.Key;
                }
            }
            return this[liquidClass]?.Tag ?? "";
        }

        /// <summary>
        /// Makes a new, still unbound class for a program; its slot is one a finished process
        /// left free, or a new one after the last.
        /// </summary>
        public LiquidClass New(string className)
        {
            int i = classes.IndexOf(null, (int)LiquidClass.Last + 1);
            if (i == -1)
            {
                i = classes.Count;
                classes.Add(null);
            }
            classes[i] = newClass(className, -1);
            return (LiquidClass)i;
        }

        /// <summary>
        /// Gives a program's class its process, base, object size and object slots; it starts
        /// with the script routines and virtual methods of its base.
        /// </summary>
        public void Bind(int processId, LiquidClass liquidClass, LiquidClass parent, int objectSize, bool[] fieldsIsObject)
        {
            RuntimeClass runtimeClass = this[liquidClass];
            runtimeClass.ProcessId = processId;
            runtimeClass.BaseLiquidClass = parent;
            runtimeClass.MemoryRequired = objectSize;
            runtimeClass.FieldsIsObject = fieldsIsObject;

            if (this[parent] != null)
            {
                foreach (string routine in routines)
                {
                    PropertyInfo property = typeof(RuntimeClass).GetProperty(routine);
                    property.SetValue(runtimeClass, property.GetValue(this[parent]));
                }
                runtimeClass.Methods = new List<Method>(this[parent].Methods);
            }
        }

        /// <summary>
        /// Sets the base of a class; the class and those below it then inherit the base's virtual
        /// methods where they define none of their own.
        /// </summary>
        public void Extends(LiquidClass liquidClass, LiquidClass baseClass)
        {
            if (this[liquidClass].BaseLiquidClass == baseClass) return;

            this[liquidClass].BaseLiquidClass = baseClass;
            foreach (int slot in slots.Values)
            {
                refresh(liquidClass, slot);
            }
        }

        public bool IsA(LiquidClass liquidClass, LiquidClass baseClass)
        {
            for (var c = liquidClass; c > LiquidClass.None && this[c] != null; c = this[c].BaseLiquidClass)
            {
                if (c == baseClass) return true;
            }
            return false;
        }

        /// <summary>
        /// Frees the classes the process processId defined.
        /// </summary>
        public void FreeLeftover(int processId)
        {
            for (int i = (int)LiquidClass.Last + 1; i < classes.Count; i++)
            {
                if (classes[i] != null && classes[i].ProcessId == processId)
                {
                    classes[i] = null;
                    own.RemoveWhere(x => (x >> 32) == i);
                }
            }
        }

        public int FindVirtualMethod(LiquidClass liquidClass, string name, string parameters, LiquidType returnType)
        {
            int slot;
            List<Method> methods = this[liquidClass].Methods;
            return (slots.TryGetValue(name + parameters, out slot) && slot < methods.Count && methods[slot] != null) ? slot : -1;
        }

        public int AddVirtualMethod(LiquidClass liquidClass, string name, string parameters, LiquidType returnType, string stub, FunctionDelegate function)
        {
            return define(liquidClass, slotOf(name + parameters), newMethod(liquidClass, name, parameters, returnType, stub, new Target(function)));
        }

        public int AddVirtualMethod(LiquidClass liquidClass, string name, string parameters, LiquidType returnType, int offset)
        {
            BindMethod(liquidClass, name, offset);
            return define(liquidClass, slotOf(name + parameters), newMethod(liquidClass, name, parameters, returnType, "", new Target(offset)));
        }

        public void SetVirtualMethodTarget(LiquidClass liquidClass, int slot, string stub, FunctionDelegate function)
        {
            Method method = this[liquidClass].Methods[slot];
            define(liquidClass, slot, newMethod(liquidClass, method.Tag, method.Parameters, method.ReturnLiquidType, stub, new Target(function)));
        }

        public void SetVirtualMethodTarget(LiquidClass liquidClass, int slot, int offset)
        {
            Method method = this[liquidClass].Methods[slot];
            define(liquidClass, slot, newMethod(liquidClass, method.Tag, method.Parameters, method.ReturnLiquidType, "", new Target(offset)));
        }

        /// <summary>
        /// Points a script routine (Clone, Render, Shutdown...) of the class at offset, -1 for the
        /// native one; classes below it that had the same routine follow. Other names are no
        /// routine and change nothing.
        /// </summary>
        public void BindMethod(LiquidClass liquidClass, string name, int offset)
        {
            if (Array.IndexOf(routines, name) == -1) return;

            PropertyInfo property = typeof(RuntimeClass).GetProperty(name);
            object old = property.GetValue(this[liquidClass]);
            for (int i = 1; i < classes.Count; i++)
            {
                if (classes[i] != null && IsA((LiquidClass)i, liquidClass) && Equals(property.GetValue(classes[i]), old))
                {
                    property.SetValue(classes[i], offset);
                }
            }
        }

        public int FindFunction(LiquidClass liquidClass, string name, string parameters, LiquidType returnType)
        {
            return this[liquidClass].Functions.FindIndex(x => x.Tag == name && x.Parameters == parameters);
        }

        /// <summary>
        /// A reserved function the program defines (Compare); it becomes the class's routine.
        /// </summary>
        public int AddFunction(LiquidClass liquidClass, string name, string parameters, LiquidType returnType, int offset)
        {
            List<Function> functions = this[liquidClass].Functions;
            functions.Add(new Function
            {
                AccessModifier = AccessModifier.Public, ClassTag = GetTag(liquidClass), Tag = name,
                Parameters = parameters, ReturnLiquidType = returnType, Stub = "", Target = new Target(offset)
            });
            BindMethod(liquidClass, name, offset);
            return functions.Count - 1;
        }

        private Method newMethod(LiquidClass liquidClass, string name, string parameters, LiquidType returnType, string stub, Target target)
        {
            return new Method
            {
                AccessModifier = AccessModifier.Public, IsVirtual = true, ClassTag = GetTag(liquidClass), Tag = name,
                Parameters = parameters, ReturnLiquidType = returnType, Stub = stub, Target = target
            };
        }

        private int slotOf(string key)
        {
            int slot;
            if (!slots.TryGetValue(key, out slot))
            {
                slot = slots.Count;
                slots.Add(key, slot);
            }
            return slot;
        }

        private static long ownKey(LiquidClass liquidClass, int slot)
        {
            return ((long)liquidClass << 32) | (uint)slot;
        }

        private int define(LiquidClass liquidClass, int slot, Method method)
        {
            List<Method> methods = this[liquidClass].Methods;
            while (methods.Count <= slot) methods.Add(null);
            methods[slot] = method;
            own.Add(ownKey(liquidClass, slot));
            refresh(liquidClass, slot);
            return slot;
        }

        /// <summary>
        /// Fills the slot of the class and of every class below it from the nearest class up the
        /// chain that defines it.
        /// </summary>
        private void refresh(LiquidClass liquidClass, int slot)
        {
            for (int i = 1; i < classes.Count; i++)
            {
                if (classes[i] == null || !IsA((LiquidClass)i, liquidClass)) continue;

                Method method = null;
                for (var c = (LiquidClass)i; c > LiquidClass.None && this[c] != null && method == null; c = this[c].BaseLiquidClass)
                {
                    if (own.Contains(ownKey(c, slot))) method = this[c].Methods[slot];
                }
                List<Method> methods = classes[i].Methods;
                while (methods.Count <= slot) methods.Add(null);
                methods[slot] = method;
            }
        }
    }
}
