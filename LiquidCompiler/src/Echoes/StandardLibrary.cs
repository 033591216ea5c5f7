/*
 * Reads the standard library text file from the assets folder and fills a SymbolTable with its
 * constants, classes, methods and functions. Load first buffers the trimmed lines, dropping those
 * that start with ';', then dispatches on bracketed section headers ([version], [constants],
 * [classes], [api]) matched without regard to case. Every section loader shares the lineCounter
 * cursor through readLine and stops at a blank line, at the "EOF" marker or, for classes, at the
 * next header, leaving the cursor where Load's dispatch loop resumes. Classes are read in two
 * passes so that return types can name any class of the section.
 */
using System;
using System.Collections.Generic;

namespace LiquidCompiler.Echoes
{
    /// <summary>
    /// The StandardLibrary class is a *.lib file loader. It uses a fixed or rigid text format to add new classes, inheritance, constants and functions. 
    /// It does not require any other loader services to function. If the standard library file contains errors then the Compiler will fail. 
    /// </summary>
    public class StandardLibrary
    {
        /// <summary>
        /// symbolTable receives the loaded constants, classes and functions.
        /// </summary>
        private SymbolTable symbolTable;

        /// <summary>
        /// lines holds the lines read from the library file.
        /// </summary>
        private List<string> lines;

        /// <summary>
        /// lineCounter is the index of the next line to read.
        /// </summary>
        private int lineCounter;

        /// <summary>
        /// Returns the version string.
        /// </summary>
        public string Version { get { return version; } }

        /// <summary>
        /// version is a string containing the StandardLibrary's version number.
        /// </summary>
        private string version = "";

        /// <summary>
        /// Creates a new StandardLibrary object and begins the loading process of the standard library.
        /// </summary>
        /// <param name="symbolTable"></param>
        public StandardLibrary(SymbolTable symbolTable)
        {
            // symbolTable must be assigned before Load, since every section loader writes into it;
            // a missing or malformed file makes construction throw.
            this.symbolTable = symbolTable;
            Load(Program.AssetsPath + "StandardLibrary.txt");
        }

        /// <summary>
        /// This method returns the next line, and increments lineCounter. Returns EOF if no lines are left.
        /// This is the only way to read in lines from the file.
        /// </summary>
        /// <returns></returns>
        private string readLine()
        {
            // Past the last buffered line the string "EOF" is returned instead of null, so every
            // caller tests for that marker; further calls keep returning it without moving the
            // counter.
            if (lineCounter >= lines.Count)
                return "EOF";

            // Post-increment returns the current line and advances, so rewinding lineCounter, as
            // loadClasses does, replays lines.
            return lines[lineCounter++];
        }

        /// <summary>
        /// Load opens the library's file and reads in all of the lines into a lines array.
        /// </summary>
        /// <param name="path"></param>
        public void Load(string path)
        {
            // A fresh list replaces any earlier one, but entries a previous Load added to
            // symbolTable stay.
            lines = new List<string>();

            System.IO.StreamReader file = System.IO.File.OpenText(path);

            while (!file.EndOfStream)
            {
                // Trimming here means indentation is ignored and a ';' comment line is recognised
                // even after leading spaces.
                var line = file.ReadLine().Trim();

                // Blank lines are kept: they are the terminators that end the constants, method
                // and API lists.
                if (line == "" || line[0] != ';')
                    lines.Add(line);
            }

            lineCounter = 0;

            while (true)
            {
                string line = readLine();

                if (line == "")
                    continue;

                if (line == "EOF")
                    return;

                // Each header hands control to a loader that consumes its own lines; any other
                // line at this level, such as a constant placed after its section's blank line,
                // throws.
                switch (line.ToLower())
                {
                    case "[version]" : loadVersion(); break;
                    case "[constants]" : loadConstants(); break;
                    case "[classes]" : loadClasses(); break;
                    case "[api]" : loadAPI(); break;

                    default: throw new System.Exception("StandardLibrary is corrupted");
                }
            }
        }

        /// <summary>
        /// loadVersion loads the version number of the standard library.
        /// </summary>
        private void loadVersion()
        {
            // The version is simply the next buffered line after the header, whatever it holds,
            // even a blank one.
            version = readLine();
        }

        /// <summary>
        /// loadConstants loads the pre-defined constants. These constants are copied straight into the symboltable.
        /// </summary>
        private void loadConstants()
        {
            // The list ends only at a blank line or the end; without a blank line before the next
            // header, that header and the lines after it are read as constants, and any without
            // '=' are skipped silently.
            while (true)
            {
                var constLine = readLine();

                if (constLine == "" || constLine == "EOF")
                    return;

                var equalsPos = constLine.IndexOf('=');

                if (equalsPos != -1)
                {
                    var right = constLine.Substring(equalsPos + 1).Trim();
                    var left = constLine.Substring(0, equalsPos).Trim();

                    // A quoted value is rejected with NotSupportedException; a lone '"' of length
                    // one falls through to numeric parsing.
                    if(right.Length > 1 && right[0] == '"')
                    {
                        throw new NotSupportedException();
                    }
                    else
                    {
                        // The dot is searched in the whole line, not only the value, so a '.' in
                        // the name also selects the double path.
                        var dotPos = constLine.IndexOf('.');

                        if (dotPos == -1)
                        {
                            int value = 0;

                            // Only the lowercase "0x" prefix is read as hexadecimal: "0x1F"
                            // becomes 31, while "0X1F" goes to Convert.ToInt32 and fails with a
                            // FormatException.
                            if (right.Length > 2 && right[0] == '0' && right[1] == 'x')
                                value = int.Parse(right.Substring(2), System.Globalization.NumberStyles.HexNumber);
                            else
                                value = Convert.ToInt32(right);

                            symbolTable.AddConstant("", "", left, LiquidClass.Int, value);
                        }
                        else
                        {
                            // InvariantCulture makes '.' the decimal separator whatever the
                            // machine's locale, so "Pi = 3.14" yields the Double 3.14.
                            var value = Convert.ToDouble(right, System.Globalization.CultureInfo.InvariantCulture);
                            symbolTable.AddConstant("", "", left, LiquidClass.Double, value);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// loadClasses loads the built-in LiquidClasses
        /// </summary>
        private void loadClasses()
        {
            // Remembered so the second pass can re-read the same lines.
            int firstClassLine = lineCounter;

            // Registering every class name before any method is read lets a method return a class
            // declared further down; a base class must still appear above the class extending it,
            // since FindClass must already find it.
            while (true) //This first loop builds the Class Name Table
            {
                string line = readLine();

                if (line == "")
                    continue;

                if (line == "EOF")
                    break;

                if (line[0] == '[')
                    break;

                // Lines starting with a method or function marker are skipped in this pass; every
                // other line, including one starting with ',', is taken as a class line.
                switch (line[0])
                {
                    case '*': continue;//VirtualMethod
                    case '+': continue;//Function
                    case ',': break;//Class 
                    case '-': continue;//Method
                    case '~': continue;//PrivateMethod

                    default: break;
                }

                var className = "";
                var baseClass = LiquidClass.None;
                var extendName = "";
                // A class line is either "Name" or "Name > Base", with both parts trimmed.
                var delPos = line.IndexOf('>');

                if (delPos == -1)
                    className = line;
                else
                {
                    extendName = line.Substring(delPos + 1).Trim();
                    className = line.Substring(0, delPos).Trim();
                    baseClass = symbolTable.FindClass(extendName);

                    if (baseClass == LiquidClass.None)
                        throw new CompilerException("Base class not found");
                }

                symbolTable.AddClass(0, className, baseClass, false, false, 0);
            }

            // The first pass consumed the terminating header, so rewinding also makes it readable
            // again.
            lineCounter = firstClassLine;

            // Only the first line of each block reaches here, because loadMethods consumes method
            // lines up to a blank line; class blocks must be separated by blank lines, or the next
            // class line reaches loadMethods and throws "Unknown type".
            while (true) //This second loop loads class extends and class methods
            {
                string line = readLine();

                if (line == "")
                    continue;

                if (line == "EOF")
                    break;


                if (line[0] == '[')
                {
                    // Stepping back one line leaves the header unread, so Load's loop dispatches
                    // it.
                    --lineCounter;
                    return;
                }

                var className = "";
                var baseClass = LiquidClass.None;
                var extendName = "";

                var delPos = line.IndexOf('>');

                if (delPos == -1)
                    className = line;
                else
                {
                    extendName = line.Substring(delPos + 1).Trim();
                    className = line.Substring(0, delPos).Trim();
                    baseClass = symbolTable.FindClass(extendName);

                    if (baseClass == LiquidClass.None)
                        throw new CompilerException("Base class not found");
                }

                var liquidClass = symbolTable.FindClass(className);

                // Extends is called for every class, with LiquidClass.None when no base is named.
                symbolTable.Extends(liquidClass, baseClass);
                loadMethods(className);
            }
        }

        /// <summary>
        /// loadMethods loads methods for all the classes
        /// </summary>
        /// <param name="classTag"></param>
        private void loadMethods(string classTag)
        {
            while (true)
            {
                string line = readLine();

                // A class's methods end at the first blank line or the end of the file.
                if (line == "" || line == "EOF")
                    break;

                StdLibType stdLibType = StdLibType.None;

                // The first character selects the kind; a line lacking one of the four markers
                // throws.
                switch (line[0])
                {
                    case '+': stdLibType = StdLibType.Function; break;
                    case '-': stdLibType = StdLibType.Method; break;
                    case '~': stdLibType = StdLibType.PrivateMethod; break;
                    case '*': stdLibType = StdLibType.VirtualMethod; break;

                    default: throw new CompilerException("Unknown type");
                }

                line = line.Substring(1);

                // The tag keeps the whole signature after the marker: class "Foo" with line
                // "+:Clear()" gives "Foo|:Clear()", the same "Class|Return:Name(params)" form that
                // API lines use.
                var tag = classTag + '|' + line;
                var returnClass = LiquidClass.None;
                var returnSubclass = LiquidClass.None;
                var del = line.IndexOf(':');
                if (del == -1)
                    throw new CompilerException(": expected");

                // An empty return part, as in ":Clear()", leaves both return classes at None;
                // otherwise FindClass resolves the name and its subclass, and an unknown name
                // throws.
                if (del == 0)
                    line = line.Substring(1);
                else
                {
                    symbolTable.FindClass(line.Substring(0,del), out returnClass, out returnSubclass);
                    if (returnClass == LiquidClass.None)
                        throw new CompilerException("Return class not found");

                    line = line.Substring(del + 1);
                }

                var lineParams = "";
                // '(' takes precedence and '[' is searched only when no '(' exists; the bracket
                // stays with the parameters, so "Clear()" splits into "Clear" and "()", and with
                // neither bracket the whole rest is the name.
                del = line.IndexOf('(');

                if (del == -1)
                    del = line.IndexOf('[');

                if (del != -1)
                {
                    lineParams = line.Substring(del);
                    line = line.Substring(0, del);
                }

                var lineName = line;
                 
                // The method kinds differ only in access modifier and in the third AddMethod
                // argument, true only for VirtualMethod.
                switch (stdLibType)
                {
                    case StdLibType.Function: symbolTable.AddFunction(AccessModifier.Public, classTag, lineName, lineParams, new LiquidType(returnClass, returnSubclass), tag); break;
                    case StdLibType.Method: symbolTable.AddMethod(AccessModifier.Public, false, false, classTag, lineName, lineParams, new LiquidType(returnClass, returnSubclass), tag); break;
                    case StdLibType.PrivateMethod: symbolTable.AddMethod(AccessModifier.Private, false, false, classTag, lineName, lineParams, new LiquidType(returnClass, returnSubclass), tag); break;
                    case StdLibType.VirtualMethod: symbolTable.AddMethod(AccessModifier.Public, false, true, classTag, lineName, lineParams, new LiquidType(returnClass, returnSubclass), tag); break;
                }
            }
        }

        /// <summary>
        /// loadAPI the actual library function calls
        /// </summary>
        private void loadAPI()
        {
            // Inline pCode functions are added each time an [api] section begins, ahead of the
            // file's entries; without such a section they are never registered.
            loadInlineFunctions();

            while (true)
            {
                string line = readLine();

                if (line == "" || line == "EOF")
                    break;

                // The whole line is kept as the function's tag, matching the tags built by
                // loadMethods.
                var fullTag = line;

                var del = line.IndexOf('|');
                if(del == -1)
                    throw new CompilerException("| expected");

                // Text before the first '|' is the class: "Foo|:Bar(int)" gives class "Foo", no
                // return class, name "Bar" and parameters "(int)".
                var classTag = line.Substring(0,del);
                line = line.Substring(del + 1);

                var returnClass = LiquidClass.None;
                var returnSubclass = LiquidClass.None;
                
                del = line.IndexOf(':');
                if (del == -1)
                    throw new CompilerException(": expected");

                if (del == 0)
                    line = line.Substring(1);
                else
                {
                    symbolTable.FindClass(line.Substring(0, del), out returnClass, out returnSubclass);
                    if(returnClass == LiquidClass.None)
                        throw new CompilerException("Return class not found");

                    line = line.Substring(del + 1);
                }
                
                var lineParams = "";
                del = line.IndexOf('(');

                if (del == -1)
                    del = line.IndexOf('[');

                if (del != -1)
                {
                    lineParams = line.Substring(del);
                    line = line.Substring(0, del);
                }
                
                var lineName = line;
                
                symbolTable.AddFunction(AccessModifier.Public, classTag, lineName, lineParams, new LiquidType(returnClass, returnSubclass), fullTag);
            }
        }
        
        /// <summary>
        /// loadInlineFunctions simply loads in inline pCode functions
        /// </summary>
        private void loadInlineFunctions()
        {
            // Abs and Sign are registered for int, long and double; these overloads differ only in
            // parameter string and pCode, each returning its argument's class.
            addInlineFunction("Math", "Abs", "(int)", LiquidClass.Int, pCode.Abs);
            addInlineFunction("Math", "Sign", "(int)", LiquidClass.Int, pCode.Sign);

            addInlineFunction("Math", "Abs", "(long)", LiquidClass.Long, pCode.QAbs);
            addInlineFunction("Math", "Sign", "(long)", LiquidClass.Long, pCode.QSign);

            addInlineFunction("Math", "Abs", "(double)", LiquidClass.Double, pCode.DAbs);
            addInlineFunction("Math", "Sign", "(double)", LiquidClass.Double, pCode.DSign);
            addInlineFunction("Math", "Frac", "(double)", LiquidClass.Double, pCode.DFrac);
            addInlineFunction("Math", "Ceiling", "(double)", LiquidClass.Double, pCode.DCeiling);
            addInlineFunction("Math", "Floor", "(double)", LiquidClass.Double, pCode.DFloor);
            addInlineFunction("Math", "Round", "(double)", LiquidClass.Double, pCode.DRound);
            addInlineFunction("Math", "Truncate", "(double)", LiquidClass.Double, pCode.DTruncate);
            addInlineFunction("Math", "Tan", "(double)", LiquidClass.Double, pCode.DTan);
            addInlineFunction("Math", "Tanh", "(double)", LiquidClass.Double, pCode.DTanh);
            addInlineFunction("Math", "Atan", "(double)", LiquidClass.Double, pCode.DAtan);
            addInlineFunction("Math", "Cos", "(double)", LiquidClass.Double, pCode.DCos);
            addInlineFunction("Math", "Cosh", "(double)", LiquidClass.Double, pCode.DCosh);
            addInlineFunction("Math", "Acos", "(double)", LiquidClass.Double, pCode.DAcos);
            addInlineFunction("Math", "Sin", "(double)", LiquidClass.Double, pCode.DSin);
            addInlineFunction("Math", "Sinh", "(double)", LiquidClass.Double, pCode.DSinh);
            addInlineFunction("Math", "Asin", "(double)", LiquidClass.Double, pCode.DAsin);
            addInlineFunction("Math", "Exp", "(double)", LiquidClass.Double, pCode.DExp);
            addInlineFunction("Math", "Exp2", "(double)", LiquidClass.Double, pCode.DExp2);
            addInlineFunction("Math", "Exp10", "(double)", LiquidClass.Double, pCode.DExp10);
            addInlineFunction("Math", "Log", "(double)", LiquidClass.Double, pCode.DLog);
            addInlineFunction("Math", "Log2", "(double)", LiquidClass.Double, pCode.DLog2);
            addInlineFunction("Math", "Log10", "(double)", LiquidClass.Double, pCode.DLog10);
            addInlineFunction("Math", "Sq", "(double)", LiquidClass.Double, pCode.DSq);
            addInlineFunction("Math", "Sqrt", "(double)", LiquidClass.Double, pCode.DSqrt);
        }

        /// <summary>
        /// addInlineFunction calls symbolTable to add the inline function as the FunctionDelegate
        /// </summary>
        /// <param name="classTag"></param>
        /// <param name="tag"></param>
        /// <param name="parameters"></param>
        /// <param name="returnLiquidClass"></param>
        /// <param name="inline"></param>
        private void addInlineFunction(string classTag, string tag, string parameters, LiquidClass returnLiquidClass, pCode inline)
        {
            // The pCode operation takes the place of a tag string, and the return type never has a
            // subclass.
            symbolTable.AddFunction(AccessModifier.Public, classTag, tag, parameters, new LiquidType(returnLiquidClass, LiquidClass.None), inline);
        }

        /// <summary>
        /// StdLibType is an enum of different types of built-in library services.
        /// </summary>
        private enum StdLibType
        {
            /// <summary>
            /// None is only the starting value in loadMethods; each marker either sets another
            /// member or throws.
            /// </summary>
            None,
            Function,
            Method,
            PrivateMethod,
            VirtualMethod
        }
    }
}
