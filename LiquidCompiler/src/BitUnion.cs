/*
 * Static helpers shared by the compiler. Numeric parsing that yields zero on failure, a 32-bit
 * string hash and text and size formatting are all stateless. The bit helpers edit a single int
 * bit. The int/float/long/double conversions write one shared explicit-layout union and read it
 * back in the same call. The two splitters are lazy iterators, so nothing is scanned until the
 * result is enumerated.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace LiquidCompiler {
    public static class Util {
        /// <summary>
        /// Fields alias one 8-byte block: Byte1..Byte4 are the bytes of Int, Float and LoInt, while
        /// LoInt and HiInt are the two halves of Long and Double.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct BitUnion {
            [FieldOffset(0)] public byte  Byte1;
            [FieldOffset(1)] public byte  Byte2;
            [FieldOffset(2)] public byte  Byte3;
            [FieldOffset(3)] public byte  Byte4;
            [FieldOffset(0)] public int   Int;
            [FieldOffset(0)] public float Float;
            [FieldOffset(0)] public int   LoInt;
            [FieldOffset(4)] public int   HiInt;
            [FieldOffset(0)] public long  Long;
            [FieldOffset(0)] public double Double;
        }

        /// <summary>
        /// Scratch union used by every conversion method below; each one writes it and reads it
        /// back before returning.
        /// </summary>
        private static BitUnion bitUnion;

        // --- Methods ---

        public static int Int(string s) {
            // TryParse leaves n at 0 for null, empty or non-numeric text, so "abc" and "0" both
            // give 0; UInt, Float and Double behave the same.
            int.TryParse(s, out int n);
            return n;
        }

        public static uint UInt(string s) {
            uint.TryParse(s, out uint n);
            return n;
        }

        public static float Float(string s) {
            float.TryParse(s, out float n);
            return n;
        }

        public static double Double(string s) {
            double.TryParse(s, out double n);
            return n;
        }

        /// <summary>
        /// h moves left 4 bits and adds each UTF-16 char; when the top 4 bits fill they are folded
        /// into bits 4-7 and cleared, so h stays below 2^28. Example: "AB" gives 65, then 65*16+66
        /// = 1106.
        /// </summary>
        public static uint Hash(string key) {
            uint h = 0;

            for(int i = 0; i < key.Length; i++) {
                h <<= 4;
                h += key[i];

                uint g = h & 0xF0000000;
                if(g != 0) {
                    h = h ^ (g >> 24) ^ g;
                }
            }

            return h;
        }

        public static string CleanText(string text) {
            // \r\n must become \n before lone \r is replaced; the reverse order would turn each
            // \r\n into two line breaks.
            text = text.Replace("\r\n", "\n");
            text = text.Replace('\r', '\n');

            text = text.Replace("\t", "    ");
            return text;
        }

        public static string FormatMemory(long bytes) {
            double n = bytes;
            string label = "";

            // Thresholds are powers of 1024: 1536 gives 1.5KB, while anything under 1024,
            // negatives included, prints unrounded as "N bytes".
            if(n >= 1073741824.0) { // base 1024
                n     /= 1073741824.0;
                label =  "GB";
            } else if(n >= 1048576.0) {
                n     /= 1048576.0;
                label =  "MB";
            } else if(n >= 1024) {
                n     /= 1024;
                label =  "KB";
            } else {
                return $"{n} bytes";
            }

            return $"{n:F1}{label}";
        }

        public static bool IsOdd(int value) {
            return value % 2 != 0;
        }

        // returns a bool value for a Bit in a given position
        public static bool BitGet(int bits, int index) {
            // Indexes outside 0-31 read as false instead of wrapping, since C# masks an int shift
            // count to its low 5 bits; BitSet, BitReset, BitToggle and BitCalc return bits
            // unchanged for them.
            if(index < 0 || index > 31) {
                return false;
            }
            
            int mask = 1 << index;
            return (bits & mask) != 0;
        }

        // set a Bit in a given position
        public static int BitSet(int bits, int index) {
            if(index < 0 || index > 31) {
                return bits;
            }
            
            int mask = 1 << index;
            return bits | mask;
        }

        // reset a Bit in a given position
        public static int BitReset(int bits, int index) {
            if(index < 0 || index > 31) {
                return bits;
            }
            
            int mask = ~(1 << index);
            return bits & mask;
        }

        // toggle a Bit in a given position
        public static int BitToggle(int bits, int index) {
            if(index < 0 || index > 31) {
                return bits;
            }
            
            int mask = 1 << index;
            return bits ^ mask;
        }

        // calculate set/reset
        public static int BitCalc(int bits, int index, bool value) {
            if(index >= 0 && index <= 31) {
                if(value) {
                    bits |= 1 << index;
                } else {
                    bits &= ~(1 << index);
                }
            }

            return bits;
        }
        
        // rotate unsigned left by a given count
        public static uint RotateLeft(this uint value, int count = 1) {
            // Shift counts are masked to 5 bits, so count 0 or 32 returns value itself; 0x80000001
            // rotated left by 1 gives 0x00000003.
            return (value << count) | (value >> (32 - count));
        }

        public static uint RotateRight(this uint value, int count = 1) {
            return (value >> count) | (value << (32 - count));
        }

        // union methods
        public static float Int2Float(int i) {
            // Reinterprets the 32 bits without numeric conversion: 0x3F800000 gives 1.0f.
            bitUnion.Int = i;
            return bitUnion.Float;
        }

        public static long Int2Long(int lo, int hi) {
            // LoInt is at offset 0 and HiInt at 4, so on a little-endian machine lo=1, hi=2 gives
            // 0x0000000200000001; Int2Double and the splitting methods use the same halves.
            bitUnion.LoInt = lo;
            bitUnion.HiInt = hi;
            return bitUnion.Long;
        }

        public static double Int2Double(int lo, int hi) {
            bitUnion.LoInt = lo;
            bitUnion.HiInt = hi;
            return bitUnion.Double;
        }

        public static int Float2Int(float f) {
            bitUnion.Float = f;
            return bitUnion.Int;
        }

        public static Tuple<int, int> Long2Int(long l) {
            bitUnion.Long = l;
            return Tuple.Create(bitUnion.LoInt, bitUnion.HiInt);
        }

        public static Tuple<int, int> Double2Int(double d) {
            bitUnion.Double = d;
            return Tuple.Create(bitUnion.LoInt, bitUnion.HiInt);
        }

        // generics
        public static T Clamp<T>(this T val, T min, T max) where T: IComparable<T> {
            // Reversed bounds are swapped first, so Clamp(15, 10, 0) still returns 10.
            if(max.CompareTo(min) < 0) {
                (min, max) = (max, min);
            }

            if(val.CompareTo(min) < 0) {
                return min;
            }

            if(val.CompareTo(max) > 0) {
                return max;
            }

            return val;
        }

        public static T Min<T>(params T[] values) {
            return System.Linq.Enumerable.Min(values);
        }

        public static T Max<T>(params T[] values) {
            return System.Linq.Enumerable.Max(values);
        }

        public static void Swap<T>(ref T a, ref T b) {
            T temp = a;
            T copy = b;
            b = temp;
            a = copy;
        }

        public static void Sort<T>(ref T a, ref T b) where T: IComparable {
            if(b.CompareTo(a) < 0) {
                T temp = a;
                T copy = b;
                b = temp;
                a = copy;
            }
        }

        /// <summary>
        /// Three compare-and-swaps leave a &lt;= b &lt;= c: (3,2,1) becomes (2,3,1), then (2,1,3),
        /// then (1,2,3).
        /// </summary>
        public static void Sort<T>(ref T a, ref T b, ref T c) where T: IComparable {
            if(b.CompareTo(a) < 0) {
                T temp = a;
                T copy = b;
                b = temp;
                a = copy;
            }

            if(c.CompareTo(b) < 0) {
                T temp = b;
                T copy = c;
                c = temp;
                b = copy;

                if(b.CompareTo(a) < 0) {
                    temp = a;
                    copy = b;
                    b = temp;
                    a = copy;
                }
            }
        }

        /// <summary>
        /// Splits on delimiter outside textQualifier pairs; qualifiers stay in the token and
        /// delimiters are dropped. With ',' and '\'' the text a,'b,c',d yields a, 'b,c' and d. Null
        /// yields nothing; an empty line yields one empty token.
        /// </summary>
        public static IEnumerable<string> SplitText(string line, char delimiter, char endOfLine, char textQualifier) {
            if(line == null) {
                yield break;
            }

            char c;
            bool inString = false;

            var token = new System.Text.StringBuilder();

            for(int i = 0; i < line.Length; i++) {
                c = line[i];

                // Checked before the qualifier and delimiter tests, so an endOfLine char is always
                // kept as plain text.
                if(c == endOfLine) {
                    token = token.Append(c);
                    continue;
                }

                if(c == textQualifier) {
                    inString = !inString;
                } else if(c == delimiter && !inString) {
                    yield return token.ToString();
                    // Clears the builder; the last token is yielded after the loop even when
                    // empty, so a trailing delimiter gives a final empty token.
                    token = token.Remove(0, token.Length);
                    continue;
                }

                token = token.Append(c);
            }
      
            yield return token.ToString();
        }

        public static IEnumerable<Tuple<int, string>> SplitSQL(string line, char delimiter, char endOfLine, char textQualifier, int startLineNumber = 0) {
            if(line == null) {
                yield break;
            }

            char next = '\0';
            char c;

            int lineNumber   = startLineNumber;
            bool inComment   = false;
            bool inString    = false;

            var token = new System.Text.StringBuilder();

            for(int i = 0; i < line.Length; i++) {
                c = line[i];

                // Runs before the comment check, so line breaks inside a comment are still counted
                // and kept.
                if(c == endOfLine) {
                    lineNumber++;
                    token = token.Append(c);
                    continue;
                }

                if(i + 1 < line.Length) {
                    next = line[i + 1];
                } else {
                    next = '\0';
                }

                // Either marker toggles comment mode and i++ skips both of its characters; past
                // the end the lookahead is '\0'.
                if((c == '/' && next == '*') || (c == '*' && next == '/')) {
                    inComment = !inComment;
                    i++;
                    continue;
                }

                if(inComment) {
                    continue;
                }

                if(c == textQualifier) {
                    inString = !inString;
                } else if(c == delimiter && !inString) {
                    yield return new Tuple<int, string>(lineNumber, token.ToString());
                    token = token.Remove(0, token.Length);
                    continue;
                }

                token = token.Append(c);
            }

            yield return new Tuple<int, string>(lineNumber, token.ToString());
        }
    }
}
