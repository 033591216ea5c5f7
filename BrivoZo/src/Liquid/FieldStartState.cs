/*
 * Defines four parser states: the start of a field, inside quotes, inside an unquoted field, and
 * after a field has ended. Each Process call stores or finishes text through FieldProcessor and
 * returns the state for the next character.
 */
using System;

namespace BrivoZo.Liquid
{
    public class FieldStartState : IState
    {
        public IState Process(char ch)
        {
            switch (ch)
            {
                case '"': return new ScanQuotedFieldState();
                // Leading spaces before a field are skipped, not stored.
                case ' ': return this;
                case ',':
                    FieldProcessor.Finish();
                    return this;
                default:
                    FieldProcessor.AddChar(ch);
                    return new ScanFieldState();
            }
        }

        public bool IsTerminator
        {
            get { return true; }
        }
    }

    class ScanQuotedFieldState : IState
    {
        public IState Process(char ch)
        {
            // The closing quote is not stored; TerminateFieldState then decides whether it was a
            // doubled quote.
            if (ch == '"')
                return new TerminateFieldState();
            FieldProcessor.AddChar(ch);
            return this;
        }

        public bool IsTerminator
        {
            // Input that ends inside an open quote makes Execute throw.
            get { return false; }
        }
    }

    class ScanFieldState : IState
    {
        public IState Process(char ch)
        {
            switch (ch)
            {
                // A space ends an unquoted field, so "ab c" throws when c reaches
                // TerminateFieldState.
                case ' ': return new TerminateFieldState();
                case ',':
                    FieldProcessor.Finish();
                    return new FieldStartState();
                default:
                    FieldProcessor.AddChar(ch);
                    return this;
            }
        }

        public bool IsTerminator
        {
            get { return true; }
        }
    }

    class TerminateFieldState : IState
    {
        public IState Process(char ch)
        {
            switch (ch)
            {
                case ' ': return this;
                // A quote straight after a closing quote is a doubled quote: one literal quote is
                // stored and quoted scanning resumes, so "a""b" gives a"b.
                case '"':
                    FieldProcessor.AddChar(ch);
                    return new ScanQuotedFieldState();
                case ',':
                    FieldProcessor.Finish();
                    return new FieldStartState();
                default:
                    throw new Exception("Invalid character after field was terminated.");
            }
        }

        public bool IsTerminator
        {
            get { return true; }
        }
    }
}
