/*
 * Resolves symbolic jump targets in the emitted code into relative offsets. During code
 * generation, AddLink records where a tag's code begins, and AddJump registers a tag reference and
 * returns the index that Linker expects to find as a jump operand. Extends adds links so that a
 * derived class's method tags reach inherited base methods. Linker then walks the finished code
 * once, replaces each stored jump index with the distance to its link's address, and writes both
 * tables to JumpTable.txt. Clear resets both tables and the compiler's LinkCounter between uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace LiquidCompiler.Echoes
{
    /// <summary>
    /// A label definition: Tag resolves to the code address held in Address.
    /// </summary>
    public class Link {
        public string Tag { get; set; }
        public int Address { get; set; }

        public override string ToString() {
            return "Link: " + Tag + " ( @ " + Address.ToString() + ")";
        }
    }

    /// <summary>
    /// A reference to a tag; its position in the jumps list is the index placed in the code.
    /// LineNumber is part of its identity, so the same tag used from two lines gets two entries.
    /// </summary>
    public class Jump {
        public int LineNumber { get; set; }
        public string Tag { get; set; }

        public override string ToString() {
            return "Jump: " + Tag + " ( @ " + LineNumber.ToString() + ")";
        }
    }

    public class JumpTable {
        private Compiler compiler;
        private SymbolTable symbolTable;
        private List<Link> links = new List<Link>();
        private List<Jump> jumps = new List<Jump>();

        public JumpTable(Compiler compiler) {
            this.compiler = compiler;
            this.symbolTable = compiler.SymbolTable;
        }

        public void Clear() {
            links.Clear();
            jumps.Clear();
            compiler.LinkCounter = 0;
        }

        /// <summary>
        /// Sets the tag's address to the current code length, which is where the next appended word
        /// lands. A tag that is already present is moved to the new address rather than duplicated.
        /// </summary>
        public void AddLink(string tag) {
            Link link = links.FirstOrDefault(x => x.Tag == tag);
            if (link == null) {
                links.Add(new Link { Tag = tag, Address = compiler.CodeBuckets.Code.Count });
            } else {
                link.Address = compiler.CodeBuckets.Code.Count;
            }
        }

        /// <summary>
        /// Appends without checking for an existing tag. Linker uses the first link with a matching
        /// tag, so a later duplicate is never matched.
        /// </summary>
        public void AddLink(string tag, int address) {
            links.Add(new Link { Tag = tag, Address = address });
        }

        /// <summary>
        /// Returns the existing index for an equal line and tag pair, otherwise appends a new
        /// entry; the search is linear in the number of jumps.
        /// </summary>
        public int AddJump(int lineNumber, string tag) {
            int index = jumps.FindIndex(x => x.LineNumber == lineNumber && x.Tag == tag);
            if (index == -1) {
                jumps.Add(new Jump { LineNumber = lineNumber, Tag = tag });
                index = jumps.Count - 1;
            }
            return index;
        }

        /// <summary>
        /// Links each public or protected, non-constructor base method under the derived class's
        /// tag, pointing at the base method's address; methods whose Target.Address is -1 are
        /// skipped. A link for the same tag made with AddLink(tag) still wins: after this it moves
        /// the inherited link, and before this it sits first so the appended one is never matched.
        /// </summary>
        public void Extends(LiquidClass liquidClass, LiquidClass baseLiquidClass) {
            if (baseLiquidClass != LiquidClass.None) {
                int a, count;
                string className = symbolTable.GetClassTag(liquidClass, LiquidClass.None);
                string baseClassName = symbolTable.GetClassTag(baseLiquidClass, LiquidClass.None);
                List<Method> methods = symbolTable.Methods;
                count = methods.Count;
                for (a = 0; a < count; a++) {
                    Method method = methods[a];
                    if (method.ClassTag == baseClassName && method.Tag != "Constructor") {
                        if (method.AccessModifier == AccessModifier.Public || method.AccessModifier == AccessModifier.Protected) {
                            if (method.Target.Address != -1) {
                                AddLink("beginf#" + className + "|" + symbolTable.GetTypeTag(method.ReturnLiquidType) + ":" + method.Tag + method.Parameters, method.Target.Address);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Steps over instructions by their Microcode sizes, so each Size must match the emitted
        /// layout or the walk lands on operand words. Operands are overwritten in place, so Linker
        /// must run only once per code buffer. A backward jump gets a negative offset: a Jump at 10
        /// targeting address 4 stores 4 - 12 = -8.
        /// </summary>
        public void Linker() {
            int address;
            CodeBucket code = compiler.CodeBuckets.Code;
            Link link;
            int jumpIndex;
            int opcode;

            for (address = 0; address < code.Count; ) {
                opcode = code[address];
                switch ((pCode)opcode) {
                case pCode.Jump:
                case pCode.JumpFalse:
                case pCode.JumpTrue:
                case pCode.Gosub:
                case pCode.Call:
                    jumpIndex = code[address + 1];
                    // jumpIndex must be an index returned by AddJump; a tag with no link throws.
                    link = links.FirstOrDefault(x => x.Tag == jumps[jumpIndex].Tag);
                    if (link == null) {
                        throw new Exception("Unresolved link");
                    }
                    // The offset counts from the word after the operand. Example: a Jump at 10
                    // whose link is at 30 advances address to 12 and stores 18.
                    code[address + 1] = link.Address - (address += 2);
                    break;

                // CallClass has two operand words, and the jump index is in the second one, so the
                // offset is measured from address + 3.
                case pCode.CallClass:
                    jumpIndex = code[address + 2];
                    link = links.FirstOrDefault(x => x.Tag == jumps[jumpIndex].Tag);
                    if (link == null) {
                        throw new Exception("Unresolved link");
                    }
                    code[address + 2] = link.Address - (address += 3);
                    break;

                default:
                    address += compiler.Microcode[opcode].Size;
                    break;
                }
            }
            writeJumpTableToDisk("JumpTable.txt");
        }

        /// <summary>
        /// Lists links, then jumps, each in list order; a jump's 0-based position, which is not
        /// printed, is the index that code operands referred to.
        /// </summary>
        public void writeJumpTableToDisk(string fileName) {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("LINKS");
            sb.AppendLine(new string('=', 50));

            foreach (Link link in links) {
                sb.AppendLine($"Address={link.Address,5}, Tag={link.Tag}");
            }
            sb.AppendLine();
            sb.AppendLine("JUMPS");
            sb.AppendLine(new string('=', 50));

            foreach (Jump jump in jumps) {
                sb.AppendLine($"LineNumber={jump.LineNumber,5}, Tag={jump.Tag}");
            }
            sb.AppendLine();

            File.WriteAllText(Program.LiquidTempPath + fileName, sb.ToString());
        }
    }
}
