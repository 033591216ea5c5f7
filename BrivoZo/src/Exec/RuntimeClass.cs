/*
 * Extends Class with ten settable integer properties, lists of fields, methods and functions, and
 * a bool array; it holds no logic of its own.
 */
using System;
using System.Collections.Generic;

namespace BrivoZo.Exec
{
    public class RuntimeClass : Class
    {
        public int Clone { get; set; }
        public int Compare { get; set; }
        public int MessageHandler { get; set; }
        public int EventHandler { get; set; }
        public int Interrupt { get; set; }
        public int Update { get; set; }
        public int Render { get; set; }
        public int Destructor { get; set; }
        public int Dispose { get; set; }
        public int Shutdown { get; set; }
        public List<Field> Fields { get; set; }
        /// <summary>
        /// Nothing here ties this array's length to Fields, so code that pairs them by index must
        /// keep both in step.
        /// </summary>
        public bool[] FieldsIsObject { get; set; }
        public List<Method> Methods { get; set; }
        public List<Function> Functions { get; set; }
    }
}
