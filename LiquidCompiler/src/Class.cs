/*
 * Mutable property bag describing one class: identity, base LiquidClass, modifier flags and memory
 * use, with no behaviour.
 */
namespace LiquidCompiler {
    public class Class {
        public int    ProcessId { get; set; }
        public string Tag       { get; set; }

        public LiquidClass BaseLiquidClass { get; set; }

        public bool IsAbstract { get; set; }
        public bool IsFinal    { get; set; }

        public int  MemoryRequired { get; set; }
        public bool Used           { get; set; }
    } // end Class
} // end namespace
