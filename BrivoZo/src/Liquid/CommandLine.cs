/*
 * Parses a raw command-line string into single-letter switches and positional arguments, which the
 * getters then read. A switch is a dash followed by an ASCII letter and optional decimal digits.
 * An argument is either double-quoted text or a run of printable ASCII characters. The parse runs
 * once in Constructor, which fills a 256-entry table indexed by the letter's character code and a
 * list of argument strings.
 */
using BrivoZo.Exec;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoZo.Liquid
{
    public class CommandLine : Object
    {
        /// <summary>
        /// Holds the string exactly as passed to Constructor; the terminator appended during
        /// parsing goes only to the local parameter.
        /// </summary>
        protected string line;
        /// <summary>
        /// Indexed by character code; -1 means the switch was not given.
        /// </summary>
        protected int[] switches;
        protected List<string> arguments;

        public List<string> Arguments
        {
            get { return arguments; }
        }

        public CommandLine(BrivoZo.Exec.Sandbox sandbox, int id) : base(sandbox, id)
        {
        }

        public override string Inspect()
        {
            return "CommandLine (Line: \"" + line + "\")";
        }

        public void Constructor(string line)
        {
            Constructor();
            this.line = line;

            switches = new int[256];
            arguments = new List<string>();

            // The appended '\0' acts as a sentinel, so every read of line[i] stays in bounds and
            // the loops know where to stop.
            line = line + "\0";

            switches.Fill<int>(-1);

            int i = 0;
            char c;
            while (true)
            {
                c = line[i];
                if (c == '\0') return;
                if (c == ' ') i++;
                else if (c == '-')
                {
                    i++;
                    c = line[i];
                    // A dash not followed by a letter is skipped, but the character after it is
                    // not consumed. In "-5", the '5' is parsed again and becomes the argument "5".
                    if ((c < 'A' || c > 'Z') && (c < 'a' || c > 'z'))
                    {
                        continue;
                    }

                    char sw = c;
                    string value = "";

                    // Digits right after the letter form the switch value: "-v3 file" sets
                    // switches['v'] to 3 and adds the argument "file", while a bare "-v" sets 1. A
                    // repeated letter overwrites the earlier value.
                    i++;
                    c = line[i];
                    while (c >= '0' && c <= '9')
                    {
                        value += c.ToString();
                        i++;
                        c = line[i];
                    }

                    if (value == "")
                    {
                        switches[sw] = 1;
                    }
                    else
                    {
                        switches[sw] = Util.Int(value);
                    }

                }
                else if (c == '"')
                {
                    // Text up to the next quote is taken verbatim, spaces included, and the
                    // closing quote is skipped. An unclosed quote takes everything up to the end
                    // of the line.
                    string argument = "";

                    while (true)
                    {
                        i++;
                        c = line[i];
                        if (c == '\0') break;

                        if (c == '"')
                        {
                            i++;
                            break;
                        }
                        argument += c.ToString();
                    }

                    arguments.Add(argument);
                }
                // This condition gets executed when c is in the visible ASCII range.
                else if (c >= '!' && c <= (char)127)
                {
                    string argument = new string(c, 1);

                    while (true)
                    {
                        i++;
                        c = line[i];
                        if (c < '!' || c > (char)127) break;
                        argument += c.ToString();
                    }

                    arguments.Add(argument);

                }
                else
                {
                    break;
                }
            }

            // Reached only when parsing stops on a character below '!' other than space, or above
            // 127; reaching the terminator returns normally instead.
            RaiseError(ErrorCode.Denied, "");
        }

        /// <summary>
        /// An index outside 0..Count-1 raises IllegalQuantity and returns an empty string.
        /// </summary>
        public string GetArgument(int index)
        {
            if (index < 0 || index >= arguments.Count)
            {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return "";
            }

            return arguments[index];
        }

        public int GetArgumentCount()
        {
            return arguments.Count;
        }

        public string GetRaw()
        {
            return line;
        }

        /// <summary>
        /// Only codes 65-90 and 97-122 (A-Z and a-z) are accepted; any other code raises
        /// IllegalQuantity and returns 0. A valid letter that was never given returns -1.
        /// </summary>
        public int GetSwitch(int index)
        {
            if (index < 65 || ((index > 90) && (index < 97)) || (index > 122))
            {
                RaiseError(ErrorCode.IllegalQuantity, "");
                return 0;
            }
            return switches[index];
        }

        protected override void shutdown()
        {
            switches = null;
            arguments = null;
            base.shutdown();
        }
    }
}
