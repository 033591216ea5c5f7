/*
 * Fills an instruction table from Microcode.txt in the assets folder during construction and
 * returns entries by id through the indexer.
 */
using System;
using System.IO;

namespace LiquidCompiler {
    public class Microcode {
        private Instruction[] instructions;

        // --- Methods ---

        public Microcode() {
            // Ids follow file order from 0 to 257; unfilled slots read as null, and a 259th entry
            // throws IndexOutOfRangeException.
            instructions = new Instruction[258];
            load(Program.AssetsPath + "Microcode.txt");
        }

        public Instruction this[int id] {
            get => instructions[id];
        }

        private void load(string path) {
            string line = "";
            int    id   = 0;

            using(StreamReader sr = File.OpenText(path)) {
                while(true) {
                    line = sr.ReadLine();
                    if(line == null) {
                        return;
                    }

                    line = line.Trim();
                    if(line == "") {
                        continue;
                    }

                    // comment
                    if(line[0] == ';') {
                        continue;
                    }

                    // delimiter
                    if(line != "-----") {
                        // Besides blank and ';' lines, only the "-----" separator may appear, and
                        // it opens an entry.
                        throw new InvalidDataException("Unexpected line in microcode: " + line);
                    }

                    // The four lines after each separator are read untrimmed as text, operation,
                    // size and change, in that order.
                    string text      = sr.ReadLine();
                    string operation = sr.ReadLine();
                    string size      = sr.ReadLine();
                    string change    = sr.ReadLine();

                    instructions[id++] = new Instruction(text, operation, size, change);
                } // end while
            } // end using
        } // end load
    } // end Microcode
} // end namespace
