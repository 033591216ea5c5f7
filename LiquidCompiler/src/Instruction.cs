/*
 * Holds one microcode instruction: its text, operation and size, and flags for which of A0, BX,
 * C0, D0 and SP it changes, built from four strings.
 */
using System;

namespace LiquidCompiler {
    public class Instruction {
        public string Text      { get; }
        public string Operation { get; }

        public int Size { get; }

        public bool ChangeA0 { get; }
        public bool ChangeBX { get; }
        public bool ChangeC0 { get; }
        public bool ChangeD0 { get; }
        public bool ChangeSP { get; }

        public Instruction(string text, string operation, string size, string change) {
            Text      = text;
            Operation = operation;
            // Convert.ToInt32 throws on non-numeric text.
            Size      = Convert.ToInt32(size);

            // change is a comma list, lowercased so case doesn't matter; empty entries are dropped
            // but entries aren't trimmed, so "a0,sp" sets two flags, "a0, sp" only ChangeA0, and
            // unknown names are ignored.
            string[] values = change.ToLower().Split(new [] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach(string value in values) {
                switch(value) {
                    case "a0":
                        ChangeA0 = true;
                        break;
                    case "bx":
                        ChangeBX = true;
                        break;
                    case "c0":
                        ChangeC0 = true;
                        break;
                    case "d0":
                        ChangeD0 = true;
                        break;
                    case "sp":
                        ChangeSP = true;
                        break;
                }
            }
        }
    }
}
