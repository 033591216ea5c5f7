/*
 * Describes a constant by class, function and own tag, with its LiquidClass and an int and a
 * double value.
 */
namespace LiquidCompiler {
    public class Constant {
        public string ClassTag    { get; set; }
        public string FunctionTag { get; set; }
        public string Tag         { get; set; }

        public LiquidClass LiquidClass { get; set; }

        public int    Int    { get; set; }
        public double Double { get; set; }

        /// <summary>
        /// Copies every property into a new instance, so later changes to the clone leave the
        /// original untouched.
        /// </summary>
        public Constant Clone() {
            return new Constant {
                ClassTag    = this.ClassTag,
                FunctionTag = this.FunctionTag,
                Tag         = this.Tag,

                LiquidClass = this.LiquidClass,

                Int    = this.Int,
                Double = this.Double
            };
        }
    } // end Constant
} // end namespace
