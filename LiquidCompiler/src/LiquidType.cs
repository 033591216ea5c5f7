/*
 * Pairs a class and subclass in one 8-byte value.
 */
using System.Runtime.InteropServices;

namespace LiquidCompiler {
    [StructLayout(LayoutKind.Explicit)]
    public struct LiquidType {
        /// <summary>
        /// Combo overlays Class (offset 0) and Subclass (offset 4), so a whole type can be compared
        /// or stored as one long.
        /// </summary>
        [FieldOffset(0)] public long       Combo;
        [FieldOffset(0)] public LiquidClass Class;
        [FieldOffset(4)] public LiquidClass Subclass;

        // --- Methods ---

        public LiquidType(LiquidClass liquidClass, LiquidClass liquidSubclass = LiquidClass.None) {
            Combo    = 0;
            Class    = liquidClass;
            Subclass = liquidSubclass;
        }
    } // end LiquidType
} // end namespace
