/*
 * A plain record of settable properties: access modifier, abstract and virtual flags, class tag,
 * tag, parameter string, return type, stub, target and memory required, with no logic.
 */
namespace LiquidCompiler {
    public class Method {
        public AccessModifier AccessModifier { get; set; }
        public bool           IsAbstract     { get; set; }
        public bool           IsVirtual      { get; set; }

        public string ClassTag   { get; set; }
        public string Tag        { get; set; }
        public string Parameters { get; set; }

        public LiquidType ReturnLiquidType { get; set; }

        public string Stub           { get; set; }
        public Target Target         { get; set; }
        public int    MemoryRequired { get; set; }
    } // end Method
} // end namespace
