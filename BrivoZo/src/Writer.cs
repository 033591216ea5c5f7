/*
 * Writes values to a BinaryWriter in a fixed layout that any reader must follow field by field.
 * Scalars go straight to BinaryWriter, so a bool takes one byte and an int or uint four
 * little-endian bytes. Strings and arrays carry an Int32 count followed by their items, and arrays
 * write each element through the matching overload, so a string array repeats a prefix for every
 * string. WriteLine instead writes raw characters followed by CR and LF bytes, with no length
 * prefix.
 */
using System.IO;
using System.Text;

namespace BrivoZo
{
    // Humble BinaryWriter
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
            // The prefix counts characters, not bytes. Characters outside ASCII are encoded as
            // '?'. For example, "Hi" is written as 02 00 00 00 48 69.
            var length = data.Length;
            writer.Write(length);
            var encodedData = Encoding.ASCII.GetBytes(data);
            writer.Write(encodedData);
        }

        public static void Write(BinaryWriter writer, bool[] data)
        {
            var length = data.Length;
            writer.Write(length);
            // An empty array writes only its zero count.
            if (length > 0)
            {
                for (var i = 0; i < data.Length; i++)
                    Write(writer, data[i]);
            }
        }

        public static void Write(BinaryWriter writer, int[] data)
        {
            var length = data.Length;
            writer.Write(length);
            if (length > 0)
            {
                for (var i = 0; i < data.Length; i++)
                    Write(writer, data[i]);
            }
        }

        public static void Write(BinaryWriter writer, uint[] data)
        {
            var length = data.Length;
            writer.Write(length);
            if (length > 0)
            {
                for (var i = 0; i < data.Length; i++)
                    Write(writer, data[i]);
            }
        }

        public static void Write(BinaryWriter writer, string[] data)
        {
            var length = data.Length;
            writer.Write(length);
            if (length > 0)
            {
                for (var i = 0; i < data.Length; i++)
                    Write(writer, data[i]);
            }
        }

        public static void WriteLine(BinaryWriter writer, string data)
        {
            // Each char goes through BinaryWriter.Write(char), so it is encoded with the writer's
            // own encoding, not ASCII.
            foreach (var ch in data)
                writer.Write(ch);
            writer.Write((byte)13);     // DOS CARRIAGE-RETURN
            writer.Write((byte)10);     // UNIX LINE-FEED
        }
    }
}
