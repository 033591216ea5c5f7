using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace LiquidCompiler.Echoes
{
    public class Compiler
    {
        #region Process Properties

        private SQLite db;
        /// <summary>
        /// Set from Compile's argument. When true, parseStatement copies each statement's source
        /// line into its code segment, and writeToDisk writes the flag into the image header as 1
        /// or 0.
        /// </summary>
        public bool DebugMode { get; set; }
        /// <summary>
        /// Decided by the first token of the source. If it is still LiquidClass.None after the
        /// header, no valid header was found and Compile throws. It later picks the output
        /// extension and the process type word in the image, and decides whether main and the jump
        /// to it are allowed.
        /// </summary>
        public LiquidClass ProcessClass { get; set; }
        /// <summary>
        /// The symbol table's tag for ProcessClass. preParseMethod compares it with fixed names
        /// such as "Widget" and "GLApp" to decide where Render methods may be declared.
        /// </summary>
        public string ProcessClassTag { get; set; }
        /// <summary>
        /// Starts as the default name for the header keyword, for example "Console". A string
        /// literal following the header replaces it. It is written to the image right after the
        /// process type.
        /// </summary>
        public string ProcessTag { get; set; }
        /// <summary>
        /// Holds each name and value pair from the header's parenthesized list. The value is kept
        /// as the literal's lexeme, not converted to a number or other type. A name given twice
        /// throws from Dictionary.Add.
        /// </summary>
        public Dictionary<string, string> ProcessProperties { get; set; }
        /// <summary>
        /// Count of global slots. addField hands out addresses with a post-increment, so globals
        /// get 0, 1, 2 and so on. The final count is written to the image and reported as four
        /// bytes per slot.
        /// </summary>
        public int ProcessMemoryRequired { get; set; }
        /// <summary>
        /// Starts with "Standard" and gains each import path, in source order, during pass one.
        /// </summary>
        public List<string> LibraryList { get; set; }
        /// <summary>
        /// Both passes set it to 0. endScope frees only fields whose recorded depth equals this
        /// value.
        /// </summary>
        public int ScopeDepth { get; set; }
        /// <summary>
        /// Name of the class whose members are being compiled, or empty at top level and in main.
        /// When it is non-empty, addField, addConstant and the identifier lookups use class scope.
        /// It is also the first part of every function label.
        /// </summary>
        public string ClassTag { get; set; }
        /// <summary>
        /// "Object" unless the class has an extends clause. parseMethod checks overrides and
        /// special-method placement against this class, and field declarations check Entity and
        /// GraphicElement nesting against it.
        /// </summary>
        public string BaseClassTag { get; set; }
        /// <summary>
        /// Next free instance-field offset of the class being compiled. parseClass seeds it with
        /// the base class's size, addField post-increments it for each field, and the final value
        /// becomes the class's MemoryRequired.
        /// </summary>
        public int ClassMemoryRequired { get; set; }
        public bool IsFunction { get; set; }
        /// <summary>
        /// Name of the method or function being compiled, or empty outside a body. A non-empty
        /// value makes addField create locals and addConstant create function-level constants.
        /// Operator functions carry their symbol in the name, as in "Operator+".
        /// </summary>
        public string FunctionTag { get; set; }
        /// <summary>
        /// The current body's parameter signature, such as "(int,String)", or "()" when there are
        /// no parameters. It is appended to function labels and used when looking members up.
        /// </summary>
        public string FunctionParameters { get; set; }
        /// <summary>
        /// A LiquidType whose Class is None means no return value. parseBody then skips the default
        /// zero and the push of register 0, and parseReturnKeyword parses no expression.
        /// </summary>
        public LiquidType FunctionReturnType { get; set; }
        /// <summary>
        /// Number of stack slots used by the current body's locals and temporaries. It only grows
        /// while the body is parsed. parseBody patches the final value into the Alloc placeholder
        /// and into the DecrSP at the end.
        /// </summary>
        public int FunctionMemoryRequired { get; set; }
        /// <summary>
        /// Gives every if, switch and loop a number that makes its labels unique, such as
        /// "while#3:start". This class only ever increments it, so two structures in one compile
        /// never share a number.
        /// </summary>
        public int LinkCounter { get; set; }
        /// <summary>
        /// Supplies each opcode's word count and flags telling whether it changes A0, D0, C0 or SP.
        /// Both optimizer passes walk code using these sizes.
        /// </summary>
        public Microcode Microcode { get; set; }
        /// <summary>
        /// Holds a (kind, number) pair for each enclosing switch or loop, innermost on top. Loops
        /// and switches push before parsing their body and pop after it. break and continue read
        /// the stack to build their target label.
        /// </summary>
        public Stack<Tuple<string, int>> CodeBlockStack { get; set; }
        #endregion

        #region Process Members

        public SymbolTable SymbolTable { get; set; }
        public AliasTable AliasTable { get; set; }
        public StandardLibrary StandardLibrary { get; set; }
        /// <summary>
        /// One entry per compiled statement, plus one per switch case and default. Each records the
        /// source position and the range of code words produced. writeToDisk stores them all in the
        /// image.
        /// </summary>
        public List<CodeSegment> CodeSegments { get; set; }
        public Loader Loader { get; set; }
        public Lexer Lexer { get; set; }
        public Parser Parser { get; set; }
        /// <summary>
        /// Code is the output program. Expr, SubExpr and Target receive code built while parsing
        /// expressions. EndFunc, EndClass and EndProcess collect release code for locals, instance
        /// fields and globals.
        /// </summary>
        public CodeBuckets CodeBuckets { get; set; }
        /// <summary>
        /// AddJump records a reference to a named label and returns the operand to emit. AddLink
        /// defines a label at the current code position. Linker matches references to definitions
        /// after pass two.
        /// </summary>
        public JumpTable JumpTable { get; set; }
        public Expr Expr { get; set; }
        #endregion

        #region Constructor

        /// <summary>
        /// Only the microcode and the database object are set here. The tables, lexer, parser and
        /// code buckets are built fresh inside Compile.
        /// </summary>
        public Compiler(Microcode microcode)
        {
            db = new SQLite();
            Microcode = microcode;
        }
        #endregion

        #region Compile

        /// <summary>
        /// Compiles one source file to an image next to it. Every failure is returned in
        /// CompilerResults rather than thrown. A CompilerException also carries the location of the
        /// token being parsed.
        /// </summary>
        public CompilerResults Compile(string path, bool debugMode)
        {
            // Taken before the old listings are deleted, so the reported time covers the whole
            // run, including the file write.
            DateTime startTime = DateTime.Now;

            CompilerResults results = new CompilerResults();
            // Split once up front so that both the success and the failure results can report the
            // input path and file name.
            string inputPath = Path.GetDirectoryName(path);
            string inputFile = Path.GetFileName(path);

            DebugMode = debugMode;

            // Listing files that a build may write under Program.LiquidTempPath. This class itself
            // writes PassOne.txt, PassTwo.txt and SymbolTable.txt.
            string[] fileNames =
            {
                "Loader.txt",
                "Lexer.txt",
                "PassOne.txt",
                "PassTwo.txt",
                "SymbolTable.txt",
                "JumpTable.txt",
                "Disassembler.txt",
            };

            // Removes old listings first, so a failed build does not leave behind listings from an
            // earlier run.
            foreach (string fileName in fileNames)
            {
                if (File.Exists(Program.LiquidTempPath + fileName))
                    File.Delete(Program.LiquidTempPath + fileName);
            }

            // A new stack for each compile, so break and continue never see entries left by an
            // earlier run that failed inside a loop.
            CodeBlockStack = new Stack<Tuple<string, int>>();

            // The symbol table is created first because the alias table and the standard library
            // both receive it. It in turn receives the compiler itself.
            SymbolTable = new SymbolTable(this);
            AliasTable = new AliasTable(SymbolTable);
            StandardLibrary = new StandardLibrary(SymbolTable);

            CodeSegments = new List<CodeSegment>();

            // Everything from reading the file onward runs inside the try. Any error, whether a
            // CompilerException or not, becomes a failed CompilerResults.
            try
            {
                // Each stage is built on the previous one: the loader's lines feed the lexer, and
                // the parser and the code buckets both work from the lexer.
                Loader = new Loader(path);
                Lexer = new Lexer(Loader.Lines);
                Parser = new Parser(Lexer);
                CodeBuckets = new CodeBuckets(Lexer);
                JumpTable = new JumpTable(this);
                Expr = new Expr(this);

                // The process state is reset before the header is read, so nothing from an earlier
                // Compile call carries into this one.
                ProcessClass = LiquidClass.None;
                ProcessClassTag = "";
                ProcessTag = "";
                ProcessProperties = new Dictionary<string, string>();
                ProcessMemoryRequired = 0;

                // Head puts the cursor on the first token, so the header keyword must be the very
                // first token of the source.
                Token token = Parser.Head();
                if (token.Type == TokenType.Keyword)
                {
                    switch ((Keyword)token.Data)
                    {
                        case Keyword.Library:
                            ProcessClass = LiquidClass.Library;
                            ProcessTag = "Standard";
                            break;

                        case Keyword.Process:
                            ProcessClass = LiquidClass.Process;
                            ProcessTag = "Process";
                            break;

                        // Retro must be followed by App or Applet. Otherwise the process class
                        // stays None and compilation fails just below.
                        case Keyword.Retro:
                            // The token after retro is consumed here. passOne and passTwo step
                            // over it again after they rewind to the head.
                            token = Parser.Next();
                            if (token.Type == TokenType.Keyword)
                            {
                                if (token.Data == (int)Keyword.App)
                                {
                                    ProcessClass = LiquidClass.RetroApp;
                                    ProcessTag = "RetroApp";
                                }
                                else if (token.Data == (int)Keyword.Applet)
                                {
                                    ProcessClass = LiquidClass.RetroApplet;
                                    ProcessTag = "RetroApplet";
                                }
                            }
                            break;

                        case Keyword.Widget:
                            ProcessClass = LiquidClass.Widget;
                            ProcessTag = "Widget";
                            break;

                        case Keyword.App:
                            ProcessClass = LiquidClass.App;
                            ProcessTag = "App";
                            break;

                        case Keyword.Applet:
                            ProcessClass = LiquidClass.Applet;
                            ProcessTag = "Applet";
                            break;

                        case Keyword.GLApp:
                            ProcessClass = LiquidClass.GLApp;
                            ProcessTag = "GLApp";
                            break;

                        case Keyword.Console:
                            ProcessClass = LiquidClass.Console;
                            ProcessTag = "Console";
                            break;

                        default:
                            break;
                    }
                }

                // Also reached when the first token is not a keyword at all. The catch below
                // reports the token under the cursor as the error location.
                if (ProcessClass == LiquidClass.None)
                    throw new CompilerException("Valid process expected");

                // The class tag is registered as an alias before any code is parsed, so it is in
                // the image's alias table even if nothing else refers to it.
                ProcessClassTag = SymbolTable.GetClassTag(ProcessClass);

                AliasTable.NewClassAlias(ProcessClassTag);

                // An optional string right after the header replaces the default process tag.
                if (Parser.IsNextToken(TokenType.String, 0))
                {
                    token = Parser.Next();
                    ProcessTag = token.Lexeme;
                }

                // Example: ( Width: 320, Title: "Demo" ) adds two entries whose values are the
                // lexemes of the literals. An empty pair of parentheses adds nothing.
                if (Parser.IsNextToken(TokenType.Delimiter, (int)Delimiter.OpenParen)) // parse process properties
                {
                    token = Parser.Next();

                    if (Parser.IsNextToken(TokenType.Delimiter, (int)Delimiter.CloseParen))
                    {
                        token = Parser.Next();
                    }
                    else
                    {
                        while (true)
                        {
                            // Each entry is an identifier, a colon and one literal. Any other
                            // token after the colon throws "Valid argument expected".
                            token = Parser.RequireToken(TokenType.Identifier);
                            string tag = token.Lexeme;

                            Parser.RequireToken(TokenType.Delimiter, (int)Delimiter.Colon);

                            token = Parser.Next();
                            if (token.Type != TokenType.Byte &&
                                token.Type != TokenType.Short &&
                                token.Type != TokenType.Int &&
                                token.Type != TokenType.Long &&
                                token.Type != TokenType.Float &&
                                token.Type != TokenType.Double &&
                                token.Type != TokenType.String &&
                                token.Type != TokenType.Path &&
                                token.Type != TokenType.Color)
                                throw new CompilerException("Valid argument expected");

                            string lexeme = token.Lexeme;

                            // Dictionary.Add throws on a repeated property name. That ends up in
                            // the general catch, without a token location.
                            ProcessProperties.Add(tag, lexeme);

                            // After a value, a closing parenthesis ends the list and anything else
                            // must be a comma. A trailing comma therefore fails when the next
                            // entry's identifier is required.
                            if (Parser.IsNextToken(TokenType.Delimiter, (int)Delimiter.CloseParen))
                            {
                                token = Parser.Next();
                                break;
                            }
                            else
                            {
                                Parser.RequireToken(TokenType.Delimiter, (int)Delimiter.Comma);
                            }
                        }
                    }
                }

                // Created after the header and before pass one, because preParseImport appends to
                // it.
                LibraryList = new List<string>();
                LibraryList.Add("Standard");

                // Pass one must run first. It turns identifiers into class tokens and registers
                // the signatures that pass two looks up.
                passOne();
                passTwo();

                // The image is written beside the source, under the source's base name.
                string outputPath = Path.GetDirectoryName(path);
                string outputFile = Path.GetFileNameWithoutExtension(path);

                // Libraries get .ldu, widgets get .ldw, and every other process class gets .ldx.
                // For example, a source named Demo with the App header produces Demo.ldx.
                switch (ProcessClass)
                {
                    case LiquidClass.Library:
                        outputFile = outputFile + ".ldu";
                        break;

                    case LiquidClass.Widget:
                        outputFile = outputFile + ".ldw";
                        break;

                    default:
                        outputFile = outputFile + ".ldx";
                        break;
                }

                // Reached only when both passes finished without throwing, so a failed build never
                // writes an output file.
                writeToDisk(outputPath, outputFile);

                TimeSpan elapsed = DateTime.Now - startTime;

                results.Success = true;
                results.InputPath = inputPath;
                results.InputFile = inputFile;
                results.OutputPath = outputPath;
                results.OutputFile = outputFile;
                results.LineCount = Loader.Lines.Count;
                // Each code word is 4 bytes. For example, a code count of 101 reports 404 bytes.
                results.CodeSpaceInBytes = CodeBuckets.Code.Count * 4;
                // Each global slot counts as four bytes, so ten globals report 40 bytes.
                results.DataSpaceInBytes = ProcessMemoryRequired * 4;
                // For example, "00:00:01.2345678" becomes "00:00:01.23".
                results.ElapsedTime = elapsed.ToString(@"hh\:mm\:ss\.ff");
            }
            catch (CompilerException ex)
            {
                results.Success = false;
                results.InputPath = inputPath;
                results.InputFile = inputFile;
                results.OutputPath = "";
                results.OutputFile = "";
                results.ExceptionMessage = ex.Message;
                results.Exception = ex.ToString();
                results.ExceptionStackTrace = ex.StackTrace;

                // Peek returns the token where parsing stopped. That is the location reported for
                // the error.
                Token token = Parser.Peek();
                // Line numbers and file numbers are 1-based. A zero means the token has no source
                // location to report.
                if (token.FileNumber != 0 && token.LineNumber != 0)
                {
                    // The line text comes from the loader. FileTable is indexed from 0, hence the
                    // minus one on the file number.
                    results.Line = Loader.GetLine(token.FileNumber, token.LineNumber);
                    results.TokenFileName = Loader.FileTable[token.FileNumber - 1];
                    results.TokenLineNumber = token.LineNumber;
                    results.TokenLinePosition = token.LinePosition;
                    results.TokenType = token.Type.ToString();
                    results.TokenLexeme = token.Lexeme;
                }
            }
            catch (Exception ex)
            {
                // Any other exception, including NotImplementedException from unsupported
                // constructs, is reported without a source location.
                results.Success = false;
                results.InputPath = inputPath;
                results.InputFile = inputFile;
                results.OutputPath = "";
                results.OutputFile = "";
                results.ExceptionMessage = ex.Message;
                results.Exception = ex.ToString();
                results.ExceptionStackTrace = ex.StackTrace;
            }

            return results;
        }

        /// <summary>
        /// Writes the binary image to a temp file and then copies it over the output. The order of
        /// the writes is the file format, so a reader must follow the same sequence.
        /// </summary>
        private void writeToDisk(string outputPath, string outputFile)
        {
            // Both the native-class entries and the global list below filter this one list. The
            // fields list is reused for each filter and cleared before each use.
            List<Field> allFields = SymbolTable.Fields;
            List<Field> fields = new List<Field>();

            // A stale temp file from an earlier run is removed before File.Create.
            if (File.Exists(Program.LiquidTempPath + "temp.ldx")) // Default Header
                File.Delete(Program.LiquidTempPath + "temp.ldx");

            // The using block closes the stream before File.Copy below reads the file.
            using (BinaryWriter binaryWriter = new BinaryWriter(File.Create(Program.LiquidTempPath + "temp.ldx")))
            {
                // The eight-character id and the architecture width open the image, ahead of the
                // process type.
                string id = "LDXv3.00";
                int architectureBits = 32;

                Writer.Write(binaryWriter, id);
                Writer.Write(binaryWriter, architectureBits);

                // The process type follows as an int. A class with no case here throws
                // NotImplementedException, so the copy below never runs and Compile reports a
                // failure.
                switch (ProcessClass)
                {
                    case LiquidClass.Library:
                        Writer.Write(binaryWriter, (int)ProcessType.Library);
                        break;

                    case LiquidClass.Process:
                        Writer.Write(binaryWriter, (int)ProcessType.Process);
                        break;

                    case LiquidClass.Widget:
                        Writer.Write(binaryWriter, (int)ProcessType.Widget);
                        break;

                    case LiquidClass.App:
                        Writer.Write(binaryWriter, (int)ProcessType.App);
                        break;

                    case LiquidClass.RetroApp:
                        Writer.Write(binaryWriter, (int)ProcessType.RetroApp);
                        break;

                    case LiquidClass.Applet:
                        Writer.Write(binaryWriter, (int)ProcessType.Applet);
                        break;

                    case LiquidClass.RetroApplet:
                        Writer.Write(binaryWriter, (int)ProcessType.RetroApplet);
                        break;

                    case LiquidClass.GLApp:
                        Writer.Write(binaryWriter, (int)ProcessType.GLApp);
                        break;

                    case LiquidClass.Console:
                        Writer.Write(binaryWriter, (int)ProcessType.Console);
                        break;

                    default:
                        throw new NotImplementedException();
                }

                Writer.Write(binaryWriter, ProcessTag);
                Writer.Write(binaryWriter, DebugMode == true ? 1 : 0);

                Dictionary<string, string> properties = ProcessProperties;
                // The count comes first, so a reader knows how many key and value strings follow.
                Writer.Write(binaryWriter, properties.Count);
                foreach (KeyValuePair<string, string> pair in properties)
                {
                    Writer.Write(binaryWriter, pair.Key);
                    Writer.Write(binaryWriter, pair.Value);
                }

                // The loader's file table comes next. Code segments later refer to it by a 0-based
                // index.
                string[] fileTable = Loader.FileTable.ToArray();
                Writer.Write(binaryWriter, fileTable);

                // The lexer's StringList follows the file table, as one string array.
                string[] stringList = Lexer.StringList.ToArray();
                Writer.Write(binaryWriter, stringList);

                // Alias Table
                AliasTable aliasTable = AliasTable;
                // Each alias entry starts with its type and key. Only types 1, 2, 4 and 5 add
                // further data after them.
                Writer.Write(binaryWriter, aliasTable.Count);

                for (int i = 0; i < aliasTable.Count; i++)
                {
                    int type = aliasTable[i].Type;
                    string key = aliasTable[i].Key;
                    // ExtraData is read as a class id for every alias, but only types 1 and 2 use
                    // the result.
                    LiquidClass aliasClass = (LiquidClass)aliasTable[i].ExtraData;
                    LiquidClass parentClass = LiquidClass.None;

                    Writer.Write(binaryWriter, type);
                    Writer.Write(binaryWriter, key);

                    // Alias types: 1 is a class with its parent tag, 2 is a native class with its
                    // size and object fields, 4 is a method, 5 is a function. Any other type
                    // writes only its type and key.
                    switch (type)
                    {
                        case 1: // LiquidClass
                            // The root of a hierarchy writes an empty string as its parent tag.
                            parentClass = SymbolTable.GetClass(aliasClass).BaseLiquidClass;

                            if (parentClass == LiquidClass.None)
                                Writer.Write(binaryWriter, "");
                            else
                                Writer.Write(binaryWriter, SymbolTable.GetClassTag(parentClass));
                            break;

                        case 2: // Native LiquidClass
                            parentClass = SymbolTable.GetClass(aliasClass).BaseLiquidClass;
                            if (parentClass == LiquidClass.None)
                                Writer.Write(binaryWriter, "");
                            else
                                Writer.Write(binaryWriter, SymbolTable.GetClassTag(parentClass));
                            // After the parent tag come the class's slot count, the number of its
                            // own fields, and then each field.
                            Writer.Write(binaryWriter, SymbolTable.GetClass(aliasClass).MemoryRequired);

                            fields.Clear();
                            foreach (Field candidate in allFields)
                            {
                                // Only fields owned by this class are listed. Locals, which have a
                                // FunctionTag, and fields of other classes are left out.
                                if ((candidate.ClassTag == key) && (candidate.FunctionTag == ""))
                                    fields.Add(candidate);
                            }

                            Writer.Write(binaryWriter, fields.Count);
                            foreach (Field field in fields)
                            {
                                Writer.Write(binaryWriter, field.Tag);
                                // Each field is written with a flag telling whether its type is a
                                // class, that is, whether the value is an object reference.
                                Writer.Write(binaryWriter, field.LiquidType.Class > 0);
                            }
                            break;

                        case 4: // Method
                            // Keys have the shape "Class|ret:Name(params)". For example,
                            // "Vec|int:Len()" gives class Vec, name Len and parameters "()".
                            int index = key.IndexOf('|');

                            string className = key.Substring(0, index);
                            LiquidClass liquidClass = SymbolTable.FindClass(className);
                            if (liquidClass == LiquidClass.None)
                                throw new Exception("Native class not found");

                            // For a key with no return type, such as "Vec|:Constructor()", the
                            // text after the bar is ":Constructor()". The colon sits at index 0,
                            // so the name becomes "Constructor" with parameters "()".
                            string methodName = key.Substring(index + 1);
                            index = methodName.IndexOf(':');
                            methodName = methodName.Substring(index + 1);
                            index = methodName.IndexOf('(');
                            string methodParameters = methodName.Substring(index, methodName.Length - index);
                            methodName = methodName.Substring(0, index);

                            // Looked up by class, name and the exact parameter string. A missing
                            // method ends the build with "Method not found".
                            Method method = SymbolTable.GetMethod(className, methodName, methodParameters);
                            if (method == null)
                                throw new Exception("Method not found: " + key);

                            // A method with a stub is written as 1 with no address. Otherwise it
                            // is written as 2 followed by its code address.
                            if (method.Stub != "")
                            {
                                Writer.Write(binaryWriter, 1);
                            }
                            else
                            {
                                Writer.Write(binaryWriter, 2);
                                Writer.Write(binaryWriter, method.Target.Address);
                            }
                            break;

                        case 5: // Function
                            // Function keys are split exactly like method keys: class before the
                            // bar, return type before the colon, parameters from the opening
                            // parenthesis.
                            index = key.IndexOf('|');

                            className = key.Substring(0, index);
                            liquidClass = SymbolTable.FindClass(className);
                            if (liquidClass == LiquidClass.None)
                                throw new Exception("Native class not found");

                            string functionName = key.Substring(index + 1);
                            index = functionName.IndexOf(':');
                            functionName = functionName.Substring(index + 1);
                            index = functionName.IndexOf('(');
                            string functionParameters = functionName.Substring(index, functionName.Length - index);
                            functionName = functionName.Substring(0, index);


                            Function function = SymbolTable.GetFunction(className, functionName, functionParameters);
                            // A function is always written with its code address, whereas a method
                            // may be written as a stub.
                            Writer.Write(binaryWriter, function.Target.Address);
                            break;

                        default:
                            break;
                    }
                }

                // Code Segments
                Writer.Write(binaryWriter, CodeSegments.Count);
                foreach (CodeSegment codeSegment in CodeSegments)
                {
                    // File numbers start at 1 in tokens but the file table starts at 0.
                    Writer.Write(binaryWriter, codeSegment.FileNumber - 1);
                    // Then come the line, the position, the first and last code word, and the
                    // source text, which parseStatement fills only in debug mode.
                    Writer.Write(binaryWriter, codeSegment.LineNumber);
                    Writer.Write(binaryWriter, codeSegment.LinePosition);
                    Writer.Write(binaryWriter, codeSegment.StartPosition);
                    Writer.Write(binaryWriter, codeSegment.EndPosition);
                    Writer.Write(binaryWriter, codeSegment.SourceCode);
                }

                // The global slot count is followed by the global fields, those with neither a
                // class tag nor a function tag.
                Writer.Write(binaryWriter, ProcessMemoryRequired);

                fields.Clear();
                foreach (Field candidate in allFields)
                {
                    if ((candidate.ClassTag == "") && (candidate.FunctionTag == ""))
                        fields.Add(candidate);
                }

                Writer.Write(binaryWriter, fields.Count);
                foreach (Field field in fields)
                {
                    Writer.Write(binaryWriter, field.Tag);
                    Writer.Write(binaryWriter, field.LiquidType.Class > 0);
                }

                // The code is written last, as one int array.
                int[] code = CodeBuckets.Code.Bucket.ToArray();
                Writer.Write(binaryWriter, code);
                // A trailing 0 follows the code array.
                Writer.Write(binaryWriter, 0);
            }

            // Any existing output file is overwritten. The path is joined with a backslash.
            File.Copy(Program.LiquidTempPath + "temp.ldx", outputPath + "\\" + outputFile, true); // copy bin to path

            // The temp copy is removed once the output is in place.
            if (File.Exists(Program.LiquidTempPath + "temp.ldx")) // Delete Header
                File.Delete(Program.LiquidTempPath + "temp.ldx");
        }

        /// <summary>
        /// Works on a copy, so the caller's bucket is left unchanged. Pass two then runs over pass
        /// one's output, not over the original.
        /// </summary>
        public CodeBucket Optimize(CodeBucket codeBucket)
        {
            CodeBucket result = codeBucket.Copy();

            result = optimizePassOne(result);
            result = optimizePassTwo(result);

            return result;
        }

        /// <summary>
        /// Peephole pass that rewrites fixed opcode windows into shorter single instructions. The
        /// cursor must always stay on an instruction boundary. Every matching rule advances it by
        /// exactly the words it consumed, and anything unmatched is copied whole, using the size
        /// from Microcode.
        /// </summary>
        private CodeBucket optimizePassOne(CodeBucket codeBucket)
        {
            CodeBucket result = new CodeBucket(Lexer);

            int start = 0;
            int finish = codeBucket.Count;
            int cursor = start;
            do
            {
                // Folds a run of stack adjustments into one instruction carrying the sum of the
                // operands. For example, operands 2, 1 and 3 become a single DecrSP 6.
                if (codeBucket[cursor] == (int)pCode.DecrSP && codeBucket[cursor + 2] == (int)pCode.DecrSP) // DecrSP #, DecrSP #
                {
                    // The first pair covers four words. Each further DecrSP adds its operand and
                    // moves the cursor on two words, so a run of three covers six words and
                    // becomes one two-word instruction.
                    int sum = codeBucket[cursor + 1] + codeBucket[cursor + 3];
                    cursor += 4;

                    while (codeBucket[cursor] == (int)pCode.DecrSP) // DecrSP #
                    {
                        sum += codeBucket[cursor + 1];
                        cursor += 2;
                    }

                    result.Emit(pCode.DecrSP, sum);
                }
                else if (codeBucket[cursor] == (int)pCode.PushA0 && codeBucket[cursor + 1] == (int)pCode.PopA1) // PushA0, PopA1
                {
                    // The value goes from A0 to A1 directly instead of through the stack.
                    result.Emit(pCode.MoveA1A0);
                    cursor += 2;
                }
                else if (codeBucket[cursor] == (int)pCode.DPushD0Float && codeBucket[cursor + 1] == (int)pCode.DPopD1Float) // DPushD0Float, DPopD1Float
                {
                    // This window and the DPushD0, DPopD1 window both become MoveD1D0.
                    result.Emit(pCode.MoveD1D0);
                    cursor += 2;
                }
                else if (codeBucket[cursor] == (int)pCode.QPushC0 && codeBucket[cursor + 1] == (int)pCode.QPopC1) // QPushC0, QPopC1
                {
                    result.Emit(pCode.MoveC1C0);
                    cursor += 2;
                }
                else if (codeBucket[cursor] == (int)pCode.DPushD0 && codeBucket[cursor + 1] == (int)pCode.DPopD1) // DPushD0, DPopD1
                {
                    result.Emit(pCode.MoveD1D0);
                    cursor += 2;
                }
                else if (codeBucket[cursor] == (int)pCode.PushA0 && codeBucket[cursor + 1] == (int)pCode.ConstA0 &&
                         codeBucket[cursor + 2] == 1 && codeBucket[cursor + 3] == (int)pCode.PushA0 &&
                         codeBucket[cursor + 4] == (int)pCode.PopA1 && codeBucket[cursor + 5] == (int)pCode.PopA0 &&
                         codeBucket[cursor + 6] == (int)pCode.Add) // PushA0, ConstA0 1, PushA0, PopA1, PopA0, Add
                {
                    // The seven words are PushA0, ConstA0 with its operand 1, PushA0, PopA1, PopA0
                    // and Add. Adding one to the value saved at the start becomes a single
                    // increment.
                    result.Emit(pCode.IncA0);
                    cursor += 7;
                }
                else if (codeBucket[cursor] == (int)pCode.PushA0 && codeBucket[cursor + 1] == (int)pCode.ConstA0 &&
                         codeBucket[cursor + 2] == 1 && codeBucket[cursor + 3] == (int)pCode.PushA0 &&
                         codeBucket[cursor + 4] == (int)pCode.PopA1 && codeBucket[cursor + 5] == (int)pCode.PopA0 &&
                         codeBucket[cursor + 6] == (int)pCode.Sub) // PushA0, ConstA0 1, PushA0, PopA1, PopA0, Sub
                {
                    result.Emit(pCode.DecA0);
                    cursor += 7;
                }
                else if (codeBucket[cursor] == (int)pCode.PushA0 && codeBucket[cursor + 1] == (int)pCode.ConstA0 &&
                         codeBucket[cursor + 3] == (int)pCode.PushA0 && codeBucket[cursor + 4] == (int)pCode.PopA1 &&
                         codeBucket[cursor + 5] == (int)pCode.PopA0 && codeBucket[cursor + 6] == (int)pCode.Shl) // PushA0, ConstA0 #, PushA0, PopA1, PopA0, Shl
                {
                    // The same seven-word window with any constant. The operand at cursor + 2
                    // becomes the shift count, so a shift by 3 becomes ShlConst 3.
                    result.Emit(pCode.ShlConst, codeBucket[cursor + 2]);
                    cursor += 7;
                }
                else if (codeBucket[cursor] == (int)pCode.PushA0 && codeBucket[cursor + 1] == (int)pCode.ConstA0 &&
                         codeBucket[cursor + 3] == (int)pCode.PushA0 && codeBucket[cursor + 4] == (int)pCode.PopA1 &&
                         codeBucket[cursor + 5] == (int)pCode.PopA0 && codeBucket[cursor + 6] == (int)pCode.Shr) // PushA0, ConstA0 #, PushA0, PopA1, PopA0, Shr
                {
                    result.Emit(pCode.ShrConst, codeBucket[cursor + 2]);
                    cursor += 7;
                }
                else if (codeBucket[cursor] == (int)pCode.ConstA0 && // ConstA0 #
                         codeBucket[cursor + 2] == (int)pCode.PushA0 && codeBucket[cursor + 3] == (int)pCode.PopA1) // PushA0, PopA1
                {
                    // A constant loaded into A0 only to be moved to A1 is loaded straight into A1.
                    // The window is two words for ConstA0 and its operand, plus the push and the
                    // pop.
                    result.Emit(pCode.ConstA1, codeBucket[cursor + 1]);
                    cursor += 4;
                }
                else if (codeBucket[cursor] == (int)pCode.DConstD0Float && codeBucket[cursor + 2] == (int)pCode.DPushD0Float && // DConstD0Float #, DPushD0Float
                         codeBucket[cursor + 3] == (int)pCode.DPopD1Float) // DPopD1Float
                {
                    result.Emit(pCode.DConstD1Float, codeBucket[cursor + 1]);
                    cursor += 4;
                }
                else if (codeBucket[cursor] == (int)pCode.QConstC0 && // QConstC0 # #
                         codeBucket[cursor + 3] == (int)pCode.QPushC0 && codeBucket[cursor + 4] == (int)pCode.QPopC1) // QPushC0, QPopC1
                {
                    // The two operand words of the constant are copied, in order, into QConstC1.
                    result.Emit(pCode.QConstC1, codeBucket[cursor + 1], codeBucket[cursor + 2]);
                    cursor += 5;
                }
                else if (codeBucket[cursor] == (int)pCode.DConstD0 && // DConstD0 # #
                         codeBucket[cursor + 3] == (int)pCode.DPushD0 && codeBucket[cursor + 4] == (int)pCode.DPopD1) // DPushD0, DPopD1
                {
                    result.Emit(pCode.DConstD1, codeBucket[cursor + 1], codeBucket[cursor + 2]);
                    cursor += 5;
                }
                else if (codeBucket[cursor] == (int)pCode.LoadA0 && // LoadA0
                         codeBucket[cursor + 1] == (int)pCode.PushA0 && codeBucket[cursor + 2] == (int)pCode.PopA1) // PushA0, PopA1
                {
                    // A load whose value only travels through the stack to A1 becomes a direct
                    // load into A1.
                    result.Emit(pCode.LoadA1);
                    cursor += 3;
                }
                else if (codeBucket[cursor] == (int)pCode.DLoadD0Float && // DLoadD0Float
                         codeBucket[cursor + 1] == (int)pCode.DPushD0Float && codeBucket[cursor + 2] == (int)pCode.DPopD1Float) // DPushD0Float, DPopD1Float
                {
                    result.Emit(pCode.DLoadD1Float);
                    cursor += 3;
                }
                else if (codeBucket[cursor] == (int)pCode.DLoadD0Int && // DLoadD0Int
                         codeBucket[cursor + 1] == (int)pCode.DPushD0Float && codeBucket[cursor + 2] == (int)pCode.DPopD1Float) // DPushD0Float, DPopD1Float
                {
                    result.Emit(pCode.DLoadD1Int);
                    cursor += 3;
                }
                else if (codeBucket[cursor] == (int)pCode.DLoadD0Int64 && // DLoadD0Int64
                         codeBucket[cursor + 1] == (int)pCode.DPushD0 && codeBucket[cursor + 2] == (int)pCode.DPopD1) // DPushD0, DPopD1
                {
                    result.Emit(pCode.DLoadD1Int64);
                    cursor += 3;
                }
                else if (codeBucket[cursor] == (int)pCode.QLoadC0 && // QLoadC0
                         codeBucket[cursor + 1] == (int)pCode.QPushC0 && codeBucket[cursor + 2] == (int)pCode.QPopC1) // QPushC0, QPopC1
                {
                    result.Emit(pCode.QLoadC1);
                    cursor += 3;
                }
                else if (codeBucket[cursor] == (int)pCode.QLoadC0Int && // QLoadC0Int
                         codeBucket[cursor + 1] == (int)pCode.QPushC0 && codeBucket[cursor + 2] == (int)pCode.QPopC1) // QPushC0, QPopC1
                {
                    result.Emit(pCode.QLoadC1Int);
                    cursor += 3;
                }
                else if (codeBucket[cursor] == (int)pCode.DLoadD0 && // DLoadD0
                         codeBucket[cursor + 1] == (int)pCode.DPushD0 && codeBucket[cursor + 2] == (int)pCode.DPopD1) // DPushD0, DPopD1
                {
                    result.Emit(pCode.DLoadD1);
                    cursor += 3;
                }
                else if (codeBucket[cursor] == (int)pCode.WConstA0 &&
                         codeBucket[cursor + 2] == (int)pCode.PushA0 && codeBucket[cursor + 3] == (int)pCode.PopA1) // WConstA0 #, PushA0, PopA1
                {
                    result.Emit(pCode.WConstA1, codeBucket[cursor + 1]);
                    cursor += 4;
                }
                else if (codeBucket[cursor] == (int)pCode.LoadA0 && codeBucket[cursor + 1] == (int)pCode.WCloneA0 && // LoadA0, WCloneA0
                         codeBucket[cursor + 2] == (int)pCode.PushA0 && codeBucket[cursor + 3] == (int)pCode.PopA1) // PushA0, PopA1
                {
                    // Unlike the other rules, this one emits two instructions. It keeps the clone
                    // but moves it to A1.
                    result.Emit(pCode.LoadA1);
                    result.Emit(pCode.WCloneA1);
                    cursor += 4;
                }
                else
                {
                    // An instruction that starts no known window is copied with all its operands,
                    // so the cursor lands on the next instruction. For example, a QConstC0 not
                    // followed by the push and pop is copied as its three words.
                    int size = Microcode[codeBucket[cursor]].Size;
                    for (int i = 0; i < size; i++)
                    {
                        result.Data(codeBucket[cursor + i]);
                    }
                    cursor += size;
                }
            } while (cursor < finish);

            return result;
        }

        /// <summary>
        /// Removes register save/restore pairs that do nothing. This covers adjacent opposite
        /// moves, and also a save followed by a stretch that never changes that register or SP and
        /// then ends in the matching restore. parseAssignment also runs this pass on its small
        /// push/target/pop sequence.
        /// </summary>
        private CodeBucket optimizePassTwo(CodeBucket codeBucket)
        {
            CodeBucket result = new CodeBucket(Lexer);

            int start = 0;
            int finish = codeBucket.Count;
            int cursor = start;
            do
            {
                // A save immediately undone by its counterpart leaves the register unchanged, so
                // both words are dropped.
                if ((codeBucket[cursor] == (int)pCode.PushA0 || codeBucket[cursor] == (int)pCode.PushA0Obj) && codeBucket[cursor + 1] == (int)pCode.PopA0) // PushA0/PushA0Obj, PopA0 
                {
                    // Covers both the plain and the object push. The pop that follows restores A0
                    // either way.
                    cursor += 2;
                }
                else if ((codeBucket[cursor] == (int)pCode.PushA1 || codeBucket[cursor] == (int)pCode.PushA1Obj) && codeBucket[cursor + 1] == (int)pCode.PopA1) // PushA1/PushA1Obj, PopA1 
                {
                    cursor += 2;
                }
                else if (codeBucket[cursor] == (int)pCode.DPushD0Float && codeBucket[cursor + 1] == (int)pCode.DPopD0Float) // DPushD0Float, DPopD0Float 
                {
                    cursor += 2;
                }
                else if (codeBucket[cursor] == (int)pCode.DPushD1Float && codeBucket[cursor + 1] == (int)pCode.DPopD1Float) // DPushD1Float, DPopD1Float 
                {
                    cursor += 2;
                }
                else if (codeBucket[cursor] == (int)pCode.QPushC0 && codeBucket[cursor + 1] == (int)pCode.QPopC0) // QPushC0, QPopC0 
                {
                    cursor += 2;
                }
                else if (codeBucket[cursor] == (int)pCode.QPushC1 && codeBucket[cursor + 1] == (int)pCode.QPopC1) // QPushC1, QPopC1 
                {
                    cursor += 2;
                }
                else if (codeBucket[cursor] == (int)pCode.DPushD0 && codeBucket[cursor + 1] == (int)pCode.DPopD0) // DPushD0, DPopD0 
                {
                    cursor += 2;
                }
                else if (codeBucket[cursor] == (int)pCode.DPushD1 && codeBucket[cursor + 1] == (int)pCode.DPopD1) // DPushD1, DPopD1 
                {
                    cursor += 2;
                }
                else
                {
                    // Looks ahead from a save for the matching restore. The scan stops early on
                    // any instruction that writes A0 or moves SP, because the saved value might
                    // then be needed.
                    if (codeBucket[cursor] == (int)pCode.PushA0 || codeBucket[cursor] == (int)pCode.PushA0Obj)  // (PushA0/PushA0Obj) ... operations ... (PopA0)
                    {
                        // Kept so the cursor can be moved back to this save if no matching restore
                        // is found.
                        int saveInstruction = codeBucket[cursor];
                        int instruction;

                        instruction = codeBucket[cursor];

                        cursor = cursor + Microcode[instruction].Size;

                        int codeStart = cursor;
                        bool restoreFound = false;

                        // The current instruction is tested for PopA0 before the loop condition,
                        // so a PopA0 ends the scan as the restore even though it writes A0. Any
                        // other instruction that writes A0 or moves SP ends the scan without a
                        // match.
                        do
                        {
                            instruction = codeBucket[cursor];
                            cursor = cursor + Microcode[instruction].Size;

                            if (instruction == (int)pCode.PopA0) // PopA0
                            {
                                restoreFound = true;
                                break;
                            }
                        } while ((Microcode[instruction].ChangeA0 == false) && (Microcode[instruction].ChangeSP == false));

                        // Found the restore with nothing in between disturbing A0: drops the save
                        // and the restore and copies only the instructions between them. The loop
                        // then continues from just past the restore.
                        if (restoreFound == true)
                        {
                            // Example: a one-word PushA0 at 10 makes codeStart 11. If PopA0 is
                            // found at 14, the cursor ends at 15, restoreAddress is 14, and words
                            // 11 to 13 are copied.
                            int restoreAddress = (cursor - Microcode[instruction].Size);

                            for (int i = codeStart; i < restoreAddress; i++)
                            {
                                result.Data(codeBucket[i]);
                            }
                            // In a do-while, continue goes to the loop test, so processing resumes
                            // right after the dropped restore.
                            continue;
                        }

                        // Reset Cursor
                        cursor = codeStart - Microcode[saveInstruction].Size;
                    }

                    // Same elimination as above, for the D registers: it stops on any change to D0
                    // or SP.
                    if (codeBucket[cursor] == (int)pCode.DPushD0Float) // DPushD0Float  ... operations ... (DPopD0Float)
                    {
                        int saveInstruction = codeBucket[cursor];
                        int instruction;

                        instruction = codeBucket[cursor];

                        cursor = cursor + Microcode[instruction].Size;

                        int codeStart = cursor;
                        bool restoreFound = false;

                        do
                        {
                            instruction = codeBucket[cursor];
                            cursor = cursor + Microcode[instruction].Size;

                            if (instruction == (int)pCode.DPopD0Float) // DPopD0Float
                            {
                                restoreFound = true;
                                break;
                            }
                        } while ((Microcode[instruction].ChangeD0 == false) && (Microcode[instruction].ChangeSP == false));

                        if (restoreFound == true)
                        {
                            int restoreAddress = (cursor - Microcode[instruction].Size);

                            for (int i = codeStart; i < restoreAddress; i++)
                            {
                                result.Data(codeBucket[i]);
                            }
                            continue;
                        }

                        // Reset Cursor
                        cursor = codeStart - Microcode[saveInstruction].Size;
                    }

                    // Same elimination for the C registers: it stops on any change to C0 or SP.
                    if (codeBucket[cursor] == (int)pCode.QPushC0) // QPushC0  ... operations ... (QPopC0)
                    {
                        int saveInstruction = codeBucket[cursor];
                        int instruction;

                        instruction = codeBucket[cursor];

                        cursor = cursor + Microcode[instruction].Size;

                        int codeStart = cursor;
                        bool restoreFound = false;

                        do
                        {
                            instruction = codeBucket[cursor];
                            cursor = cursor + Microcode[instruction].Size;

                            if (instruction == (int)pCode.QPopC0) // QPopC0
                            {
                                restoreFound = true;
                                break;
                            }
                        } while ((Microcode[instruction].ChangeC0 == false) && (Microcode[instruction].ChangeSP == false));

                        if (restoreFound == true)
                        {
                            int restoreAddress = (cursor - Microcode[instruction].Size);

                            for (int i = codeStart; i < restoreAddress; i++)
                            {
                                result.Data(codeBucket[i]);
                            }
                            continue;
                        }

                        // Reset Cursor
                        cursor = codeStart - Microcode[saveInstruction].Size;
                    }

                    // Same elimination for the second D-register opcode family, again guarded by
                    // changes to D0 or SP.
                    if (codeBucket[cursor] == (int)pCode.DPushD0) // DPushD0  ... operations ... (DPopD0)
                    {
                        int saveInstruction = codeBucket[cursor];
                        int instruction;

                        instruction = codeBucket[cursor];

                        cursor = cursor + Microcode[instruction].Size;

                        int codeStart = cursor;
                        bool restoreFound = false;

                        do
                        {
                            instruction = codeBucket[cursor];
                            cursor = cursor + Microcode[instruction].Size;

                            if (instruction == (int)pCode.DPopD0) // DPopD0
                            {
                                restoreFound = true;
                                break;
                            }
                        } while ((Microcode[instruction].ChangeD0 == false) && (Microcode[instruction].ChangeSP == false));

                        if (restoreFound == true)
                        {
                            int restoreAddress = (cursor - Microcode[instruction].Size);

                            for (int i = codeStart; i < restoreAddress; i++)
                            {
                                result.Data(codeBucket[i]);
                            }
                            continue;
                        }

                        // Reset Cursor
                        cursor = codeStart - Microcode[saveInstruction].Size;
                    }

                    // Reached both for ordinary instructions and for a save whose restore was not
                    // found. The save itself is copied here, and scanning resumes after it.
                    int size = Microcode[codeBucket[cursor]].Size;
                    for (int i = 0; i < size; i++)
                    {
                        result.Data(codeBucket[cursor + i]);
                    }
                    cursor += size;
                }
            } while (cursor < finish);

            return result;
        }
        #endregion

        #region Pass One - Pre-Parse

        /// <summary>
        /// Pass one collects signatures so that calls can target methods and functions declared
        /// later. Constants and top-level field declarations are skipped here and handled in pass
        /// two.
        /// </summary>
        private void passOne()
        {
            // Head rewinds the cursor to the first token, which Compile already read as the header
            // keyword.
            Token token = Parser.Head();

            // Class names must become class tokens first. Signature types and the Used flags
            // checked by preParseClass depend on them.
            resolveClassTokens();

            // The process header was already read in Compile, but the parser is rewound to the
            // start, so the header tokens are skipped again: the cursor stands on the header
            // keyword, and "retro" has one more.
            if ((token.Type == TokenType.Keyword) && (token.Data == (int)Keyword.Retro))
                Parser.Next(); // continue after retro's app or applet

            if (Parser.IsNextToken(TokenType.String, 0))
                Parser.Next(); // continue after process tag

            // The property list is skipped up to its closing parenthesis, since Compile has
            // already stored it.
            if (Parser.IsNextToken(TokenType.Delimiter, (int)Delimiter.OpenParen))
                Parser.ConsumeUntil(TokenType.Delimiter, (int)Delimiter.CloseParen);

            ScopeDepth = 0;

            // Primary loop
            while (true)
            {
                // The context is cleared for each top-level declaration, so nothing from the
                // previous one carries over.
                ClassTag = "";
                IsFunction = false;
                FunctionTag = "";
                FunctionParameters = "";
                FunctionReturnType = new LiquidType();
                FunctionMemoryRequired = 0;

                token = Parser.Next();
                if (token.Type == TokenType.EndOfStream)
                {
                    break;
                }
                else if (token.Type == TokenType.Keyword)
                {
                    switch ((Keyword)token.Data)
                    {
                        case Keyword.Import:
                            preParseImport();
                            break;

                        case Keyword.Const:
                            // Constants are skipped here. parseConst records them in pass two.
                            Parser.ConsumeUntilEOL();
                            break;

                        case Keyword.Abstract:
                            // abstract and final must be followed directly by class.
                            Parser.RequireToken(TokenType.Keyword, (int)Keyword.Class);
                            preParseClass(isAbstract: true);
                            break;

                        case Keyword.Final:
                            Parser.RequireToken(TokenType.Keyword, (int)Keyword.Class);
                            preParseClass(isFinal: true);
                            break;

                        case Keyword.Class:
                            preParseClass();
                            break;

                        case Keyword.Function:
                            // Top-level functions are registered as private, with an empty class
                            // tag.
                            preParseFunction(AccessModifier.Private, "");
                            break;

                        case Keyword.Main:
                            preParseMain();
                            break;

                        default:
                            throw new CompilerException("Syntax error");
                    }
                }
                else if (token.Type == TokenType.Class)
                {
                    // A line that starts with a class token is a global field declaration. Globals
                    // are declared in pass two, so the line is skipped.
                    Parser.ConsumeUntilEOL();
                }
                else
                {
                    throw new CompilerException("Syntax error");
                }
            }

            // Runs after the primary loop, so every declaration has been scanned before the
            // literals are substituted.
            resolveConstants();

            // Writes the listing of class tokens.
            writePassOneToDisk("PassOne.txt");
        }

        private void preParseHeader()
        {
            return;
        }

        private void preParseImport()
        {
            // The import syntax is a string path, the keyword as and an identifier, and the line
            // must end there.
            Token token = Parser.RequireToken(TokenType.String);
            string path = token.Lexeme;

            Parser.RequireToken(TokenType.Keyword, (int)Keyword.As);

            token = Parser.RequireToken(TokenType.Identifier);
            string tag = token.Lexeme;

            Parser.RequireEOL();

            // Only the path is kept. The identifier after as is required but not stored by this
            // method.
            LibraryList.Add(path);
        }

        /// <summary>
        /// Pre-parse of a class registers only the method signatures. Everything that is not a
        /// function or method is skipped to the end of the line. A class never marked as used is
        /// skipped whole.
        /// </summary>
        private void preParseClass(bool isAbstract = false, bool isFinal = false)
        {
            Token token = Parser.RequireToken(TokenType.Class);
            ClassTag = token.Lexeme;
            LiquidClass liquidClass = (LiquidClass)token.Data;

            Class klass = SymbolTable.GetClass(liquidClass);
            // Used was set by the last scan in resolveClassTokens. The skip consumes the class
            // body, so the primary loop carries on after it.
            if (klass.Used == false) // skip entire class
            {
                preSkipBlock();
                return;
            }

            // These flags are stored now so that parseClass can check abstract and final bases in
            // pass two.
            klass.IsAbstract = isAbstract;
            klass.IsFinal = isFinal;

            BaseClassTag = "Object";
            if (Parser.IsNextToken(TokenType.Keyword, (int)Keyword.Extends))
            {
                Parser.Next();

                token = Parser.RequireToken(TokenType.Class);
                BaseClassTag = token.Lexeme;
            }

            IsFunction = false;
            FunctionTag = "";
            FunctionParameters = "";
            FunctionReturnType = new LiquidType();
            FunctionMemoryRequired = 0;

            Parser.RequireToken(TokenType.Delimiter, (int)Delimiter.OpenCurlyBrace);
            while (true)
            {
                // One member per iteration. The loop ends at the class's closing brace.
                token = Parser.Next();

                if (token.Type == TokenType.EndOfStream)
                    throw new CompilerException("EndOfStream not expected");

                if ((token.Type == TokenType.Delimiter) && (token.Data == (int)Delimiter.CloseCurlyBrace))
                    break;

                // If the first keyword is not private, protected or public, the member defaults to
                // private and the keyword is examined again by the checks that follow.
                AccessModifier accessModifier = AccessModifier.None;
                // When a member starts with a class token, as a field does, accessModifier stays
                // None. Pre-parse skips fields anyway.
                if (token.Type == TokenType.Keyword)
                {
                    Keyword keyword = (Keyword)token.Data;
                    switch (keyword)
                    {
                        case Keyword.Private:
                            accessModifier = AccessModifier.Private;
                            token = Parser.Next();
                            break;

                        case Keyword.Protected:
                            accessModifier = AccessModifier.Protected;
                            token = Parser.Next();
                            break;

                        case Keyword.Public:
                            accessModifier = AccessModifier.Public;
                            token = Parser.Next();
                            break;

                        default:
                            accessModifier = AccessModifier.Private;
                            break;
                    }
                }

                // At most one of abstract, virtual or override is read here. A second such keyword
                // is not consumed by this switch.
                bool isMethodAbstract = false;
                bool isMethodVirtual = false;
                bool isMethodOverride = false;
                if (token.Type == TokenType.Keyword)
                {
                    Keyword keyword = (Keyword)token.Data;
                    switch (keyword)
                    {
                        case Keyword.Abstract:
                            isMethodAbstract = true;
                            token = Parser.Next();
                            break;

                        case Keyword.Virtual:
                            isMethodVirtual = true;
                            token = Parser.Next();
                            break;

                        case Keyword.Override:
                            isMethodOverride = true;
                            token = Parser.Next();
                            break;

                        default:
                            break;
                    }
                }

                if (token.Type == TokenType.Keyword)
                {
                    Keyword keyword = (Keyword)token.Data;
                    switch (keyword)
                    {
                        case Keyword.Function:
                            {
                                if (isMethodAbstract == true)
                                    throw new CompilerException("Keyword abstract not allowed here");
                                if (isMethodVirtual == true)
                                    throw new CompilerException("Keyword virtual not allowed here");
                                if (isMethodOverride == true)
                                    throw new CompilerException("Keyword override not allowed here");

                                preParseFunction(accessModifier, ClassTag);

                                break;
                            }

                        case Keyword.Method:
                            {
                                if ((isAbstract == false) && (isMethodAbstract == true))
                                    throw new CompilerException("Abstract method requires an abstract class");

                                preParseMethod(accessModifier, isMethodAbstract, isMethodVirtual, isMethodOverride, ClassTag);
                                break;
                            }

                        // Any other keyword is left behind, and the loop reads on from the
                        // following token.
                        default:
                            break;
                    }
                }
                else
                {
                    // A member that does not start with a keyword, such as a field, is skipped to
                    // the end of its line.
                    Parser.ConsumeUntilEOL();
                }
            } // end loop
        }

        private void preParseMethod(AccessModifier accessModifier, bool isAbstract, bool isVirtual, bool isOverride, string classTag)
        {
            ClassTag = classTag;
            Token token;

            // A class token right after method is the return type. Otherwise the method returns
            // nothing and FunctionReturnType.Class stays None.
            if (Parser.IsNextToken(TokenType.Class, 0)) // method's return type
            {
                token = Parser.Next();
                FunctionReturnType = new LiquidType((LiquidClass)token.Data, (LiquidClass)token.Subclass);
            }
            else
            {
                FunctionReturnType = new LiquidType();
            }

            token = Parser.RequireToken(TokenType.Identifier);
            IsFunction = false;
            FunctionTag = token.Lexeme;

            // These two names may only be declared as functions.
            switch (FunctionTag)
            {
                case "Compare":
                case "Operator":
                    throw new CompilerException("Must be defined as a function");
            }

            FunctionParameters = preParseParameterList();

            // A constructor initializer (: base(...) or : this(...)) is skipped here up to its
            // closing parenthesis. It is compiled in parseBody.
            if ((FunctionTag == "Constructor") && Parser.IsNextToken(TokenType.Delimiter, (int)Delimiter.Colon))
            {
                // Skips the colon, then requires base or this.
                Parser.Next();
                token = Parser.Next();
                if (token.Type != TokenType.Keyword ||
                    ((token.Data != (int)Keyword.Base) && (token.Data != (int)Keyword.This)))
                    throw new CompilerException("Keyword base or this expected");

                Parser.ConsumeUntil(TokenType.Delimiter, (int)Delimiter.CloseParen);
            }

            switch (FunctionTag)
            {
                case "Constructor":
                    if (isAbstract == true)
                        throw new CompilerException("Keyword abstract not allowed here");
                    if (isVirtual == true)
                        throw new CompilerException("Keyword virtual not allowed here");
                    if (isOverride == true)
                        throw new CompilerException("Keyword override not allowed here");
                    if (FunctionReturnType.Class != LiquidClass.None)
                        throw new CompilerException("Return type not allowed here");
                    break;

                // A Cast method converts to its return type, so it needs a return type and takes
                // no parameters.
                case "Cast":
                    if (FunctionParameters != "()")
                        throw new CompilerException("Empty parameter list expected");
                    if (FunctionReturnType.Class == LiquidClass.None)
                        throw new CompilerException("Return type expected");
                    break;

                case "Clone":
                    if (FunctionParameters != "()")
                        throw new CompilerException("Empty parameter list expected");
                    // In class Vec, "Vec Clone()" passes, while "int Clone()" fails with "int
                    // return type expected".
                    string returnClassTag = SymbolTable.GetClassTag(FunctionReturnType.Class);
                    if (returnClassTag != ClassTag)
                        throw new CompilerException(returnClassTag + " return type expected");
                    break;

                case "MessageHandler":
                    if (FunctionParameters != "(Message)")
                        throw new CompilerException("(Message) paramter list expected");
                    if (FunctionReturnType.Class != LiquidClass.None)
                        throw new CompilerException("Return type not allowed here");
                    break;

                case "EventHandler":
                    if (FunctionParameters != "(Event)")
                        throw new CompilerException("(Event) paramter list expected");
                    if (FunctionReturnType.Class != LiquidClass.None)
                        throw new CompilerException("Return type not allowed here");
                    break;

                case "Update":
                    if (FunctionParameters != "(int)")
                        throw new CompilerException("(int) parameter list expected");
                    if (FunctionReturnType.Class != LiquidClass.None)
                        throw new CompilerException("Return type not allowed here");
                    break;

                case "Render":
                    if (FunctionParameters == "(Ortho)")
                    {
                        if (ProcessClassTag != "Widget" && ProcessClassTag != "App" &&
                        ProcessClassTag != "Applet" && ProcessClassTag != "GLApp")
                            throw new CompilerException("Render(Ortho) method must be in a Widget, App, Applet, or GLApp");
                    }
                    else if (FunctionParameters == "(Perspective)")
                    {
                        if (ProcessClassTag != "GLApp")
                            throw new CompilerException("Render(Perspective) method must be in a GLApp");
                    }
                    else
                    {
                        throw new CompilerException("(Ortho) or (Perspective) parameter list expected");
                    }
                    if (FunctionReturnType.Class != LiquidClass.None)
                        throw new CompilerException("Return type not allowed here");
                    break;

                case "Destructor":
                    throw new CompilerException("Can't use Destructor as a method name");

                default:
                    break;
            }

            FunctionMemoryRequired = 0;
            // The virtual flag passed on is true for abstract, virtual and override alike, so all
            // three get a vtable entry. Abstract methods have no body to skip.
            SymbolTable.AddMethod(accessModifier, isAbstract, (isAbstract == true || isVirtual == true || isOverride == true), ClassTag, FunctionTag, FunctionParameters, FunctionReturnType, 0);

            // An abstract method ends at its parameter list, so it has no block to step over.
            if (isAbstract == false)
                preParseBlock();
        }

        private void preParseFunction(AccessModifier accessModifier, string classTag)
        {
            ClassTag = classTag;
            Token token;

            if (Parser.IsNextToken(TokenType.Class, 0)) // function's return type
            {
                token = Parser.Next();
                FunctionReturnType = new LiquidType((LiquidClass)token.Data, (LiquidClass)token.Subclass);
            }
            else
            {
                FunctionReturnType = new LiquidType();
            }

            token = Parser.RequireToken(TokenType.Identifier);
            IsFunction = true;
            FunctionTag = token.Lexeme;

            // Names with fixed method roles may not be declared as functions.
            switch (FunctionTag)
            {
                case "Constructor":
                case "Cast":
                case "Clone":
                case "MessageHandler":
                case "EventHandler":
                case "Update":
                case "Render":
                    throw new CompilerException("Must be defined as a method");

                case "Destructor":
                    throw new CompilerException("Can't use Destructor as a function name");

                default:
                    break;
            }

            // Operator functions are named by appending the operator lexeme to "Operator", for
            // example "Operator+". The switch below validates that name.
            if (FunctionTag == "Operator") // function operator modifier
            {
                // The operator symbol must follow Operator directly. It becomes part of the name
                // used for lookups and labels.
                token = Parser.RequireToken(TokenType.Operator);
                switch ((Operator)token.Data)
                {
                    case Operator.Subtract:
                    case Operator.LogicalNot:
                    case Operator.Power:
                    case Operator.Multiply:
                    case Operator.Divide:
                    case Operator.Modulus:
                    case Operator.Add:
                    case Operator.BinaryAnd:
                    case Operator.BinaryOr:
                    case Operator.BinaryXor:
                    case Operator.ShiftLeft:
                    case Operator.ShiftRight:
                        FunctionTag += token.Lexeme;
                        break;

                    default:
                        throw new CompilerException("Valid operator expected");
                }
            }

            FunctionParameters = preParseParameterList();

            switch (FunctionTag)
            {
                case "Compare":
                    // For class Vec, the only accepted signature is "(Vec,Vec)" with an int return
                    // type.
                    if (FunctionParameters != "(" + ClassTag + "," + ClassTag + ")")
                        throw new CompilerException("(" + ClassTag + "," + ClassTag + ") parameter list expected");
                    if (FunctionReturnType.Class != LiquidClass.Int)
                        throw new CompilerException("int return type expected");
                    break;

                case "Operator-":
                    // Minus may be unary, taking one parameter of the class, or binary. A binary
                    // operator needs exactly two parameters with the class first or last. For
                    // class Vec, "(Vec,int)" and "(int,Vec)" pass, and "(int,int)" fails.
                    if (FunctionParameters != "(" + ClassTag + ")")
                    {
                        // The parameter count is the comma count plus one, so "(Vec,int,int)",
                        // with two commas, is rejected.
                        if ((FunctionParameters.Count(f => f == ',') + 1 != 2) ||
                           ((!FunctionParameters.StartsWith("(" + ClassTag)) && (!FunctionParameters.EndsWith(ClassTag + ")"))))
                            throw new CompilerException("Valid paramter list expected");
                    }

                    if (FunctionReturnType.Class == LiquidClass.None)
                        throw new CompilerException("Return type expected");
                    break;

                case "Operator!":
                    // Logical not is unary, so it takes exactly one parameter of the class.
                    if (FunctionParameters != "(" + ClassTag + ")")
                        throw new CompilerException("(" + ClassTag + ") paramter list expected");
                    if (FunctionReturnType.Class == LiquidClass.None)
                        throw new CompilerException("Return type expected");
                    break;

                case "Operator^":
                case "Operator*":
                case "Operator/":
                case "Operator%":
                case "Operator+":
                case "Operator&":
                case "Operator|":
                case "Operator#":
                case "Operator<<":
                case "Operator>>":
                    if ((FunctionParameters.Count(f => f == ',') + 1 != 2) ||
                        ((!FunctionParameters.StartsWith("(" + ClassTag)) && (!FunctionParameters.EndsWith(ClassTag + ")"))))
                        throw new CompilerException("Valid paramter list expected");
                    if (FunctionReturnType.Class == LiquidClass.None)
                        throw new CompilerException("Return type expected");
                    break;

                default:
                    break;
            }

            FunctionMemoryRequired = 0;
            // The code address recorded here is provisional. parseFunction sets the real Target
            // when the body is emitted.
            SymbolTable.AddFunction(accessModifier, ClassTag, FunctionTag, FunctionParameters, FunctionReturnType, CodeBuckets.Code.Count);

            // Steps over the body, which pass two compiles.
            preParseBlock();
        }

        private void preParseMain()
        {
            if (ProcessClass == LiquidClass.Library)
                throw new CompilerException("main not allowed in a library");

            ClassTag = "";
            IsFunction = true;
            FunctionTag = "main";
            FunctionParameters = "()";
            FunctionReturnType = new LiquidType(LiquidClass.Int, LiquidClass.None);
            FunctionMemoryRequired = 0;

            // main is public and has an empty class tag, so its entry label is exactly the
            // "beginf#|int:main()" that passTwo jumps to.
            SymbolTable.AddFunction(AccessModifier.Public, ClassTag, FunctionTag, FunctionParameters, FunctionReturnType, CodeBuckets.Code.Count);

            preParseBlock();
        }

        private void preSkipBlock()
        {
            // Consumes everything up to the first opening brace, including any extends clause.
            Parser.ConsumeUntil(TokenType.Delimiter, (int)Delimiter.OpenCurlyBrace);

            // Counts nesting from the opening brace. For "{ a { b } }", the count goes 1, 2, 1, 0
            // and stops on the last brace.
            int count = 1;
            while (true)
            {
                Token token = Parser.Next();

                // An unbalanced block runs to the end of the stream and throws.
                if (token.Type == TokenType.EndOfStream)
                    throw new CompilerException("EndOfStream not expected");

                if (token.Type == TokenType.Delimiter)
                {
                    if (token.Data == (int)Delimiter.OpenCurlyBrace)
                    {
                        count++;
                    }
                    else if (token.Data == (int)Delimiter.CloseCurlyBrace)
                    {
                        count--;
                        if (count == 0)
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Skips a body by brace counting, or skips to the end of the line for a body that is a
        /// single statement.
        /// </summary>
        private void preParseBlock()
        {
            Token token = Parser.Next();

            // Unlike preSkipBlock, this requires the brace to be the very next token.
            if ((token.Type == TokenType.Delimiter) && (token.Data == (int)Delimiter.OpenCurlyBrace)) // List of statements
            {
                int count = 1;

                while (true)
                {
                    token = Parser.Next();

                    if (token.Type == TokenType.EndOfStream)
                        throw new CompilerException("EndOfStream not expected");

                    if (token.Type == TokenType.Delimiter)
                    {
                        if (token.Data == (int)Delimiter.OpenCurlyBrace)
                        {
                            count++;
                        }
                        else if (token.Data == (int)Delimiter.CloseCurlyBrace)
                        {
                            count--;
                            if (count == 0)
                                break;
                        }
                    }
                }
            }
            else
            {
                Parser.ConsumeUntilEOL();
            }
        }

        /// <summary>
        /// Builds the signature string from the parameter types only, for example "(int,String)". A
        /// parameter's name and anything else before the next comma or closing parenthesis is
        /// skipped.
        /// </summary>
        private string preParseParameterList()
        {
            Parser.RequireToken(TokenType.Delimiter, (int)Delimiter.OpenParen);

            if (Parser.IsNextToken(TokenType.Delimiter, (int)Delimiter.CloseParen)) // empty field list
            {
                Parser.Next();
                return "()";
            }

            bool byReference = false;

            string parameters = "";
            string typeTag;

            while (true)
            {
                if (Parser.IsNextToken(TokenType.Keyword, (int)Keyword.Ref)) // by reference
                {
                    Parser.Next();
                    byReference = true;
                    throw new NotImplementedException();
                }

                byReference = false;
                // Each parameter must start with a class token. Its tag, including any subclass,
                // becomes the signature entry.
                Token token = Parser.RequireToken(TokenType.Class);
                LiquidClass liquidClass = (LiquidClass)token.Data;
                LiquidClass liquidSubclass = (LiquidClass)token.Subclass;
                typeTag = SymbolTable.GetClassTag(liquidClass, liquidSubclass);

                if (byReference == true)
                    parameters = parameters + "*";
                parameters = parameters + typeTag;

                // Reads up to the comma or closing parenthesis that ends this parameter, so the
                // name never enters the signature.
                do
                {
                    token = Parser.Next();
                    // A semicolon before the closing parenthesis means the list was never closed.
                    if ((token.Type == TokenType.Delimiter) && (token.Data == (int)Delimiter.Semicolon))
                        throw new CompilerException(") expected");
                } while (token.Type != TokenType.Delimiter ||
                         (token.Data != (int)Delimiter.CloseParen && token.Data != (int)Delimiter.Comma));

                if (token.Data == (int)Delimiter.CloseParen)
                    break;

                // Entries are joined by a comma with no space, as in "(int,String)".
                parameters = parameters + ",";
            }

            return "(" + parameters + ")";
        }

        /// <summary>
        /// Runs four scans over the whole token stream before pass one starts. It registers class
        /// names, retypes class references, records base classes and marks which classes are used.
        /// The cursor is put back afterwards.
        /// </summary>
        private void resolveClassTokens() // from identifiers to class tokens
        {
            // The saved cursor is restored at the end, so the caller carries on from where it was.
            int cursorBegin = Parser.Cursor;
            Token token;

            for (token = Parser.Head(); token.Type != TokenType.EndOfStream; token = Parser.Next()) //Pass 0 - resolve class tokens
            {
                // Only identifiers that follow the class keyword are registered here. This happens
                // before anything is retyped, so a class can be referenced before its declaration.
                if ((token.Type == TokenType.Keyword) && (token.Data == (int)Keyword.Class))
                {
                    token = Parser.Next();
                    if (token.Type == TokenType.Identifier)
                        SymbolTable.AddClass(1, token.Lexeme, LiquidClass.None, false, false, 0);
                }
            }

            for (token = Parser.Head(); token.Type != TokenType.EndOfStream; token = Parser.Next()) // Pass 1 - resolve identifiers naming classes
            {
                // After a period, the member names are skipped until an operator or a non-period
                // delimiter. A member named like a class is therefore not turned into a class
                // token.
                if (token.Type == TokenType.Delimiter && token.Data == (int)Delimiter.Period)
                {
                    do
                    {
                        token = Parser.Next();
                        if (token.Type == TokenType.Delimiter && token.Data != (int)Delimiter.Period)
                            break;
                    } while (!(token.Type == TokenType.Operator));
                }
                else if ((token.Type == TokenType.Identifier) || (token.Type == TokenType.Keyword))
                {
                    // Keywords are looked up too, so a keyword whose lexeme is a class name also
                    // becomes a class token.
                    LiquidClass liquidClass = SymbolTable.FindClass(token.Lexeme);
                    if (liquidClass != LiquidClass.None)
                    {
                        token.Type = TokenType.Class;
                        // Data now holds the class id. Subclass is set only for the generic and
                        // array forms below.
                        token.Data = (int)liquidClass;
                        // Collapses Foo<Bar> into a single class token with Subclass = Bar and
                        // Lexeme "Foo<Bar>". A collection may not be the element class.
                        if (Parser.IsNextToken(TokenType.Operator, (int)Operator.Less))
                        {
                            // Example: the tokens Foo, <, Bar and > become one class token.
                            Parser.Next(); // skip < operator

                            Token subToken = Parser.Next();
                            if (subToken.Type == TokenType.Keyword || subToken.Type == TokenType.Identifier)
                            {
                                LiquidClass subclass = SymbolTable.FindClass(subToken.Lexeme);
                                if (subclass == LiquidClass.None)
                                    throw new CompilerException("Valid class expected");
                                if (SymbolTable.IsClassA(subclass, LiquidClass.Collection))
                                    throw new CompilerException("Collection not allowed here");

                                Parser.RequireToken(TokenType.Operator, (int)Operator.Greater);

                                token.Subclass = (int)subclass;
                                token.Lexeme = token.Lexeme + "<" + subToken.Lexeme + ">";

                                // Steps back over the three tokens just consumed (the less-than
                                // sign, the subclass and the greater-than sign), so that Poke
                                // writes the combined token in their place.
                                Parser.Rewind(3);
                                Parser.Poke(token, 3);
                            }
                            else
                            {
                                throw new CompilerException("Valid class expected");
                            }
                        }
                        else if (Parser.IsNextToken(TokenType.Delimiter, (int)Delimiter.OpenBrace))
                        {
                            // Example: Vec followed by an empty pair of square brackets becomes
                            // one token with Data Array, Subclass Vec and Lexeme "Vec[]". It is
                            // written over the two bracket tokens.
                            Parser.Next();

                            if (Parser.IsNextToken(TokenType.Delimiter, (int)Delimiter.CloseBrace))
                            {
                                Parser.Next();
                                LiquidClass liquidSubclass = SymbolTable.FindClass(token.Lexeme);

                                token.Data = (int)LiquidClass.Array;
                                token.Subclass = (int)liquidSubclass;
                                token.Lexeme = token.Lexeme + "[]";

                                Parser.Rewind(2);
                                Parser.Poke(token, 2);
                            }
                        }
                        else
                        {
                            // Writes the retyped token back at the cursor.
                            Parser.Poke(token, 0);
                        }
                    }
                }
            }

            // Records each class's base from its extends clause. This must run after the previous
            // scan has turned the base name into a class token.
            for (token = Parser.Head(); token.Type != TokenType.EndOfStream; token = Parser.Next()) // Pass 2 - resolve class modifiers
            {
                if (token.Type == TokenType.Keyword)
                {
                    if (token.Data == (int)Keyword.Class) // class modifiers
                    {
                        token = Parser.RequireToken(TokenType.Class);
                        LiquidClass liquidClass = (LiquidClass)token.Data;
                        Class klass = SymbolTable.GetClass(liquidClass);

                        // Only the token right after the class name is checked, so extends must
                        // follow the name directly.
                        token = Parser.Next(); // no more class modifiers
                        if (token.Type == TokenType.Keyword && (token.Data == (int)Keyword.Extends))
                        {
                            token = Parser.RequireToken(TokenType.Class);
                            LiquidClass baseClass = (LiquidClass)token.Data;

                            klass.BaseLiquidClass = baseClass;
                        }
                    }
                }
            }

            // Marks a class as used only where it appears after new or extends, or before a
            // period. Unused classes are later skipped entirely by preParseClass and parseClass.
            for (token = Parser.Head(); token.Type != TokenType.EndOfStream; token = Parser.Next()) // Pass 3 - resolve class usage
            {
                // The class after new or extends is marked used, along with its element class for
                // generic or array types.
                if (token.Type == TokenType.Keyword && (token.Data == (int)Keyword.New || token.Data == (int)Keyword.Extends))
                {
                    token = Parser.Next();
                    if (token.Type == TokenType.Class)
                    {
                        LiquidClass liquidClass = (LiquidClass)token.Data;
                        LiquidClass liquidSubclass = (LiquidClass)token.Subclass;
                        SymbolTable.ClassInUse(liquidClass);
                        if (liquidSubclass != LiquidClass.None)
                        {
                            SymbolTable.ClassInUse(liquidSubclass);
                        }
                    }
                }
                else if (token.Type == TokenType.Class)
                {
                    // A class followed by a period, as in a member access on the class, also
                    // counts as a use.
                    Token next = Parser.PeekAhead();
                    if (next.Type == TokenType.Delimiter && next.Data == (int)Delimiter.Period)
                    {
                        Parser.Next();
                        LiquidClass liquidClass = (LiquidClass)token.Data;
                        LiquidClass liquidSubclass = (LiquidClass)token.Subclass;
                        SymbolTable.ClassInUse(liquidClass);
                        if (liquidSubclass != LiquidClass.None)
                        {
                            SymbolTable.ClassInUse(liquidSubclass);
                        }
                    }
                }
            }

            Parser.Goto(cursorBegin); // Reset cursor
        }

        /// <summary>
        /// Replaces every global constant identifier with a literal token. A double is stored as
        /// two ints, split by Util.Double2Int, in Data and ExtraData.
        /// </summary>
        private void resolveConstants()
        {
            int cursorBegin = Parser.Cursor;
            Token token;

            for (token = Parser.Head(); token.Type != TokenType.EndOfStream; token = Parser.Next())
            {
                if (token.Type == TokenType.Identifier)
                {
                    // Only global constants are checked, looked up with empty class and function
                    // tags.
                    Constant constant = SymbolTable.GetConstant("", "", token.Lexeme);
                    if (constant != null)
                    {
                        if (constant.LiquidClass == LiquidClass.Int)
                        {
                            token.Type = TokenType.Int;
                            token.Lexeme = constant.Int.ToString();
                            token.Data = constant.Int;
                        }
                        else if (constant.LiquidClass == LiquidClass.Double)
                        {
                            token.Type = TokenType.Double;
                            token.Lexeme = constant.Double.ToString();
                            // Double2Int is called once for each half. The pair together holds the
                            // double.
                            token.Data = Util.Double2Int(constant.Double).Item1;
                            token.ExtraData = Util.Double2Int(constant.Double).Item2;
                        }
                        else
                        {
                            throw new NotImplementedException();
                        }

                        // The literal token replaces the identifier in the stream.
                        Parser.Poke(token, 0);
                    }
                }
            }

            Parser.Goto(cursorBegin); // Reset cursor
        }

        private void writePassOneToDisk(string fileName)
        {
            StringBuilder builder = new StringBuilder();
            string typeName = "";

            builder.AppendLine("Resolved classes:");
            builder.AppendLine();
            Token token = Parser.Head();
            while (true)
            {
                if (token.Type == TokenType.Class)
                {
                    typeName = "Token -> CLASS       Lexeme -> " + token.Lexeme;
                }
                else
                {
                    typeName = "";
                }

                if (typeName != "")
                {
                    builder.AppendLine(String.Format("# {0,5}:F {1,2}:L {2,4}:P {3,3}:{4}", Parser.Cursor, token.FileNumber, token.LineNumber, token.LinePosition, typeName));
                }

                // The loop leaves the cursor at the end of the stream. passTwo starts by calling
                // Head again.
                if (token.Type == TokenType.EndOfStream)
                    break;
                else
                    token = Parser.Next();
            }
            builder.AppendLine();
            builder.AppendLine(string.Format("Total # of tokens: {0}", Parser.Count));
            builder.AppendLine();

            File.WriteAllText(Program.LiquidTempPath + fileName, builder.ToString());
        }
        #endregion

        #region Pass Two - Parse

        /// <summary>
        /// Pass two emits code. For anything but a library, word 0 is a jump to main. Its target
        /// label is "beginf#" + class tag + "|" + type tag + ":" + name + parameters, which for
        /// main is "beginf#|int:main()".
        /// </summary>
        private void passTwo()
        {
            // Rewinds again. The header tokens are stepped over the same way as in pass one.
            Token token = Parser.Head();

            if ((token.Type == TokenType.Keyword) && (token.Data == (int)Keyword.Retro))
                Parser.Next(); // continue after retro's app or applet

            if (Parser.IsNextToken(TokenType.String, 0))
                Parser.Next(); // continue after process tag

            if (Parser.IsNextToken(TokenType.Delimiter, (int)Delimiter.OpenParen))
                Parser.ConsumeUntil(TokenType.Delimiter, (int)Delimiter.CloseParen);

            // Emitted before any other code. Linker fills in the jump's operand once main's label
            // exists.
            if (ProcessClass != LiquidClass.Library)
                CodeBuckets.Code.Emit(pCode.Jump, JumpTable.AddJump(Parser.LineNumber, "beginf#|int:main()"));

            ScopeDepth = 0;

            // Primary loop
            while (true)
            {
                // Cleared for each top-level declaration, as in pass one.
                ClassTag = "";
                IsFunction = false;
                FunctionTag = "";
                FunctionParameters = "";
                FunctionReturnType = new LiquidType();
                FunctionMemoryRequired = 0;

                token = Parser.Next();
                if (token.Type == TokenType.EndOfStream)
                {
                    break;
                }
                else if (token.Type == TokenType.Keyword)
                {
                    switch ((Keyword)token.Data)
                    {
                        case Keyword.Import:
                            parseImport();
                            break;

                        case Keyword.Const:
                            // Constants are declared here, in source order. A constant is resolved
                            // only in the tokens that follow its declaration.
                            parseConst();
                            break;

                        case Keyword.Abstract:
                            Parser.RequireToken(TokenType.Keyword, (int)Keyword.Class);
                            parseClass(isAbstract: true);
                            break;

                        case Keyword.Final:
                            Parser.RequireToken(TokenType.Keyword, (int)Keyword.Class);
                            parseClass(isFinal: true);
                            break;

                        case Keyword.Class:
                            parseClass();
                            break;

                        case Keyword.Function:
                            parseFunction("");
                            break;

                        case Keyword.Main:
                            parseMain();
                            break;

                        default:
                            throw new CompilerException("Syntax error");
                    }
                }
                else if (token.Type == TokenType.Class)
                {
                    // Declares global fields, giving them addresses and release code. The line
                    // must end after the declaration.
                    parseFieldDeclaration(AccessModifier.Private, token);
                    Parser.RequireEOL();
                }
                else
                {
                    throw new CompilerException("Syntax error");
                }
            }

            // Free All Globals
            JumpTable.AddLink("freeglobals#");
            // freeglobals# is a subroutine. EndProcess holds the release code for every global,
            // and the Return sends control back to main's Gosub.
            CodeBuckets.Code.Append(CodeBuckets.EndProcess);
            CodeBuckets.Code.Emit(pCode.Return);

            // Linking is done after all code is emitted, because jumps refer forward to labels
            // that did not exist yet.
            JumpTable.Linker();
            // The listings are written after linking.
            writePassTwoToDisk("PassTwo.txt");

            SymbolTable.WriteSymbolTableToDisk("SymbolTable.txt");
        }

        private void parseImport()
        {
            // Pass one put the library on LibraryList; pass two steps over the declaration.
            Parser.ConsumeUntilEOL();
        }

        /// <summary>
        /// Only int constants are accepted. A leading minus is folded into the value. Declarations
        /// are separated by commas and end at a semicolon, for example "const int A = -3, B = 4;".
        /// </summary>
        private void parseConst()
        {
            Token token = Parser.RequireToken(TokenType.Class);
            LiquidClass liquidClass = (LiquidClass)token.Data;
            // Any type other than int ends the build with NotImplementedException.
            if (liquidClass != LiquidClass.Int)
                throw new NotImplementedException();

            while (true)
            {
                token = Parser.RequireToken(TokenType.Identifier);
                string tag = token.Lexeme;

                Parser.RequireToken(TokenType.Operator, (int)Operator.Assign);

                bool negative = false;
                token = Parser.Next();
                if (token.Type == TokenType.Operator && token.Data == (int)Operator.Subtract)
                {
                    negative = true;
                    token = Parser.Next();
                }

                // A byte or short literal is also accepted and stored as an int.
                if (token.Type != TokenType.Byte && token.Type != TokenType.Short && token.Type != TokenType.Int)
                    throw new CompilerException("int expected");

                // Example: "- 3" gives -3.
                int value = negative == false ? token.Data : -token.Data;

                // addConstant also rewrites the later uses of the name into literals.
                addConstant(tag, liquidClass, value);

                if (Parser.IsNextToken(TokenType.Delimiter, (int)Delimiter.Semicolon))
                {
                    Parser.Next();
                    break;
                }
                else
                {
                    Parser.RequireToken(TokenType.Delimiter, (int)Delimiter.Comma);
                }
            }
        }

        /// <summary>
        /// Compiles one class. Field offsets continue after the base class's fields, the default
        /// constructor is generated if needed, and the Shutdown chain is always emitted.
        /// </summary>
        private void parseClass(bool isAbstract = false, bool isFinal = false)
        {
            Token token = Parser.RequireToken(TokenType.Class);
            ClassTag = token.Lexeme;
            ClassMemoryRequired = 0;
            // EndClass holds only this class's field-free code, so it must be cleared before the
            // fields are parsed.
            CodeBuckets.EndClass.Clear();

            LiquidClass liquidClass = (LiquidClass)token.Data;
            Class klass = SymbolTable.GetClass(liquidClass);
            // A class that is never used is consumed without compiling anything.
            if (klass.Used == false) // skip entire class
            {
                skipBlock();
                return;
            }

            // Without an extends clause, the base is Object.
            LiquidClass baseClass = LiquidClass.Object;
            Class baseKlass = SymbolTable.GetClass(LiquidClass.Object);

            BaseClassTag = "Object";
            if (Parser.IsNextToken(TokenType.Keyword, (int)Keyword.Extends))
            {
                Parser.Next();

                token = Parser.RequireToken(TokenType.Class);
                BaseClassTag = token.Lexeme;
                baseClass = (LiquidClass)token.Data;

                baseKlass = SymbolTable.GetClass((LiquidClass)token.Data);
                // An abstract class may only extend an abstract class, and no class may extend a
                // final one.
                if (isAbstract == true)
                {
                    if (baseKlass.IsAbstract == false)
                        throw new CompilerException("Abstract class can't extend a non-abstract class");
                }
                if (baseKlass.IsFinal == true)
                    throw new CompilerException("Can't extend a finalized class");

                // The base gets a class alias, so the image can refer to it.
                AliasTable.NewClassAlias(baseKlass.Tag);
            }
            // Stores the base again. resolveClassTokens already set it from the same clause.
            klass.BaseLiquidClass = baseClass;
            // Derived fields are laid out after the base's. For example, a base needing 3 slots
            // puts the first new field at offset 3.
            ClassMemoryRequired = baseKlass.MemoryRequired;

            // Both tables are told of the inheritance before any member is parsed.
            SymbolTable.Extends(liquidClass, baseClass);
            JumpTable.Extends(liquidClass, baseClass);

            // Resolves identifiers in the class body against the symbols known at this point. The
            // scan starts outside the braces, so it ends at the class's closing brace.
            resolveIdentifierTokensPassTwo();

            IsFunction = false;
            FunctionTag = "";

            FunctionParameters = "";
            FunctionReturnType = new LiquidType();
            FunctionMemoryRequired = 0;

            Parser.RequireToken(TokenType.Delimiter, (int)Delimiter.OpenCurlyBrace);

            while (true)
            {
                token = Parser.Next();

                if (token.Type == TokenType.EndOfStream)
                    throw new CompilerException("EndOfStream not expected");

                // Stray semicolons between members are ignored.
                if ((token.Type == TokenType.Delimiter && token.Data == (int)Delimiter.Semicolon))
                    continue;

                if ((token.Type == TokenType.Delimiter) && (token.Data == (int)Delimiter.CloseCurlyBrace))
                    break;

                AccessModifier accessModifier = AccessModifier.None;
                if (token.Type == TokenType.Keyword)
                {
                    Keyword keyword = (Keyword)token.Data;
                    switch (keyword)
                    {
                        case Keyword.Private:
                            accessModifier = AccessModifier.Private;
                            token = Parser.Next();
                            break;

                        case Keyword.Protected:
                            accessModifier = AccessModifier.Protected;
                            token = Parser.Next();
                            break;

                        case Keyword.Public:
                            accessModifier = AccessModifier.Public;
                            token = Parser.Next();
                            break;

                        default:
                            accessModifier = AccessModifier.Private;
                            break;
                    }
                }

                bool isMethodAbstract = false;
                bool isMethodVirtual = false;
                bool isMethodOverride = false;
                if (token.Type == TokenType.Keyword)
                {
                    Keyword keyword = (Keyword)token.Data;
                    switch (keyword)
                    {
                        case Keyword.Abstract:
                            isMethodAbstract = true;
                            token = Parser.Next();
                            break;

                        case Keyword.Virtual:
                            isMethodVirtual = true;
                            token = Parser.Next();
                            break;

                        case Keyword.Override:
                            isMethodOverride = true;
                            token = Parser.Next();
                            break;

                        default:
                            break;
                    }
                }

                if (token.Type == TokenType.Keyword)
                {
                    Keyword keyword = (Keyword)token.Data;
                    switch (keyword)
                    {
                        case Keyword.Function:
                            {
                                if (isMethodAbstract == true)
                                    throw new CompilerException("Keyword abstract not allowed here");
                                if (isMethodVirtual == true)
                                    throw new CompilerException("Keyword virtual not allowed here");
                                if (isMethodOverride == true)
                                    throw new CompilerException("Keyword override not allowed here");

                                parseFunction(ClassTag);

                                break;
                            }

                        case Keyword.Method:
                            {
                                if ((isAbstract == false) && (isMethodAbstract == true))
                                    throw new CompilerException("Abstract method requires an abstract class");

                                parseMethod(isMethodAbstract, isMethodVirtual, isMethodOverride, ClassTag);
                                break;
                            }

                        default:
                            // Unlike pre-parse, any other keyword here is a syntax error.
                            throw new CompilerException("Syntax error");
                    }
                }
                else if (token.Type == TokenType.Class)
                {
                    parseFieldDeclaration(accessModifier, token);
                }
                else
                {
                    throw new CompilerException("Syntax error");
                }
            } // end loop

            // Example: a base of 3 slots plus two new fields gives 5.
            klass.MemoryRequired = ClassMemoryRequired;

            // A class that is not abstract must override every abstract method it inherits.
            if ((isAbstract == false) && (SymbolTable.HasAbstractMethods(liquidClass) == true))
                throw new CompilerException("Must override all abstract methods");

            // Default Constructor
            Method method = SymbolTable.GetMethod(ClassTag, "Constructor");
            // Without a declared constructor, one is generated that chains to the base. A native
            // base's constructor is called through the vtable with A0 saved around the call. A
            // user-defined base is reached by jumping straight to its constructor label, which
            // ends the generated one.
            if (method == null) // no default constructor so generate one
            {
                // The generated constructor is registered at the current code position and given a
                // virtual alias, like a declared one.
                SymbolTable.AddMethod(AccessModifier.Public, false, false, ClassTag, "Constructor", "()", new LiquidType(), CodeBuckets.Code.Count);

                AliasTable.NewVirtualMethodAlias(ClassTag, ":Constructor()");

                JumpTable.AddLink("beginf#" + ClassTag + "|:Constructor()");
                if (baseClass == LiquidClass.None) // Root of class hierarchy
                {
                    // At the root there is no base to chain to, so the constructor just ends.
                    CodeBuckets.Code.Emit(pCode.FreeOnErr);
                    CodeBuckets.Code.Emit(pCode.EndFunc);
                }
                else
                {
                    // The base alias and the constructor alias are the operands of VTableClass.
                    int baseClassAlias = AliasTable.NewClassAlias(BaseClassTag);
                    if (SymbolTable.IsPredefinedType(baseClass)) // class that derives from predefined class (i.e. multiple levels of inheritance)
                    {
                        Method baseConstructor = SymbolTable.GetMethod(BaseClassTag, "Constructor", "()");
                        int constructorAlias = AliasTable.NewVirtualMethodAlias(BaseClassTag, ":Constructor()");

                        // A0 is saved around the base call and restored before the function ends.
                        CodeBuckets.Code.Emit(pCode.PushA0);
                        CodeBuckets.Code.Emit(pCode.This);
                        CodeBuckets.Code.Emit(pCode.VTableClass, baseClassAlias, constructorAlias);
                        CodeBuckets.Code.Emit(pCode.PopA0);
                        CodeBuckets.Code.Emit(pCode.FreeOnErr);
                        CodeBuckets.Code.Emit(pCode.EndFunc);
                    }
                    else // class that derives from userdefined class
                    {
                        // The jump runs the base constructor's code, and its EndFunc returns for
                        // both.
                        CodeBuckets.Code.Emit(pCode.Jump, JumpTable.AddJump(Parser.LineNumber, "beginf#" + BaseClassTag + "|:Constructor()"));
                    }
                }
            }

            // Shutdown Calls
            method = SymbolTable.GetMethod(ClassTag, "Shutdown");
            method.Stub = "";
            // Clearing Stub and setting Target makes writeToDisk record Shutdown as code at this
            // address rather than as a stub.
            method.Target = new Target(CodeBuckets.Code.Count);

            AliasTable.NewVirtualMethodAlias(ClassTag, ":Shutdown()");

            JumpTable.AddLink("beginf#" + ClassTag + "|:Shutdown()");
            // The class's own fields are released first, newest first, before control passes to
            // the base's Shutdown.
            CodeBuckets.Code.Append(CodeBuckets.EndClass);
            if (baseClass == LiquidClass.None) // Root of class hierarchy
            {
                CodeBuckets.Code.Emit(pCode.EndFunc);
            }
            else
            {
                int baseClassAlias = AliasTable.NewClassAlias(BaseClassTag);
                if (SymbolTable.IsPredefinedType(baseClass)) // class that derives from predefined class (i.e. multiple levels of inheritance)
                {
                    Method baseShutdown = SymbolTable.GetMethod(BaseClassTag, "Shutdown", "()");
                    int shutdownAlias = AliasTable.NewVirtualMethodAlias(BaseClassTag, ":Shutdown()");

                    // Unlike the generated constructor, this does not save A0 around the native
                    // Shutdown call.
                    CodeBuckets.Code.Emit(pCode.This);
                    CodeBuckets.Code.Emit(pCode.VTableClass, baseClassAlias, shutdownAlias);
                    CodeBuckets.Code.Emit(pCode.EndFunc);
                }
                else // class that derives from userdeifned class
                {
                    // The base's Shutdown code finishes the chain and returns.
                    CodeBuckets.Code.Emit(pCode.Jump, JumpTable.AddJump(Parser.LineNumber, "beginf#" + BaseClassTag + "|:Shutdown()"));
                }
            }
        }

        /// <summary>
        /// Compiles a method body after checking its override rules against the base. Overrides are
        /// stored as virtual and non-abstract, so they receive a vtable alias like a virtual
        /// method.
        /// </summary>
        private void parseMethod(bool isAbstract, bool isVirtual, bool isOverride, string classTag)
        {
            ClassTag = classTag;
            Token token;

            if (Parser.IsNextToken(TokenType.Class, 0)) // method's return type
            {
                token = Parser.Next();
                FunctionReturnType = new LiquidType((LiquidClass)token.Data, (LiquidClass)token.Subclass);
            }
            else
            {
                FunctionReturnType = new LiquidType();
            }

            token = Parser.RequireToken(TokenType.Identifier);
            IsFunction = false;
            FunctionTag = token.Lexeme;

            // EndFunc must start empty, because it collects only this body's release code.
            CodeBuckets.EndFunc.Clear();

            // isAbstract turns off identifier resolution for the parameters, since there is no
            // body to resolve.
            FunctionParameters = parseParameterList(isAbstract);

            // The placement checks test the base class. For example, Update is allowed only when
            // the base class is an Entity.
            LiquidClass liquidClass = SymbolTable.FindClass(BaseClassTag);
            switch (FunctionTag)
            {
                case "MessageHandler":
                    if (SymbolTable.IsClassA(liquidClass, LiquidClass.Object) == false)
                        throw new CompilerException("MessageHandler method must be in an Object");
                    break;

                case "EventHandler":
                    if (SymbolTable.IsClassA(liquidClass, LiquidClass.Object) == false)
                        throw new CompilerException("EventHandler method must be in an Object");
                    break;

                case "Update":
                    if (SymbolTable.IsClassA(liquidClass, LiquidClass.Entity) == false)
                        throw new CompilerException("Update method must be in an Entity");
                    break;

                case "Render":
                    {
                        bool isGraphicElement = SymbolTable.IsClassA(liquidClass, LiquidClass.GraphicElement);
                        bool isGraphicElement3d = SymbolTable.IsClassA(liquidClass, LiquidClass.GraphicElement3D);
                        if (isGraphicElement == false && isGraphicElement3d == false)
                            throw new CompilerException("Render method must be in a GraphicElement or GraphicElement3D");
                        if (isGraphicElement == true && FunctionParameters != "(Ortho)")
                            throw new CompilerException("(Ortho) parameter list expected");
                        if (isGraphicElement3d == true && FunctionParameters != "(Perspective)")
                            throw new CompilerException("(Perspective) parameter list expected");
                    }
                    break;

                default:
                    break;
            }

            FunctionMemoryRequired = 0;

            // The base lookup includes the return type, so a method with the same name and
            // parameters but a different return type counts as new.
            Method method = SymbolTable.GetMethod(BaseClassTag, FunctionTag, FunctionParameters, FunctionReturnType);
            if (method != null)
            {
                // A method already virtual in the base must be marked override. Override is
                // allowed only where the base method is abstract or virtual.
                if ((method.IsVirtual == true) && (isOverride == false))
                    throw new CompilerException("Keyword override expected");
                if (((method.IsAbstract == false) && (method.IsVirtual == false)) && (isOverride == true))
                    throw new CompilerException("Keyword override expects abstract or virtual method");
            }
            else
            {
                if (isOverride == true)
                    throw new CompilerException("Method to override not found");
            }

            method = SymbolTable.GetMethod(ClassTag, FunctionTag, FunctionParameters);
            // The pre-parse entry for this class gets its real start address, the position where
            // parseBody places the beginf# label.
            method.Target = new Target(CodeBuckets.Code.Count);

            if (isOverride == true)
            {
                isAbstract = false;
                isVirtual = true;

                method.IsAbstract = isAbstract;
                method.IsVirtual = isVirtual;
            }

            if ((isAbstract == true) || (isVirtual == true))
                AliasTable.NewVirtualMethodAlias(ClassTag, SymbolTable.GetTypeTag(FunctionReturnType) + ":" + FunctionTag + FunctionParameters);

            // An abstract method gets only the entry and exit sequence, with no statements.
            parseBody(isAbstract);
            method.MemoryRequired = FunctionMemoryRequired;
            // Locals of this method are dropped from the symbol table after the body, so their
            // names do not leak into later members.
            SymbolTable.RemoveFields(ClassTag, FunctionTag);

            // The name token keeps a reference to the compiled method.
            token.Method = method;
        }

        private void parseFunction(string classTag)
        {
            ClassTag = classTag;
            Token token;

            if (Parser.IsNextToken(TokenType.Class, 0)) // function's return type
            {
                token = Parser.Next();
                FunctionReturnType = new LiquidType((LiquidClass)token.Data, (LiquidClass)token.Subclass);
            }
            else
            {
                FunctionReturnType = new LiquidType();
            }

            token = Parser.RequireToken(TokenType.Identifier);
            IsFunction = true;
            FunctionTag = token.Lexeme;

            // Operator names are built exactly as in pre-parse, so the lookup below finds the same
            // signature.
            if (FunctionTag == "Operator") // function operator modifier
            {
                token = Parser.RequireToken(TokenType.Operator);
                switch ((Operator)token.Data)
                {
                    case Operator.Subtract:
                    case Operator.LogicalNot:
                    case Operator.Power:
                    case Operator.Multiply:
                    case Operator.Divide:
                    case Operator.Modulus:
                    case Operator.Add:
                    case Operator.BinaryAnd:
                    case Operator.BinaryOr:
                    case Operator.BinaryXor:
                    case Operator.ShiftLeft:
                    case Operator.ShiftRight:
                        FunctionTag += token.Lexeme;
                        break;

                    default:
                        throw new CompilerException("Valid operator expected");
                }
            }

            CodeBuckets.EndFunc.Clear();

            FunctionParameters = parseParameterList();
            FunctionMemoryRequired = 0;

            Function function = SymbolTable.GetFunction(ClassTag, FunctionTag, FunctionParameters);
            // Replaces the provisional address from pre-parse with the real one.
            function.Target = new Target(CodeBuckets.Code.Count);

            // Compare is registered as a reserved alias with the fixed signature
            // "int:Compare(Class,Class)".
            if (function.Tag == "Compare")
            {
                AliasTable.NewReservedFunctionAlias(classTag, "int:Compare(" + ClassTag + "," + ClassTag + ")");
            }

            parseBody();
            function.MemoryRequired = FunctionMemoryRequired;
            SymbolTable.RemoveFields(ClassTag, FunctionTag);

            token.Function = function;
        }

        private void parseMain()
        {
            if (ProcessClass == LiquidClass.Library)
                throw new CompilerException("main not allowed in a library");

            ClassTag = "";
            // main has no class, so the class slot counter is cleared.
            ClassMemoryRequired = 0;
            IsFunction = true;
            FunctionTag = "main";
            FunctionParameters = "()";
            FunctionReturnType = new LiquidType(LiquidClass.Int, LiquidClass.None);
            FunctionMemoryRequired = 0;

            CodeBuckets.EndFunc.Clear();

            Function function = SymbolTable.GetFunction(ClassTag, "main", "()");
            // The jump at word 0 reaches this address through main's beginf# label.
            function.Target = new Target(CodeBuckets.Code.Count);
            parseBody();
            function.MemoryRequired = FunctionMemoryRequired;
        }

        private void parseBody(bool isAbstract = false)
        {
            // Since we're in a class and not main, we need to add an alias for virtual methods
            if (FunctionTag == "MessageHandler" || FunctionTag == "EventHandler" ||
                FunctionTag == "Update" || FunctionTag == "Render")
            {
                AliasTable.NewVirtualMethodAlias(ClassTag, SymbolTable.GetTypeTag(FunctionReturnType) + ":" + FunctionTag + FunctionParameters);
            }

            // Entry label. For example, a method Len in Vec returning int gets
            // "beginf#Vec|int:Len()", and calls and jumps resolve to it.
            JumpTable.AddLink("beginf#" + ClassTag + "|" + SymbolTable.GetTypeTag(FunctionReturnType) + ":" + FunctionTag + FunctionParameters);
            if (FunctionTag == "Constructor")
            {
                // The constructor keeps A0 on the stack across the body and counts that slot.
                // Locals are numbered through ++FunctionMemoryRequired, so with the slot counted
                // the first local gets address 2 instead of 1.
                CodeBuckets.Code.Emit(pCode.PushA0);
                FunctionMemoryRequired++;
            }
            else if (FunctionTag == "main")
            {
                // main first calls the process class's Auto-Open stub, before its stack space is
                // allocated.
                int stubAlias = AliasTable.NewStubAlias(SymbolTable.GetClassTag(LiquidClass.Process), ":Auto-Open()");
                CodeBuckets.Code.Emit(pCode.Process);
                CodeBuckets.Code.Emit(pCode.Stub, stubAlias);
            }

            // The Alloc operand is a placeholder. Its position is kept so the slot count can be
            // patched once the body has been parsed.
            int allocateMemCursor = CodeBuckets.Code.Count;
            CodeBuckets.Code.Emit(pCode.Alloc, 0); // allocate stack space

            if (ClassTag != "")
            {
                LiquidClass liquidClass = SymbolTable.FindClass(ClassTag);
                LiquidClass liquidBaseClass = SymbolTable.GetBaseLiquidClass(liquidClass);

                // A constructor without an initializer always calls the base's no-argument
                // constructor through the vtable, before its own body runs.
                if (FunctionTag == "Constructor")
                {
                    // With an initializer, the chosen constructor call replaces the implicit base
                    // call.
                    if (Parser.IsNextToken(TokenType.Delimiter, (int)Delimiter.Colon))
                    {
                        Parser.Next(); // skip colon delimiter
                        Token token = Parser.Next();
                        if (token.Type != TokenType.Keyword ||
                            (token.Data != (int)Keyword.This && token.Data != (int)Keyword.Base))
                            throw new CompilerException("Keyword base or this expected");

                        // Expr.TargetMethod and Expr.TargetInheritedMethod build the call in
                        // SubExpr, which is then appended to the code.
                        CodeBuckets.SubExpr.Clear();
                        Method method;
                        Keyword keyword = (Keyword)token.Data;
                        switch (keyword)
                        {
                            case Keyword.This:
                                method = SymbolTable.GetMethod(ClassTag, "Constructor");
                                if (method == null)
                                    throw new CompilerException("This constructor not found");

                                Expr.TargetMethod(ref method, LiquidClass.None);
                                break;

                            case Keyword.Base:
                                method = SymbolTable.GetMethod(BaseClassTag, "Constructor");
                                if (method == null)
                                    throw new CompilerException("Base constructor not found");

                                Expr.TargetInheritedMethod(ref method);
                                break;
                        }

                        CodeBuckets.Code.Append(CodeBuckets.SubExpr);
                    }
                    else
                    {
                        // Emitted after Alloc and before the body's statements, so the base part
                        // of the object is set up first.
                        string baseClassTag = SymbolTable.GetClassTag(liquidBaseClass);
                        Method method = SymbolTable.GetMethod(baseClassTag, "Constructor", "()");
                        int baseClassAlias = AliasTable.NewClassAlias(baseClassTag);
                        int constructorAlias = AliasTable.NewVirtualMethodAlias(baseClassTag, ":Constructor()");

                        CodeBuckets.Code.Emit(pCode.This);
                        CodeBuckets.Code.Emit(pCode.VTableClass, baseClassAlias, constructorAlias);
                    }
                }
            }

            // For an abstract method the block is not parsed, giving an entry and exit with
            // nothing between them.
            if (isAbstract == false)
                parseBlock();

            // Takes the pushed-A0 slot back out of the count before the Alloc size is patched. The
            // push already occupies that slot, and PopA0 below restores it.
            if (FunctionTag == "Constructor")
                FunctionMemoryRequired--;

            // Free any argument class instances
            JumpTable.AddLink("exitf#" + ClassTag + "|" + SymbolTable.GetTypeTag(FunctionReturnType) + ":" + FunctionTag + FunctionParameters);

            // provide default return values
            if (FunctionReturnType.Class != LiquidClass.None)
            {
                // Falling off the end of the body yields zero of the return type. Return
                // statements jump past this to endf#.
                CodeBuckets.Code.ConstZeroRegister0(FunctionReturnType.Class);
            }

            // return jumps here, so both the fall-through and the return paths run the code that
            // follows.
            JumpTable.AddLink("endf#" + ClassTag + "|" + SymbolTable.GetTypeTag(FunctionReturnType) + ":" + FunctionTag + FunctionParameters);

            if (FunctionTag == "main")
            {
                // main ends by calling the Auto-Close stub, matching the Auto-Open call at entry.
                int stubAlias = AliasTable.NewStubAlias(SymbolTable.GetClassTag(LiquidClass.Process), ":Auto-Close()");
                CodeBuckets.Code.Emit(pCode.Process);
                CodeBuckets.Code.Emit(pCode.Stub, stubAlias);
            }

            // EndFunc collects the free sequences for locals, switch temporaries and foreach
            // iterators. It is spliced in after endf#, so every return path releases them before
            // the stack is unwound.
            CodeBuckets.Code.Append(CodeBuckets.EndFunc);

            // Patch in working stack memory
            if (FunctionMemoryRequired != 0)
            {
                // Patches the Alloc operand now that every local has been counted, then releases
                // the same number of slots. If the function has no locals, the placeholder stays 0
                // and no DecrSP is emitted.
                CodeBuckets.Code.Poke(allocateMemCursor + 1, FunctionMemoryRequired);
                // Example: a function with three locals gets Alloc 3 and DecrSP 3. A constructor
                // with two locals counts 1 for the pushed A0 and gives the locals addresses 2 and
                // 3, so after the decrement it gets Alloc 2.
                CodeBuckets.Code.Emit(pCode.DecrSP, FunctionMemoryRequired);
            }

            switch (FunctionTag)
            {
                case "main":
                    // main calls the freeglobals# routine built at the end of passTwo.
                    CodeBuckets.Code.Emit(pCode.Gosub, JumpTable.AddJump(Parser.LineNumber, "freeglobals#")); // free all global variables on exit
                    break;

                case "Constructor":
                    // Restores the A0 pushed at the constructor's entry. It must come after the
                    // DecrSP, so the stack is back to the state right after the push.
                    CodeBuckets.Code.Emit(pCode.PopA0);
                    CodeBuckets.Code.Emit(pCode.FreeOnErr);
                    break;

                case "Clone":
                    CodeBuckets.Code.Emit(pCode.Adopt);        // adopts the cloned object                    
                    break;
            }

            LiquidClass returnClass = FunctionReturnType.Class;
            if (returnClass != LiquidClass.None)
            {
                // The return value is pushed from register 0 after all release code has run.
                CodeBuckets.Code.PushRegister0(returnClass);
            }

            CodeBuckets.Code.Emit(pCode.EndFunc);
        }

        private void beginScope()
        {
            SymbolTable.BeginScope();
        }

        /// <summary>
        /// Frees the heap-backed fields (long, double, string, path and class types) declared at
        /// the current depth, newest first, before the scope is closed.
        /// </summary>
        private void endScope()
        {
            List<Field> fields = SymbolTable.Fields;
            for (int i = fields.Count - 1; i >= 0; i--) // reverse order
            {
                Field field = fields[i];

                if (field.ScopeDepth == ScopeDepth)
                {
                    LiquidClass liquidClass = field.LiquidType.Class;

                    if ((liquidClass == LiquidClass.Long) || (liquidClass == LiquidClass.Double) ||
                        (liquidClass == LiquidClass.String) || (liquidClass == LiquidClass.Path) || (liquidClass > 0))
                    {
                        // PointBP addresses frame slots, so this releases the current body's
                        // locals: load, free, and store back.
                        CodeBuckets.Code.Emit(pCode.PointBP, field.Address);
                        CodeBuckets.Code.Emit(pCode.LoadA1);
                        CodeBuckets.Code.FreeRegister1(liquidClass);
                        CodeBuckets.Code.Emit(pCode.StoreA1);
                    }
                }
            }

            // The symbol table's scope is closed only after the release code is emitted, because
            // the loop above reads those fields.
            SymbolTable.EndScope();
        }

        private void skipBlock()
        {
            // Same brace counting as preSkipBlock. Pass two uses it for unused classes.
            Parser.ConsumeUntil(TokenType.Delimiter, (int)Delimiter.OpenCurlyBrace);

            int count = 1;
            while (true)
            {
                Token token = Parser.Next();

                if (token.Type == TokenType.EndOfStream)
                    throw new CompilerException("EndOfStream not expected");

                if (token.Type == TokenType.Delimiter)
                {
                    if (token.Data == (int)Delimiter.OpenCurlyBrace)
                    {
                        count++;
                    }
                    else if (token.Data == (int)Delimiter.CloseCurlyBrace)
                    {
                        count--;
                        if (count == 0)
                            break;
                    }
                }
            }
        }

        private void parseBlock()
        {
            Token token = Parser.Next();

            if ((token.Type == TokenType.Delimiter) && (token.Data == (int)Delimiter.OpenCurlyBrace)) // List of statements
            {
                // The token after the brace starts the first statement. Each parseStatement call
                // consumes its own tokens.
                token = Parser.Next();

                while (true)
                {
                    if (token.Type == TokenType.EndOfStream)
                        throw new CompilerException("EndOfStream not expected");

                    if ((token.Type == TokenType.Delimiter) && (token.Data == (int)Delimiter.CloseCurlyBrace))
                        break;

                    parseStatement(token);

                    token = Parser.Next();
                }
            }
            else // Single statement
            {
                // A body without braces holds exactly one statement.
                parseStatement(token);
            }
        }

        /// <summary>
        /// Each statement becomes a code segment covering the instruction words it emitted. In
        /// debug mode it also keeps the source line, trimmed of NUL characters and whitespace.
        /// </summary>
        private void parseStatement(Token token)
        {
            CodeSegment segment = new CodeSegment(token.FileNumber, token.LineNumber, token.LinePosition);
            segment.StartPosition = CodeBuckets.Code.Count;

            if (DebugMode)
            {
                // Only in debug mode. Otherwise the segment's source text is not set here.
                segment.SourceCode = Loader.GetLine(token.FileNumber, token.LineNumber).TrimEnd(new char[1]).Trim();
            }

            // The expression buckets are emptied for each statement.
            CodeBuckets.Expr.Clear();
            CodeBuckets.SubExpr.Clear();

            if (token.Type == TokenType.Keyword)
            {
                switch ((Keyword)token.Data)
                {
                    // Handles base.Member(...) statements.
                    case Keyword.Base:
                        parseSubStatement(token);
                        Parser.RequireEOL();
                        break;

                    case Keyword.This:
                        throw new NotImplementedException();

                    case Keyword.Process:
                        throw new NotImplementedException();

                    case Keyword.Var:
                        parseVarKeyword();
                        Parser.RequireEOL();
                        break;

                    case Keyword.If:
                        parseIfKeyword();
                        break;

                    case Keyword.Unless:
                        parseUnlessKeyword();
                        break;

                    case Keyword.Switch:
                        parseSwitchKeyword();
                        break;

                    case Keyword.Do:
                        parseDoKeyword();
                        break;

                    case Keyword.Until:
                        parseUntilKeyword();
                        break;

                    case Keyword.While:
                        parseWhileKeyword();
                        break;

                    case Keyword.For:
                        parseForKeyword();
                        break;

                    case Keyword.ForEach:
                        parseForEachKeyword();
                        break;

                    case Keyword.Continue:
                        parseContinueKeyword();
                        break;

                    case Keyword.Break:
                        parseBreakKeyword();
                        break;

                    case Keyword.Return:
                        parseReturnKeyword();
                        break;

                    case Keyword.Fail:
                        parseFailKeyword();
                        break;

                    default:
                        throw new CompilerException("Syntax error");
                }
            }
            else if (token.Type == TokenType.Class)
            {
                // A class token followed by a period is a member access on the class. Otherwise it
                // starts a field declaration.
                Token peek = Parser.PeekAhead();
                if (peek.Type == TokenType.Delimiter && peek.Data == (int)Delimiter.Period)
                {
                    // sub expression
                    parseSubStatement(token);
                    Parser.RequireEOL();
                }
                else
                {
                    // field declaration
                    parseFieldDeclaration(AccessModifier.Private, token);
                    Parser.RequireEOL();
                }
            }
            else
            {
                parseSubStatement(token);
                Parser.RequireEOL();
            }

            // Example: a statement starting at word 40 that emits five words ends at 44. One that
            // emits nothing ends at 39, just before its start.
            segment.EndPosition = CodeBuckets.Code.Count - 1;
            CodeSegments.Add(segment);
        }

        private void parseSubStatement(Token token)
        {
            CodeBuckets.Expr.Clear();
            CodeBuckets.SubExpr.Clear();

            if (token.Type == TokenType.Keyword)
            {
                if (token.Data == (int)Keyword.Var)
                {
                    // Passing true makes addField's scan skip the next opening brace, as for a
                    // variable declared in a loop header.
                    parseVarKeyword(true);
                }
                else if (token.Data == (int)Keyword.Base)
                {
                    parseBaseKeyword();
                }
            }
            else
            {
                // Expr.Target resolves the token and the member chain after it, building target or
                // call code. The returned token's Type says which kind of statement this is.
                token = Expr.Target(token);

                switch (token.Type)
                {
                    case TokenType.Field:
                        parseField(token);
                        break;

                    case TokenType.Method:
                        parseMethodCall(token);
                        break;

                    case TokenType.Function:
                        parseFunctionCall(token);
                        break;

                    case TokenType.Identifier:
                        // A token still an identifier after Target matched no declaration.
                        throw new CompilerException("Undeclared identifier");

                    default:
                        throw new CompilerException("Syntax error");
                }
            }
        }

        private void parseFieldDeclaration(AccessModifier accessModifier, Token token)
        {
            LiquidClass liquidClass = (LiquidClass)token.Data;
            LiquidClass liquidSubclass = (LiquidClass)token.Subclass;

            while (true)
            {
                token = Parser.Next();

                // The name was already turned into a field token by an earlier declaration in
                // scope, so declaring it again fails.
                if (token.Type == TokenType.Field)
                    throw new CompilerException("Duplicate field");

                if (token.Type != TokenType.Identifier)
                    throw new CompilerException("Identifier expected");

                LiquidClass baseClass = SymbolTable.FindClass(BaseClassTag);
                // These nesting rules apply only in App, Applet and GLApp processes, and only to
                // fields inside a class. Example: in an App, a class whose base is not an Entity
                // may hold neither an Entity field nor a collection of Entities.
                if (ProcessClass == LiquidClass.App || ProcessClass == LiquidClass.Applet || ProcessClass == LiquidClass.GLApp)
                {
                    if (ClassTag != "")
                    {
                        if (SymbolTable.IsClassA(liquidClass, LiquidClass.Entity) ||
                            (liquidSubclass != LiquidClass.None && SymbolTable.IsClassA(liquidSubclass, LiquidClass.Entity)))
                        {
                            if (SymbolTable.IsClassA(baseClass, LiquidClass.Entity) == false)
                                throw new CompilerException("Entity must be encapsulated in another Entity");
                        }
                        if (SymbolTable.IsClassA(liquidClass, LiquidClass.GraphicElement) ||
                            (liquidSubclass != LiquidClass.None && SymbolTable.IsClassA(liquidSubclass, LiquidClass.GraphicElement)))
                        {
                            if (SymbolTable.IsClassA(baseClass, LiquidClass.GraphicElement) == false)
                                throw new CompilerException("GraphicElement must be encapsulated in another GraphicElement");
                        }
                        if (SymbolTable.IsClassA(liquidClass, LiquidClass.GraphicElement3D) ||
                            (liquidSubclass != LiquidClass.None && SymbolTable.IsClassA(liquidSubclass, LiquidClass.GraphicElement3D)))
                        {
                            if (SymbolTable.IsClassA(baseClass, LiquidClass.GraphicElement3D) == false)
                                throw new CompilerException("GraphicElement3D must be encapsulated in another GraphicElement3D");
                        }
                    }
                }

                // addField picks local, class or global scope from the current context.
                addField(accessModifier, false, token.Lexeme, liquidClass, liquidSubclass);

                // The semicolon is only peeked at. The caller's RequireEOL consumes it.
                if (Parser.IsNextToken(TokenType.Delimiter, (int)Delimiter.Semicolon)) // end of declarations
                    break;
                else
                    Parser.RequireToken(TokenType.Delimiter, (int)Delimiter.Comma);
            }
        }

        /// <summary>
        /// Looks ahead to find the variable's type, then rewinds so the caller can parse the same
        /// tokens again. With "var x new Foo" the type is the class, and true tells the caller to
        /// skip the three tokens. Otherwise the type comes from the initializer expression.
        /// </summary>
        private bool parseInlineVarKeyword(bool ignoreFirstCurlyBrace = false)
        {
            bool declaredWithNew = false;

            // Saved so the cursor can return to the name once the type is known.
            int cursor = Parser.Cursor;

            Token token = Parser.Next();

            if (token.Type == TokenType.Field)
                throw new CompilerException("Duplicate field");

            if (token.Type != TokenType.Identifier)
                throw new CompilerException("Identifier expected");

            LiquidClass liquidClass = LiquidClass.None;
            LiquidClass liquidSubclass = LiquidClass.None;
            Token nextToken = Parser.PeekAhead();
            if (nextToken.Type == TokenType.Keyword && nextToken.Data == (int)Keyword.New) // implicit typing
            {
                Parser.Next();

                nextToken = Parser.RequireToken(TokenType.Class);
                liquidClass = (LiquidClass)nextToken.Data;
                liquidSubclass = (LiquidClass)nextToken.Subclass;
                declaredWithNew = true;
            }
            else
            {
                Parser.RequireToken(TokenType.Operator, (int)Operator.Assign);

                // The initializer is parsed here only for its type. parseVarKeyword parses it
                // again to emit the code.
                LiquidType exprType = Expr.ParseExpr();
                liquidClass = exprType.Class;
                liquidSubclass = exprType.Subclass;

                if (liquidClass == LiquidClass.None)
                    throw new CompilerException("Valid expression expected");
            }

            // Back to the name, so the caller sees the declaration again.
            Parser.Goto(cursor);

            LiquidClass baseClass = SymbolTable.FindClass(BaseClassTag);
            if (ProcessClass == LiquidClass.App || ProcessClass == LiquidClass.Applet || ProcessClass == LiquidClass.GLApp)
            {
                if (ClassTag != "")
                {
                    if (SymbolTable.IsClassA(liquidClass, LiquidClass.Entity) ||
                        (liquidSubclass != LiquidClass.None && SymbolTable.IsClassA(liquidSubclass, LiquidClass.Entity)))
                    {
                        if (SymbolTable.IsClassA(baseClass, LiquidClass.Entity) == false)
                            throw new CompilerException("Entity must be encapsulated in another Entity");
                    }
                    if (SymbolTable.IsClassA(liquidClass, LiquidClass.GraphicElement) ||
                        (liquidSubclass != LiquidClass.None && SymbolTable.IsClassA(liquidSubclass, LiquidClass.GraphicElement)))
                    {
                        if (SymbolTable.IsClassA(baseClass, LiquidClass.GraphicElement) == false)
                            throw new CompilerException("GraphicElement must be encapsulated in another GraphicElement");
                    }
                    if (SymbolTable.IsClassA(liquidClass, LiquidClass.GraphicElement3D) ||
                        (liquidSubclass != LiquidClass.None && SymbolTable.IsClassA(liquidSubclass, LiquidClass.GraphicElement3D)))
                    {
                        if (SymbolTable.IsClassA(baseClass, LiquidClass.GraphicElement3D) == false)
                            throw new CompilerException("GraphicElement3D must be encapsulated in another GraphicElement3D");
                    }
                }
            }

            // Variables introduced by var are declared public, with no ref flag.
            addField(AccessModifier.Public, false, token.Lexeme, liquidClass, liquidSubclass, ignoreFirstCurlyBrace);

            return declaredWithNew;
        }

        private void parseVarKeyword(bool ignoreFirstCurlyBrace = false)
        {
            while (true)
            {
                if (parseInlineVarKeyword(ignoreFirstCurlyBrace) == false)
                {
                    // The name is now a field token because addField resolved it. Expr.Target
                    // builds its address, and parseAssignment reads the operator and the value.
                    Token token = Parser.Next();
                    token = Expr.Target(token);
                    parseAssignment(token);
                }
                else
                {
                    // The new form emits no code here. The class only gave the variable its type.
                    Parser.Next(); // skip identifier token
                    Parser.Next(); // skip new keyword
                    Parser.Next(); // skip class token; class used only to generate field
                }

                // Several declarations may share one var, separated by commas.
                if (Parser.IsNextToken(TokenType.Delimiter, (int)Delimiter.Semicolon)) // end of declarations
                    break;
                else
                    Parser.RequireToken(TokenType.Delimiter, (int)Delimiter.Comma);
            }
        }

        private void parseBaseKeyword()
        {
            if (BaseClassTag == "")
                throw new CompilerException("Base class expected");

            Parser.RequireToken(TokenType.Delimiter, (int)Delimiter.Period);

            Token token = Parser.Next();

            // Looked up by name only, in the base class.
            Method method = SymbolTable.GetMethod(BaseClassTag, token.Lexeme);
            if (method == null)
                throw new CompilerException("Base method expected");

            CodeBuckets.SubExpr.Clear();
            Expr.TargetInheritedMethod(ref method);
            CodeBuckets.Code.Append(CodeBuckets.SubExpr);

            // A returned value the statement does not use is released from register 0.
            LiquidClass liquidClass = method.ReturnLiquidType.Class;
            if (liquidClass != LiquidClass.None)
                CodeBuckets.Code.FreeRegister0(liquidClass);
        }

        /// <summary>
        /// Labels follow the pattern if#N:elseK and if#N:end. Each failed condition jumps to the
        /// next else label. Each taken branch jumps to end.
        /// </summary>
        private void parseIfKeyword(bool unless = false)
        {
            // Example with tag 7, an if, one else if and an else. The if jumps to if#7:else0 on
            // false. The else if jumps to end, defines else0, tests, and jumps to else1 on false.
            // The else jumps to end and defines else1. Finally else2 and end are defined together.
            int tag = LinkCounter++;
            int tagElseIf = 0;

            Parser.RequireToken(TokenType.Delimiter, (int)Delimiter.OpenParen);
            Expr.ParseExprTo(LiquidClass.Bool);
            Parser.RequireToken(TokenType.Delimiter, (int)Delimiter.CloseParen);

            CodeBuckets.Code.Append(CodeBuckets.Expr);

            // unless inverts the test, so the branch runs when the condition is false.
            pCode instruction = (unless == false ? pCode.JumpFalse : pCode.JumpTrue);
            CodeBuckets.Code.Emit(instruction, JumpTable.AddJump(Parser.LineNumber, "if#" + tag.ToString() + ":else" + tagElseIf.ToString()));

            // Each branch gets its own scope, so its locals are released when the branch ends.
            beginScope();
            parseBlock();
            endScope();

            while (true)
            {
                if (Parser.IsNextToken(TokenType.Keyword, (int)Keyword.Else))
                {
                    Parser.Next(); // skip else keyword

                    // Else-if is not accepted after unless. For unless, else goes straight to the
                    // final-else branch.
                    if (unless == false && Parser.IsNextToken(TokenType.Keyword, (int)Keyword.If)) // else if
                    {
                        Parser.Next(); // skip if keyword

                        CodeBuckets.Code.Emit(pCode.Jump, JumpTable.AddJump(Parser.LineNumber, "if#" + tag.ToString() + ":end"));

                        // The post-increment defines the current else label and moves on, so the
                        // new condition's failure jumps to the next label.
                        JumpTable.AddLink("if#" + tag.ToString() + ":else" + tagElseIf++.ToString());

                        Parser.RequireToken(TokenType.Delimiter, (int)Delimiter.OpenParen);
                        Expr.ParseExprTo(LiquidClass.Bool);
                        Parser.RequireToken(TokenType.Delimiter, (int)Delimiter.CloseParen);

                        CodeBuckets.Code.Append(CodeBuckets.Expr);

                        CodeBuckets.Code.Emit(pCode.JumpFalse, JumpTable.AddJump(Parser.LineNumber, "if#" + tag.ToString() + ":else" + tagElseIf.ToString()));

                        beginScope();
                        parseBlock();
                        endScope();
                    }
                    else
                    {
                        CodeBuckets.Code.Emit(pCode.Jump, JumpTable.AddJump(Parser.LineNumber, "if#" + tag.ToString() + ":end"));

                        JumpTable.AddLink("if#" + tag.ToString() + ":else" + tagElseIf++.ToString());

                        beginScope();
                        parseBlock();
                        endScope();
                        break;
                    }
                }
                else
                {
                    break;
                }
            }
            // The last else label is always emitted. The final failed condition therefore lands
            // here, even when there is no else branch.
            JumpTable.AddLink("if#" + tag.ToString() + ":else" + tagElseIf.ToString());
            JumpTable.AddLink("if#" + tag.ToString() + ":end");
        }

        private void parseUnlessKeyword()
        {
            parseIfKeyword(true);
        }

        /// <summary>
        /// The switch value is stored in its own slot at offset + 1, because local addresses start
        /// at 1. Case bodies compare against that copy, so the expression is evaluated once.
        /// </summary>
        private void parseSwitchKeyword()
        {
            int tag = LinkCounter++;
            int switchVariableMemoryOffset = FunctionMemoryRequired;
            FunctionMemoryRequired = FunctionMemoryRequired + 1;
            int tagCase = 0;
            bool defaultBlock = false;

            Parser.RequireToken(TokenType.Delimiter, (int)Delimiter.OpenParen);

            LiquidType exprType = Expr.ParseExpr();
            LiquidClass liquidClass = exprType.Class;

            // Only these types can be switched on. Any other value throws.
            switch (liquidClass)
            {
                case LiquidClass.Byte:
                case LiquidClass.Short:
                case LiquidClass.Int:
                case LiquidClass.Long:
                case LiquidClass.Float:
                case LiquidClass.Double:
                case LiquidClass.String:
                case LiquidClass.Path:
                case LiquidClass.Char:
                case LiquidClass.Fuzzy:
                    break;

                default:
                    throw new CompilerException("Valid type expected");
            }

            CodeBuckets.Code.Append(CodeBuckets.Expr);
            // The value computed in register 0 is stored in the reserved slot.
            CodeBuckets.Code.Emit(pCode.PointBP, switchVariableMemoryOffset + 1);
            CodeBuckets.Code.StoreRegister0(liquidClass);

            Parser.RequireToken(TokenType.Delimiter, (int)Delimiter.CloseParen); // end of ( )

            // A heap-backed switch value is also freed by the function's exit code. That covers a
            // return from inside a case.
            if (liquidClass == LiquidClass.Long || liquidClass == LiquidClass.Double || liquidClass == LiquidClass.String || liquidClass == LiquidClass.Path)
            {
                CodeBucket freeCode = new CodeBucket(Lexer);
                freeCode.Emit(pCode.PointBP, switchVariableMemoryOffset + 1); // variable
                freeCode.Emit(pCode.LoadA1);
                freeCode.FreeRegister1(liquidClass);
                freeCode.Emit(pCode.StoreA1);
                // Inserted at position 0, so it runs before release code recorded earlier.
                CodeBuckets.EndFunc.Insert(freeCode, 0);
            }

            CodeBlockStack.Push(new Tuple<string, int>("switch", tag));

            beginScope();

            Parser.RequireToken(TokenType.Delimiter, (int)Delimiter.OpenCurlyBrace);

            Token token = Parser.Next();
            while (true)
            {
                if (token.Type == TokenType.Delimiter && token.Data == (int)Delimiter.CloseCurlyBrace) // end of switch block
                    break;
                else if (token.Type == TokenType.Keyword && token.Data == (int)Keyword.Case) // expecting case keyword
                {
                    if (defaultBlock == true)
                        throw new CompilerException("Can't have a case block after the default block");

                    // Each case after the first starts with a jump to the end, so the previous
                    // case body does not fall through into it.
                    if (tagCase > 0)
                        CodeBuckets.Code.Emit(pCode.Jump, JumpTable.AddJump(Parser.LineNumber, "switch#" + tag.ToString() + ":end"));

                    CodeSegment segment = new CodeSegment(token.FileNumber, token.LineNumber, token.LinePosition);
                    segment.StartPosition = CodeBuckets.Code.Count;
                    segment.SourceCode = "AUTO GENERATED CODE: SWITCH CASE";

                    int firstCaseTag = tagCase;
                    // Labels are switch#N:caseK. A failed test jumps to label K + 1. When one case
                    // has several labels, a match jumps to switch#N:caseT:start, where T is the
                    // first label of that case.
                    while (true) // possible one or more case labels in a switch block
                    {
                        JumpTable.AddLink("switch#" + tag.ToString() + ":case" + tagCase.ToString());
                        Operator appliedOperator = Operator.None;

                        // A leading comparison operator, as in "case >= 65", replaces the equality
                        // test.
                        if (Parser.IsNextToken(TokenType.Operator)) // applied operator: eg, >= 65
                        {
                            token = Parser.Next();
                            Operator caseOperator = (Operator)token.Data;
                            if (caseOperator == Operator.Equal || caseOperator == Operator.NotEqual ||
                                caseOperator == Operator.Less || caseOperator == Operator.LessEqual ||
                                caseOperator == Operator.Greater || caseOperator == Operator.GreaterEqual)
                            {
                                appliedOperator = (Operator)token.Data;
                            }
                            else
                            {
                                throw new CompilerException("Valid operator expected");
                            }
                        }

                        // Halt marks a comparison the type does not offer. Strings and paths have
                        // no <= or >= here, so those case operators throw "Valid operator
                        // expected".
                        pCode equalTo = pCode.Halt;
                        pCode notEqualTo = pCode.Halt;
                        pCode lessThan = pCode.Halt;
                        pCode lessThanEqualTo = pCode.Halt;
                        pCode greaterThan = pCode.Halt;
                        pCode greaterThanEqualTo = pCode.Halt;
                        switch (liquidClass)
                        {
                            case LiquidClass.Long:
                                equalTo = pCode.QEqual;
                                notEqualTo = pCode.QNotEqual;
                                lessThan = pCode.QLess;
                                lessThanEqualTo = pCode.QLessEqual;
                                greaterThan = pCode.QGreater;
                                greaterThanEqualTo = pCode.QGreaterEqual;
                                break;

                            case LiquidClass.Double:
                            case LiquidClass.Float:
                                equalTo = pCode.DEqual;
                                notEqualTo = pCode.DNotEqual;
                                lessThan = pCode.DLess;
                                lessThanEqualTo = pCode.DLessEqual;
                                greaterThan = pCode.DGreater;
                                greaterThanEqualTo = pCode.DGreaterEqual;
                                break;

                            case LiquidClass.String:
                            case LiquidClass.Path:
                                equalTo = pCode.WEqual;
                                notEqualTo = pCode.WNotEqual;
                                lessThan = pCode.WLess;
                                greaterThan = pCode.WGreater;
                                break;

                            default:
                                equalTo = pCode.Equal;
                                notEqualTo = pCode.NotEqual;
                                lessThan = pCode.Less;
                                lessThanEqualTo = pCode.LessEqual;
                                greaterThan = pCode.Greater;
                                greaterThanEqualTo = pCode.GreaterEqual;
                                break;
                        }

                        // The case value is computed into register 0 and moved to register 1. The
                        // switch value is then loaded into register 0, so the comparison sees the
                        // switch value and the case value in that order.
                        Expr.ParseExprTo(liquidClass);

                        CodeBuckets.Code.Append(CodeBuckets.Expr);
                        CodeBuckets.Code.MoveRegister10(liquidClass);

                        CodeBuckets.Code.Emit(pCode.PointBP, switchVariableMemoryOffset + 1);
                        CodeBuckets.Code.LoadRegister0(liquidClass);

                        Operator appliedRangeOperator = Operator.None;                        
                        // A range operator after the first value turns the case into a range test.
                        if (Parser.IsNextToken(TokenType.Operator)) // applied range operator: eg, >= 65 .. < 90
                        {
                            token = Parser.Next();

                            if (token.Data == (int)Operator.ClosedRange || token.Data == (int)Operator.HalfOpenRange)
                                appliedRangeOperator = (Operator)token.Data;
                            else
                                throw new CompilerException("Valid range operator expected");
                        }

                        // A range matches low through high. The value is tested against the low
                        // bound, then against the high bound. For "case 65 .. 90", 64 and 91 fail
                        // and 90 matches. With the half-open operator, 90 also fails.
                        if (appliedRangeOperator != Operator.None) // range compare
                        {
                            if (appliedOperator != Operator.None)
                                throw new CompilerException("Range operator can't be used with an operator");
                            if (liquidClass == LiquidClass.String || liquidClass == LiquidClass.Path)
                                throw new CompilerException("Range operator can't be used with strings or paths");

                            // A value below the low bound fails at once.
                            CodeBuckets.Code.Emit(lessThan);
                            CodeBuckets.Code.Emit(pCode.JumpTrue, JumpTable.AddJump(Parser.LineNumber, "switch#" + tag.ToString() + ":case" + (tagCase + 1).ToString()));

                            Expr.ParseExprTo(liquidClass);

                            CodeBuckets.Code.Append(CodeBuckets.Expr);
                            CodeBuckets.Code.MoveRegister10(liquidClass);

                            CodeBuckets.Code.Emit(pCode.PointBP, switchVariableMemoryOffset + 1);
                            CodeBuckets.Code.LoadRegister0(liquidClass);

                            pCode operation = pCode.Halt;
                            switch (appliedRangeOperator)
                            {
                                case Operator.ClosedRange: operation = greaterThan; break;
                                case Operator.HalfOpenRange: operation = greaterThanEqualTo; break;
                            }
                            if (operation == pCode.Halt)
                                throw new CompilerException("Valid range operator expected");
                            // The high-bound test: ClosedRange fails above the bound, and
                            // HalfOpenRange fails at or above it.
                            CodeBuckets.Code.Emit(operation);
                            CodeBuckets.Code.Emit(pCode.JumpTrue, JumpTable.AddJump(Parser.LineNumber, "switch#" + tag.ToString() + ":case" + (tagCase + 1).ToString()));
                        }
                        else // normal compare
                        {
                            pCode operation = pCode.Halt;
                            switch (appliedOperator)
                            {
                                case Operator.None:
                                case Operator.Equal:
                                    operation = equalTo;
                                    break;

                                case Operator.NotEqual:
                                    operation = notEqualTo;
                                    break;

                                case Operator.Less:
                                    operation = lessThan;
                                    break;

                                case Operator.LessEqual:
                                    operation = lessThanEqualTo;
                                    break;

                                case Operator.Greater:
                                    operation = greaterThan;
                                    break;

                                case Operator.GreaterEqual:
                                    operation = greaterThanEqualTo;
                                    break;
                                default: break;
                            }
                            if (operation == pCode.Halt)
                                throw new CompilerException("Valid operator expected");
                            CodeBuckets.Code.Emit(operation);

                            // The string on the case side is a temporary, so it is freed right
                            // after the comparison.
                            if (liquidClass == LiquidClass.String || liquidClass == LiquidClass.Path)
                                CodeBuckets.Code.Emit(pCode.WFreeA1);

                            // A failed comparison moves on to the next case label.
                            CodeBuckets.Code.Emit(pCode.JumpFalse, JumpTable.AddJump(Parser.LineNumber, "switch#" + tag.ToString() + ":case" + (tagCase + 1).ToString()));
                        }

                        tagCase++;

                        if (Parser.IsNextToken(TokenType.Delimiter, (int)Delimiter.Comma)) // more case labels
                        {
                            // With more labels in the same case, a match jumps straight to the
                            // shared body.
                            CodeBuckets.Code.Emit(pCode.Jump, JumpTable.AddJump(Parser.LineNumber, "switch#" + tag.ToString() + ":case" + firstCaseTag.ToString() + ":start"));
                            Parser.Next();
                        }
                        else
                        {
                            break;
                        }
                    }

                    Parser.RequireToken(TokenType.Delimiter, (int)Delimiter.Colon);

                    // The case body starts here. A match on any of its labels arrives at this
                    // point.
                    JumpTable.AddLink("switch#" + tag.ToString() + ":case" + firstCaseTag.ToString() + ":start");
                    // A case body ends at the next case, default or closing brace. That token is
                    // left in token for the outer loop to inspect.
                    while (true)
                    {
                        token = Parser.Next();
                        if ((token.Type == TokenType.Keyword && (token.Data == (int)Keyword.Case || token.Data == (int)Keyword.Default)) ||
                            (token.Type == TokenType.Delimiter && token.Data == (int)Delimiter.CloseCurlyBrace))    // end of case 
                        {
                            break;
                        }
                        parseStatement(token);
                    }

                    // The segment runs from the case's first test to the end of its body.
                    segment.EndPosition = CodeBuckets.Code.Count - 1;
                    CodeSegments.Add(segment);
                }
                else if (token.Type == TokenType.Keyword && token.Data == (int)Keyword.Default)    // expecting default keyword
                {
                    // Default needs at least one earlier case, and no case may follow it.
                    if (tagCase == 0)
                        throw new CompilerException("Keyword case expected");

                    defaultBlock = true;

                    // The previous case's body jumps to the end instead of running into default.
                    // The last case's failed test lands on the default label below.
                    CodeBuckets.Code.Emit(pCode.Jump, JumpTable.AddJump(Parser.LineNumber, "switch#" + tag.ToString() + ":end"));

                    CodeSegment segment = new CodeSegment(token.FileNumber, token.LineNumber, token.LinePosition);
                    segment.StartPosition = CodeBuckets.Code.Count;
                    segment.SourceCode = "AUTO GENERATED CODE: SWITCH DEFAULT";

                    JumpTable.AddLink("switch#" + tag.ToString() + ":case" + tagCase.ToString());
                    tagCase++;
                    Parser.RequireToken(TokenType.Delimiter, (int)Delimiter.Colon); // colon

                    while (true)
                    {
                        token = Parser.Next();
                        if ((token.Type == TokenType.Keyword && (token.Data == (int)Keyword.Case || token.Data == (int)Keyword.Default)) ||
                            (token.Type == TokenType.Delimiter && token.Data == (int)Delimiter.CloseCurlyBrace))    // end of default 
                        {
                            break;
                        }
                        parseStatement(token);
                    }

                    segment.EndPosition = CodeBuckets.Code.Count - 1;
                    CodeSegments.Add(segment);
                }
                else
                {
                    throw new CompilerException("Keyword case or default expected");
                }
            }

            // Closes the scope opened before the brace.
            endScope();

            CodeBlockStack.Pop();

            // The label after the last case catches the final failed comparison. break lands on
            // the next label, so the temporary value is freed on both paths.
            JumpTable.AddLink("switch#" + tag.ToString() + ":case" + tagCase.ToString());
            // break targets this label.
            JumpTable.AddLink("switch#" + tag.ToString() + ":break");
            if (liquidClass == LiquidClass.Long || liquidClass == LiquidClass.Double || liquidClass == LiquidClass.String || liquidClass == LiquidClass.Path)
            {
                CodeBuckets.Code.Emit(pCode.PointBP, switchVariableMemoryOffset + 1); // free temp variable data copy
                CodeBuckets.Code.Emit(pCode.LoadA1);
                CodeBuckets.Code.FreeRegister1(liquidClass);
                CodeBuckets.Code.Emit(pCode.StoreA1);
            }
            JumpTable.AddLink("switch#" + tag.ToString() + ":end");
        }

        /// <summary>
        /// With while, the loop repeats on true; with until, it repeats on false. A bare do loops
        /// forever until break. The continue label sits before the condition.
        /// </summary>
        private void parseDoKeyword()
        {
            int tag = LinkCounter++;

            // Example for "do { ... } while (x)" as do#2: start label, body, continue label,
            // condition, JumpTrue to start, break label. With until the jump is JumpFalse. A bare
            // do defines continue and emits a plain Jump to start.
            JumpTable.AddLink("do#" + tag.ToString() + ":start");

            CodeBlockStack.Push(new Tuple<string, int>("do", tag));

            beginScope();
            parseBlock();
            endScope();

            CodeBlockStack.Pop();

            pCode instruction = pCode.Halt;
            if (Parser.IsNextToken(TokenType.Keyword, (int)Keyword.While) || Parser.IsNextToken(TokenType.Keyword, (int)Keyword.Until)) // do ... while / until
            {
                Token token = Parser.Next();
                switch ((Keyword)token.Data)
                {
                    case Keyword.While:
                        instruction = pCode.JumpTrue;
                        break;

                    case Keyword.Until:
                        instruction = pCode.JumpFalse;
                        break;

                    default:
                        throw new CompilerException("Keyword while or until expected");
                }

                Parser.RequireToken(TokenType.Delimiter, (int)Delimiter.OpenParen);
                Expr.ParseExprTo(LiquidClass.Bool);
                Parser.RequireToken(TokenType.Delimiter, (int)Delimiter.CloseParen);

                // The continue label comes before the condition code, so continue re-tests the
                // condition.
                JumpTable.AddLink("do#" + tag.ToString() + ":continue");

                CodeBuckets.Code.Append(CodeBuckets.Expr);
            }
            else // do
            {
                instruction = pCode.Jump;
                JumpTable.AddLink("do#" + tag.ToString() + ":continue");
            }

            CodeBuckets.Code.Emit(instruction, JumpTable.AddJump(Parser.LineNumber, "do#" + tag.ToString() + ":start"));
            JumpTable.AddLink("do#" + tag.ToString() + ":break");
        }

        /// <summary>
        /// The loop runs while the condition is false. The condition is tested at the top.
        /// </summary>
        private void parseUntilKeyword()
        {
            int tag = LinkCounter++;

            // The condition is parsed before the labels are defined, and its code in Expr is
            // appended after them, so it runs at the top of every pass.
            Parser.RequireToken(TokenType.Delimiter, (int)Delimiter.OpenParen);
            Expr.ParseExprTo(LiquidClass.Bool);
            Parser.RequireToken(TokenType.Delimiter, (int)Delimiter.CloseParen);

            JumpTable.AddLink("until#" + tag.ToString() + ":start");
            JumpTable.AddLink("until#" + tag.ToString() + ":continue");

            CodeBuckets.Code.Append(CodeBuckets.Expr);
            // A true condition leaves the loop.
            CodeBuckets.Code.Emit(pCode.JumpTrue, JumpTable.AddJump(Parser.LineNumber, "until#" + tag.ToString() + ":end"));

            CodeBlockStack.Push(new Tuple<string, int>("until", tag));

            beginScope();
            parseBlock();
            endScope();

            CodeBlockStack.Pop();

            // The end of the body jumps back to the test. break lands on the break label, which is
            // at the same position as end.
            CodeBuckets.Code.Emit(pCode.Jump, JumpTable.AddJump(Parser.LineNumber, "until#" + tag.ToString() + ":start"));
            JumpTable.AddLink("until#" + tag.ToString() + ":break");

            JumpTable.AddLink("until#" + tag.ToString() + ":end");
        }

        private void parseWhileKeyword()
        {
            int tag = LinkCounter++;

            Parser.RequireToken(TokenType.Delimiter, (int)Delimiter.OpenParen);
            Expr.ParseExprTo(LiquidClass.Bool);
            Parser.RequireToken(TokenType.Delimiter, (int)Delimiter.CloseParen);

            JumpTable.AddLink("while#" + tag.ToString() + ":start");
            JumpTable.AddLink("while#" + tag.ToString() + ":continue");

            CodeBuckets.Code.Append(CodeBuckets.Expr);
            // A false condition leaves the loop.
            CodeBuckets.Code.Emit(pCode.JumpFalse, JumpTable.AddJump(Parser.LineNumber, "while#" + tag.ToString() + ":end"));

            CodeBlockStack.Push(new Tuple<string, int>("while", tag));

            beginScope();
            parseBlock();
            endScope();

            CodeBlockStack.Pop();

            // The end of the body jumps back to the test at start.
            CodeBuckets.Code.Emit(pCode.Jump, JumpTable.AddJump(Parser.LineNumber, "while#" + tag.ToString() + ":start"));
            JumpTable.AddLink("while#" + tag.ToString() + ":break");

            JumpTable.AddLink("while#" + tag.ToString() + ":end");
        }

        /// <summary>
        /// Layout: init, then a jump over the afterthought to start. The afterthought sits at the
        /// continue label. At start comes the condition, then the body, then a jump back to
        /// continue. The condition is parsed early but emitted at start.
        /// </summary>
        private void parseForKeyword()
        {
            int tag = LinkCounter++;

            // The scope opens before the initializer, so a variable it declares belongs to the
            // loop and is released by endScope at the end.
            beginScope();

            Parser.RequireToken(TokenType.Delimiter, (int)Delimiter.OpenParen);

            Token token = Parser.Next();
            if (!(token.Type == TokenType.Delimiter && token.Data == (int)Delimiter.Semicolon))
            {
                // The initializer is a sub-statement such as "var i = 0". It may be empty.
                parseSubStatement(token); // initialization
            }

            Parser.RequireToken(TokenType.Delimiter, (int)Delimiter.Semicolon);

            CodeBucket breakExpr = new CodeBucket(Lexer);
            token = Parser.PeekAhead();
            if (!(token.Type == TokenType.Delimiter && token.Data == (int)Delimiter.Semicolon))
            {
                Expr.ParseExprTo(LiquidClass.Bool);
                // Copied because the afterthought parse below reuses CodeBuckets.Expr.
                breakExpr = CodeBuckets.Expr.Copy();
            }

            Parser.RequireToken(TokenType.Delimiter, (int)Delimiter.Semicolon);

            token = Parser.PeekAhead();
            // Without an afterthought, continue is the same point as start.
            if (token.Type == TokenType.Delimiter && token.Data == (int)Delimiter.CloseParen)
            {
                JumpTable.AddLink("for#" + tag.ToString() + ":continue");
            }
            else
            {
                // The afterthought is emitted here, ahead of the condition, so this jump skips it
                // on the first pass.
                CodeBuckets.Code.Emit(pCode.Jump, JumpTable.AddJump(Parser.LineNumber, "for#" + tag.ToString() + ":start"));
                JumpTable.AddLink("for#" + tag.ToString() + ":continue");
                token = Parser.Next();
                parseSubStatement(token);        // afterthought
            }

            Parser.RequireToken(TokenType.Delimiter, (int)Delimiter.CloseParen);

            JumpTable.AddLink("for#" + tag.ToString() + ":start");
            // An empty condition emits no test, so the loop runs until break.
            if (breakExpr.Count != 0) // for ( ; ; ) means an endless loop
            {
                CodeBuckets.Code.Append(breakExpr);
                CodeBuckets.Code.Emit(pCode.JumpFalse, JumpTable.AddJump(Parser.LineNumber, "for#" + tag.ToString() + ":end"));
            }

            CodeBlockStack.Push(new Tuple<string, int>("for", tag));
            // The body gets no scope of its own. Its variables belong to the loop's scope.
            parseBlock();
            CodeBlockStack.Pop();

            // After the body, control goes to continue, runs the afterthought, and then the test.
            CodeBuckets.Code.Emit(pCode.Jump, JumpTable.AddJump(Parser.LineNumber, "for#" + tag.ToString() + ":continue"));

            JumpTable.AddLink("for#" + tag.ToString() + ":break");
            JumpTable.AddLink("for#" + tag.ToString() + ":end");

            endScope();
        }

        /// <summary>
        /// Uses two slots: offset + 1 for the loop variable and offset + 2 for the iterator. For
        /// example, with 4 slots already used, the variable gets 5 and the iterator 6.
        /// </summary>
        private void parseForEachKeyword()
        {
            int tag = LinkCounter++;

            beginScope();

            int itMemoryOffset = FunctionMemoryRequired;
            FunctionMemoryRequired = FunctionMemoryRequired + 2; // storage for loop field and iterator

            Parser.RequireToken(TokenType.Delimiter, (int)Delimiter.OpenParen);

            string tagField = "";
            LiquidClass liquidClass = LiquidClass.None;
            LiquidClass liquidSubclass = LiquidClass.None;
            Token token = Parser.Next();
            // The loop variable must be introduced with var and a new name.
            if (token.Type == TokenType.Keyword && token.Data == (int)Keyword.Var)
            {
                token = Parser.Next();
                if (token.Type == TokenType.Field)
                    throw new CompilerException("Duplicate field");

                if (token.Type != TokenType.Identifier)
                    throw new CompilerException("Identifier expected");

                tagField = token.Lexeme;
            }
            else
            {
                throw new CompilerException("Keyword var expected");
            }

            Parser.RequireToken(TokenType.Keyword, (int)Keyword.In);

            // The expression must be a collection. Its element class becomes the loop variable's
            // type.
            LiquidClass elementClass = Expr.ParseExprTo(LiquidClass.Collection).Subclass;

            liquidClass = elementClass;

            // The count is lowered temporarily so that addField's pre-increment hands the loop
            // variable the address offset + 1.
            FunctionMemoryRequired = FunctionMemoryRequired - 2;
            // The true flag makes addField's scan skip the loop body's opening brace, so name
            // resolution stops at the body's closing brace.
            addField(AccessModifier.Public, false, tagField, liquidClass, liquidSubclass, true);
            FunctionMemoryRequired = FunctionMemoryRequired + 2;

            CodeBuckets.Code.Append(CodeBuckets.Expr);
            // The collection is stored in the iterator slot, and EnumInit prepares it.
            CodeBuckets.Code.Emit(pCode.PointBP, itMemoryOffset + 2); // storage for iterator
            CodeBuckets.Code.Emit(pCode.Assign);
            CodeBuckets.Code.Emit(pCode.EnumInit);

            CodeBucket freeCode = new CodeBucket(Lexer);
            freeCode.Emit(pCode.PointBP, itMemoryOffset + 2);
            freeCode.Emit(pCode.LoadA1);
            freeCode.Emit(pCode.FreeA1);
            freeCode.Emit(pCode.StoreA1);
            // The iterator is also freed at function exit, which covers a return from inside the
            // loop.
            CodeBuckets.EndFunc.Insert(freeCode, 0);

            JumpTable.AddLink("foreach#" + tag.ToString() + ":start");
            JumpTable.AddLink("foreach#" + tag.ToString() + ":continue");

            // Each pass asks the iterator for the next element. When EnumNext yields false, the
            // loop ends.
            CodeBuckets.Code.Emit(pCode.PointBP, itMemoryOffset + 2); // storage for iterator
            CodeBuckets.Code.Emit(pCode.LoadA0);
            CodeBuckets.Code.Emit(pCode.EnumNext);
            CodeBuckets.Code.Emit(pCode.JumpFalse, JumpTable.AddJump(Parser.LineNumber, "foreach#" + tag.ToString() + ":end"));

            CodeBuckets.Code.Emit(pCode.PointBP, itMemoryOffset + 2); // storage for iterator
            CodeBuckets.Code.Emit(pCode.LoadA0);
            // The current element is loaded into register 0 as the element class, then stored in
            // the loop variable's slot.
            CodeBuckets.Code.Emit(pCode.EnumLoad);
            CodeBuckets.Code.LoadRegister0(liquidClass, elementClass);

            CodeBuckets.Code.Emit(pCode.PointBP, itMemoryOffset + 1); // field in for-each loop
            CodeBuckets.Code.StoreRegister0(liquidClass);

            Parser.RequireToken(TokenType.Delimiter, (int)Delimiter.CloseParen);

            CodeBlockStack.Push(new Tuple<string, int>("foreach", tag));
            parseBlock();
            CodeBlockStack.Pop();

            // continue re-runs the EnumNext test.
            CodeBuckets.Code.Emit(pCode.Jump, JumpTable.AddJump(Parser.LineNumber, "foreach#" + tag.ToString() + ":continue"));
            JumpTable.AddLink("foreach#" + tag.ToString() + ":break");

            JumpTable.AddLink("foreach#" + tag.ToString() + ":end");

            // Both break and the normal end reach this code, which releases the iterator and the
            // loop variable.
            CodeBuckets.Code.Emit(pCode.PointBP, itMemoryOffset + 2); // storage for iterator
            CodeBuckets.Code.Emit(pCode.LoadA1);
            CodeBuckets.Code.Emit(pCode.FreeA1);
            CodeBuckets.Code.Emit(pCode.StoreA1);
            CodeBuckets.Code.Emit(pCode.PointBP, itMemoryOffset + 1); // field in for-each loop
            CodeBuckets.Code.Emit(pCode.LoadA1);
            CodeBuckets.Code.FreeRegister1(liquidClass);
            CodeBuckets.Code.Emit(pCode.StoreA1);

            endScope();
        }

        /// <summary>
        /// With no keyword, the innermost loop is continued. A keyword searches outward for the
        /// nearest enclosing block of that kind. A switch cannot be continued.
        /// </summary>
        private void parseContinueKeyword()
        {
            if (CodeBlockStack.Count == 0)
                throw new CompilerException("No code block to continue to");

            // Without a keyword, the innermost block is the target, and it must be a loop.
            Tuple<string, int> peekTuple = CodeBlockStack.Peek();

            string label;
            int tag;

            if (Parser.IsNextToken(TokenType.Keyword, 0))
            {
                Token token = Parser.Next();
                switch ((Keyword)token.Data)
                {
                    case Keyword.Do: label = "do"; break;
                    case Keyword.While: label = "while"; break;
                    case Keyword.Until: label = "until"; break;
                    case Keyword.For: label = "for"; break;
                    case Keyword.ForEach: label = "foreach"; break;

                    default:
                        throw new CompilerException("Valid code block to continue to");
                }

                // The search works on a copy, so CodeBlockStack is left unchanged. The first pop
                // returns the top entry again, then the entries below it.
                Stack<Tuple<string, int>> block = CodeBlockStack.Clone<Tuple<string, int>>();
                while (peekTuple.Item1 != label)
                {
                    if (block.Count == 0)
                        throw new CompilerException("Code block to continue to not found");

                    peekTuple = block.Pop();
                }
            }

            label = peekTuple.Item1;
            tag = peekTuple.Item2;

            // Example: with switch#5 inside while#3, a bare continue finds the switch and fails
            // here, while "continue while" jumps to while#3:continue.
            if (label != "do" && label != "while" && label != "until" && label != "for" && label != "foreach")
                throw new CompilerException("Valid code block to continue to");

            CodeBuckets.Code.Emit(pCode.Jump, JumpTable.AddJump(Parser.LineNumber, label + "#" + tag.ToString() + ":continue"));

            Parser.RequireEOL();
        }

        /// <summary>
        /// Break works the same way as continue, and it may also leave a switch.
        /// </summary>
        private void parseBreakKeyword()
        {
            if (CodeBlockStack.Count == 0)
                throw new CompilerException("No code block to break from");

            // Example: a bare break inside switch#5 jumps to switch#5:break, where the switch
            // temporary is freed.
            Tuple<string, int> peekTuple = CodeBlockStack.Peek();

            string label;
            int tag;

            if (Parser.IsNextToken(TokenType.Keyword, 0))
            {
                Token token = Parser.Next();
                switch ((Keyword)token.Data)
                {
                    case Keyword.Switch: label = "switch"; break;
                    case Keyword.Do: label = "do"; break;
                    case Keyword.While: label = "while"; break;
                    case Keyword.Until: label = "until"; break;
                    case Keyword.For: label = "for"; break;
                    case Keyword.ForEach: label = "foreach"; break;

                    default:
                        throw new CompilerException("Valid code block to break from");
                }

                Stack<Tuple<string, int>> block = CodeBlockStack.Clone<Tuple<string, int>>();
                while (peekTuple.Item1 != label)
                {
                    if (block.Count == 0)
                        throw new CompilerException("Code block to break from not found");

                    peekTuple = block.Pop();
                }
            }

            label = peekTuple.Item1;
            tag = peekTuple.Item2;

            if (label != "switch" && label != "do" && label != "while" && label != "until" && label != "for" && label != "foreach")
            {
                throw new CompilerException("Valid code block to break from");
            }
            CodeBuckets.Code.Emit(pCode.Jump, JumpTable.AddJump(Parser.LineNumber, label + "#" + tag.ToString() + ":break"));

            Parser.RequireEOL();
        }

        private void parseReturnKeyword()
        {
            if (FunctionReturnType.Class != LiquidClass.None)
            {
                // The value is converted to the return type and left in register 0.
                Expr.ParseExprTo(FunctionReturnType.Class);
                CodeBuckets.Code.Append(CodeBuckets.Expr);
            }

            // A return jumps to endf#, skipping the default zero, so the computed value is kept.
            CodeBuckets.Code.Emit(pCode.Jump, JumpTable.AddJump(Parser.LineNumber, "endf#" + ClassTag + "|" + SymbolTable.GetTypeTag(FunctionReturnType) + ":" + FunctionTag + FunctionParameters));

            Parser.RequireEOL();
        }

        private void parseFailKeyword()
        {
            // Emits a single Fail instruction with no operands. Nothing else is generated for the
            // statement.
            CodeBuckets.Code.Emit(pCode.Fail);

            Parser.RequireEOL();
        }

        private void parseField(Token token)
        {
            LiquidType liquidType = token.Field.LiquidType;

            // The postfix forms "x++" and "x--" load the field through its target code, change
            // register 0, and store it back.
            if (Parser.IsNextToken(TokenType.Operator, (int)Operator.Increment)) // ++:token
            {
                Parser.Next();

                CodeBuckets.Code.Append(CodeBuckets.Target);
                CodeBuckets.Code.LoadRegister0(liquidType.Class);
                CodeBuckets.Code.IncRegister0(liquidType.Class);
                CodeBuckets.Code.StoreRegister0(liquidType.Class);
            }
            else if (Parser.IsNextToken(TokenType.Operator, (int)Operator.Decrement)) // --:token
            {
                Parser.Next();

                CodeBuckets.Code.Append(CodeBuckets.Target);
                CodeBuckets.Code.LoadRegister0(liquidType.Class);
                CodeBuckets.Code.DecRegister0(liquidType.Class);
                CodeBuckets.Code.StoreRegister0(liquidType.Class);
            }
            else
            {
                // Any other operator means an assignment.
                parseAssignment(token);
            }
        }

        private void parseMethodCall(Token token)
        {
            // The call code built by Expr.Target is in SubExpr.
            CodeBuckets.Code.Append(CodeBuckets.SubExpr);

            LiquidClass liquidClass = token.Method.ReturnLiquidType.Class;
            if (liquidClass != LiquidClass.None)
            {
                // A call used as a statement discards its result, so the returned value is
                // released.
                CodeBuckets.Code.FreeRegister0(liquidClass);
            }
        }

        private void parseFunctionCall(Token token)
        {
            CodeBuckets.Code.Append(CodeBuckets.SubExpr);

            LiquidClass liquidClass = token.Function.ReturnLiquidType.Class;
            if (liquidClass != LiquidClass.None)
            {
                CodeBuckets.Code.FreeRegister0(liquidClass);
            }
        }

        private void parseAssignment(Token token)
        {
            LiquidClass targetClass = token.Field.LiquidType.Class;
            LiquidClass targetSubclass = token.Field.LiquidType.Subclass;

            // The target code is copied before the right side is parsed, so it is kept whatever
            // that parse leaves in CodeBuckets.Target.
            CodeBucket codeTarget = CodeBuckets.Target.Copy();

            Token operatorToken = Parser.RequireToken(TokenType.Operator);
            // A null result means plain assignment. Otherwise it is the opcode that combines the
            // old and new values.
            pCode? operation = Expr.TranslateAssignmentOperator(targetClass, (Operator)operatorToken.Data);

            LiquidType exprType = Expr.ParseExprTo(targetClass);
            if (exprType.Class == LiquidClass.None)
                throw new CompilerException("Valid expression expected");

            // Plain assignment. The value is computed into register 0, saved while the target
            // address is computed, then restored and stored.
            if (operation == null) // basic assignment
            {
                CodeBucket pushTargetPop = new CodeBucket(Lexer);
                pushTargetPop.PushRegister0(targetClass);
                pushTargetPop.Append(codeTarget);
                pushTargetPop.PopRegister0(targetClass);

                // Runs the save/restore elimination on push, target, pop. When computing the
                // target address leaves A0 untouched, the value stays in register 0 without a
                // stack round trip.
                pushTargetPop = optimizePassTwo(pushTargetPop); // remove some assignment instructions

                CodeBuckets.Code.Append(CodeBuckets.Expr);
                CodeBuckets.Code.Append(pushTargetPop);
                CodeBuckets.Code.StoreRegister0(targetClass);
            }
            else // applied assignment: XQ = (LV) or XQ = LQ
            {
                // Example for "s += t" on strings: t is computed and pushed, s is loaded through
                // its address and cloned, t is popped into register 1, the operation runs, t is
                // released, and the result is stored.
                CodeBuckets.Code.Append(CodeBuckets.Expr); // XQ = RQ                
                CodeBuckets.Code.PushRegister0(targetClass);
                CodeBuckets.Code.Append(codeTarget); // XQ = LQ
                CodeBuckets.Code.LoadRegister0(targetClass);
                // Strings and paths are cloned before the operation, so it works on a copy and the
                // stored string is not changed in place.
                if (targetClass == LiquidClass.String || targetClass == LiquidClass.Path)
                    CodeBuckets.Code.Emit(pCode.WCloneA0);
                CodeBuckets.Code.PopRegister1(targetClass);
                CodeBuckets.Code.Emit(operation.Value);
                // Releases the right-hand string once it has been combined, since nothing else
                // holds it.
                if (targetClass == LiquidClass.String || targetClass == LiquidClass.Path)
                    CodeBuckets.Code.Emit(pCode.WFreeA1);
                CodeBuckets.Code.StoreRegister0(targetClass);
            }
        }

        private string parseParameterList(bool isAbstract = false)
        {
            Parser.RequireToken(TokenType.Delimiter, (int)Delimiter.OpenParen);

            if (Parser.IsNextToken(TokenType.Delimiter, (int)Delimiter.CloseParen)) // empty field list
            {
                Parser.Next();
                return "()";
            }

            // Example: "(int a, Vec b)" gives a the address 0 and b the address -1, and returns
            // "(int,Vec)".
            int parameterIndex = 0;
            bool byReference = false;

            string parameters = "";
            string typeTag;

            while (true)
            {
                if (Parser.IsNextToken(TokenType.Keyword, (int)Keyword.Ref)) // by reference
                {
                    Parser.Next();
                    byReference = true;
                    throw new NotImplementedException();
                }

                byReference = false;
                Token token = Parser.RequireToken(TokenType.Class);
                LiquidClass liquidClass = (LiquidClass)token.Data;
                LiquidClass liquidSubclass = (LiquidClass)token.Subclass;
                typeTag = SymbolTable.GetClassTag(liquidClass, liquidSubclass);

                if (byReference == true)
                    parameters = parameters + "*";
                parameters = parameters + typeTag;

                // The parameter name must not already be a field token.
                token = Parser.Next();
                if (token.Type == TokenType.Field)
                    throw new CompilerException("Duplicate field");
                if (token.Type != TokenType.Identifier)
                    throw new CompilerException("Identifier expected");

                // Parameters get addresses 0, -1, -2 and so on, counting down from the base
                // pointer. Each parameter is registered only long enough to resolve its uses in
                // the body. The resolved tokens keep their Field reference after the symbol is
                // removed.
                Field field = SymbolTable.AddField(AccessModifier.Public, false, ClassTag, FunctionTag, token.Lexeme, new LiquidType(liquidClass, liquidSubclass), parameterIndex--);
                // An abstract method has no body, so there is nothing to resolve.
                if (!isAbstract)
                    resolveIdentifierTokensPassTwo(alreadyInCurlyBraceBlock: false);
                SymbolTable.RemoveField(field);

                // After the name, only a comma or the closing parenthesis may follow.
                token = Parser.Next();
                if ((token.Type == TokenType.Delimiter) && (token.Data == (int)Delimiter.CloseParen))
                    return "(" + parameters + ")";

                if (!((token.Type == TokenType.Delimiter) && (token.Data == (int)Delimiter.Comma)))
                    throw new CompilerException(") expected");

                parameters = parameters + ",";
            }
        }

        private void addConstant(string tag, LiquidClass liquidClass, int value)
        {
            // A constant belongs to the function when inside one, otherwise to the class,
            // otherwise it is global.
            if (FunctionTag != "")
            {
                SymbolTable.AddConstant(ClassTag, FunctionTag, tag, liquidClass, value);
            }
            else if (ClassTag != "")
            {
                SymbolTable.AddConstant(ClassTag, "", tag, liquidClass, value);
            }
            else
            {
                SymbolTable.AddConstant("", "", tag, liquidClass, value);
            }

            // Uses after the declaration, up to the end of the enclosing block, become int literal
            // tokens.
            resolveIdentifierTokensPassTwo(alreadyInCurlyBraceBlock: true);
        }

        /// <summary>
        /// Declares a field and arranges for it to be freed. The free code is inserted at position
        /// 0 of EndFunc, EndClass or EndProcess, so fields are released in the reverse of their
        /// declaration order.
        /// </summary>
        private void addField(AccessModifier accessModifier, bool isRef, string tag, LiquidClass liquidClass, LiquidClass liquidSubclass, bool ignoreFirstCurlyBrace = false)
        {
            Field field;
            CodeBucket codeInit = new CodeBucket(Lexer);
            CodeBucket codeFree = new CodeBucket(Lexer);
            // For a type that needs no release, codeFree stays empty and no cleanup code is
            // produced.
            codeFree.FreeRegister1(liquidClass);

            if (FunctionTag != "")
            {
                // Locals are numbered from 1, because the counter is incremented before use. Class
                // fields and globals below are numbered from 0, because they are incremented after
                // use. For example, the first local of a function gets address 1, while the first
                // global gets address 0.
                field = SymbolTable.AddField(accessModifier, isRef, ClassTag, FunctionTag, tag, new LiquidType(liquidClass, liquidSubclass), ++FunctionMemoryRequired);

                // initialization and clean up occurs in macros - local variables
                if (codeFree.Count != 0)
                {
                    codeInit.Emit(pCode.PointBP, field.Address);
                    codeInit.Emit(pCode.LoadA1);
                    codeInit.Append(codeFree);
                    codeInit.Emit(pCode.StoreA1);
                    // Inserting at 0 reverses the order: after fields a and b, b's release runs
                    // first, then a's.
                    CodeBuckets.EndFunc.Insert(codeInit, 0);
                }
            }
            else if (ClassTag != "")
            {
                // A class field's offset continues from ClassMemoryRequired. parseClass seeds that
                // value with the base class's size, so inherited fields keep their offsets.
                field = SymbolTable.AddField(accessModifier, isRef, ClassTag, "", tag, new LiquidType(liquidClass, liquidSubclass), ClassMemoryRequired++);

                if (codeFree.Count != 0)
                {
                    // PointMacro addresses instance fields. This code runs in Shutdown through
                    // EndClass.
                    codeInit.Emit(pCode.PointMacro, field.Address);
                    codeInit.Emit(pCode.LoadA1);
                    codeInit.Append(codeFree);
                    codeInit.Emit(pCode.StoreA1);
                    CodeBuckets.EndClass.Insert(codeInit, 0);
                }
            }
            else
            {
                field = SymbolTable.AddField(accessModifier, isRef, "", "", tag, new LiquidType(liquidClass, liquidSubclass), ProcessMemoryRequired++);

                if (codeFree.Count != 0)
                {
                    // PointGlobal addresses global slots. This code runs in the freeglobals#
                    // routine.
                    codeInit.Emit(pCode.PointGlobal, field.Address);
                    codeInit.Emit(pCode.LoadA1);
                    codeInit.Append(codeFree);
                    codeInit.Emit(pCode.StoreA1);
                    CodeBuckets.EndProcess.Insert(codeInit, 0);
                }
            }

            // Resolves later uses of the new name within the current block, right away, so
            // statements after the declaration see a Field token.
            resolveIdentifierTokensPassTwo(alreadyInCurlyBraceBlock: true, ignoreFirstCurlyBrace: ignoreFirstCurlyBrace);
        }

        /// <summary>
        /// Scans forward from the current cursor to the end of the enclosing brace block and turns
        /// identifiers into field or constant tokens. The cursor is always restored at the end, so
        /// callers can keep parsing where they were.
        /// </summary>
        private void resolveIdentifierTokensPassTwo(bool alreadyInCurlyBraceBlock = false, bool ignoreFirstCurlyBrace = false, bool exitOnCloseBrace = false)
        {
            Field field;

            string classTag = "";
            // When called from inside a body, the opening brace has already been consumed, so the
            // depth starts at 1. The first closing brace at depth 0 then ends the scan.
            int depth = alreadyInCurlyBraceBlock == true ? 1 : 0;

            // The cursor is saved, and the scan starts at the next token.
            int cursor = Parser.Cursor;

            for (Token token = Parser.Next(); token.Type != TokenType.EndOfStream; token = Parser.Next())
            {
                if (token.Type == TokenType.Delimiter)
                {
                    if (token.Data == (int)Delimiter.OpenCurlyBrace)
                    {
                        // A declaration that sits right before its own block (a foreach variable,
                        // for instance) asks to skip that block's opening brace. The scan then
                        // stops at that block's closing brace instead of the one enclosing it.
                        if (ignoreFirstCurlyBrace == false)
                            depth++;
                        else
                            ignoreFirstCurlyBrace = false;
                    }
                    else if (token.Data == (int)Delimiter.CloseCurlyBrace)
                    {
                        depth--;
                        if (depth == 0)
                            break;
                    }

                    // In a recursive call for an index expression, the scan stops at the closing
                    // square bracket. The caller then continues the member chain after it.
                    if (exitOnCloseBrace == true && token.Data == (int)Delimiter.CloseBrace)
                        return;
                }
                else
                {
                    if (token.Type == TokenType.Field) // field is already resolved
                    {
                        field = token.Field;
                        // A field resolved earlier still starts a member chain, so its members are
                        // resolved too.
                        classTag = SymbolTable.GetClassTag(field.LiquidType.Class);
                    }
                    else if (token.Type == TokenType.Identifier) // unresolved field 
                    {
                        // Lookup order: constants local to the method, then constants of the
                        // class, then local fields, class fields and global fields. A name
                        // matching none of these is left as an identifier.
                        Constant constant = SymbolTable.GetConstant(ClassTag, FunctionTag, token.Lexeme);
                        if (constant != null) // constant in method
                        {
                            if (constant.LiquidClass == LiquidClass.Int)
                            {
                                token.Type = TokenType.Int;
                                token.Lexeme = constant.Int.ToString();
                                token.Data = constant.Int;
                            }
                            else
                            {
                                throw new NotImplementedException();
                            }
                            Parser.Poke(token, 0);
                            continue;
                        }

                        constant = SymbolTable.GetConstant(ClassTag, "", token.Lexeme);
                        if (constant != null) // constant in class
                        {
                            if (constant.LiquidClass == LiquidClass.Int)
                            {
                                token.Type = TokenType.Int;
                                token.Lexeme = constant.Int.ToString();
                                token.Data = constant.Int;
                            }
                            else
                            {
                                throw new NotImplementedException();
                            }
                            Parser.Poke(token, 0);
                            continue;
                        }

                        field = SymbolTable.GetField(ClassTag, FunctionTag, token.Lexeme); // local field
                        if (field == null)
                            field = SymbolTable.GetField(ClassTag, "", token.Lexeme); // class field
                        if (field == null)
                            field = SymbolTable.GetField("", "", token.Lexeme); // global field
                        // An identifier matching no constant or field is left as it is, for later
                        // declarations or for Expr.Target.
                        if (field == null)
                            continue;

                        token.Type = TokenType.Field;
                        token.Field = field;
                        Parser.Poke(token, 0);
                        // classTag becomes the field's type, and the next member is looked up in
                        // it.
                        classTag = SymbolTable.GetClassTag(field.LiquidType.Class);
                    }
                    else
                    {
                        continue;
                    }

                    // Cascade
                    while (true)
                    {
                        // Example: in "a.b.c", b is looked up in a's class and c in b's class, and
                        // each is written back as a field token.
                        if (Parser.IsNextToken(TokenType.Delimiter, (int)Delimiter.Period))
                        {
                            Parser.Next(); // skip the dot operator
                            token = Parser.Next();
                            if (token.Type == TokenType.Identifier)
                            {
                                field = SymbolTable.GetField(classTag, "", token.Lexeme);
                                if (field == null)
                                    break;

                                // The check compares the current class with the class that owns
                                // the member. For example, in main, where ClassTag is empty, "v.x"
                                // fails if x is private in v's class.
                                if (this.ClassTag != classTag)
                                {
                                    if (field.AccessModifier == AccessModifier.Private)
                                        throw new CompilerException("Field is marked private");
                                    else if (field.AccessModifier == AccessModifier.Protected)
                                        throw new CompilerException("Field is marked protected");
                                }

                                token.Field = field;
                                classTag = SymbolTable.GetClassTag(field.LiquidType.Class);
                                Parser.Poke(token, 0);
                            }
                            else
                            {
                                // A member already resolved keeps its field and the chain
                                // continues. Anything else ends the chain.
                                if (token.Type != TokenType.Field)
                                    break;

                                field = token.Field;
                            }
                        }
                        else if (Parser.IsNextToken(TokenType.Delimiter, (int)Delimiter.OpenBrace))
                        {
                            Parser.Next(); // skip the index or range operator
                            // An empty pair of brackets ends the chain.
                            if (Parser.IsNextToken(TokenType.Delimiter, (int)Delimiter.CloseBrace))
                            {
                                Parser.Next(); // skip the closing bracket
                                break;
                            }
                            // Example: in "list[i].x", the recursive scan resolves i up to the
                            // closing bracket and returns with the cursor just past it. Then x is
                            // looked up in list's element class.
                            resolveIdentifierTokensPassTwo(exitOnCloseBrace: true);
                            // After an index, the chain continues on the element type, taken from
                            // the field's subclass.
                            classTag = SymbolTable.GetClassTag(field.LiquidType.Subclass);

                            if (!Parser.IsNextToken(TokenType.Delimiter, (int)Delimiter.Period))
                                break;
                        }
                        else
                        {
                            break;
                        }
                    }
                }
            }

            Parser.Goto(cursor); // Reset cursor
        }

        private void writePassTwoToDisk(string fileName)
        {
            StringBuilder builder = new StringBuilder();
            string typeName = "";

            builder.AppendLine("Resolved fields:");
            builder.AppendLine();
            Token token = Parser.Head();
            while (true)
            {
                if (token.Type == TokenType.Field)
                {
                    // Lists each field token by its field's tag.
                    typeName = "Token -> FIELD       Lexeme -> " + token.Field.Tag;
                }
                else
                {
                    typeName = "";
                }                

                if (typeName != "")
                {
                    builder.AppendLine(String.Format("# {0,5}:F {1,2}:L {2,4}:P {3,3}:{4}", Parser.Cursor, token.FileNumber, token.LineNumber, token.LinePosition, typeName));
                }

                if (token.Type == TokenType.EndOfStream)
                    break;
                else
                    token = Parser.Next();
            }
            builder.AppendLine();
            builder.AppendLine(string.Format("Total # of tokens: {0}", Parser.Count));
            builder.AppendLine();

            // Written to the temp listing directory, replacing any previous file of that name.
            File.WriteAllText(Program.LiquidTempPath + fileName, builder.ToString());
        }
        #endregion
    }
}
