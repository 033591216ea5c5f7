/*
 * Views a 64-bit address as one long or as its low and high 32-bit halves sharing the same eight
 * bytes.
 */
using System.Runtime.InteropServices;

namespace LiquidCompiler {
    [StructLayout(LayoutKind.Explicit)]
    public struct SmartPointer {
        [FieldOffset(0)] public long Address;
        [FieldOffset(0)] public int  LoAddress;
        [FieldOffset(4)] public int  HiAddress;

        public SmartPointer(int loAddress, int hiAddress) {
            Address = 0;
            LoAddress = loAddress;
            HiAddress = hiAddress;
        }
    } // end SmartPointer
} // end namespace
