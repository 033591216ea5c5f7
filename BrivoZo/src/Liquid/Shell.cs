/*
 * Runs an interactive command shell inside a window, advanced one step per scheduler tick by Next,
 * which dispatches on the State field. A prompt cycle goes from GetCommands to InputLine to
 * ParseInput. ParseInput either runs a built-in and returns to GetCommands, queues jobs on a
 * background CompilerThread that RunCompiler polls, or loads a pipeline of programs in exec whose
 * last output PrintOutput drains. The processes, pipes and childProcess fields carry the running
 * pipeline between ticks. The ctrlC flag, raised by the key handler, is polled by the output and
 * compiler loops to break them. All text goes through shellView; the code sets Ink before coloured
 * writes and puts it back to TEXT_COLOR afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BrivoZo.Liquid {
	public class Shell : AppletKit {
		//-----------------------------------------------------------------------
		public const int WIDTH = 640;
		public const int HEIGHT = 608;
		/// <summary>
		/// Handed to NewShellBuffer as its capacity in initView.
		/// </summary>
		public const int CAPACITY = 5000;
		//-----------------------------------------------------------------------
		public uint Ink { get { return shellView.Ink; } set { shellView.Ink = value; } }
		public int CursorX { get { return shellView.CursorX; } }
		public string InputBuffer { get { return shellView.InputBuffer; } }
		//-----------------------------------------------------------------------
		public uint TEXT_COLOR = 0xFFFFFFFF;
		//-----------------------------------------------------------------------
		protected bool ctrlC;
		protected ShellBuffer shellBuffer;
		protected ShellView shellView;
		protected State state;
		/// <summary>
		/// parseInput sets this true before each command, and load clears it when a loaded program
		/// is not of LiquidClass.Process. While it is false, exec refuses to pipe and printOutput
		/// neither drains nor frees the programs.
		/// </summary>
		protected bool processChain;
		/// <summary>
		/// While exec builds the chain this is the upstream end of the pipe being made; once exec
		/// finishes it is the last program of the chain, whose standard output printOutput drains.
		/// </summary>
		protected Process childProcess;
		protected Process nextChildProcess;
		/// <summary>
		/// Every program loaded by the current exec, in pipeline order; pipes holds the Pipe
		/// objects joining neighbours, one fewer than the programs when the chain is complete.
		/// </summary>
		protected List<Process> processes;
		protected List<Pipe> pipes;
		//-----------------------------------------------------------------------
		protected BrivoZo.Exec.CompilerThread compiler;
		//-----------------------------------------------------------------------
		private int keyValueWidth = 40;
		private uint topicColor = 0xFF00FF00;
		private uint keyColor = 0xFFFFFFFF;
		private uint valueColor = 0xFFFFFFFF;
		//-----------------------------------------------------------------------
		public enum State {
			None = 0,
			GetCommands = 1,
			InputLine = 2,
			ParseInput = 3,
			PrintOutput = 4,
			PreExit = 5,
			Exit = 6,
			RunCompiler = 7,
		}
		//-----------------------------------------------------------------------
		public Shell(BrivoZo.Exec.Sandbox sandbox, int id) : base(sandbox, id) { }
		//-----------------------------------------------------------------------
		public override string Inspect() {
			return string.Format("Shell {0}", thisId);
		}
		/// <summary>
		/// Order matters: base.Constructor runs first, then init creates the lists and the
		/// compiler, then boot writes the banner through shellView and sets the first state, so
		/// shellView must already exist when boot runs.
		/// </summary>
		public void Constructor(string arguments) {
			base.Constructor(arguments);
			init();
			boot();
		}
		/// <summary>
		/// The name set here also forms the window title in initWindow.
		/// </summary>
		protected override void setLiquidClass() {
			name = "Shell";
		}
		//-----------------------------------------------------------------------
		private void init() {
			processChain = false;
			childProcess = null;
			nextChildProcess = null;
			processes = new List<Process>();
			pipes = new List<Pipe>();
			compiler = new BrivoZo.Exec.CompilerThread();
		}
		protected override void initView() {
			shellBuffer = sandbox.ObjectFactory.NewShellBuffer(CAPACITY, thisId);

			// The view is sized as an 80 by 30 character grid: cell width is the space glyph's
			// advance, and cell height is ascender plus descender. A space width of 9 and a height
			// of 18, for example, give a 720 by 540 view.
			Font font = sandbox.GetResourceFont("Code", 15, FontFamily.Style.Regular);
			int cellWidth = font.Width[32]; // 32 = ' '
			int cellHeight = font.Ascender + font.Descender;
			int w = cellWidth * 80;
			int h = cellHeight * 30;
			shellView = sandbox.ObjectFactory.NewShellView(w, h, shellBuffer, thisId);
			view = sandbox.ObjectPool.Copy(shellView) as View;
		}
		/// <summary>
		/// Opens a resizable window around shellView with a 256 by 256 minimum, subscribes to its
		/// windowStateChanged events and gives the focus to the shell view.
		/// </summary>
		protected override void initWindow() {
			WindowKitBitFlag flags;
			flags = WindowKitBitFlag.Default;
			WindowBitFlag styles;
			styles =
				WindowBitFlag.ThreeD
				| WindowBitFlag.Caption
				| WindowBitFlag.MinMax
				| WindowBitFlag.Resizable
				| WindowBitFlag.UnlimitedX
				| WindowBitFlag.UnlimitedY;

			// The title is the class name followed by the instance id, e.g. "Shell 7".
			window = sandbox.ObjectFactory.NewWindow(name + string.Format(" {0}", thisId), shellView, flags, styles, thisId);
			window.SetMinSize(256, 256);
			open();
			SubscribeEvent(window, "windowStateChanged");
			sandbox.Focus = shellView;
		}
		/// <summary>
		/// A closed window overrides the current state and jumps to Exit, so that tick finishes the
		/// shell whatever it was doing. Otherwise focus is pushed back to shellView whenever
		/// hasFocus reports true. base.Next runs after every state step.
		/// </summary>
		public override void Next() {
			if(window.IsClosed) {
				state = State.Exit;
			} else if(hasFocus()) {
				sandbox.Focus = shellView;
			}
			switch(state) {
				case State.GetCommands: getCommands(); break;
				case State.InputLine: inputLine(); break;
				case State.ParseInput: parseInput(); break;
				case State.PrintOutput: printOutput(); break;
				case State.PreExit:
					// PreExit only asks the window to close; IsClosing stops the request
					// repeating. The shell stays in PreExit until a later tick sees IsClosed and
					// switches to Exit.
					if(!window.IsClosing) {
						window.Close(0);
					}
					break;
				case State.Exit:
					// Leaves 0 in the first stack slot and advances PCB.SP before marking the
					// process Finished.
					stack[0] = 0;
					PCB.SP++;
					SetState(ProcessState.Finished);
					break;
				case State.RunCompiler:
					shellView.ShowCursor = false;
					runCompiler();
					break;
			}
			base.Next();
		}
		/// <summary>
		/// Empty: nothing blocks here, and every wait is done by staying in a state and re-polling
		/// on the next Next call.
		/// </summary>
		public override void Wait() {
		}
		//-----------------------------------------------------------------------
		public void Content(uint tileColor, string text) {
			shellView.Content(tileColor, text);
		}
		public void Content(Image image, string text) {
			shellView.Content(image, text);
		}
		public void Details(uint tileColor, string text, string extraText) {
			shellView.Details(tileColor, text, extraText);
		}
		public void Details(Image image, string text, string extraText) {
			shellView.Details(image, text, extraText);
		}
		public void Header(uint backgroundColor, string text) {
			shellView.Header(backgroundColor, text);
		}
		public void Header(Font font, string text) {
			shellView.Header(font, text);
		}
		public void Highlight(uint color) {
			shellView.Highlight(color);
		}
		public bool InputLine() {
			// inputLine treats a false result as the end of typing.
			return shellView.InputLine();
		}
		public bool InputNumber() {
			return shellView.InputNumber();
		}
		public void Insert(Text text) {
			shellView.Insert(text);
		}
		public void Insert(Image image) {
			shellView.Insert(image);
		}
		public void Insert(Image image, int size) {
			shellView.Insert(image, size);
		}
		public void Insert(ShellOutput shellOutput) {
			shellView.Insert(shellOutput);
		}
		public void LineBreak() {
			shellView.LineBreak();
		}
		public void PlasmaLineBreak() {
			shellView.PlasmaLineBreak();
		}
		public void Write(char ch) {
			shellView.Write(ch);
		}
		public void Write(string text) {
			shellView.Write(text);
		}
		public void WriteLine() {
			shellView.WriteLine();
		}
		public void WriteLine(string text) {
			shellView.WriteLine(text);
		}
		//-----------------------------------------------------------------------
		private void boot() {
			Font title = sandbox.GetResourceFont("Twenties");

			Ink = 0xFF00FFFF;
			Header(title, " Liquid Shell");

			Ink = TEXT_COLOR;
			WriteLine("Copyright 2023 by Jordan Vale");
			WriteLine("All Rights Reserved Worldwide");
			WriteLine();
			WriteLine(string.Format("Build    : {0}", 21737));
			Write(string.Format("Version  : {0:F2}", 3.0));
			Ink = 0xFF0000FF;
			WriteLine(" BETA");
			Ink = TEXT_COLOR;
			WriteLine("Released : July 31, 2023");

			PlasmaLineBreak();
			Write("Enter ");
			Ink = 0xFF00FFFF;
			Write("HELP");
			Ink = TEXT_COLOR;
			WriteLine(" for help.");
			WriteLine();
			WriteLine("Ready.");
			state = State.GetCommands;
		}
		/// <summary>
		/// Forgets the pipeline without freeing anything. printOutput calls it alone when
		/// processChain is false; otherwise freeProcesses runs first.
		/// </summary>
		private void clearProcesses() {
			processes.Clear();
			childProcess = null;
			nextChildProcess = null;
		}
		/// <summary>
		/// Returns each pipeline program to the object pool but leaves the list filled;
		/// clearProcesses empties it afterwards.
		/// </summary>
		private void freeProcesses() {
			foreach(Process process in processes) {
				sandbox.ObjectPool.Free(process);
			}
		}
		/// <summary>
		/// Arms a fresh prompt with its highlight and input ink, then moves to InputLine, where
		/// later ticks poll the same call until typing ends.
		/// </summary>
		private void getCommands() {
			Ink = 0xFF00FFFF;
			Highlight(0xF5202020);
			InputLine();
			state = State.InputLine;
		}
		private void inputLine() {
			bool stillTyping = InputLine();
			if(!stillTyping) {
				Ink = TEXT_COLOR;
				state = State.ParseInput;
			}
		}
		/// <summary>
		/// Matching is done on the trimmed input, ignoring case. Whole-line built-ins are tried
		/// first, then a command word split at the first space, and anything left goes to exec as a
		/// program pipeline. Every built-in except quit, basic and compile returns straight to
		/// GetCommands; an empty line simply re-arms the prompt.
		/// </summary>
		private void parseInput() {
			ctrlC = false;
			processChain = true;
			string input = shellView.InputBuffer.Trim();
			if(input == "") {
				state = State.GetCommands;
				return;
			}
			switch(input.ToLower()) {
				case "help":
					help();
					state = State.GetCommands;
					return;
				case "history":
					history();
					state = State.GetCommands;
					return;
				case "version":
					version();
					state = State.GetCommands;
					return;
				case "quit":
					state = State.PreExit;
					return;
				case "cd":
					cd();
					state = State.GetCommands;
					return;
				case "cd..":
					cd("..");
					state = State.GetCommands;
					return;
				case "dir":
				case "$":
					dir();
					state = State.GetCommands;
					return;
				case "commands":
					commands();
					state = State.GetCommands;
					return;
				case "clean":
					clean();
					state = State.GetCommands;
					return;
				case "deploy":
					deploy();
					state = State.GetCommands;
					return;
				case "credits":
					credits();
					state = State.GetCommands;
					return;
				case "envinfo":
					envInfo();
					state = State.GetCommands;
					return;
				case "pm":
					sandbox.Root.OpenProcessManager();
					state = State.GetCommands;
					return;
				case "shell":
					sandbox.Root.OpenShell("");
					state = State.GetCommands;
					return;
				case "basic":
					// The prompt is armed (taking the keyboard) before the interpreter opens, so
					// the interpreter keeps the keyboard
					getCommands();
					sandbox.Root.OpenBasicInterpreter("");
					return;
				case "whoami":
					whoAmI();
					state = State.GetCommands;
					return;
			}
			// now look for commands with parameters
			int i = input.IndexOf(' ');
			// A parameter command typed alone, such as kill, has no space and so falls through to
			// exec as a program name.
			if(i != -1) {
				string command = input.Substring(0, i);
				string parameters = input.Substring(i + 1).TrimStart();
				int n = parameters.Length;
				// One pair of surrounding quotes is stripped: cd "My Dir" gives command cd and
				// parameters My Dir.
				if(n >= 2 && parameters[0] == '"' && parameters[n - 1] == '"') {
					parameters = parameters.Substring(1, n - 2);
				}
				switch(command.ToLower()) {
					case "cd":
						cd(parameters);
						state = State.GetCommands;
						return;
					case "fa":
						fa(parameters);
						state = State.GetCommands;
						return;
					case "compile":
						compile(parameters);
						state = State.RunCompiler;
						return;
					case "dsm":
						dsm(parameters);
						state = State.GetCommands;
						return;
					case "monitor":
						monitor(parameters);
						state = State.GetCommands;
						return;
					case "softkill":
						softKill(parameters);
						state = State.GetCommands;
						return;
					case "kill":
						kill(parameters);
						state = State.GetCommands;
						return;
				}
			}
			//...assumes it's a command with pipes, and may contain parameters
			exec(input);
		}
		private void printTopic(string header) {
			Ink = topicColor;
			WriteLine(header);
		}
		/// <summary>
		/// Pads the key with spaces to keyValueWidth so values line up; a key already that long or
		/// longer is written unchanged and the value follows it directly.
		/// </summary>
		private void printKeyValue(string key, string value) {
			key = key.PadRight(keyValueWidth);
			Ink = keyColor;
			Write(key);
			Ink = valueColor;
			WriteLine(value);
		}
		//...call these before printKeyValue to change the padding or colors
		private void setTopicColor(uint topicColor) {
			this.topicColor = topicColor;
		}
		private void setKeyValueColors(uint keyColor, uint valueColor) {
			this.keyColor = keyColor;
			this.valueColor = valueColor;
		}
		private void setKeyValueWidth(int width) {
			keyValueWidth = width;
		}
		private void help() {
			Header(0xFF0000FF, "HELP");
			setTopicColor(0xFF00FF00);
			setKeyValueColors(0xFF00FFFF, TEXT_COLOR);
			setKeyValueWidth(25);
			printTopic("General");
			printKeyValue("help", "You're reading it now");
			printKeyValue("history", "Print the last 500 commands entered");
			printKeyValue("version", "Print the Liquid version info");
			printKeyValue("quit", "Quit the Shell");
			WriteLine();
			printTopic("File Management");
			printKeyValue("cd", "Print or change the current directory");
			printKeyValue("dir (or $)", "Print the contents of the current directory");
			WriteLine();
			printTopic("File Association Management");
			printKeyValue("fa list", "List all registered File Associations");
			printKeyValue("fa get #", "List details on a File Association");
			printKeyValue("fa set #", "Register a File Association");
			WriteLine();
			printTopic("Process Management");
			printKeyValue("commands", "Print the available commands");
			printKeyValue("<filename>", "Compile Liquid code or run a Liquid executable");
			printKeyValue("compile \"file\"", "Compile Liquid code");
			printKeyValue("compile -r \"file\"", "Recursively compile Liquid code");
			printKeyValue("dsm \"file\"", "Disassemble a Liquid executable");
			printKeyValue("monitor #", "Opens a Process Monitor");
			printKeyValue("softkill #", "Request a Process to end");
			printKeyValue("kill #", "Force a Process to end");
			WriteLine();
			printTopic("Other");
			printKeyValue("credits", "Credits");
			printKeyValue("envinfo", "Print information about the environment");
			printKeyValue("pm", "Open the Process Manager");
			printKeyValue("shell", "Open a new Shell");
			printKeyValue("basic", "Open a new Liquid BASIC interpreter");
			printKeyValue("clean", "Cleans (erases) all executables");
			printKeyValue("deploy", "Deploy latest compiled files to Commands, Tools, and Widgets");
			printKeyValue("whoami", "Print who you are logged in as");
			WriteLine();
		}
		private void history() {
			Header(0xFF0000FF, "HISTORY");
			// Each history entry is split at character 10: its first ten characters are written in
			// the prompt ink and the rest in the text ink.
			for(int i = 0; i < shellView.History.Count; i++) {
				string entry = shellView.History[i];
				Ink = 0xFF00FFFF;
				Write(entry.Substring(0, 10));
				Ink = TEXT_COLOR;
				WriteLine(entry.Substring(10));
			}
		}
		private void version() {
			Header(0xFF0000FF, "VERSION");
			Ink = TEXT_COLOR;
			WriteLine("3");
		}
		private void cd() {
			WriteLine(currentDirectory);
		}
		/// <summary>
		/// "~" maps to HomeDirectory; any other path goes through fileManager.GetFullPath. The
		/// current directory changes only when the resolved path is an existing directory.
		/// </summary>
		private void cd(string path) {
			if(path == "~")
				path = HomeDirectory;

			string newDirectory = fileManager.GetFullPath(path);
			if(!fileManager.IsDirectory(newDirectory)) {
				printError("Directory not found");
				return;
			}
			SetCurrentDirectory(newDirectory);
		}
		private void dir() {
			Header(0xFF0000FF, "DIRECTORY");
			string pattern = "*.*";
			// Directories are listed first in the topic ink, then plain file names with their
			// folders stripped, both from the "*.*" pattern.
			List<string> dirs = process.GetDirectoryList(pattern);
			Ink = 0xFF00FF00;
			foreach(string dir in dirs) {
				WriteLine(dir);
			}

			List<string> files = process.GetFileList(pattern);
			Ink = TEXT_COLOR;
			foreach(string file in files) {
				string fileName = Path.GetFileName(file);
				WriteLine(fileName);
			}
		}
		public void commands() {
			Header(0xFF0000FF, "COMMANDS");
			// Lists the .ldx files directly inside the Commands folder under Program.LiquidPath,
			// each shown without its extension.
			System.IO.DirectoryInfo dir = new System.IO.DirectoryInfo(Program.LiquidPath + "Commands\\");
			foreach(System.IO.FileInfo file in dir.GetFiles("*" + ".ldx")) {
				string name = Path.GetFileNameWithoutExtension(file.Name);
				WriteLine(name);
			}
		}
		public void fa(string parameters) {
			Header(0xFF0000FF, "FILE ASSOCIATIONS");
			// Associations are numbered by their place in the Root's list; "set" takes an extension
			// and a tool and goes first, so it wins over an older one.
			List<FileAssociation> associations = sandbox.Root.GetFileAssociations();
			setKeyValueColors(0xFF00FFFF, TEXT_COLOR);
			setKeyValueWidth(25);
			// list shows each index right-aligned in three columns before the extension, e.g. "  2
			// .txt"; get takes that index; any other word after fa prints only the header.
			if(parameters == "list") {
				for(int i = 0; i < associations.Count; i++)
					printKeyValue(string.Format("{0,3} {1}", i, associations[i].Extension), associations[i].Description ?? "");
			} else if(parameters.StartsWith("get ")) {
				parameters = parameters.Substring(4);
				int i = Util.Int(parameters);
				if(i < 0 || i >= associations.Count) {
					printError("That is not a valid File Association");
					return;
				}
				FileAssociation association = associations[i];
				printKeyValue("Extension", association.Extension);
				printKeyValue("Description", association.Description ?? "");
				printKeyValue("Color", string.Format("{0:X8}", association.Color));
				printKeyValue("Tool", association.Tool);
				printKeyValue("View widget", association.ViewWidget);
				printKeyValue("Editor widget", association.EditorWidget);
			} else if(parameters.StartsWith("set ")) {
				// set needs exactly two words, the first starting with a dot: "fa set .log viewer"
				// gives extension .log and tool viewer.
				string[] words = parameters.Substring(4).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				if(words.Length != 2 || !words[0].StartsWith(".")) {
					printError("Usage: fa set .extension tool");
					return;
				}
				associations.Insert(0, sandbox.ObjectFactory.NewFileAssociation(words[0], words[1], sandbox.Root.ThisId));
				printSuccess("Registered " + words[0]);
			}
		}
		/// <summary>
		/// A leading "-r " switches to a recursive search, and the rest is a file pattern matched
		/// in currentDirectory. Any path containing "_DEV" is skipped. Jobs are queued before
		/// Start, and parseInput then moves to RunCompiler to collect the results.
		/// </summary>
		private void compile(string parameters) {
			SearchOption option = SearchOption.TopDirectoryOnly;
			if(parameters.StartsWith("-r ")) {
				option = SearchOption.AllDirectories;
				parameters = parameters.Substring(3);
			}
			string [] files = Directory.GetFiles(currentDirectory, parameters, option);
			foreach(string file in files) {
				if(!file.Contains("_DEV")) {
					compiler.SubmitJob(file, true);
				}
			}
			compiler.Start();
		}
		/// <summary>
		/// When the named file is missing and has no extension, .ldx and then .ldw are tried, so
		/// "dsm tool" finds tool.ldx before tool.ldw. The disassembler writes Disassembler.txt in
		/// Program.LiquidTempPath, which is read back and reformatted line by line.
		/// </summary>
		private void dsm(string parameters) {
			Header(0xFF0000FF, "DISASSEMBLER");
			string inputFile = fileManager.GetFullPath(parameters);
			string inputPath = Path.GetDirectoryName(inputFile);
			string inputName = Path.GetFileName(inputFile);
			string extension = Path.GetExtension(inputFile);
			bool exists = File.Exists(inputFile);
			if(!exists && extension == "") {
				if(File.Exists(inputFile + ".ldx")) {
					inputName += ".ldx";
					exists = true;
				} else if(File.Exists(inputFile + ".ldw")) {
					inputName += ".ldw";
					exists = true;
				}
			}
			if(!exists) {
				printError($"File {inputName} could not be found");
				return;
			}
			LiquidCompiler.Echoes.Disassembler disassembler = new LiquidCompiler.Echoes.Disassembler(new LiquidCompiler.Microcode());
			disassembler.Disassemble(inputPath, inputName, Program.LiquidTempPath + "Disassembler.txt");
			string [] lines = File.ReadAllLines(Program.LiquidTempPath + "Disassembler.txt");
			string [] sections = {
				"ProcessProperties","FileTable", "StringTable", "AliasTable", "CodeSegments", "Dataspace", "Codespace"
			};
			// Section names print in the topic ink; a 50-equals line becomes a single rule; other
			// lines are copied. A 50-dash line becomes a heading between two rules, consuming
			// itself, the heading and the line after it (i += 2 plus the loop increment). The i <
			// Length - 2 test keeps i + 1 and i + 2 inside the array.
			for(int i = 0; i < lines.Length; i++) {
				string line = lines[i];
				if(System.Array.IndexOf(sections, line) >= 0) {
					Ink = 0xFF00FF00;
					WriteLine(line);
					Ink = TEXT_COLOR;
				} else if(i < lines.Length - 2 && line == new string('-', 50)) {
					string heading = lines[i + 1];
					Ink = 0xFFFF0000;
					LineBreak();
					Ink = 0xFF00FFFF;
					WriteLine(heading);
					Ink = 0xFFFF0000;
					LineBreak();
					Ink = TEXT_COLOR;
					i += 2;
				} else if(line == new string('=', 50)) {
					Ink = 0xFFFF0000;
					LineBreak();
					Ink = TEXT_COLOR;
				} else {
					WriteLine(line);
				}
			}
		}
		private void monitor(string parameters) {
			int id = Util.Int(parameters);
			// Ids are object pool slots from 1 to Capacity - 1. Slot 0, out-of-range ids and slots
			// not holding a Process are rejected, and BackgroundProcess targets are refused.
			if(id >= 1 && id < sandbox.ObjectPool.Capacity) {
				Process target = sandbox.ObjectPool[id] as Process;
				if(target != null) {
					if(target is BackgroundProcess) {
						printError("You do not have permission to monitor that process");
						return;
					}
					sandbox.Root.OpenMonitor(target);
				} else {
					printError("That is not a valid process");
				}
			} else {
				printError("That is not a valid process");
			}
		}
		/// <summary>
		/// Deletes every .ldx file and then every .ldw file anywhere under Program.LiquidPath. A
		/// file under currentDirectory is reported as its relative folder, a backslash and the bare
		/// name; any other file shows just the bare name. Any exception ends the sweep with one
		/// error line, and files already deleted stay deleted.
		/// </summary>
		private void clean() {
			Ink = 0xFF00FF00;
			try {
				string path = Program.LiquidPath;
				string extension = "*.ldx";
				string[] files = Directory.GetFiles(path, extension, SearchOption.AllDirectories);
				foreach(string file in files) {
					File.Delete(file);
					string displayPath = "";
					string fileName = Path.GetFileName(file);
					string filePath = Path.GetDirectoryName(file);
					if(filePath.StartsWith(currentDirectory)) {
						displayPath = filePath.Substring(currentDirectory.Length) + "\\";
					}
					displayPath += Path.GetFileNameWithoutExtension(fileName);
					WriteLine("Removed " + displayPath);
				}
				path = Program.LiquidPath;
				extension = "*.ldw";
				files = Directory.GetFiles(path, extension, SearchOption.AllDirectories);
				foreach(string file in files) {
					File.Delete(file);
					string displayPath = "";
					string fileName = Path.GetFileName(file);
					string filePath = Path.GetDirectoryName(file);
					if(filePath.StartsWith(currentDirectory)) {
						displayPath = filePath.Substring(currentDirectory.Length) + "\\";
					}
					displayPath += Path.GetFileNameWithoutExtension(fileName);
					WriteLine("Removed " + displayPath);
				}
			} catch {
				printError("Cleaning failed");
			}
		}
		/// <summary>
		/// Copies compiled .ldx commands and tools, and .ldw widgets, from the user solutions
		/// folders into the matching folders under Program.LiquidPath, overwriting same-named
		/// files. The folders are handled in that order, and the first exception skips the rest
		/// with a single error.
		/// </summary>
		private void deploy() {
			Ink = 0xFF00FF00;
			try {
				string[] files;
				files = Directory.GetFiles(Program.LiquidUserSolutionsPath + "Commands\\", "*.ldx");
				string commands = Program.LiquidPath + "Commands\\";
				foreach(string file in files) {
					string name = Path.GetFileName(file);
					File.Copy(file, commands + name, true);
					name = Path.GetFileNameWithoutExtension(name);
					WriteLine("Deployed command " + name);
				}
				files = Directory.GetFiles(Program.LiquidUserSolutionsPath + "Tools\\", "*.ldx");
				string tools = Program.LiquidPath + "Tools\\";
				foreach(string file in files) {
					string name = Path.GetFileName(file);
					File.Copy(file, tools + name, true);
					name = Path.GetFileNameWithoutExtension(name);
					WriteLine("Deployed tool " + name);
				}
				files = Directory.GetFiles(Program.LiquidUserSolutionsPath + "Widgets\\", "*.ldw");
				string widgets = Program.LiquidPath + "Widgets\\";
				foreach(string file in files) {
					string name = Path.GetFileName(file);
					File.Copy(file, widgets + name, true);
					name = Path.GetFileNameWithoutExtension(name);
					WriteLine("Deployed widget " + name);
				}
			} catch {
				printError("Deployment failed");
			}
		}
		/// <summary>
		/// Same id range and lookup as monitor. A Compositor is never passed to SoftKill and only
		/// gets a reply line, and a BackgroundProcess is refused.
		/// </summary>
		private void softKill(string parameters) {
			int id = Util.Int(parameters);
			if(id >= 1 && id < sandbox.ObjectPool.Capacity) {
				Process target = sandbox.ObjectPool[id] as Process;
				if(target != null) {
					if(target is Compositor) {
						WriteLine("You sure about that?");
					} else if(target is BackgroundProcess) {
						printError("You do not have permission to softkill that process");
					} else {
						sandbox.Root.SoftKill(target);
					}
				} else {
					printError("That is not a valid process");
				}
			}
		}
		private void kill(string parameters) {
			int id = Util.Int(parameters);
			if(id >= 1 && id < sandbox.ObjectPool.Capacity) {
				Process target = sandbox.ObjectPool[id] as Process;
				if(target != null) {
					// A Compositor is not ended through Root.Kill; its SignalLost flag is set
					// instead.
					if(target is Compositor) {
						Compositor compositor = target as Compositor;
						compositor.SignalLost = true;
					} else if(target is BackgroundProcess) {
						printError("You do not have permission to kill that process");
					} else {
						sandbox.Root.Kill(target);
					}
				} else {
					printError("That is not a valid process");
				}
			}
		}
		/// <summary>
		/// Sets its own key width of 40 and colours, with keys in the text ink and values
		/// highlighted, before printing its rows. An extra closing line appears only when
		/// Program.Random.Range(1,20) returns 15.
		/// </summary>
		private void credits() {
			Header(0xFF0000FF, "CREDITS");
			setTopicColor(0xFF00FF00);
			setKeyValueColors(TEXT_COLOR, 0xFF00FFFF);
			setKeyValueWidth(40);
			Ink = 0xFF00FF00;
			WriteLine("Liquid BASIC 3");
			WriteLine();
			Ink = TEXT_COLOR;
			WriteLine("Created in the United States");
			WriteLine();
			printKeyValue("Original concept and design............", "Jordan Vale");
			printKeyValue("Coding.................................", "Jordan Vale");
			printKeyValue("Official web site......................", "www.basicshell.example");
			WriteLine();
			printKeyValue("Written in.............................", "Visual Studio 2022");
			printKeyValue("Framework..............................", ".NET Framework 4.7.2");
			WriteLine();
			printKeyValue("Database engine........................", "SQLite");
			printKeyValue("Machine learning engine................", "ML.NET");
			printKeyValue("Graphics library.......................", "OpenGL");
			printKeyValue("Graphics library bindings..............", "OpenTK");
			printKeyValue("Image library..........................", "FreeImage");
			printKeyValue("Font library...........................", "FreeType");
			printKeyValue("Audio library..........................", "NAudio");
			WriteLine();
			if(Program.Random.Range(1,20) == 15) {
				Ink = TEXT_COLOR;
				WriteLine("\"Good artists copy, great artists steal.\" - Steve Jobs");
				WriteLine();
			}
		}
		private void envInfo() {
			Header(0xFF0000FF, "ENVIRONMENT INFO");
			WriteLine("I got nothing");
		}
		private void whoAmI() {
			Header(0xFF0000FF, "WHO AM I");
			// The name comes from the operating-system account via Environment.UserName.
			string name = Environment.UserName;
			Ink = TEXT_COLOR;
			WriteLine("You are logged in as " + name);
		}
		//---------------------------------------------------------------------------
		private bool[] isQuoted(string input) {
			int n = input.Length;
			bool inQuotes = false;
			bool [] quoted = new bool [n];
			for(int i = 0; i < n; i++) {
				if(input[i] == '"')
					inQuotes = !inQuotes;
				quoted[i] = inQuotes;
			}
			return quoted;
		}
		/// <summary>
		/// Splits at unquoted pipe characters and trims each piece; a quoted pipe only moves the
		/// search one character on. For "a | b" the pipe at index 2 gives "a", the search restarts
		/// at 3, finds none and adds "b". In "a |" the loop ends with next equal to the length
		/// before the final add, which is reported as an illegal end. More than 255 pieces are
		/// refused too, and both failures return null.
		/// </summary>
		private List<string> splitCommands(string input) {
			int n = input.Length;
			bool [] quoted = isQuoted(input);
			string command = "";
			int numCommands = 0;
			List<string> commands = new List<string>();
			int start = 0, next = start;
			do {
				next = input.IndexOf('|', next);
				if(next == -1) {
					numCommands++;
					if(numCommands > 255) {
						printError("Too many commands");
						return null;
					}
					command = input.Substring(start).Trim();
					commands.Add(command);
					break;
				}
				if(!quoted[next]) {
					numCommands++;
					if(numCommands > 255) {
						printError("Too many commands");
						return null;
					}
					command = input.Substring(start, next - start).Trim();
					commands.Add(command);
					start = next + 1;
					next = start;
				} else {
					next++;
				}
			} while(next < n);
			if(next >= n) {
				printError("Illegal end command");
				return null;
			}
			return commands;
		}
		/// <summary>
		/// Splits at the first space into program name and parameters: "sort -r data" gives sort
		/// and "-r data". Path.GetFileName keeps only the last path part before FindExecutable,
		/// which signals a miss with an empty string. A program of any class other than Process
		/// clears processChain, and each new program starts in the shell's current directory.
		/// </summary>
		private Process load(string input) {
			string exeName = "";
			string parameters = "";
			int i = input.IndexOf(' ');
			if(i == -1) {
				exeName = input;
			} else {
				exeName = input.Substring(0, i);
				parameters = input.Substring(i + 1).TrimStart();
			}
			exeName = Path.GetFileName(exeName);
			string fullPath = fileManager.FindExecutable(exeName);
			if(fullPath == "") {
				printError($"File {exeName} could not be found");
				return null;
			}
			Process process = sandbox.Root.Load(fullPath, parameters, thisId);
			if(process == null) {
				printError(sandbox.Root.LoadError ?? "");
				return null;
			}
			if(process.LiquidClass != LiquidClass.Process) {
				processChain = false;
			}
			process.SetCurrentDirectory(currentDirectory);
			return process;
		}
		/// <summary>
		/// Loads the first program, then for each further one loads it, joins the previous
		/// program's output to it with PipeTogether and runs the previous one; the last is run
		/// after the loop, and PrintOutput drains it. For "a | b | c" that means two pipes, with a
		/// and b started inside the loop and c after it. Each program is added to the sandbox as
		/// soon as it loads.
		/// </summary>
		private void exec(string input) {
			List<string> commands = splitCommands(input);
			if(commands == null) {
				state = State.GetCommands;
				return;
			}
			pipes.Clear();
			int numCommands = commands.Count;
			string command = commands[0];
			childProcess = load(command);
			if(childProcess == null) {
				abortExec();
				return;
			}
			sandbox.AddProcess(childProcess);
			// A non-Process program may run alone but never inside a pipeline; it is freed here
			// because it is not yet in processes, so abortExec would miss it.
			if(!processChain && numCommands != 1) {
				printError("Can't pipe these Processes together");
				sandbox.ObjectPool.Free(childProcess);
				abortExec();
				return;
			}
			processes.Add(childProcess);
			for(int i = 1; i < numCommands; i++) {
				command = commands[i];
				nextChildProcess = load(command);
				if(nextChildProcess == null) {
					abortExec();
					return;
				}
				sandbox.AddProcess(nextChildProcess);
				if(!processChain) {
					printError("Can't pipe these Processes together");
					sandbox.ObjectPool.Free(nextChildProcess);
					abortExec();
					return;
				}
				processes.Add(nextChildProcess);
				Pipe pipe = PipeTogether(childProcess, nextChildProcess);
				pipes.Add(pipe);
				childProcess.Run();
				childProcess = nextChildProcess;
			}
			childProcess.Run();
			state = State.PrintOutput;
		}
		/// <summary>
		/// Kills and frees every program already in the chain, frees the pipes built so far, then
		/// forgets them all and returns to the prompt.
		/// </summary>
		private void abortExec() {
			foreach(Process process in processes) {
				sandbox.Root.Kill(process);
			}
			freeProcesses();
			foreach(Pipe pipe in pipes) {
				sandbox.ObjectPool.Free(pipe);
			}
			clearProcesses();
			state = State.GetCommands;
		}
		/// <summary>
		/// Drains one program's standard output until Program.AtomicClock passes 3333 beyond its
		/// value on entry, or until end of stream, an empty reader or a closed window, and then
		/// returns; while the state stays PrintOutput the next tick calls it again. Stream objects
		/// are shown by kind and each is freed after display. Returns true only when Ctrl+C or a
		/// program error ended the output.
		/// </summary>
		private bool printOutput(Process process) {
			Stream stream = process.StandardOutput;
			TextReader reader = sandbox.ObjectFactory.NewTextReader(stream, thisId);
			bool stopped = false;
			long start = Program.AtomicClock;
			do {
				if(ctrlC) {
					printError("Break");
					ctrlC = false;
					stopped = true;
					break;
				}
				if(process.HasErrors) {
					process.Stop();
					string error = process.ReadErrorStream();
					printError(error);
					stopped = true;
					break;
				}
				if(stream.IsObjectNext()) {
					Object item = stream.ReadObject();
					Text textObject = item as Text;
					if(textObject != null) {
						Insert(textObject);
					} else {
						Image image = item as Image;
						if(image != null) {
							WriteLine(image.Path);
							Insert(image);
							WriteLine();
						} else {
							ShellOutput shellOutput = item as ShellOutput;
							if(shellOutput != null) {
								Insert(shellOutput);
							} else {
								// The ink is saved and restored so the bracketed id shown for an
								// unknown object does not recolour the text that follows.
								uint savedInk = Ink;
								Ink = 0xFFFFFF00;
								WriteLine(string.Format("[{0}]", item.ThisId));
								Ink = savedInk;
							}
						}
					}
					sandbox.ObjectPool.Free(item);
				} else {
					// An empty stream ends this slice rather than waiting for more data.
					if(reader.GetLength() == 0)
						break;
					WriteLine(reader.ReadLine());
				}
			} while(Program.AtomicClock < start + 3333L && !reader.EndOfStream() && !window.IsClosed);
			sandbox.ObjectPool.Free(reader);
			reader = null;
			return stopped;
		}
		/// <summary>
		/// Returns early, staying in PrintOutput, while the last program has unread output or any
		/// program in the chain is unfinished; a break or error instead kills the whole chain at
		/// once. Teardown runs pipes, then programs, then a sweep for leftover pipes. When
		/// processChain is false nothing is drained or freed and the prompt returns at once.
		/// </summary>
		private void printOutput() {
			if(processChain) {
				if(printOutput(childProcess)) {
					foreach(Process child in processes) {
						sandbox.Root.Kill(child);
					}
				} else {
					if(childProcess.StandardOutput.GetLength() != 0) {
						return;
					}
					foreach(Process child in processes) {
						if(!child.IsFinished) {
							return;
						}
					}
				}
				cleanUp();
				freeProcesses();
				cleanUp(true);
			}
			clearProcesses();
			state = State.GetCommands;
		}
		/// <summary>
		/// The default form frees the pipes exec recorded. The brute-force form asks the pool for
		/// Pipe objects still owned by this shell and skips its own standard input, output and
		/// error. It frees the rest and runs the garbage collector, repeating until none remain.
		/// </summary>
		private void cleanUp(bool bruteForce = false) {
			if(!bruteForce) {
				foreach(Pipe pipe in pipes) {
					sandbox.ObjectPool.Free(pipe);
				}
				pipes.Clear();
			} else {
				while(true) {
					List<int> orphans = sandbox.ObjectPool.GetLeftoverChildren(thisId, LiquidClass.Pipe);
					orphans.Remove(standardInput.ThisId);
					orphans.Remove(standardOutput.ThisId);
					orphans.Remove(standardError.ThisId);
					if(orphans.Count == 0) {
						break;
					}
					foreach(int id in orphans) {
						sandbox.ObjectPool.Free(id);
					}
					sandbox.GarbageCollector.Run();
				}
			}
		}
		/// <summary>
		/// Each tick prints every finished result, showing the source path relative to
		/// currentDirectory when it lies under it. Ctrl+C first discards queued jobs; the Break
		/// line and clearing of the flag wait until no jobs or results remain. Once both queues are
		/// empty the compiler is stopped, the cursor hidden in Next is shown again and the prompt
		/// returns.
		/// </summary>
		private void runCompiler() {
			while(compiler.AreResultsPending()) {
				LiquidCompiler.Echoes.CompilerResults results = compiler.GetResults();
				if(results == null) {
					break;
				}
				string displayPath = "";
				string filePath = results.InputPath;
				string fileName = results.InputFile;
				if(filePath.StartsWith(currentDirectory)) {
					displayPath = filePath.Substring(currentDirectory.Length) + "\\";
				}
				displayPath += Path.GetFileNameWithoutExtension(fileName);
				if(results.Success) {
					printSuccess("Compiled " + displayPath);
				} else {
					printError("Failed to compile " + displayPath);
					printError($"Error in file {results.TokenFileName} at line {results.TokenLineNumber}");
					printError(results.ExceptionMessage ?? "");
				}
			}
			if(ctrlC) {
				if(compiler.AreJobsPending()) {
					compiler.ClearJobs();
				} else if(!compiler.AreResultsPending()) {
					printError("Break");
					ctrlC = false;
				}
			}
			if(!compiler.AreJobsPending() && !compiler.AreResultsPending()) {
				compiler.Stop();
				shellView.ShowCursor = true;
				state = State.GetCommands;
			}
		}
		/// <summary>
		/// Like printWarning and printError, this starts a new line first when the cursor is
		/// mid-line, so the message never continues partial output, then writes in its own ink and
		/// restores TEXT_COLOR.
		/// </summary>
		private void printSuccess(string line) {
			if(CursorX != 0)
				WriteLine();
			Ink = 0xFF00FF00;
			WriteLine(line);
			Ink = TEXT_COLOR;
		}
		private void printWarning(string line) {
			if(CursorX != 0)
				WriteLine();
			Ink = 0xFF00FFFF;
			WriteLine(line);
			Ink = TEXT_COLOR;
		}
		private void printError(string line) {
			if(CursorX != 0)
				WriteLine();
			Ink = 0xFF0000FF;
			WriteLine(line);
			Ink = TEXT_COLOR;
		}
		public override void onKeyDown(Object from, Object to, int key) {
			// Ctrl+C is swallowed here and only raises ctrlC for the output and compiler loops;
			// every other key goes to the base handler.
			if(BrivoZo.Sprockets.Input.ControlKey && key == 99) { // c
				ctrlC = true;
				return;
			}
			base.onKeyDown(from, to, key);
		}
		protected override void dispose() {
			// The null-conditional call allows for compiler being null, which shutdown leaves it
			// as; the thread is stopped before the window closes and base disposal runs.
			compiler?.Stop();
			close();
			base.dispose();
		}
		protected override void shutdown() {
			// Returns the buffer, view and both pipeline ends to the object pool and empties the
			// lists before base.shutdown runs; the lists and compiler are nulled only after it
			// returns.
			sandbox.ObjectPool.Free(shellBuffer);
			shellBuffer=null;
			sandbox.ObjectPool.Free(shellView);
			shellView=null;
			sandbox.ObjectPool.Free(childProcess);
			childProcess=null;
			sandbox.ObjectPool.Free(nextChildProcess);
			nextChildProcess=null;
			processes.Clear();
			pipes.Clear();
			base.shutdown();
			processes=null;
			pipes=null;
			compiler=null;
		}
	}
}
