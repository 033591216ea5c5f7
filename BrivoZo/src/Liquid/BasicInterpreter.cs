/*
 * Implements the immediate-mode commands and statement handlers of a BASIC interpreter built on
 * AppletKit: help and credits screens, program management (NEW, LOAD, SAVE, LIST, MORE, SCAN,
 * DELETE, RENUMBER, AUTO, EDIT, DIR), variable and array statements, and structured control flow.
 * Every handler reads tokens through GetNextToken and Match against the shared currToken and
 * scanner. The command handlers call GetNextToken first to step past their own keyword, while the
 * handlers from ASSERT onward start on the token after the keyword. Control flow moves by calling
 * scanner.Goto to positions kept in jumpMarker, jumpEndMarker or a FOR loop's marker, and by
 * setting currToken to EOL. Listing commands queue rows into textToOutput rather than printing
 * them, and the program is a SortedList of line text keyed by line number.
 */
namespace BrivoZo.Liquid;
using BrivoZo.Sprockets;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

public partial class BasicInterpreter : AppletKit {
    public const string IMAGE_GENERATOR_FILENAME = "---ImageGenerated---.png";

    public const int WIDTH = 1280;
    public const int HEIGHT = 800;

    /// <summary>
    /// Character codes for tab, line feed and carriage return.
    /// </summary>
    public const int TAB = 0x09;
    public const int LINEFEED = 0x0A;
    public const int ENTER = 0x0D;

    /// <summary>
    /// resumeNext and errorHandler are both initialised to TRAP_OFF below.
    /// </summary>
    public const int TRAP_OFF = -10000;
    public const int TRAP_RESUME_NEXT = -1;

    public const int MAX_ARRAY_SIZE = 1000000;
    public const int MAX_FILES = 256;
    public const int MAX_DATABASES = 8;

    /// <summary>
    /// Default ink for ordinary text; the help, credits and DIR output switch back to it after
    /// printing coloured parts.
    /// </summary>
    public const uint TEXT_COLOR = 0xFFFFFFFF;

    // VARIABLES

    #region Variables

    protected bool ctrlC = false;

    Scanner scanner;
    Parser parser;

    /// <summary>
    /// prevToken is read by basicFor when skipping a finished loop: a token ends the skip only when
    /// it is an identifier that comes directly after NEXT.
    /// </summary>
    Token prevToken;
    Token currToken;

    bool bootMode = true;

    ValuePool valuePool;

    bool directMode = true;

    bool done = false;

    bool isRunning = false;

    bool isTracing = false;

    bool showDebugger = false;
    bool isPaused = false;
    bool isSingleStepping = false;
    bool takeStep = false;

    bool runFlag = true;

    bool blitzed = false;

    bool fastMode = false;

    Dictionary<Token, int> precedences;
    System.Random rng;
    int seed;

    BasicError error = BasicError.None;
    int errorLineNumber = 0;

    int resumeNext = TRAP_OFF;
    int errorHandler = TRAP_OFF;
    bool inErrorHandler = false;

    int alarm = -1;

    bool isSleeping = false;

    bool isInputWaiting = false;
    bool isLineInput = false;

    bool waitKey = false;

    int elapsedTime = 0;

    bool syntaxHighlight = false;

    bool moreText = false;
    /// <summary>
    /// Rows queued by MORE, SCAN and DIR. Each of them resets lineCount to 0 after filling it; MORE
    /// turns syntaxHighlight on, while SCAN and DIR turn it off.
    /// </summary>
    List<string> textToOutput;

    int lineCount = 0;

    /// <summary>
    /// lineMarker is saved as a FOR loop's re-entry point, and NEXT jumps back to it so the FOR
    /// line runs again.
    /// </summary>
    int lineMarker = 0;

    int statementMarker = 0;
    /// <summary>
    /// jumpMarker and jumpEndMarker are scanner positions set outside these handlers. IF, SELECT,
    /// WHILE, DO and their closing statements jump to them, and IF and SELECT replace jumpMarker
    /// with scanner.GetLastJump as they walk ELSE and CASE chains.
    /// </summary>
    int jumpMarker = 0;

    int jumpEndMarker = 0;

    int jumpExitFuncMarker = 0;

    string programPath;

    /// <summary>
    /// Program text keyed by line number. SortedList keeps the keys ascending, which lets LIST,
    /// MORE and SCAN stop at the first line past the requested range.
    /// </summary>
    SortedList<int, string> program;

    Stack<string> chainedPrograms;

    /// <summary>
    /// The handlers here lower-case every name before they store or look it up in constants and
    /// variables.
    /// </summary>
    Dictionary<string, Value> constants;

    Dictionary<string, Variable> variables;
    Stack<StackFrame> stackFrames;

    Dictionary<string, VariableDelegate> reservedVariables;

    Dictionary<string, FunctionDelegate> standardFunctions;
    int inFunction = 0;
    Value returnValue;

    /// <summary>
    /// FOR loops in progress, with the innermost on top. basicFor pushes and pops entries, and
    /// basicNext only peeks.
    /// </summary>
    Stack<ForInfo> forLoops;

    FileInfo[] files;

    Database[] databases;

    // INPUT
    Queue<int> keyboardBuffer;
    Queue<int> mouseWheelBuffer;

    BasicView basicView;

    // Saved settings for when un-blitzing
    uint savedInk;
    uint savedHighlight;
    bool savedBlink = false;
    bool savedBold = false;
    bool savedUnderline = false;

    // AUTO state
    int autoIncrement = 10;

    SyntaxHighlighter syntaxHighlighter;

    // EDIT state
    string editorProgramPath = "";

    Chat chat = null;
    #endregion Variables

    #region Assembly

    int pc;
    CommandRoutine[] commands;

    bool declareAll;

    List<Instruction> instructions;
    List<Tuple<int, int>> breadCrumbs;
    Dictionary<string, int> targets;

    Stack<Value> vmStack;
    Stack<int> gosubStack;

    int blockCount;
    Stack<Block> blocks;
    #endregion

    #region Functions

    // HELP
    void helpLineBreak(char ch = '-') {
        // Starts a fresh row when the cursor is mid-line, then draws a full-width row of the 0x7F
        // character on the current highlight colour.
        if (basicView.CursorX != 0) {
            basicView.TextPrintLine();
        }

        basicView.TextInk(0xFF0080FF);	// Orange
        basicView.TextPrint(new string('\u007F', basicView.Columns));
    }
    void helpTab(int x) {
        // Pads with spaces up to column x. When the cursor is already at or past x nothing is
        // printed, so a long entry runs straight into its description; a cursor at 18 with x = 25
        // gets 7 spaces.
        int tab = x - basicView.CursorX;
        if (tab > 0) {
            basicView.TextPrint(new string(' ', tab));
        }
    }
    void helpTabToEnd() {
        // Fills the rest of the row with spaces so the highlight background set in basicHelp spans
        // the whole width.
        basicView.TextPrint(new string(' ', basicView.Columns - basicView.CursorX));
    }
    void basicHelp() {
        // Steps past the HELP keyword, then requires the line to end.
        GetNextToken();
        Match(Token.EOL);

        uint color;
        int columns = basicView.Columns;

        // The darkened blue background stays set for the whole help screen. Key names are drawn on
        // black, and the blue highlight is restored right after each one.
        color = Color.Darken(Color.LiquidBlue, 0.25f);
        basicView.TextHighlight(color);

        helpLineBreak('-');

        basicView.TextInk(TEXT_COLOR);
        basicView.TextPrint("Press ");
        basicView.TextHighlight(0xFF000000); // -- Black
        basicView.TextPrint(" CTRL ");
        basicView.TextHighlight(color);
        basicView.TextPrint(" and ");
        basicView.TextHighlight(0xFF000000); // -- Black
        basicView.TextPrint(" Home ");
        basicView.TextHighlight(color);
        basicView.TextPrint(" keys together to reset the user interface");

        helpTabToEnd();
        helpLineBreak('-');

        // Each key is a command's syntax and each value its description, printed as one row per
        // pair.
        var helpTable = new Dictionary<string, string>
        {
            { "NEW",					"Clear (erase) program and variable storage" },
            { "RUN",					"Execute the BASIC program in memory (CTRL+C to break)" },
            { "CHDIR \"path\"",			"Change the current directory" },
            { "DIR [\"filter\"]",		"Display the contents of the current directory" },
            { "DIR -L [\"filter\"]",	"Display the long contents of the current directory" },
            { "HOME",					"Load and run the Home.bas program" },
            { "OPEN",					"Load and run a program using a File Open dialog box" },
            { "LOAD \"filename\"",		"Load a program from disk (.BAS extension is optional)" },
            { "SAVE \"filename\"",		"Store the program in memory to disk" },
            { "LIST [first][-last]",	"List the BASIC program currently in memory" },
            { "MORE [first][-last]",	"List the BASIC program with page pausing" },
			{ "AUTO [inc]",				"Start auto incrementing when entering lines" },
            { "DELETE [first][-last]",	"Delete a range of lines" },
            { "RENUMBER [start][,inc]",	"Renumber the program in memory" },
            { "EDIT [\"filename\"]",	"Open the fullscreen Text Editor" },
            { "SLOW",					"Each frame runs for a defined timeslice (default)" },
            { "FAST",					"Each frame runs for the entire available timeslice" },
            { "RESET",					"Perform a soft reset" },
            { "HARD RESET",				"Perform a hard reset" },
            { "QUIT",					"Quit Liquid BASIC" },
        };

        foreach (var pair in helpTable) {
            string text = pair.Key;
            // The key is split only when its first space is followed by '[' or '"'. "CHDIR
            // \"path\"" prints CHDIR in yellow and the argument in gray, while "DIR -L ..." and
            // "HARD RESET" print all in yellow because the next character is '-' or 'R'.
            int space = text.IndexOf(' ');
            // Has two quotes or square brackets?
            if (space != -1 && (text[space + 1] == '[' || text[space + 1] == '"')) {
                basicView.TextInk(0xFF00FFFF); // Yellow
                basicView.TextPrint(text.Substring(0, space));
                basicView.TextInk(0xFFA0A0A0);  // Gray
                basicView.TextPrint(text.Substring(space));
            }
            else {
                basicView.TextInk(0xFF00FFFF); // Yellow
                basicView.TextPrint(text);
            }

            // Descriptions start at column 25.
            helpTab(25);
            basicView.TextInk(TEXT_COLOR);
            basicView.TextPrint(pair.Value);
            helpTabToEnd();
        }

        helpLineBreak('-');
    }

    void basicCredits() {
        GetNextToken();
        Match(Token.EOL);

        basicView.TextInk(TEXT_COLOR);
        basicView.TextPrintLine("Copyright 2023 by Alex Example");
        basicView.TextPrintLine("All Rights Reserved Worldwide");
    }

    // LOAD/SAVE
    void basicNew() {
        GetNextToken();
        Match(Token.EOL);

        // Clearing programPath along with the lines leaves no associated file. Constants are
        // re-initialised and variables cleared so nothing from the old program survives.
        programPath = "";

        program.Clear();

        initConstants();
        clearVariables();
    }
    void basicRun() {

        GetNextToken();
        Match(Token.EOL);

        run();
    }
    void basicDebug() {

        GetNextToken();
        Match(Token.EOL);

        // The debugger view is opened only on first use. Debugging is paused after run returns.
        if (showDebugger == false) {
            basicView.ShowDebugger();
            showDebugger = true;
        }

        run();
        basicView.PauseDebugging();
    }
    void basicList() {
        GetNextToken();

        // parseLineRange returns false when the range can't be parsed, and the command then does
        // nothing further.
        if (!parseLineRange(out int low, out int high)) {
            return;
        }

        if (program.Count == 0) {
            return;
        }

        // Lines are visited in ascending order, so the loop breaks at the first number above high
        // instead of scanning the rest.
        foreach (var line in program) {
            int number = line.Key;
            string text = line.Value;

            if (number >= low && number <= high) {
                printHighlightLine(syntaxHighlighter, number, text);
            }
            else {
                if (number > high) {
                    break;
                }
            }
        }
    }
    void basicMore() {
        GetNextToken();

        if (!parseLineRange(out int low, out int high)) {
            return;
        }

        if (program.Count == 0) {
            return;
        }

        foreach (var line in program) {
            int number = line.Key;
            string text = line.Value;

            if (number >= low && number <= high) {
                textToOutput.Add(string.Format("{0:D5} {1}", number, text));
            }
            else {
                if (number > high) {
                    break;
                }
            }
        }

        // Rows go to textToOutput rather than straight to the screen. lineCount restarts at 0 for
        // the new listing.
        lineCount = 0;

        syntaxHighlight = true;
    }
    void basicScan() {
        GetNextToken();

        if (!parseLineRange(out int low, out int high)) {
            return;
        }

        if (program.Count == 0) {
            return;
        }

        string lines = "";

        foreach (var line in program) {
            int number = line.Key;
            string text = line.Value;

            // Handle lines to output
            if (number >= low && number <= high) {
                lines += number.ToString() + " " + text + "\n";
            }
            else {
                if (number > high) {
                    break;
                }
            }
        }

        // The new Scanner is stored in the shared scanner field that the other handlers read
        // tokens from. A tokenising error is raised as a BasicException before any results are
        // queued.
        scanner = new Scanner(this, lines);

        var scannerError = scanner.Error;

        if (scannerError != BasicError.None) {
            throw new BasicException(scannerError);
        }

        // Each string in the scanner's results becomes one output row.
        var results = scanner.GetScannerResults();
        foreach (var text in results) {
            textToOutput.Add(text);
        }

        lineCount = 0;
        syntaxHighlight = false;
    }
    void basicDir() {

        // CHDIR leaves no trailing separator, and DIR "sub" appends the folder name to this path.
        var workingDirectory = currentDirectory.TrimEnd('\\', '/') + "\\";

        bool longDetail = false;

        string filter = "*.*";

        // An optional "-L" switch, a Subtract token followed by the identifier l in either case,
        // selects the long listing. Any other identifier after the minus is a syntax error.
        GetNextToken();
        if (currToken == Token.Subtract) {
            GetNextToken();
            Match(Token.Identifier);
            if (scanner.Identifier.ToLower() != "l") {
                throw new BasicException(BasicError.SyntaxError);
            }
            longDetail = true;
            GetNextToken();
        }

        // A single string argument names a subfolder when one exists under the working directory,
        // and is otherwise used as a wildcard filter. For example, DIR "games" lists that folder
        // and DIR "*.bas" filters the current one.
        if (currToken != Token.EOL) {
            Value directory = ExprString();
            string path = directory.String;
            if (Directory.Exists(workingDirectory + path)) {
                workingDirectory += path + "\\";
            }
            else {
                filter = directory.String;
            }
        }

        basicView.TextInk(0xFF0080FF);	// Orange
        basicView.TextPrintLine(workingDirectory);
        basicView.TextInk(TEXT_COLOR);

        // Folders are listed ahead of files, with ".." inserted first. folderCount includes "..",
        // so indices below folderCount are the folder entries in both layouts. The filter applies
        // to folders as well as files.
        var folders = Directory.GetDirectories(workingDirectory, filter).ToList();
        folders.Insert(0, "..");
        int folderCount = folders.Count;

        var files = Directory.GetFiles(workingDirectory, filter).ToList();
        files.InsertRange(0, folders);

        if (longDetail) {
            // Each long row holds the last-write time as MM/dd/yy HH:mm:ss, a 13-character
            // right-aligned size with group separators (blank for folders), and then the name cut
            // to 40 characters. Folder names are wrapped in \x80 marker characters.
            for (int f = 0; f < files.Count; f++) {
                // Truncate file name if needed
                int fileCharsToOutput = 40;
                string path = files[f];
                string fileName = Path.GetFileName(path);
                if (fileName.Length > fileCharsToOutput) {
                    fileName = fileName.Substring(0, fileCharsToOutput);
                }

                // We are now processing a folder
                if (f < folderCount) {
                    System.IO.DirectoryInfo info = new System.IO.DirectoryInfo(path);

                    string modifiedDate = string.Format("{0:MM/dd/yy HH:mm:ss}", info.LastWriteTime);
                    // The size column is padded to 13 characters. Folders get an empty column.
                    string sizeColumn = "".PadLeft(13);
                    fileName = modifiedDate + "  " + sizeColumn + "  \x80" + fileName + "\x80";
                }
                else {
                    System.IO.FileInfo info = new System.IO.FileInfo(path);

                    string modifiedDate = string.Format("{0:MM/dd/yy HH:mm:ss}", info.LastWriteTime);
                    string sizeColumn = info.Length.ToString("n0").PadLeft(13);
                    fileName = modifiedDate + "  " + sizeColumn + "  " + fileName;
                }

                // Append line to output
                textToOutput.Add(fileName);
            }
        }
        else {
            // The short listing uses four columns filled top to bottom: rows = ceiling(count / 4),
            // and row n holds entries n, n + rows, n + 2*rows and n + 3*rows. With 10 entries rows
            // = 3, so row 0 shows entries 0, 3, 6 and 9, and row 2 shows 2, 5, 8 and a blank.
            int lines = files.Count / 4;

            if ((files.Count % 4) != 0) {
                lines += 1;
            }

            // Each column gets a quarter of the view width, e.g. 20 characters on an 80-column
            // view. Names are cut to that width, and the first three columns are padded to it.
            int maxStringWidth = basicView.Columns / 4;

            for (int n = 0; n < lines; n++) {
                string column1 = Path.GetFileName(n < files.Count ? files[n] : "");

                if (column1.Length > maxStringWidth) {
                    column1 = column1.Substring(0, maxStringWidth);
                }
                column1 = column1.PadRight(maxStringWidth);        // Pad out string to maximum length

                // Folder entries are bracketed by the \x80 and \x81 marker characters.
                if (n < folderCount) {
                    column1 = "\x80" + column1 + "\x81";
                }


                string column2 = Path.GetFileName((n + lines) < files.Count ? files[n + lines] : "");

                if (column2.Length > maxStringWidth) {
                    column2 = column2.Substring(0, maxStringWidth);
                }
                column2 = column2.PadRight(maxStringWidth);        // Pad out string to maximum length

                if ((n + lines) < folderCount) {
                    column2 = "\x80" + column2 + "\x81";
                }


                string column3 = Path.GetFileName((n + lines * 2) < files.Count ? files[n + lines * 2] : "");

                if (column3.Length > maxStringWidth) {
                    column3 = column3.Substring(0, maxStringWidth);
                }
                column3 = column3.PadRight(maxStringWidth);        // Pad out string to maximum length

                if ((n + lines * 2) < folderCount) {
                    column3 = "\x80" + column3 + "\x81";
                }


                // The last column isn't padded, since nothing follows it on the row.
                string column4 = Path.GetFileName((n + lines * 3) < files.Count ? files[n + lines * 3] : "");

                if (column4.Length > maxStringWidth) {
                    column4 = column4.Substring(0, maxStringWidth);
                }

                if ((n + lines * 3) < folderCount) {
                    column4 = "\x80" + column4 + "\x81";
                }


                string row = column1 + column2 + column3 + column4;

                // Append line to output
                textToOutput.Add(row);
            }
        }

        lineCount = 0;
        syntaxHighlight = false;
    }

    void basicHome() {
        GetNextToken();
        Match(Token.EOL);

        // HOME loads and runs Home.bas from the BASIC folder, and reports it not found when it is
        // not there.
        if (File.Exists(Program.LiquidBasicPath + "Home.bas")) {
            load(Program.LiquidBasicPath + "Home.bas", false, true);
            run();
        }
        else {
            throw new BasicException(BasicError.FileNotFound, "Home.bas");
        }
    }

    void basicLoad() {
        GetNextToken();
        // LOAD accepts only a literal string token as the file name, not a string expression.
        if (currToken != Token.Value) {
            throw new BasicException(BasicError.ValidFilenameExpected);
        }

        Value filename = scanner.Value;
        if (filename.Type != ValueType.String) {
            throw new BasicException(BasicError.ValidFilenameExpected);
        }

        // parseFileSpec produces the path to use, with ".bas" as the default extension. On false
        // the command stops here.
        if (!parseFileSpec(filename.String, out var pathName, ".bas")) {
            return;
        }

        GetNextToken();
        Match(Token.EOL);

        // After loading, constants, variables and stack frames are reset so the new program starts
        // from an empty state.
        load(pathName, true, true);

        initConstants();
        clearVariables();
        stackFrames.Clear();
    }

    void basicSave() {
        GetNextToken();
        if (currToken != Token.Value) {
            throw new BasicException(BasicError.ValidFilenameExpected);
        }

        Value filename = scanner.Value;
        if (filename.Type != ValueType.String) {
            throw new BasicException(BasicError.ValidFilenameExpected);
        }

        if (!parseFileSpec(filename.String, out var pathName, ".bas")) {
            return;
        }

        GetNextToken();
        Match(Token.EOL);

        save(pathName, true);
    }
    void basicAuto() {
        // The increment is reset to the default first, so a bare AUTO restores 10 even after AUTO
        // 5.
        autoIncrement = 10;

        GetNextToken();
        if (currToken == Token.Value) {
            FatToken ft = scanner.GetFatToken();

            // The AUTO increment must be a whole number. The default is 10.
            if (ft.Value.Type != ValueType.Real || !ft.IsInt) {
                throw new BasicException(BasicError.ValidLineIncrementExpected);
            }

            // AUTO 5 sets the increment to 5, while AUTO 2.5 fails the check above.
            autoIncrement = (int)ft.Value.Real;

            GetNextToken();
        }
    }
    void basicDelete() {
        GetNextToken();

        if (!parseLineRange(out int low, out int high)) {
            return;
        }

        if (program.Count == 0) {
            return;
        }

        SortedList<int, string> kept = new SortedList<int, string>();

        foreach (var line in program) {
            int number = line.Key;
            string text = line.Value;

            // Keep lines outside the range to delete
            if (number < low || number > high) {
                kept[number] = text;
            }
        }

        program = kept;
    }
    void basicRenumber() {
        // Both values default to 10. A start is read only when a number follows RENUMBER, and an
        // increment only after a comma after that number, so RENUMBER 100 numbers from 100 in
        // steps of 10.
        int increment = 10;
        int start = 10;

        GetNextToken();
        if (currToken == Token.Value) {
            if (!parseLineNumber(out int value)) {
                return;
            }

            start = value;

            // parseLineNumber leaves currToken on the token after the number, and that token is
            // tested for the comma.
            if (currToken == Token.Comma) {
                GetNextToken();
                if (!parseLineNumber(out value)) {
                    return;
                }

                increment = value;
            }
        }

        renumber(start, increment);
    }

    void basicEdit() {
        GetNextToken();

        if (currToken == Token.Value) {
            Value filename = scanner.Value;
            if (filename.Type != ValueType.String) {
                throw new BasicException(BasicError.ValidFilenameExpected);
            }

            if (!parseFileSpec(filename.String, out var pathName, ".bas")) {
                return;
            }

            GetNextToken();
            Match(Token.EOL);

            // A file that doesn't exist yet is created empty and the program in memory is cleared,
            // so the editor opens on a blank program tied to the new path.
            if (!File.Exists(pathName)) {
                var fs = File.Create(pathName);

                fs.Close();

                program.Clear();
            }
            else {
                load(pathName, true, true);
            }

            editorProgramPath = pathName;
        }
        else {
            // With no file name the editor works on the program already in memory, and
            // editorProgramPath keeps its previous value.
            Match(Token.EOL);
        }

        var code = sandbox.ObjectFactory.NewBasicCode(true, thisId);

        var lines = new List<string>();

        // Only the text of each line is handed to the editor; the line numbers are not included.
        foreach (var line in program) {
            string text = line.Value;

            lines.Add(text);
        }

        code.SetLines(lines.ToArray());

        basicView.RunEditor(code);

        // The code object comes from the sandbox factory and is returned to its pool once
        // RunEditor returns.
        sandbox.ObjectPool.Free(code);
        code = null;

        GetNextToken();
    }
    void basicSlow() {
        GetNextToken();
        Match(Token.EOL);

        fastMode = false;
    }
    void basicFast() {
        GetNextToken();
        Match(Token.EOL);

        fastMode = true;
    }

    void basicReset() {
        GetNextToken();
        Match(Token.EOL);

        softReset();
    }
    void basicHard() {
        GetNextToken();
        // HARD must be followed by RESET and then the end of the line.
        Match(Token.Reset);
        GetNextToken();
        Match(Token.EOL);

        hardReset();
    }

    void basicQuit() {
        GetNextToken();
        Match(Token.EOL);

        process.PCB.State = ProcessState.Running;
        Close();
    }

    // PROGRAM STATE
    void basicAssert() {
        // ASSERT fails only when the expression equals zero; any nonzero value passes.
        Value value = ExprReal();
        if (value.BinaryOperator(Value.Zero, Token.Equal).Real == 1) {
            throw new BasicException(BasicError.AssertionFailed);
        }
    }
    void basicBreakpoint() {

        // showDebugger keeps later breakpoints from opening the debugger view again, and every
        // breakpoint pauses debugging.
        if (showDebugger == false) {
            basicView.ShowDebugger();
            showDebugger = true;
        }

        basicView.PauseDebugging();
    }
    void basicTrace() {
        // TRACE must be followed by ON or OFF; anything else fails the Match.
        if (currToken == Token.On) {
            isTracing = true;
        }
        else {
            Match(Token.Off);

            isTracing = false;
        }

        GetNextToken();
    }

    // VARIABLE ASSIGNMENT
    void basicClr() {

        // CLR CONST re-initialises only the constants, and a plain CLR clears only the variables.
        if (currToken == Token.Const) {
            initConstants();
            GetNextToken();
        }
        else {
            clearVariables();
        }
    }
    void basicConst() {
        // Parses a comma-separated list of name = value pairs. Each value must be a single literal
        // token, not an expression.
        while (true) {
            Match(Token.Identifier);

            string identifier = scanner.Identifier.ToLower();

            GetNextToken();
            Match(Token.Equal);

            GetNextToken();
            Match(Token.Value);

            Value value = scanner.Value;

            // A name ending in $ must hold a string, and any other name must hold a non-string.
            // CONST A$ = 5 and CONST N = "x" both raise TypeMismatch.
            var lastChar = identifier[identifier.Length - 1];
            if ((lastChar != '$' && value.Type == ValueType.String) ||
                (lastChar == '$' && value.Type != ValueType.String)) {
                throw new BasicException(BasicError.TypeMismatch);
            }

            // The name may not already be in use, and may not be a function name known to the
            // parser.
            if (IsIdentifierInUse(identifier) || parser.Functions.ContainsKey(identifier)) {
                throw new BasicException(BasicError.DuplicateIdentifier);
            }

            constants[identifier] = value;

            GetNextToken();
            if (currToken != Token.Comma) {
                break;
            }
            GetNextToken();
        }
    }
    void basicLet() {

        // The handler is entered either on the identifier or, when the identifier was already
        // consumed, on '=' or '('. In both cases scanner.Identifier still holds the target name.
        if (currToken != Token.Equal && currToken != Token.OpenParen) {
            Match(Token.Identifier);

            GetNextToken();
        }

        string identifier = scanner.Identifier.ToLower();

        if (currToken != Token.OpenParen) { // Not an array
            Match(Token.Equal);

            GetNextToken();

            Value value = Expr();

            SetVariable(identifier, value);
        }
        else { // It is an array
            // Up to three indices are read and truncated to int, so A(2.7) = 1 writes index 2;
            // unused dimensions stay null. The indices are evaluated before the right-hand side.
            int? x = null;
            int? y = null;
            int? z = null;

            GetNextToken();

            Value value = ExprReal();
            x = (int)value.Real;
            if (currToken == Token.Comma) {
                GetNextToken();
                value = ExprReal();
                y = (int)value.Real;

                if (currToken == Token.Comma) {
                    GetNextToken();
                    value = ExprReal();
                    z = (int)value.Real;
                }
            }

            Match(Token.CloseParen);

            GetNextToken();
            Match(Token.Equal);

            GetNextToken();
            value = Expr();

            SetArray(identifier, value, x, y, z);
        }
    }
    void basicDim() {
        int? xMax = null;
        int? yMax = null;
        int? zMax = null;

        while (true) {
            // yMax and zMax are reset for each array in the list, so DIM A(10,10), B(5) gives B a
            // single dimension.
            yMax = null;
            zMax = null;

            Match(Token.Identifier);

            string identifier = scanner.Identifier.ToLower();

            GetNextToken();
            Match(Token.OpenParen);

            GetNextToken();

            // Bounds are evaluated as reals and truncated to int.
            xMax = (int)ExprReal().Real;
            if (currToken == Token.Comma) {
                GetNextToken();
                yMax = (int)ExprReal().Real;

                if (currToken == Token.Comma) {
                    GetNextToken();
                    zMax = (int)ExprReal().Real;
                }
            }

            Match(Token.CloseParen);

            DimArray(identifier, xMax, yMax, zMax);

            GetNextToken();
            if (currToken != Token.Comma) {
                break;
            }
            GetNextToken();

        }
    }
    void basicReDim() {
        int? xMax = null;
        int? yMax = null;
        int? zMax = null;

        bool preserve = false;
        // PRESERVE, when present, applies to every array in the list.
        if (currToken == Token.Preserve) {
            preserve = true;

            GetNextToken();
        }

        while (true) {
            yMax = null;
            zMax = null;

            Match(Token.Identifier);

            string identifier = scanner.Identifier.ToLower();

            GetNextToken();
            Match(Token.OpenParen);

            GetNextToken();

            xMax = (int)ExprReal().Real;
            if (currToken == Token.Comma) {
                GetNextToken();
                yMax = (int)ExprReal().Real;

                if (currToken == Token.Comma) {
                    GetNextToken();
                    zMax = (int)ExprReal().Real;
                }
            }

            Match(Token.CloseParen);

            ReDimArray(identifier, xMax, yMax, zMax, preserve);

            GetNextToken();
            if (currToken != Token.Comma) {
                break;
            }
            GetNextToken();

        }
    }
    void BasicUnDim() {
        while (true) {

            // UNDIM takes names with empty parentheses, e.g. UNDIM A(), B().
            Match(Token.Identifier);

            string identifier = scanner.Identifier.ToLower();

            GetNextToken();
            Match(Token.OpenParen);

            GetNextToken();
            Match(Token.CloseParen);

            UnDimArray(identifier);

            GetNextToken();
            if (currToken != Token.Comma) {
                break;
            }
            GetNextToken();
        }
    }

    // CONTROL FLOW
    void basicGoto() {
        // The label must exist and lie in the same namespace as the current position, otherwise
        // BadGoto is raised. Setting currToken to EOL ends the current statement, so execution
        // continues from the label.
        Match(Token.Identifier);

        string label = scanner.Identifier.ToLower();
        var labels = scanner.Labels;

        if (!labels.ContainsKey(label)) {
            throw new BasicException(BasicError.CannotFindLabel);
        }

        int index = labels[label];

        var currentNamespace = scanner.GetNamespace();
        var targetNamespace = scanner.FatTokens[index].Namespace;
        if (currentNamespace != targetNamespace) {
            throw new BasicException(BasicError.BadGoto);
        }

        scanner.Goto(index);
        currToken = Token.EOL;
    }
    void basicGosub() {
        // GOSUB applies the same label and namespace checks as GOTO. scanner.Gosub uses the
        // scanner's own gosub stack, which RETURN checks and unwinds.
        Match(Token.Identifier);

        string label = scanner.Identifier.ToLower();
        var labels = scanner.Labels;
        if (!labels.ContainsKey(label)) {
            throw new BasicException(BasicError.CannotFindLabel);
        }

        int index = labels[label];

        var currentNamespace = scanner.GetNamespace();
        var targetNamespace = scanner.FatTokens[index].Namespace;
        if (currentNamespace != targetNamespace) {
            throw new BasicException(BasicError.BadGoto);
        }

        scanner.Gosub(index);
        currToken = Token.EOL;
    }
    void basicReturn() {
        // RETURN takes no operand, and the scanner's gosub stack must not be empty.
        if (!IsEOL()) {
            throw new BasicException(BasicError.EndOfLineExpected);
        }

        if (scanner.IsGosubStackEmpty) {
            throw new BasicException(BasicError.ReturnWithoutGosub);
        }

        scanner.Return();
    }
    void basicOn() {
        // ON n GOTO/GOSUB picks the nth label, counting from 1. A negative n raises
        // IllegalQuantity. An n of 0, or one past the end of the list, matches nothing: every
        // label is read and execution carries on after the statement.
        Value result = ExprReal();

        int index = (int)result.Real;
        if (index < 0) {
            throw new BasicException(BasicError.IllegalQuantity);
        }

        Token op = Token.Goto;

        if (currToken == Token.Gosub) {
            op = Token.Gosub;
        }
        else {
            Match(Token.Goto);
        }

        // Worked case: ON 2 GOTO a, b, c reads a and its comma, then jumps to b with number = 2,
        // leaving c unread.
        int number = 1;
        while (true) {
            GetNextToken();

            if (index == number) {
                Match(Token.Identifier);

                string label = scanner.Identifier.ToLower();
                var labels = scanner.Labels;
                if (!labels.ContainsKey(label)) {
                    throw new BasicException(BasicError.CannotFindLabel);
                }

                int targetIndex = labels[label];

                var currentNamespace = scanner.GetNamespace();
                var targetNamespace = scanner.FatTokens[targetIndex].Namespace;
                if (currentNamespace != targetNamespace) {
                    throw new BasicException(BasicError.BadGoto);
                }

                if (op == Token.Goto) {
                    scanner.Goto(targetIndex);
                    currToken = Token.EOL;
                }
                else {
                    // For GOSUB the rest of the line is consumed first, so the scanner stands at
                    // the end of the ON line when Gosub is called.
                    ReadUntilEOL();

                    scanner.Gosub(targetIndex);
                }

                break;
            }

            Match(Token.Identifier);

            GetNextToken();

            if (IsEOL()) {
                break;
            }

            Match(Token.Comma);

            ++number;
        }
    }
    bool basicIf() {
        // Each pass of the loop evaluates one condition of an ELSE IF chain; test is true for a
        // nonzero value.
        while (true) {
            Value value = ExprReal();

            bool test = (value.BinaryOperator(Value.Zero, Token.Equal).Real == 0.0);

            Match(Token.Then);
            GetNextToken();
            // Single-line form, where something follows THEN on the same line. It returns true to
            // tell the caller to execute that text; when the condition is false, the text is
            // skipped to the end of the line and false is returned.
            if (currToken != Token.EOL) {
                if (test) {
                    return true;
                }
                ReadUntil(Token.EOL);

                return false;
            }

            // Block form: a true condition falls through to break and the body runs. A false one
            // jumps to jumpMarker and reads what is there: ELSE, END IF, or anything else, which
            // raises BadGoto.
            if (!test) {
                scanner.Goto(jumpMarker);
                GetNextToken();

                // At ELSE, jumpMarker moves to that branch's own jump target. ELSE IF loops back
                // to test the next condition, while a plain ELSE breaks out and its body runs.
                if (currToken == Token.Else) {
                    jumpMarker = scanner.GetLastJump();

                    GetNextToken();
                    if (currToken == Token.If) {
                        GetNextToken();
                        continue;
                    }
                }
                else if (currToken == Token.End) {
                    GetNextToken();

                    Match(Token.If);
                    GetNextToken();

                    // The block form always returns false; only the single-line form returns true.
                    return false;
                }
                else {
                    throw new BasicException(BasicError.BadGoto);
                }
            }

            break;

        }

        return false;
    }
    void basicElse() {
        // Reached when a taken branch runs into ELSE. Each remaining ELSE branch is skipped by
        // following its jump target until END is reached, and then END IF is consumed.
        scanner.Goto(jumpMarker);

        GetNextToken();
        while (currToken != Token.End) {
            Match(Token.Else);

            int marker = scanner.GetLastJump();

            scanner.Goto(marker);

            GetNextToken();
        }

        GetNextToken();
        Match(Token.If);

        GetNextToken();
    }

    // SELECT...CASE FLOW
    void basicSelect() {
        Match(Token.Case);
        GetNextToken();

        // The SELECT value is evaluated once. Each CASE value must have the same type and is
        // compared for equality; SELECT CASE 3 with CASE 1 and CASE 3 runs the second body.
        Value valueToEval = Expr();

        if (!IsEOL()) {
            throw new BasicException(BasicError.EndOfLineExpected);
        }

        // A REM line before the first CASE leaves an EOL of its own, which is skipped.
        do {
            GetNextToken();
        } while (currToken == Token.EOL);
        Match(Token.Case);
        GetNextToken();

        while (true) {
            // CASE ELSE matches unconditionally, and its body runs.
            if (currToken == Token.Else) {      // Case Else?
                GetNextToken();
                return;
            }

            Value match = Expr();

            if (valueToEval.Type != match.Type) {
                throw new BasicException(BasicError.TypeMismatch);
            }

            if (valueToEval.BinaryOperator(match, Token.Equal).Real != 0.0) {
                return;
            }

            // On no match, execution jumps to jumpMarker. If another CASE is there, its jump
            // target becomes jumpMarker and the loop tests it. Otherwise the block must close with
            // END SELECT, or BadGoto is raised.
            scanner.Goto(jumpMarker);

            GetNextToken();
            if (currToken != Token.Case) {
                break;
            }

            jumpMarker = scanner.GetLastJump();

            GetNextToken();
        }

        if (currToken == Token.End) {
            GetNextToken();

            Match(Token.Select);
            GetNextToken();
        }
        else {
            throw new BasicException(BasicError.BadGoto);
        }
    }
    void basicCase() {
        // Reached when a matched case body runs into the next CASE. It follows the chain of CASE
        // jump targets to END and consumes END SELECT, so only one case body runs.
        scanner.Goto(jumpMarker);

        GetNextToken();
        while (currToken != Token.End) {
            Match(Token.Case);

            int marker = scanner.GetLastJump();

            scanner.Goto(marker);

            GetNextToken();
        }

        GetNextToken();
        Match(Token.Select);

        GetNextToken();
    }

    // LOOPS
    void basicWhile() {
        // A zero condition jumps to jumpEndMarker, skipping the loop body; a nonzero one falls
        // through into the body.
        Value value = ExprReal();

        if (value.BinaryOperator(Value.Zero, Token.Equal).Real != 0.0) {
            scanner.Goto(jumpEndMarker);
            currToken = Token.EOL;
        }
    }
    void basicWend() {
        if (!IsEOL()) {
            throw new BasicException(BasicError.EndOfLineExpected);
        }

        // WEND always jumps back to jumpMarker; the decision to exit is made by WHILE.
        scanner.Goto(jumpMarker);
        currToken = Token.EOL;
    }
    void basicDo() {
        // DO WHILE skips the body when the condition is zero, and DO UNTIL when it is nonzero; a
        // bare DO never skips. Skipping jumps to jumpEndMarker.
        bool skipBody = false;

        if (currToken == Token.While) {
            GetNextToken();
            Value condition = ExprReal();
            Value isZero = condition.BinaryOperator(Value.Zero, Token.Equal);

            skipBody = (isZero.Real != 0.0);
        }
        else if (currToken == Token.Until) {
            GetNextToken();
            Value condition = ExprReal();
            Value isZero = condition.BinaryOperator(Value.Zero, Token.Equal);

            skipBody = (isZero.Real == 0.0);
        }

        if (!IsEOL()) {
            throw new BasicException(BasicError.EndOfLineExpected);
        }

        if (skipBody) {
            scanner.Goto(jumpEndMarker);
            currToken = Token.EOL;
        }
    }
    void basicLoop() {
        // LOOP WHILE repeats on a nonzero condition and LOOP UNTIL on zero, while a bare LOOP
        // always jumps back to jumpMarker.
        bool repeat = true;

        if (currToken == Token.While) {
            GetNextToken();
            Value condition = ExprReal();
            Value isZero = condition.BinaryOperator(Value.Zero, Token.Equal);

            repeat = (isZero.Real == 0.0);
        }
        else if (currToken == Token.Until) {
            GetNextToken();
            Value condition = ExprReal();
            Value isZero = condition.BinaryOperator(Value.Zero, Token.Equal);

            repeat = (isZero.Real != 0.0);
        }

        if (!IsEOL()) {
            throw new BasicException(BasicError.EndOfLineExpected);
        }

        if (repeat) {
            scanner.Goto(jumpMarker);
            currToken = Token.EOL;
        }
    }
    void basicFor() {
        // The top of forLoops tells a first entry from a re-entry. NEXT jumps back to this FOR
        // line, and when the innermost loop already uses this variable, the assignment is skipped
        // and only the limit test runs.
        ForInfo forInfo = forLoops.Count > 0 ? forLoops.Peek() : new ForInfo();

        Match(Token.Identifier);
        string identifier = scanner.Identifier.ToLower();
        if (forInfo.Identifier == identifier) {
            ReadUntilEOL();
        }
        else {
            // First entry: the handler assigns the start value, records the limit and step, and
            // saves lineMarker as the position NEXT returns to.
            forInfo = new ForInfo { Identifier = identifier, Marker = lineMarker };

            GetNextToken();
            Match(Token.Equal);

            GetNextToken();
            Value value = ExprReal();

            SetVariable(identifier, value);                     // set for loop variable: for i = 1 ...

            Match(Token.To);
            GetNextToken();
            value = ExprReal();
            forInfo.Limit = value;

            if (currToken == Token.Step) {
                GetNextToken();
                value = ExprReal();
                forInfo.Step = value;
                // Direction is true for a negative STEP, which switches the exit test from
                // greater-than to less-than. Without STEP the step is One and Direction keeps its
                // initial value.
                forInfo.Direction = (value.Real < 0.0);
            }
            else {
                forInfo.Step = Value.One;
            }

            forLoops.Push(forInfo);
        }

        Value counter = variables[identifier].Value;
        Value limit = forInfo.Limit;

        // The loop exits once the counter has passed the limit. FOR I = 1 TO 3 runs with I = 1, 2
        // and 3, and leaves when NEXT makes I 4, since 4 > 3. With STEP -1 from 3 TO 1 it leaves
        // at 0 < 1. A start value already past the limit skips the body entirely.
        Token test = (forInfo.Direction == false) ? Token.Greater : Token.Less;

        if (counter.BinaryOperator(limit, test).Real == 1.0) {
            // Tokens are skipped until an identifier directly after NEXT names this loop's
            // variable. The loop is then popped and that identifier passed over, so the NEXT
            // statement itself never executes.
            do {
                test = GetNextToken();
            } while (test != Token.Identifier || (prevToken != Token.Next || scanner.Identifier.ToLower() != identifier));

            forLoops.Pop();

            GetNextToken();
        }
    }

    void basicNext() {
        // The innermost loop must use the variable named here, or NextWithoutFor is raised. The
        // entry is only peeked and stays on the stack until basicFor sees the limit passed.
        ForInfo forInfo = forLoops.Peek();

        Match(Token.Identifier);
        string identifier = scanner.Identifier.ToLower();

        if (forInfo.Identifier != identifier) {
            throw new BasicException(BasicError.NextWithoutFor);
        }

        GetNextToken();

        if (!IsEOL()) {
            throw new BasicException(BasicError.EndOfLineExpected);
        }

        Variable variable = variables[identifier];
        // The step is added and the variable written back before the jump, so I = 2 with step 1
        // becomes 3.
        variable.Value = variable.Value.BinaryOperator(forInfo.Step, Token.Add);
        variables[identifier] = variable;

        int marker = forInfo.Marker;

        // Execution jumps to the FOR line's marker with currToken set to EOL, so the FOR statement
        // runs again and performs the limit test.
        scanner.Goto(marker);
        currToken = Token.EOL;
    }
    #endregion
}
