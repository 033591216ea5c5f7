/*
 * Wraps the OpenAI chat API for the sandbox. Constructor builds the client from Program's key and
 * URL format, and raises KeyNotFound when OpenAI is not configured. InputChat and InputCode send
 * single-shot completions and block on Result. CreateConversation, the Append-based methods and
 * GetResponseFromChatbot drive a multi-turn conversation through an async helper polled by a spin
 * loop. Every failure stores the exception text in error and raises Denied, and calls that return
 * text give "" in that case.
 */
using System;
using System.Threading;
using BrivoZo.Exec;
using OpenAI_API;
using OpenAI_API.Chat;
using OpenAI_API.Models;

namespace BrivoZo.Liquid
{
    public class Chat : Object
    {
        protected OpenAIAPI api;
        protected Conversation conversation;
        protected string response;
        protected string error;
        /// <summary>
        /// Written by the continuation of getResponse, which may run on another thread, and read by
        /// the spin loop in GetResponseFromChatbot, hence volatile.
        /// </summary>
        private volatile bool responded;

        public string Error =>
            error;

        public Chat(Sandbox sandbox, int id)
            : base(sandbox, id)
        {
        }

        public override string Inspect() =>
            "Chat";

        /// <summary>
        /// Without OpenAI configured, api stays null, so every later call ends in its catch block
        /// with Denied.
        /// </summary>
        public void Constructor()
        {
            base.Constructor();
            if (!Program.HasOpenAI)
            {
                RaiseError(ErrorCode.KeyNotFound, "");
                return;
            }
            error = "";
            try
            {
                api = new OpenAIAPI(Program.OpenAIAPIKey) { ApiUrlFormat = Program.OpenAIAPIUrlFormat };
            }
            catch (Exception exception)
            {
                error = exception.ToString();
                RaiseError(ErrorCode.Denied, "");
            }
        }

        /// <summary>
        /// The fields are reset before the first await, so the caller's loop does not see a
        /// previous reply or error. Because the method is async void, its exceptions are caught
        /// here and reported through error rather than reaching the caller.
        /// </summary>
        private async void getResponse()
        {
            error = "";
            response = "";
            responded = false;
            try
            {
                response = await conversation.GetResponseFromChatbotAsync();
                responded = true;
            }
            catch (Exception exception)
            {
                error = exception.ToString();
                RaiseError(ErrorCode.Denied, "");
            }
        }

        /// <summary>
        /// Sends one user message at temperature 0.1. maxTokens caps the reply, at 16 by default.
        /// Result blocks the caller until the request completes, and any failure from it lands in
        /// the catch block.
        /// </summary>
        public string InputChat(string prompt, int maxTokens = 16)
        {
            try
            {
                ChatMessage[] messages = new ChatMessage[]
                {
                    new ChatMessage(ChatMessageRole.User, prompt)
                };
                return api.Chat.CreateChatCompletionAsync(new ChatRequest
                {
                    Model = Model.ChatGPTTurbo,
                    Temperature = 0.1,
                    MaxTokens = maxTokens,
                    Messages = messages
                }).Result.ToString();
            }
            catch (Exception exception)
            {
                error = exception.ToString();
                RaiseError(ErrorCode.Denied, "");
                return "";
            }
        }

        public string InputCode(string prompt, int maxTokens = 16)
        {
            try
            {
                // Six system messages fix the form of the BASIC program before the user's prompt
                // is appended.
                ChatMessage[] messages = new ChatMessage[]
                {
                    new ChatMessage(ChatMessageRole.System, "Write a structured BASIC program."),
                    new ChatMessage(ChatMessageRole.System, "Only present the completed program, no explanation is needed."),
                    new ChatMessage(ChatMessageRole.System, "Programs should have line numbers."),
                    new ChatMessage(ChatMessageRole.System, "Do not use the 'GOTO' keyword."),
                    new ChatMessage(ChatMessageRole.System, "All string variables should end with a dollar sign."),
                    new ChatMessage(ChatMessageRole.System, "The 'RND' function takes one argument."),
                    new ChatMessage(ChatMessageRole.User, prompt)
                };
                return api.Chat.CreateChatCompletionAsync(new ChatRequest
                {
                    Model = Model.ChatGPTTurbo,
                    Temperature = 0.1,
                    MaxTokens = maxTokens,
                    Messages = messages
                }).Result.ToString();
            }
            catch (Exception exception)
            {
                error = exception.ToString();
                RaiseError(ErrorCode.Denied, "");
                return "";
            }
        }

        /// <summary>
        /// Must be called before the Append-based methods and GetResponseFromChatbot. Until then
        /// conversation is null, and those calls end in their catch blocks with Denied.
        /// </summary>
        public void CreateConversation()
        {
            try
            {
                conversation = api.Chat.CreateConversation(null);
            }
            catch (Exception exception)
            {
                error = exception.ToString();
                RaiseError(ErrorCode.Denied, "");
            }
        }

        /// <summary>
        /// Adds a system-role message; like the other Append-based methods, it needs
        /// CreateConversation first.
        /// </summary>
        public void SystemMessage(string content)
        {
            try
            {
                conversation.AppendSystemMessage(content);
            }
            catch (Exception exception)
            {
                error = exception.ToString();
                RaiseError(ErrorCode.Denied, "");
            }
        }

        /// <summary>
        /// Adds a user-role message to the conversation.
        /// </summary>
        public void UserInput(string content)
        {
            try
            {
                conversation.AppendUserInput(content);
            }
            catch (Exception exception)
            {
                error = exception.ToString();
                RaiseError(ErrorCode.Denied, "");
            }
        }

        /// <summary>
        /// Adds an example assistant reply, which shapes later responses.
        /// </summary>
        public void ExampleChatbotOutput(string content)
        {
            try
            {
                conversation.AppendExampleChatbotOutput(content);
            }
            catch (Exception exception)
            {
                error = exception.ToString();
                RaiseError(ErrorCode.Denied, "");
            }
        }

        /// <summary>
        /// getResponse runs synchronously up to its first await, so error is already cleared when
        /// the loop starts. Thread.Sleep(0) gives up the time slice each pass, and the loop ends
        /// when responded is set or error becomes non-empty.
        /// </summary>
        public string GetResponseFromChatbot()
        {
            try
            {
                getResponse();
                while (!responded)
                {
                    Thread.Sleep(0);
                    if (error != "")
                    {
                        RaiseError(ErrorCode.Denied, "");
                        return "";
                    }
                }
                return response;
            }
            catch (Exception exception)
            {
                error = exception.ToString();
                RaiseError(ErrorCode.Denied, "");
                return "";
            }
        }

        protected override void shutdown()
        {
            // The base shutdown runs before the client and the conversation are dropped.
            base.shutdown();
            api = null;
            conversation = null;
        }
    }
}
