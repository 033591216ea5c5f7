/*
 * Reverses, shuffles or sorts a one-dimensional BASIC array in place. Each of the three methods
 * reads the array name and rejects it if it is not an array or has a second or third dimension. It
 * then expects an empty pair of parentheses. With no comma after them the whole array is
 * processed; after a comma, two expressions give a start and an end, which are truncated to
 * integers and passed to the array's two-argument form of the operation. An error flagged during
 * the operation is cleared and thrown again as BadSubscript.
 */
using System;

namespace BrivoZo.Liquid
{
    public partial class BasicInterpreter : AppletKit
    {
        private void basicArrayReverse()
        {
            GetNextToken();
            Match(Token.Identifier);
            // Names are lowercased before lookup, so A and a refer to the same entry in variables.
            string name = scanner.Identifier.ToLower();
            if (!variables.ContainsKey(name) || !variables[name].IsArray)
            {
                throw new BasicException(BasicError.VariableIsNotArray);
            }
            if (variables[name].Dimension2.HasValue || variables[name].Dimension3.HasValue)
            {
                throw new BasicException(BasicError.ArrayIsNotOneDimension);
            }
            var array = variables[name].Array;
            GetNextToken();
            // The parentheses must be empty, as in A(); they take no subscript here.
            Match(Token.OpenParen);
            GetNextToken();
            Match(Token.CloseParen);
            GetNextToken();
            if (currToken != Token.Comma)
            {
                array.Reverse();
            }
            else
            {
                GetNextToken();
                Value val = ExprReal(0);
                // The cast truncates toward zero, so 2.9 becomes 2 and -0.5 becomes 0.
                int start = (int)val.Real;
                Match(Token.Comma);
                GetNextToken();
                val = ExprReal(0);
                int end = (int)val.Real;
                // No range check happens in this method; the values go to the array exactly as
                // computed.
                array.Reverse(start, end);
            }
            // The operation reports failure through the interpreter's error flag, which is read
            // only after the call. ClearError resets the flag so it is not left set once
            // BadSubscript is thrown.
            if (IsErrorRaised)
            {
                ClearError();
                throw new BasicException(BasicError.BadSubscript);
            }
        }

        /// <summary>
        /// Uses the same grammar and checks as basicArrayReverse; only the operation applied to the
        /// array differs.
        /// </summary>
        private void basicArrayShuffle()
        {
            GetNextToken();
            Match(Token.Identifier);
            string name = scanner.Identifier.ToLower();
            if (!variables.ContainsKey(name) || !variables[name].IsArray)
            {
                throw new BasicException(BasicError.VariableIsNotArray);
            }
            if (variables[name].Dimension2.HasValue || variables[name].Dimension3.HasValue)
            {
                throw new BasicException(BasicError.ArrayIsNotOneDimension);
            }
            var array = variables[name].Array;
            GetNextToken();
            Match(Token.OpenParen);
            GetNextToken();
            Match(Token.CloseParen);
            GetNextToken();
            if (currToken != Token.Comma)
            {
                array.Shuffle();
            }
            else
            {
                GetNextToken();
                Value val = ExprReal(0);
                int start = (int)val.Real;
                Match(Token.Comma);
                GetNextToken();
                val = ExprReal(0);
                int end = (int)val.Real;
                array.Shuffle(start, end);
            }
            if (IsErrorRaised)
            {
                ClearError();
                throw new BasicException(BasicError.BadSubscript);
            }
        }

        /// <summary>
        /// Uses the same grammar and checks as basicArrayReverse; the whole array or the given
        /// range is sorted instead.
        /// </summary>
        private void BasicArraySort()
        {
            GetNextToken();
            Match(Token.Identifier);
            string name = scanner.Identifier.ToLower();
            if (!variables.ContainsKey(name) || !variables[name].IsArray)
            {
                throw new BasicException(BasicError.VariableIsNotArray);
            }
            if (variables[name].Dimension2.HasValue || variables[name].Dimension3.HasValue)
            {
                throw new BasicException(BasicError.ArrayIsNotOneDimension);
            }
            var array = variables[name].Array;
            GetNextToken();
            Match(Token.OpenParen);
            GetNextToken();
            Match(Token.CloseParen);
            GetNextToken();
            if (currToken != Token.Comma)
            {
                array.Sort();
            }
            else
            {
                GetNextToken();
                Value val = ExprReal(0);
                int start = (int)val.Real;
                Match(Token.Comma);
                GetNextToken();
                val = ExprReal(0);
                int end = (int)val.Real;
                array.Sort(start, end);
            }
            if (IsErrorRaised)
            {
                ClearError();
                throw new BasicException(BasicError.BadSubscript);
            }
        }
    }
}
