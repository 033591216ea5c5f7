using System;
using System.Collections.Generic;

namespace LiquidCompiler.Echoes
{
    /// <summary>
    /// Turns a compiled program file into a text listing. It keeps the code segments of the most
    /// recent file so that it can put source lines above the instructions.
    /// </summary>
    public class Disassembler
    {
        // instance of microcode object (used by the disassembler)
        Microcode microcode;

        // list of code segments
        List<CodeSegment> codeSegments;
		
        // constructor
        public Disassembler(Microcode microcode)
        {
            this.microcode = microcode;

            // create a new list of code segments
            codeSegments = new List<CodeSegment>();
        }

        // get a reference to a code segment at a particular location
        CodeSegment getCodeSegment(int pc)
        {
            // This returns null for any pc not covered by a segment, and the caller treats that as
            // generated code.
            if (codeSegments != null)
                foreach (CodeSegment segment in codeSegments)
                {
                    // The end position is inclusive. When segments overlap, the first one in list
                    // order wins.
                    if (pc >= segment.StartPosition && pc <= segment.EndPosition)
                        return segment;
                }
            return null;
        }

        /// <summary>
        /// Diassemble IRIS Executable file
        /// </summary>
        /// <param name="sourceFilePath">Location of the EXECUTABLE file</param>
        /// <param name="sourceFileName">EXECUTABLE file name</param>
        /// <param name="outputFileName">Output file name (file will be created)</param>
        public void Disassemble(string sourceFilePath, string sourceFileName, string outputFileName)
        {
            // check if executable file exists, if not then throw an exception
            if (!System.IO.File.Exists(sourceFilePath + "\\" + sourceFileName))
                throw (new Exception("File not found"));

            // create a new output file called <output path>\<output filename>
            using (System.IO.BinaryWriter output = new System.IO.BinaryWriter(System.IO.File.Create(outputFileName)))
            {
                // open a stream to the executable file
                using (System.IO.BinaryReader input = new System.IO.BinaryReader(System.IO.File.OpenRead(sourceFilePath + "\\" + sourceFileName)))
                {
                    // read IRIS signature "LDXv3.00"
                    string signature = Reader.ReadString(input);

                    // check for correct signature
                    if (signature.Substring(0, 4) != "LDXv")
                        throw (new Exception("File header is corrupted"));

                    // check if version is correct (this disassembler supports version 3.00)
                    if (signature.Substring(4, 4) != "3.00")
                        throw (new Exception("Unsupported file version"));

                    // check to see if machine architecture is 32 bit
                    if (Reader.ReadInt(input) != 32)
                        throw (new Exception("Unsupported architecture"));

                    // read process type
                    ProcessType processType = (ProcessType)Reader.ReadInt(input);
                    string processName = Reader.ReadString(input);
                         
                    // skip the debug-mode flag (1 or 0)
                    Reader.ReadInt(input);

                    // write process type information to output
                    switch (processType)
                    {
                        case ProcessType.Library:
                            Writer.WriteLine(output, "Library \"" + processName + "\"");
                            break;
                        case ProcessType.Process:
                            Writer.WriteLine(output, "Process \"" + processName + "\"");
                            break;
                        case ProcessType.Widget:
                            Writer.WriteLine(output, "Widget \"" + processName + "\"");
                            break;
                        case ProcessType.App:
                            Writer.WriteLine(output, "App \"" + processName + "\"");
                            break;
                        case ProcessType.RetroApp:
                            Writer.WriteLine(output, "RetroApp \"" + processName + "\"");
                            break;
                        case ProcessType.Applet:
                            Writer.WriteLine(output, "Applet \"" + processName + "\"");
                            break;
                        case ProcessType.RetroApplet:
                            Writer.WriteLine(output, "RetroApplet \"" + processName + "\"");
                            break;
                        case ProcessType.GLApp:
                            Writer.WriteLine(output, "GLApp \"" + processName + "\"");
                            break;
                        case ProcessType.Console:
                            Writer.WriteLine(output, "Console \"" + processName + "\"");
                            break;
                        default:
                            // By this point the output file has already been created, so an
                            // unknown type leaves behind a partly written listing.
                            throw new NotSupportedException("Unsupported process type");
                    }
					
                    Writer.WriteLine(output, "");

                    // find out number of process properties
                    Writer.WriteLine(output, "ProcessProperties");
                    Writer.WriteLine(output, new string('=', 50));
                    int remaining = Reader.ReadInt(input);
                    // A count of zero prints "<empty>". A negative count prints nothing and reads
                    // no properties.
                    if (remaining == 0)
                        Writer.WriteLine(output, "<empty>");
                    else
                        while (remaining > 0)
                        {
                            // read property name
                            string propertyName = Reader.ReadString(input);

                            // read property value
                            string propertyValue = Reader.ReadString(input);

                            // write property information
                            Writer.WriteLine(output, propertyName + ": " + propertyValue);
                            remaining--;
                        }

                    Writer.WriteLine(output, "");
					
                    // read files tables from executable file
                    Writer.WriteLine(output, "FileTable");
                    Writer.WriteLine(output, new string('=', 50));
                    string[] files = Reader.ReadStringArray(input);
                    int fileCount = files.Length;
                    // Entries are listed with their index, because instructions and code segments
                    // refer to files by that number.
                    if (fileCount == 0)
                        Writer.WriteLine(output, "<empty>");
                    else
                        for (int t = 0; t < fileCount; t++)
                            Writer.WriteLine(output, string.Format("{0,5}: \"{1}\"", t, files[t]));

                    Writer.WriteLine(output, "");

                    // read string tables from executable file
                    Writer.WriteLine(output, "StringTable");
                    Writer.WriteLine(output, new string('=', 50));
                    string[] stringTable = Reader.ReadStringArray(input);
                    int stringCount = stringTable.Length;
                    // The index shown is the value that "{s}" operands use to look up the string.
                    if (stringCount == 0)
                        Writer.WriteLine(output, "<empty>");
                    else
                        for (int t = 0; t < stringCount; t++)
                            Writer.WriteLine(output, string.Format("{0,5}: \"{1}\"", t, stringTable[t]));

                    Writer.WriteLine(output, "");

                    // read alias tables from executable file
                    Writer.WriteLine(output, "AliasTable");
                    Writer.WriteLine(output, new string('=', 50));
                    int aliasCount = Reader.ReadInt(input);
                    // The table is sized from the count in the file. Its index t is the same
                    // number that alias operands in the code space use, so "alias {0}" looks names
                    // up here.
                    string[] aliasTable = new string[aliasCount];
                    if (aliasCount == 0)
                        Writer.WriteLine(output, "<empty>");
                    else
                        for (int t = 0; t < aliasCount; t++)
                        {
                            // an alias table entry identifies an operation that is either
                            // - registering a new class, along with where the class inherits
                            // - binding a stub to file,
                            // - binding a virtual method to a local address
                            // - or binding a reserved function to a computed address
                            string aliasName = "";
                            string aliasBaseClass = "";

                            // read the alias table entries FC
                            switch (Reader.ReadInt(input))
                            {
                                case 1: // New Class registration
                                    aliasName = Reader.ReadString(input);
                                    aliasBaseClass = Reader.ReadString(input);

                                    if (aliasBaseClass != "")
                                        Writer.WriteLine(output, string.Format("{0,5}: New class {1} extends {2}", t, aliasName, aliasBaseClass));
                                    else
                                        Writer.WriteLine(output, string.Format("{0,5}: New class {1}", t, aliasName));
                                    break;
                                case 2: // New Class registration with properties
                                    aliasName = Reader.ReadString(input);
                                    aliasBaseClass = Reader.ReadString(input);

                                    if (aliasBaseClass != "")
                                        Writer.WriteLine(output, string.Format("{0,5}: New class {1} extends {2}", t, aliasName, aliasBaseClass));
                                    else
                                        Writer.WriteLine(output, string.Format("{0,5}: New class {1}", t, aliasName));

                                    // read class location in codeSpace
                                    Reader.ReadInt(input);

                                    // read the number of class properties
                                    int fieldCount = Reader.ReadInt(input);

                                    // This lists each class property on its own line, indented
                                    // under the class.
                                    while (fieldCount > 0)
                                    {
                                        // read TAG for class property
                                        string tag = Reader.ReadString(input);

                                        // read whether this object is an object reference or not
                                        bool isObject = Reader.ReadBool(input);

                                        Writer.WriteLine(output, new string(' ', 10) + string.Format("Tag={0,26}, isObject [{1}]", tag, isObject));
                                        fieldCount--;
                                    }

                                    break;
                                case 3: // bind stub TAG
                                    aliasName = Reader.ReadString(input);

                                    Writer.WriteLine(output, string.Format("{0,5}: Bind stub {1}", t, aliasName));
                                    break;
                                case 4: // bind virtual method TAG
                                    aliasName = Reader.ReadString(input);

                                    // location
                                    int binding = Reader.ReadInt(input);
                                    // The value 1 means the method is local and nothing more
                                    // follows. Any other value is followed by one more int, and it
                                    // must be read to keep the stream aligned.
                                    if (binding == 1) // virtual method defined locally
                                        Writer.WriteLine(output, string.Format("{0,5}: Bind virtual method {1}", t, aliasName));
                                    else // virtual method bound to an external method (which is located @ binding)
                                    {
                                        int location = Reader.ReadInt(input);
                                        Writer.WriteLine(output, string.Format("{0,5}: Bind virtual method {1} @ {2}", t, aliasName, location));
                                    }
                                    break;
                                case 5: // bind reserved function TAG
                                    aliasName = Reader.ReadString(input);

                                    Writer.WriteLine(output, string.Format("{0,5}: Bind reserved function {1}", t, aliasName));

                                    // location
                                    Reader.ReadInt(input);
                                    break;
                                default:
                                    // An unknown entry kind stops the run, because the length of
                                    // its data cannot be known and every later read would be out
                                    // of step.
                                    throw new Exception("Corrupted executable");
                            }
                            // Only the name is kept, so an instruction that refers to this entry
                            // shows the class, stub or method name.
                            aliasTable[t] = aliasName;
                        }

                    Writer.WriteLine(output, "");

                    // read code segments, if any
                    Writer.WriteLine(output, "CodeSegments");
                    Writer.WriteLine(output, new string('=', 50));
                    int count = Reader.ReadInt(input);

                    // The list is replaced for each file, so segments from a previous call can
                    // never match addresses in this one.
                    codeSegments = new List<CodeSegment>();

                    if (count == 0)
                        Writer.WriteLine(output, "<empty>");
                    else
                        for (int t = 0; t < count; t++)
                        {
                            // read file number attribute from executable
                            int fileNumber = Reader.ReadInt(input);

                            // read line number attribute from executable
                            int lineNumber = Reader.ReadInt(input);

                            // read line position attribute from executable
                            int positionOfLine = Reader.ReadInt(input);

                            // read the segment start position
                            int startPosition = Reader.ReadInt(input);
                            int endPosition = Reader.ReadInt(input);

                            // read the segment source code
                            string sourceCode = Reader.ReadString(input);

                            // create a new code segment and add to list of code segments
                            CodeSegment segment = new CodeSegment(fileNumber, lineNumber, positionOfLine);
                            segment.StartPosition = startPosition;
                            segment.EndPosition = endPosition;
                            segment.SourceCode = sourceCode;

                            codeSegments.Add(segment);

                            // The widths are fixed, so the columns line up for values of up to 7
                            // digits.
                            Writer.WriteLine(output, string.Format("FN={0,3} LN={1,5} LP={2,5} Code={3,7} to {4,7}: {5}",
                                fileNumber, lineNumber, positionOfLine, startPosition, endPosition, sourceCode));
                        }

                    Writer.WriteLine(output, "");

                    // read global memory requirements
                    int globalMemoryRequired = Reader.ReadInt(input);
                    Writer.WriteLine(output, "Dataspace");
                    Writer.WriteLine(output, new string('=', 50));
                    Writer.WriteLine(output, "Global memory required: " + globalMemoryRequired.ToString());
                    Writer.WriteLine(output, "");

                    // read objects (if any)
                    remaining = Reader.ReadInt(input);
                    if (remaining == 0)
                        Writer.WriteLine(output, "<empty>");
                    else
                        while (remaining > 0)
                        {
                            // read TAG-NAME for object occupying memory
                            string tagName = Reader.ReadString(input);

                            // see if tagged-memory occupier is an object reference or not
                            bool isObject = Reader.ReadBool(input);

                            Writer.WriteLine(output, string.Format("Tag={0,26}, isObject [{1}]", tagName, isObject));
                            remaining--;
                        }

                    Writer.WriteLine(output, "");

                    // read codespace
                    Writer.WriteLine(output, "Codespace");
                    int[] codeSpace = Reader.ReadIntArray(input);

                    // disassemble
                    int pc = 0;
                    // The "last" values start at 0, so the first header depends on whether the
                    // first segment is also file 0, line 0.
                    int lastFileNumber = 0;
                    int lastLineNumber = 0;
                    int localFileNumber = 0;
                    int localLineNumber = 0;

                    while (pc < codeSpace.Length)
                    {
                        // locate codespace atom in comment space
                        // first look for mention of source code in code segments
                        CodeSegment segment = getCodeSegment(pc);
                        if (segment != null)
                        {
                            localFileNumber = segment.FileNumber;
                            localLineNumber = segment.LineNumber;
                        }
                        else
                        {
                            // -1 never matches a real file or line, so moving into or out of
                            // uncovered code always prints a new header.
                            localFileNumber = -1;
                            localLineNumber = -1;
                        }

                        // display source code above block of atom instructions as a comment 
                        if ((localFileNumber != lastFileNumber) || (localLineNumber != lastLineNumber))
                        {
                            // mark as auto generated code if location is -1
                            if (segment == null)
                            {
                                Writer.WriteLine(output, new string('-', 50));
                                Writer.WriteLine(output, "// auto generated code");
                                Writer.WriteLine(output, new string('-', 50));
                            }
                            else
                            {
                                // get source code from code segment
                                string sourceCode = segment.SourceCode;

                                // write source code in a box
                                Writer.WriteLine(output, new string('-', 50));
                                // The source text is trimmed so that leading indentation and
                                // trailing line breaks do not spill into the box.
                                Writer.WriteLine(output, sourceCode.Trim());
                                Writer.WriteLine(output, new string('-', 50));
                            }
                            lastFileNumber = localFileNumber;
                            lastLineNumber = localLineNumber;
                        }

                        // disassemble atom instruction
                        int instructionAddress = pc;
                        // This call advances pc by the instruction's size from the microcode
                        // table, which is what moves the loop forward. An opcode whose size is
                        // zero would make this loop run forever.
                        string asm = Disassemble(ref pc, codeSpace, stringTable, aliasTable);
                        // instructionAddress holds the address from before the call, so each line is
                        // labelled with the instruction's own start and not the address of the next one.
                        Writer.WriteLine(output, string.Format("{0,7}: {1}", instructionAddress, asm));
                    }

                    Writer.WriteLine(output, new string('=', 50));
                }
            }
        }

        /// <summary>
        /// Disassemble a single Assembly instruction at position pc
        /// </summary>
        /// <param name="pc">Program counter location</param>
        /// <param name="codeSpace">Code space</param>
        /// <param name="stringTable">String table (can be null)</param>
        /// <param name="aliasTable">Alias table (can be null)</param>
        /// <returns>Returns a string representation of the Assembly instruction</returns>
        public string Disassemble(ref int pc, int[] codeSpace, string[] stringTable, string[] aliasTable)
        {
            int code = codeSpace[pc];
            // The opcode read at pc selects the microcode entry. Its text is a template whose
            // placeholders map to the operands that follow, and its size is the total number of
            // ints the instruction takes.
            string atomName = microcode[code].Text;
            int opSize = microcode[code].Size;

            // first substitute any special format string characters (in microcode description)
            if (atomName.IndexOf("alias {0}") != -1)
                atomName = atomName.Replace("alias {0}",
                    (aliasTable != null) ? aliasTable[codeSpace[pc + 1]] : codeSpace[pc + 1].ToString());

            // "alias {1}" is replaced before the plain "{1}" step for the same reason as "alias
            // {0}". Otherwise the operand number would be put in and " alias" text would be left
            // behind.
            if (atomName.IndexOf("alias {1}") != -1)
                atomName = atomName.Replace("alias {1}",
                    (aliasTable != null) ? aliasTable[codeSpace[pc + 2]] : codeSpace[pc + 2].ToString());
            
            // This step must come after the "alias {0}" step. Otherwise "{0}" inside "alias {0}"
            // would be filled with the raw number and the alias name would never be used.
            if (atomName.IndexOf("{0}") != -1)
                atomName = atomName.Replace("{0}", codeSpace[pc + 1].ToString());

            if (atomName.IndexOf("{1}") != -1)
                atomName = atomName.Replace("{1}", codeSpace[pc + 2].ToString());

            if (atomName.IndexOf("{2}") != -1)
                atomName = atomName.Replace("{2}", codeSpace[pc + 3].ToString());
						
            // "{L}" joins two operand ints, pc+1 and pc+2, into one long value. The instruction
            // therefore has to carry at least two operands.
            if (atomName.IndexOf("{L}") != -1)
                atomName = atomName.Replace("{L}", Util.Int2Long(
                    codeSpace[pc + 1], codeSpace[pc + 2]).ToString());

            // "{f}" reads the bits of a single operand int as a float.
            if (atomName.IndexOf("{f}") != -1)
                atomName = atomName.Replace("{f}", Util.Int2Float(
                    codeSpace[pc + 1]).ToString());

            // "{d}" joins the same two operand ints into a double, so it reads the same slots as
            // "{L}".
            if (atomName.IndexOf("{d}") != -1)
                atomName = atomName.Replace("{d}", Util.Int2Double(
                    codeSpace[pc + 1], codeSpace[pc + 2]).ToString());

            // The first operand is used as an index into the string table, so the table is indexed
            // without a null check here.
            if (atomName.IndexOf("{s}") != -1)
                atomName = atomName.Replace("{s}", stringTable[codeSpace[pc + 1]]);

            // then move the atom PC forward
            pc += opSize;

            // return the encoded instruction string
            return atomName;
        }
		
        /// <summary>
        /// Disassemble a range of Assembly instructions into a token list
        /// </summary>
        /// <param name="startPosition">Start Position</param>
        /// <param name="endPosition">End Position</param>
        /// <param name="codeSpace">Code space</param>
        /// <param name="stringTable">String table (can be null)</param>
        /// <param name="aliasTable">Alias table (can be null)</param>
        /// <returns>Returns a list tokens [ that are pairs]
        /// The pairs are [atom PC, and a string repesentation of the Assembly instruction</returns>
        public List<Tuple<int, string>> Disassemble(int startPosition, int endPosition, int[] codeSpace, string[] stringTable,
            string[] aliasTable = null)
        {
            // create return list
            List<Tuple<int, string>> instructions = new List<Tuple<int, string>>();

            // keep disassembling until PC becomes larger than end position
            int instructionAddress, pc = startPosition;
            // The end position is inclusive and only an instruction's start is checked. The last
            // instruction may therefore run past the end position, and the list always covers
            // whole instructions.
            while (pc <= endPosition)
            {
                // The start address is saved before the call moves pc forward.
                instructionAddress = pc;
                string token = Disassemble(ref pc, codeSpace, stringTable, aliasTable);
                Tuple<int, string> instruction = Tuple.Create<int, string>(instructionAddress, token);
                 
                // append to return list
                instructions.Add(instruction);
            }

            // return list
            return instructions;
        }
    }
}
