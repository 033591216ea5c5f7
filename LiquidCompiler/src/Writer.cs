/*
 * Writes the binary layout that Reader reads back: Int32 count prefixes for arrays, and
 * Int32-length-prefixed ASCII bytes for strings. WriteLine is the exception and writes text with
 * no prefix, ending in CR LF.
 */
using System.IO;
using System.Text;

namespace LiquidCompiler
{
    public static class Writer
    {
        public static void Write(BinaryWriter writer, bool data)
        {
            writer.Write(data);
        }

        public static void Write(BinaryWriter writer, int data)
        {
            writer.Write(data);
        }

        public static void Write(BinaryWriter writer, uint data)
        {
            writer.Write(data);
        }

        public static void Write(BinaryWriter writer, string data)
        {
            // ASCII encoding gives exactly one byte per char, with non-ASCII chars becoming '?'.
            // That makes the char count equal to the byte count that Reader.ReadString uses.
            writer.Write(data.Length);

            // BinaryWriter.Write(byte[]) writes the raw bytes with no length of its own, so the
            // prefix above is the only length.
            writer.Write(Encoding.ASCII.GetBytes(data));
        }

        public static void Write(BinaryWriter writer, bool[] data)
        {
            int len = data.Length;
            // An empty array writes only its count of 0, which Reader turns back into an empty
            // array.
            writer.Write(len);
            if (len > 0)
            {
                for (int i = 0; i < data.Length; i++)
                {
                    Write(writer, data[i]);
                }
            }
        }

        public static void Write(BinaryWriter writer, int[] data)
        {
            int len = data.Length;
            writer.Write(len);
            if (len > 0)
            {
                for (int i = 0; i < data.Length; i++)
                {
                    Write(writer, data[i]);
                }
            }
        }

        public static void Write(BinaryWriter writer, uint[] data)
        {
            int len = data.Length;
            writer.Write(len);
            if (len > 0)
            {
                for (int i = 0; i < data.Length; i++)
                {
                    Write(writer, data[i]);
                }
            }
        }

        public static void Write(BinaryWriter writer, string[] data)
        {
            int len = data.Length;
            writer.Write(len);
            if (len > 0)
            {
                for (int i = 0; i < data.Length; i++)
                {
                    Write(writer, data[i]);
                }
            }
        }

        public static void WriteLine(BinaryWriter writer, string data)
        {
            foreach (char c in data)
            {
                // Each char goes through the writer's own encoding, not ASCII, and no length is
                // written. The output therefore cannot be read back with Reader.ReadString.
                writer.Write(c);
            }
            // The CR and LF bytes are written raw, after the text, as the line end.
            writer.Write((byte)0x0D);
            writer.Write((byte)0x0A);
        }
    }
}
