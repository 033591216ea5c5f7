/*
 * Collects the current field's characters in one static buffer shared by every caller; Finish
 * returns it in square brackets and empties it.
 */
namespace BrivoZo.Liquid
{
    public static class FieldProcessor
    {
        public static void AddChar(char c)
        {
            field += c;
        }

        public static string Finish()
        {
            var bracketed = "[" + field + "]";
            field = string.Empty;
            return bracketed;
        }

        private static string field = string.Empty;
    }
}
