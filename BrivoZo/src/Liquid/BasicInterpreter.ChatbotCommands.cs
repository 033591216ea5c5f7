/*
 * Connects BASIC statements to a chat service held in chat: a one-shot chat, a multi-step chatbot
 * conversation, and code generation that replaces the stored program. Each statement entry point
 * first requires HasOpenAI and throws NoCopilot otherwise. The chatbot statement dispatches on a
 * modifier token to handlers that create a conversation, set a system message, add example output,
 * add user input, or fetch a response into a variable. A script therefore builds up conversation
 * state in chat before asking for a response.
 */
namespace BrivoZo.Liquid
{
    public partial class BasicInterpreter : AppletKit
    {
        private void basicChat()
        {
            if (!HasOpenAI)
            {
                throw new BasicException(BasicError.NoCopilot);
            }
            var val = ExprString(0);
            string comment = val.ToString();
            // The token limit defaults to 1000 unless a comma and a second expression follow the
            // prompt.
            int maxTokens = 1000;
            if (currToken == Token.Comma)
            {
                GetNextToken();
                val = ExprReal(0);
                maxTokens = (int)val.Real;
            }
            string result = chat.InputChat(comment, maxTokens);
            // With TO and a name, the reply is stored in that variable; otherwise it is printed
            // word-wrapped to the view.
            if (currToken == Token.To)
            {
                GetNextToken();
                Match(Token.Identifier);
                string variable = scanner.Identifier.ToLower();
                val = new Value(result);
                ReadVariable(variable, val);
            }
            else
            {
                basicView.TextWordWrap(result);
            }
        }

        private void basicChatbot()
        {
            if (!HasOpenAI)
            {
                throw new BasicException(BasicError.NoCopilot);
            }
            // currToken is the modifier that follows the statement keyword, and each handler
            // except Response begins by consuming it with GetNextToken.
            switch (currToken)
            {
                case Token.New:
                    basicChatbotNew();
                    return;
                case Token.Instruct:
                    basicChatbotInstruct();
                    return;
                case Token.Example:
                    basicChatbotExample();
                    return;
                case Token.Input:
                    basicChatbotInput();
                    return;
                case Token.Response:
                    basicChatbotResponse();
                    return;
                default:
                    throw new BasicException(BasicError.ValidModifierExpected);
            }
        }

        private void basicChatbotNew()
        {
            GetNextToken();
            chat.CreateConversation();
        }

        private void basicChatbotInstruct()
        {
            GetNextToken();
            Value value = ExprString(0);
            string systemMessage = value.String;
            chat.SystemMessage(systemMessage);
        }

        private void basicChatbotExample()
        {
            GetNextToken();
            // The Example modifier must be followed by an Output token before the message
            // expression.
            Match(Token.Output);
            GetNextToken();
            Value value = ExprString(0);
            string message = value.String;
            chat.ExampleChatbotOutput(message);
        }

        private void basicChatbotInput()
        {
            GetNextToken();
            Value value = ExprString(0);
            string message = value.String;
            chat.UserInput(message);
        }

        private void basicChatbotResponse()
        {
            // The response is requested before the TO clause is parsed, so a malformed TO clause
            // is detected only after the chat call has been made.
            string result = chat.GetResponseFromChatbot();
            GetNextToken();
            Match(Token.To);
            GetNextToken();
            Match(Token.Identifier);
            string variable = scanner.Identifier.ToLower();
            Value value = new Value(result);
            ReadVariable(variable, value);
        }

        private void basicCode()
        {
            if (!HasOpenAI)
            {
                throw new BasicException(BasicError.NoCopilot);
            }
            // Code generation replaces the stored program, so it is accepted only in direct mode.
            if (!directMode)
            {
                throw new BasicException(BasicError.IllegalDirect);
            }
            var val = ExprString(0);
            string comment = val.String;
            int maxTokens = 1000;
            if (currToken == Token.Comma)
            {
                GetNextToken();
                val = ExprReal(0);
                maxTokens = (int)val.Real;
            }
            string result = chat.InputCode(comment, maxTokens);

            // Clear program
            this.program.Clear();

            // Each reply line must start with digits, which form the line number, followed by
            // exactly one separator character. For example, "10 PRINT X" gives number 10 and i =
            // 2, and the statement is taken from index 3 as "PRINT X".
            string[] lines = result.Split('\n');
            foreach (var line in lines)
            {
                int i = 0;
                string number = "";
                for (i = 0; i < line.Length; i++)
                {
                    if (!char.IsDigit(line[i]))
                    {
                        break;
                    }
                    number += line[i].ToString();
                }
                // A line is dropped if it has no leading digits or nothing after the separator, as
                // with "10" or "10 ". A repeated line number keeps its first statement.
                if (number != "" && i + 1 < line.Length)
                {
                    var lineNumber = Util.Int(number);
                    if (!program.ContainsKey(lineNumber))
                    {
                        string statement = line.Substring(i + 1);
                        program.Add(lineNumber, statement);
                    }
                }
            }
        }

        public string basicChatError()
        {
            return chat.Error;
        }
    }
}
