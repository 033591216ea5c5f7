/*
 * A plain record of settable properties: scope depth, access modifier, ref flag, three tags, a
 * Liquid type and an address, with no logic of its own.
 */
namespace LiquidCompiler {
    public class Field {
        public int            ScopeDepth     { get; set; }
        public AccessModifier AccessModifier { get; set; }
        public bool           IsRef          { get; set; }

        public string ClassTag    { get; set; }
        public string FunctionTag { get; set; }
        public string Tag         { get; set; }

        public LiquidType LiquidType { get; set; }
        public int        Address    { get; set; }
    } // end Field
} // end namespace
