/*
 * Handles user-defined functions. A FUNCTION definition is skipped when reached in the normal
 * flow. CALL evaluates the arguments, pushes a stack frame, binds the arguments as local variables
 * and jumps to the function's marker. The return value starts as Zero or Empty, depending on
 * whether the name ends in $.
 */
using System.Collections.Generic;

namespace BrivoZo.Liquid
{
    public partial class BasicInterpreter : AppletKit
    {
        /// <summary>
        /// Skips the definition body by reading tokens until End is directly followed by Function,
        /// then steps past that final token.
        /// </summary>
        private void basicFunction()
        {
            do
            {
                GetNextToken();
            }
            while (prevToken != Token.End || currToken != Token.Function);
            GetNextToken();
        }

        private void basicCall()
        {
            // When currToken is already OpenParen, the name was read before this method ran, so
            // scanner.Identifier still holds it.
            if (currToken != Token.OpenParen)
            {
                Match(Token.Identifier);
                GetNextToken();
            }
            string functionName = scanner.Identifier.ToLower();
            if (!parser.Functions.ContainsKey(functionName))
            {
                throw new BasicException(BasicError.UndeclaredFunction);
            }
            char last = functionName[functionName.Length - 1];
            FunctionInfo functionInfo = parser.Functions[functionName];
            inFunction++;
            pushStackFrame();
            Match(Token.OpenParen);
            basicCallEvalArguments(functionInfo.Arguments);
            Match(Token.CloseParen);
            // A name ending in '$' returns a string, so name$ starts with Value.Empty and name
            // starts with Value.Zero.
            returnValue = last != '$' ? Value.Zero : Value.Empty;
            scanner.Call(functionInfo.Marker);
            currToken = Token.EOL;
        }

        private void basicCallEvalArguments(string arguments)
        {
            if (arguments == "")
            {
                clearLocalVariables();
                GetNextToken();
                return;
            }
            string[] argumentNames = arguments.Split(new char[] { ',' });
            int length = argumentNames.Length;
            string lastName = argumentNames[length - 1];
            Dictionary<string, Value> values = new Dictionary<string, Value>();
            // All argument expressions are evaluated before clearLocalVariables. An argument such
            // as x+1 therefore still reads the caller's x, even when x is also a parameter name.
            GetNextToken();
            foreach (string argumentName in argumentNames)
            {
                Value value = Expr(0);
                values[argumentName] = value;
                if (argumentName != lastName)
                {
                    Match(Token.Comma);
                    GetNextToken();
                }
            }
            clearLocalVariables();
            foreach (string argumentName in argumentNames)
            {
                Value value = values[argumentName];
                SetVariable(argumentName, value, true);
            }
        }
    }
}
