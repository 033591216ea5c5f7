/*
 * Runs text one character at a time through a chain of IState objects, each of which returns the
 * next state and writes field text into FieldProcessor's shared buffer; input ends cleanly only if
 * the last state's IsTerminator is true.
 */
using System;

namespace BrivoZo.Liquid
{
    public static class CsvStateMachine
    {
        public static string Execute(string text, IState startState)
        {
            var state = startState;
            foreach (var ch in text)
            {
                state = state.Process(ch);
            }
            if (!state.IsTerminator)
            {
                throw new Exception("Done parsing, final field is not complete");
            }
            // Earlier commas already finished and dropped their fields, so only the last field
            // comes back: "a,b" yields "[b]", and empty text yields "[]".
            return FieldProcessor.Finish();
        }

        public static string Parse(string text)
        {
            return Execute(text, new FieldStartState());
        }
    }
}
