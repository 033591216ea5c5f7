/*
 * Reads the binary layout that Writer produces. Arrays are an Int32 count followed by that many
 * elements. Strings are an Int32 length followed by that many ASCII bytes. Values must be read in
 * the same order and with the same types they were written.
 */
using System.IO;
using System.Text;

namespace LiquidCompiler
{
    public static class Reader
    {
        public static bool ReadBool(BinaryReader reader)
        {
            return reader.ReadBoolean();
        }

        public static int ReadInt(BinaryReader reader)
        {
            return reader.ReadInt32();
        }

        public static uint ReadUInt(BinaryReader reader)
        {
            return reader.ReadUInt32();
        }

        public static string ReadString(BinaryReader reader)
        {
            // The length is a byte count. ASCII decoding gives one char per byte, and bytes above
            // 0x7F become '?'. ReadBytes returns fewer bytes if the stream ends first.
            int length = reader.ReadInt32();
            return Encoding.ASCII.GetString(reader.ReadBytes(length));
        }

        public static bool[] ReadBoolArray(BinaryReader reader)
        {
            int len = ReadInt(reader);
            // A count of 0 gives an empty array, and a negative count throws at allocation. Each
            // array reader allocates from the stored count in the same way.
            bool[] values = new bool[len];
            if (len > 0)
            {
                for (int i = 0; i < len; i++)
                {
                    values[i] = ReadBool(reader);
                }
            }
            return values;
        }

        public static int[] ReadIntArray(BinaryReader reader)
        {
            int len = ReadInt(reader);
            int[] values = new int[len];
            if (len > 0)
            {
                for (int i = 0; i < len; i++)
                {
                    values[i] = ReadInt(reader);
                }
            }
            return values;
        }

        public static uint[] ReadUIntArray(BinaryReader reader)
        {
            int len = ReadInt(reader);
            uint[] values = new uint[len];
            if (len > 0)
            {
                for (int i = 0; i < len; i++)
                {
                    values[i] = ReadUInt(reader);
                }
            }
            return values;
        }

        public static string[] ReadStringArray(BinaryReader reader)
        {
            int len = ReadInt(reader);
            string[] values = new string[len];
            if (len > 0)
            {
                for (int i = 0; i < len; i++)
                {
                    values[i] = ReadString(reader);
                }
            }
            return values;
        }
    }
}
