namespace LiquidCompiler {
    public class Function {
        public AccessModifier AccessModifier { get; set; }

        public string ClassTag   { get; set; }
        public string Tag        { get; set; }
        public string Parameters { get; set; }

        public LiquidType ReturnLiquidType { get; set; }

        // the pCode emitted in place of a call, or Halt when the function is called
        public pCode  Inline         { get; set; }
        public string Stub           { get; set; }
        public Target Target         { get; set; }
        public int    MemoryRequired { get; set; }
    } // end Function
} // end namespace
