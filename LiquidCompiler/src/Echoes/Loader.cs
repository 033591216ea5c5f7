using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace LiquidCompiler.Echoes
{
    /// <summary>
    /// Loader is responsible for loading, including and preprocessing of source files.
    /// </summary>
    public class Loader
    {
        /// <summary>
        /// FileTable gets the current fileTable
        /// </summary>
        public List<string> FileTable { get { return fileTable; } }

        /// <summary>
        /// Lines gets the lines
        /// </summary>
        public List<LiquidCompiler.Echoes.Line> Lines { get { return lines; } }

        /// <summary>
        /// fileTable is the file file table
        /// </summary>
        private List<string> fileTable = new List<string>();
        
        /// <summary>
        /// lines is the Lines list
        /// </summary>
        private List<LiquidCompiler.Echoes.Line> lines = new List<LiquidCompiler.Echoes.Line>();

        /// <summary>
        /// Creates a new Loader and begins to load the source file at path.
        /// </summary>
        /// <param name="path">path to the file</param>
        public Loader(string path)
        {
            // The current directory is switched to the source file's folder so relative include
            // paths resolve against it; it is restored after preprocessing, but not if loading or
            // preprocessing throws.
            string pathOriginal = Directory.GetCurrentDirectory();
            path = Path.GetFullPath(path);
            Directory.SetCurrentDirectory(Path.GetDirectoryName(path));

            string fileName = Path.GetFileName(path);
            // The root file is entered by name only, while included files are entered by full
            // path, so an include of the root file does not match this entry.
            fileTable.Add(fileName);

            lines.Clear();

            //load file and run the preprocessor to build Lines
            string sourceCode = loadFile(path);
            // File number 1 is the first fileTable entry; included files take fileTable.Count at
            // the time they are added, so numbers follow the table order.
            preProcessor(sourceCode, 1); //1 is always this file.
            
            Directory.SetCurrentDirectory(pathOriginal);

            writeLoaderToDisk("Loader.txt"); //write the loaders output to disk - for diagnostics only.
        }

        /// <summary>
        /// GetLine gets a specific line of code from the Line list.
        /// </summary>
        /// <param name="fileNumber">fileNumber is 1-based</param>
        /// <param name="lineNumber">lineNumber is 1-based</param>
        public string  GetLine(int fileNumber, int lineNumber)
        {
            // Linear search; returns the first matching line, and an empty string when no line has
            // that file and line number.
            foreach (Line line in lines)
                if (line.FileNumber == fileNumber && line.LineNumber == lineNumber)
                    return line.Data;

            return "";
        }

        /// <summary>
        /// Loads the source file, cleans it removing comments and non-printable characters.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private string loadFile(string path)
        {
            // Newlines become NUL characters and one more NUL is appended, so every line,
            // including the last, ends in a NUL the preprocessor splits on.
            return Util.CleanText(File.ReadAllText(path)).Replace('\n', (char)0) + (char)0;
        }

        /// <summary>
        /// Breaks up the file into individual source lines, rebuilds multiline source statements.
        /// </summary>
        /// <param name="sourceCode"></param>
        /// <param name="fileNumber"></param>
        private void preProcessor(string sourceCode, int fileNumber = 1)
        {
            //remove /* comments */ by replacing then with space. Newlines are still retained
            int cursor = 0;
            // The first pass blanks block comments in place with spaces, keeping the NUL line ends
            // so line numbers stay aligned for the second pass.
            int left = sourceCode.Length;
            int ch = 0;
            bool allowComment = false;
            bool inComment = false;
            StringBuilder sb = new StringBuilder();

            sb.Append(sourceCode);

            // The scan stops one character before the end, so the final appended NUL is never
            // examined; sourceCode[cursor] below therefore stays in range.
            while (true)
            {
                ch = sb[cursor];
                cursor++;
                left--;

                if (left == 0)
                {
                    ch = 0;
                    break;
                }

                // NUL line ends are skipped but not reset, so a block comment or an open string
                // carries across lines.
                if (ch == 0)
                    continue;

                // A double quote toggles string state, so a slash-star inside a literal does not
                // start a comment.
                if (inComment == false && ch == '"')
                    allowComment = !allowComment;
                else if (allowComment == false && ch == '/' && sourceCode[cursor] == '*')
                    inComment = true;

                if (inComment == true)
                {
                    // Every character inside the comment, including the opening slash, is
                    // overwritten with a space in the builder while the unchanged sourceCode is
                    // used for lookahead.
                    sb[cursor - 1] = ' ';

                    if (ch == '*')
                    {
                        if (sourceCode[cursor] == '/')
                        {
                            // The closing slash is blanked here; it is then read again as the next
                            // character and skipped because inComment is already false.
                            sb[cursor] = ' ';
                            inComment = false;
                        }
                    }
                }
            }

            sourceCode = sb.ToString();

            //remove // comments, build multi-line excessions
            cursor = 0;
            left = sourceCode.Length;
            ch = 0;
            allowComment = false;
            inComment = false;
            int iStart = 0;
            int iEnd = 0;

            string sourceCodeLine = "";
            int lineNumber = 0;

            // Each iteration consumes one NUL-terminated line; lineNumber counts all physical
            // lines, including empty and include lines, so LineNumber matches the file.
            do
            {


                lineNumber++;

                iStart = cursor;

                while (true)
                {
                    ch = sourceCode[cursor];
                    cursor++;
                    left--;

                    if (left == 0)
                    {
                        ch = 0;
                        break;
                    }

                    // A NUL ends the line; a // sequence outside a string ends the code part, and
                    // the loop below skips the rest of that line up to its NUL.
                    if (ch == 0)
                        break;

                    if (ch == '"') // '"'
                        allowComment = !allowComment;
                    else if (allowComment == false && ch == '/' && sourceCode[cursor] == '/')
                        break;// '/'
                }

                // iEnd excludes the character that stopped the scan, either the NUL or the first
                // slash of a comment.
                iEnd = cursor - 1;
                sourceCodeLine = sourceCode.Substring(iStart, iEnd - iStart);

                while (ch != 0)
                {
                    ch = sourceCode[cursor++];
                    left--;
                }

                //Does the line start with include..
                sourceCodeLine = sourceCodeLine.TrimEnd(new char[] { });
                string trimmed = sourceCodeLine.TrimStart(new char[] { });

                // The keyword check needs a trailing space, e.g. "include \"a.lib\";" matches but
                // "include\t..." does not.
                if (trimmed.Length >= 8 && trimmed.Substring(0, 8).ToLower() == "include ")
                {
                    trimmed = trimmed.Substring(8).TrimStart(new char[] { });
                    bool once = false;

                    if (trimmed.Length >= 5 && trimmed.Substring(0, 5).ToLower() == "once ")
                    {
                        trimmed = trimmed.Substring(5).TrimStart(new char[] { });
                        once = true;
                    }

                    // The directive must end with ';' and then be a quoted name, e.g. include once
                    // "x.lq"; gives x.lq with once set; a lone ';' or a missing quote throws.
                    if (trimmed[trimmed.Length - 1] == ';')
                        trimmed = trimmed.Substring(0, trimmed.Length - 1); // Right(trimmed,1)==";" removes ';'                        
                    else
                        throw new System.Exception(";" + " expected");

                    if (trimmed[0] == '"' && trimmed[trimmed.Length - 1] == '"')
                        trimmed = trimmed.Substring(1, trimmed.Length - 2); // Right(Left(trimmed,Len(trimmed)-1),Len(trimmed)-2) removes '"'
                    else
                        throw new System.Exception("Invalid FileName");

                    // Include lines are not added to Lines; the included file's lines are inserted
                    // here, in place of the directive.
                    includeFile(trimmed, once);
                    continue;
                } //includes

                // Lines with only whitespace are dropped; stored Data keeps a trailing NUL
                // terminator.
                if (trimmed != "") //ignore empty lines
                    lines.Add(new LiquidCompiler.Echoes.Line() { Data = sourceCodeLine + (char)0, FileNumber = fileNumber, LineNumber = lineNumber });
            } while (left != 0);
        }

        /// <summary>
        /// Finds the sourceCode file in the current directory or in \Includes
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private string find(string path)
        {
            // The relative path resolves against the current directory set by the caller; the
            // fallback searches the Includes folder under LiquidUserPath by file name only.
            path = Path.GetFullPath(path);
            string filename = Path.GetFileName(path);

            if (File.Exists(path))
                return path;

            path = Program.LiquidUserPath + @"Includes\" + filename;

            if (File.Exists(path))
                return path;

            return "";
        }

        /// <summary>
        /// Adds the included sourceCode file and runs the preProcessor in the new file, 
        /// switching the "working directory" to the new file
        /// </summary>
        /// <param name="path"></param>
        /// <param name="once"></param>
        private void includeFile(string path, bool once)
        {
            path = find(path);

            if (path == "")
                throw new System.Exception("File not found");
            
            // Files are tracked by full path; a repeat include without once is processed again and
            // appends its lines again under its earlier number.
            if (!fileTable.Contains(path))
            {
                fileTable.Add(path);
            }
            else
            {
                // With once, a second include of the same path is skipped entirely.
                if (once)
                    return;
            }

            string pathOriginal = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(Path.GetDirectoryName(path));

            string sourceCode = loadFile(path);
            // The file's 1-based number is its place in the table, also for a repeated include.
            preProcessor(sourceCode, fileTable.IndexOf(path) + 1);

            Directory.SetCurrentDirectory(pathOriginal);
        }

        /// <summary>
        /// writeLoaderToDisk is for diagnostics only.
        /// </summary>
        /// <param name="fileName"></param>
        private void writeLoaderToDisk(string fileName)
        {
            StringBuilder sb = new StringBuilder();

            foreach (Line line in lines)
                sb.AppendLine(line.Data);

            sb.AppendLine();
            File.WriteAllText(Program.LiquidTempPath + fileName, sb.ToString());
        }
    }
}
