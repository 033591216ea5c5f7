using System;
using System.IO;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Management;
using BrivoZo.Exec;
using BrivoZo.Sprockets;
using OpenAI_API;

using System.Data.SQLite;


namespace BrivoZo.Liquid {
	//
	//  The BASIC interpreter (pseudo execution engine)
	//
	
	/// <summary>
	/// Basic interpreter.
	/// </summary>
	public partial class BasicInterpreter : AppletKit {

		//
		//  Constructors
		//

		/// <summary>
		/// Initializes a new instance of the <see cref="BasicInterpreter"/> class.
		/// </summary>
		/// <param name="sandbox">Sandbox.</param>
		/// <param name="id">Identifier.</param>
		public BasicInterpreter(Sandbox sandbox, int id) : base(sandbox, id) { }


		//
		//  Properties
		//

		/// <summary>
		/// Gets or sets a value indicating whether this instance has print.
		/// </summary>
		/// <value><c>true</c> if this instance has print; otherwise, <c>false</c>.</value>
		public bool HasPrint { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether this instance has input.
		/// </summary>
		/// <value><c>true</c> if this instance has input; otherwise, <c>false</c>.</value>
		public bool HasInput { get; set; }

		/// <summary>
		/// Gets a value indicating whether this instance has open AI.
		/// </summary>
		/// <value><c>true</c> if this instance has open AI; otherwise, <c>false</c>.</value>
		public bool HasOpenAI { get; set; }

		/// <summary>
		/// Gets a value indicating whether this instance is program running.
		/// </summary>
		/// <value><c>true</c> if this instance is program running; otherwise, <c>false</c>.</value>
		public bool IsProgramRunning {
			get { return isRunning; }
		}

		/// <summary>
		/// Gets or sets a value indicating whether this instance is program paused.
		/// </summary>
		/// <value><c>true</c> if this instance is program paused; otherwise, <c>false</c>.</value>
		public bool IsProgramPaused {
			get { return isPaused; }
			set { isPaused = value; }
		}

		/// <summary>
		/// Gets or sets a value indicating whether this instance is program single stepping.
		/// </summary>
		/// <value><c>true</c> if this instance is program single stepping; otherwise, <c>false</c>.</value>
		public bool IsProgramSingleStepping {
			get { return isSingleStepping; }
			set { isSingleStepping = value; }
		}

		/// <summary>
		/// Gets or sets a value indicating whether this instance is take step in program.
		/// </summary>
		/// <value><c>true</c> if this instance is take step in program; otherwise, <c>false</c>.</value>
		public bool TakeStepInProgram {
			get { return takeStep; }
			set { takeStep = value; }
		}

		/// <summary>
		/// Gets the random number generator.
		/// </summary>
		/// <value>The rng.</value>
		public System.Random RNG {
			get { return rng; }
		}

		/// <summary>
		/// Gets the seed.
		/// </summary>
		/// <value>The seed.</value>
		public int Seed {
			get { return seed; }
		}

		/// <summary>
		/// Gets the error.
		/// </summary>
		/// <value>The error.</value>
		public BasicError Error {
			get { return error; }
		}

		/// <summary>
		/// Gets the error line number.
		/// </summary>
		/// <value>The error line number.</value>
		public int ErrorLineNumber {
			get { return errorLineNumber; }
		}

		/// <summary>
		/// Gets a value indicating whether this instance is program sleeping.
		/// </summary>
		/// <value><c>true</c> if this instance is program sleeping; otherwise, <c>false</c>.</value>
		public bool IsProgramSleeping {
			get { return isSleeping; }
		}

		/// <summary>
		/// Gets a value indicating whether this instance is program input waiting.
		/// </summary>
		/// <value><c>true</c> if this instance is program input waiting; otherwise, <c>false</c>.</value>
		public bool IsProgramInputWaiting {
			get { return isInputWaiting; }
		}

		/// <summary>
		/// Gets a value indicating whether this instance is program line input.
		/// </summary>
		/// <value><c>true</c> if this instance is program line input; otherwise, <c>false</c>.</value>
		public bool IsProgramLineInput {
			get { return isLineInput; }
		}

		/// <summary>
		/// Gets a value indicating whether this instance is program wait key.
		/// </summary>
		/// <value><c>true</c> if this instance is program wait key; otherwise, <c>false</c>.</value>
		public bool ProgramWaitKey {
			get { return waitKey; }
		}

		/// <summary>
		/// Gets or sets the elapsed time.
		/// </summary>
		/// <value>The elapsed time.</value>
		public int ElapsedTime {
			get { return elapsedTime; }
			set { elapsedTime = value; }
		}

		/// <summary>
		/// Gets the variables.
		/// </summary>
		/// <value>The variables.</value>
		public Dictionary<string, Variable> Variables {
			get { return variables; }
		}

		/// <summary>
		/// Gets the files.
		/// </summary>
		/// <value>The files.</value>
		public FileInfo[] Files {
			get { return files; }
		}

		/// <summary>
		/// Gets the basic view.
		/// </summary>
		/// <value>The basic view.</value>
		public BasicView BasicView {
			get { return basicView; }
		}


		//
		//  Boot
		//

		/// <summary>
		/// Inspect this instance.
		/// </summary>
		public override string Inspect() {
			return "BasicInterpreter";
		}

		/// <summary>
		/// Constructor with arguments.
		/// </summary>
		/// <param name="arguments">Arguments.</param>
		public new void Constructor(string arguments) {
			// Args
			base.Constructor(arguments);

			// Boot
			bootMode = true;
			// bootMode must be set before boot, because hardReset reads it to decide whether to
			// print the banner and Ready prompt.
			boot();

		}

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="path">Path.</param>
		/// <param name="arguments">Arguments.</param>
		public new void Constructor(string path, string arguments) {
			// Args and interpreter
			base.Constructor(arguments);

			// Commandline boot
			bootMode = false;
			// Command-line start leaves bootMode false, so hardReset prints neither banner nor
			// Ready prompt.
			boot();

			// Check for path
			if (path != "") {
				// Load, and run from the interpreter's loop, which reports the program's errors
				load(path, false, true);
				runFlag = true;
			}

		}

		/// <summary>
		/// Sets the liquid class.
		/// </summary>
		protected override void setLiquidClass() {
			// Name
			name = "BasicInterpreter";
		}

		/// <summary>
		/// Init the view.
		/// </summary>
		protected override void initView() {
			// Get dimensions: the boot interpreter's view is the screen itself; any other (opened
			// once Exec has its boot interpreter) has a window whose caption fits above it
			int width = WIDTH;
			int height = Program.Exec.BasicInterpreter == null ? HEIGHT : HEIGHT - Window.HEADER;

			// Create special basic view
			basicView = sandbox.ObjectFactory.NewBasicView(width, height, thisId);

			// Create snapshot for render
			view = sandbox.ObjectPool.Copy(basicView) as View;

		}

		/// <summary>
		/// Init the window.
		/// </summary>
		protected override void initWindow() {
			// Create the window: a bare one for the boot interpreter, a captioned one centred on
			// the screen for any other
			bool windowed = Program.Exec.BasicInterpreter != null;
			WindowKitBitFlag windowKitBits = windowed ? WindowKitBitFlag.Default : WindowKitBitFlag.None;
			WindowBitFlag windowBits = windowed ? WindowBitFlag.Default : WindowBitFlag.None;
			window = sandbox.ObjectFactory.NewWindow(
				name + $" {thisId}",  // Name not optional
				basicView,  // Initial view not optional
				windowKitBits,  // Window buttons
				windowBits,  // Windows attributes
				thisId
			);

			// The boot interpreter's bare window is never drawn: it stands where the Compositor
			// shows its view, below the header, so its pointer position counts from there
			if(!windowed) {
				window.Move(window.WindowWidth / 2, Program.Header + window.WindowHeight / 2);
			}

			// Minimum window size
			window.SetMinSize(256, 256);

			// Open the window
			open();

			// Subscribe to window state changes
			SubscribeEvent(window, "windowStateChanged");

			// Assign keyboard focus for TextMap
			sandbox.Focus = basicView.TextMap;
		}

		/// <summary>
		/// Does a boot.
		/// </summary>
		private void boot() {
			// init allocates the collections that hardReset clears (program, stackFrames,
			// textToOutput), so the two calls cannot be swapped.
			init();
			hardReset();
		}

		/// <summary>
		/// Initializes object.
		/// </summary>
		private void init() {
			// Parsing/evaluation
			valuePool = new ValuePool();
			fastMode = false;

			// Operator precedences
			precedences = new Dictionary<Token, int> {
				{ Token.Or, 1 },
				{ Token.Xor, 1 },
				{ Token.And, 2 },
				{ Token.Equal, 3 },
				{ Token.NotEqual, 3 },
				{ Token.Less, 3 },
				{ Token.Greater, 3 },
				{ Token.LessEqual, 3 },
				{ Token.GreaterEqual, 3 },
				{ Token.ShiftLeft, 4 },
				{ Token.ShiftRight, 4 },
				{ Token.Add, 5 },
				{ Token.Subtract, 5 },
				{ Token.Modulus, 6 },
				{ Token.IntegerDivide, 7 },
				{ Token.Multiply, 8 },
				{ Token.Divide, 8 },
				{ Token.Power, 9 }
			}; // end of precedences init

			// Random numbers
			rng = new System.Random(0);
			seed = 0;

			// Error handling
			error = BasicError.None;
			errorLineNumber = 0;
			resumeNext = 0;
			errorHandler = TRAP_OFF;
			inErrorHandler = false;

			// Program data
			textToOutput = new List<string>();
			programPath = "";
			program = new SortedList<int, string>();
			chainedPrograms = new Stack<string>();

			// Constants
			initConstants();

			// Variables
			variables = new Dictionary<string, Variable>();
			stackFrames = new Stack<StackFrame>();

			// Reserved variables
			reservedVariables = new Dictionary<string, VariableDelegate>();
			standardFunctions = new Dictionary<string, FunctionDelegate>();
			BasicFunctions.InstallVariables(this);
			BasicFunctions.InstallFunctions(this);

			// File management
			files = new FileInfo[MAX_FILES + 1];

			// Databases
			databases = new Database[MAX_DATABASES + 1];

			// Input
			keyboardBuffer = new Queue<int>();
			mouseWheelBuffer = new Queue<int>();

			// Syntax highlighting
			syntaxHighlighter = sandbox.ObjectFactory.NewSyntaxHighlighter(thisId);
			syntaxHighlighter.UseBASIC();

			// Path for code editor (for backTick)
			editorProgramPath = "";

			// Declare capabilites
			HasPrint = true;
			HasInput = true;
			HasOpenAI = Program.HasOpenAI;

			// AI bot for chat
			if (HasOpenAI) {
				chat = sandbox.ObjectFactory.NewChat(thisId);
			}

			// Register for events
			RegisterEvent("clearVariables");

			// Run the debugger
			basicView.RunDebugger();

		}

		/// <summary>
		/// Does a hard reset.
		/// </summary>
		private void hardReset() {
			// Parsing/evaluation
			scanner = null;
			parser = null;
			prevToken = Token.None;
			currToken = Token.None;

			// Program code
			program.Clear();
			initConstants();
			clearVariables();
			stackFrames.Clear();
			
			// Auto line numbering
			autoIncrement = 0;

			// PRINT special delay for INKEY$ timing
			moreText = false;
			textToOutput.Clear();

			// Listing
			lineCount = 0;
			syntaxHighlight = false;

			// Graphics and sound initialisation
			basicView.ClearAll();
			defaultColors();
			resetColors();  // must be done last
			
			// Set a dark blue backdrop
			uint color = Color.Darken(Color.LiquidBlue, 0.42f);
			basicView.SetBackgroundColor(color);

			if (bootMode) {
				// Get installed ram
				long totalBytes = 0;
				// TotalPhysicalMemory is a byte count. With several results the last one wins, and
				// with none totalBytes stays 0.
				ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_ComputerSystem");
				foreach (ManagementObject system in searcher.Get()) {
					totalBytes = Convert.ToInt64(system["TotalPhysicalMemory"]);
				}

				// Boot banner
				basicView.TextInk(0xFF00FF00u);
				basicView.TextPrintLine();
				basicView.TextCenter("**** Liquid BASIC V3 ****");
				basicView.TextPrintLine();
				string s = Util.FormatMemory(totalBytes) + " RAM system  65536 BASIC lines available";
				if (Program.HasOpenAI) {
					s += "  Copilot";
				}
				basicView.TextInk(TEXT_COLOR);
				basicView.TextCenter(s);
				basicView.TextPrintLine();
				s = "Enter HELP for help or HOME for Menu";
				// The hint is printed in pieces with two inks, so it is centred by hand rather
				// than with TextCenter. With 80 columns and this 36-character text, x is (80 - 36)
				// / 2 = 22. Integer division drops the half column when the difference is odd.
				int width = s.Length;
				int x = (basicView.Columns - width) / 2;
				basicView.TextPrintTab(x);
				basicView.TextInk(TEXT_COLOR); basicView.TextPrint("Enter ", false);
				basicView.TextInk(0xFF00FFFFu); basicView.TextPrint("HELP", false);
				basicView.TextInk(TEXT_COLOR); basicView.TextPrint(" for help or ", false);
				basicView.TextInk(0xFF00FFFFu); basicView.TextPrint("HOME", false);
				basicView.TextInk(TEXT_COLOR); basicView.TextPrintLine(" for Menu", false);
				basicView.TextPrintLine();
				basicView.TextInk(0xFF0080FFu);
				// One character per column fills a whole row.
				basicView.TextPrint(new string('\u007F', basicView.Columns), false);
				basicView.TextInk(TEXT_COLOR);
				basicView.TextPrintLine("Ready.", false);
			} // end of boot mode

		} // end of hardReset method

		/// <summary>
		/// Does a soft reset.
		/// </summary>
		private void softReset() {
			// Commands
			if (isRunning) {
				// Clearing the chain keeps chained programs from starting after the stopped one.
				stop();
				chainedPrograms.Clear();
			}
			else if (basicView.EditMode && basicView.CodeEditor.IsVisible) {
				// Only reached when no program is running. The editor text is synced back before
				// the editor closes, then cursor and keyboard focus return to the text map.
				syncEditor(10, 10);
				basicView.StopEditor();
				editorProgramPath = "";
				basicView.ShowCursor = true;
				sandbox.Focus = basicView.TextMap;
			}
			basicView.TextEndInput();

			// Auto line numbering
			autoIncrement = 0;

			// PRINT special delay for INKEY$ timing
			moreText = false;
			textToOutput.Clear();

			// Listing
			lineCount = 0;
			syntaxHighlight = false;

			// Graphics and sound initialisation
			basicView.ClearCopper();
			basicView.ClearLayers();
			basicView.ClearSprites();
			basicView.StopSounds();
			basicView.ClearVoice();

			// Backdrop prep
			basicView.TextCls();
			defaultColors();
			resetColors();  // must be done last

			// Set a dark blue backdrop
			uint color = Color.Darken(Color.LiquidBlue, 0.42f);
			basicView.SetBackgroundColor(color);

			// Ready prompt
			basicView.TextPrintLine();
			basicView.TextPrintLine("Ready.", false);
		} // end of softReset method


		//
		//  Updating
		//

		/// <summary>
		/// Called when next scheduled execution tick.
		/// </summary>
		public override void Next() {
			// Reset L text
			Program.TracerL = "";

			// Graceful shutdown in the runtime
			if (window.IsClosed) {
				// Need messagepump to clear queue
				RunMessagePump();
				
				// Set status
				stack[0] = 0;
				PCB.SP++;
				SetState(ProcessState.Finished);
				return;
			}

			// Check for focus
			if (belongsTo()) {
				if (basicView.EditMode && basicView.CodeEditor.IsVisible) {
					sandbox.Focus = basicView.CodeEditor;
				} else {
					sandbox.Focus = basicView.TextMap;
				}
			}

			// Run the main loop
			mainLoop();
			
			// Set status
			if ( ! fastMode) {
				// Normal mode
				if (IsRunning) SetState(ProcessState.Waiting);
				
			} else {
				// Fast mode
				if ( ! isRunning || isSleeping || isInputWaiting || isLineInput || waitKey) {
					if (IsRunning) SetState(ProcessState.Waiting);
				}
				else if ( ! IsRunning) SetState(ProcessState.Running);
			}
			
			base.Next();
		}


		//
		//  Graphics commands
		//

		/// <summary>
		/// TILEMAP command.
		/// </summary>
		public void basicTileMap() {
			// This pattern is shared by the graphics commands. The id expression selects the
			// object first, then modifiers are consumed one after another until end of line or a
			// colon. At least one modifier is required, so a bare "TILEMAP 3" raises
			// ValidModifierExpected. Repeated modifiers are allowed and applied in order.
			bool hasModifier = false;
			Value value = ExprReal(0);
			// The cast truncates toward zero, so 2.9 selects 2 and -2.9 selects -2.
			int tileMapId = (int)value.Real;
			// Selecting before the loop means every modifier, including FREE, acts on this id.
			basicView.TileMap(tileMapId);
			while (true) {
				switch (currToken) {
					case Token.EOL:
					case Token.Colon:
						if ( ! hasModifier) throw new BasicException(BasicError.ValidModifierExpected);
						return;

					case Token.New: {
						GetNextToken();
						value = ExprReal(0);
						int columns = (int)value.Real;
						Match(Token.Comma);
						GetNextToken();
						value = ExprReal(0);
						int rows = (int)value.Real;
						// USE TILESET is optional. Without it the map is created through the
						// overload that takes no tile set.
						if (currToken != Token.Use) {
							basicView.TileMapNew(columns, rows);
						} else {
							GetNextToken();
							Match(Token.TileSet);
							GetNextToken();
							value = ExprReal(0);
							int tileSet = (int)value.Real;
							basicView.TileMapNew(columns, rows, tileSet);
						}
						break;
					}

					case Token.Copy: {
						GetNextToken();
						Match(Token.TileMap);
						GetNextToken();
						value = ExprReal(0);
						int source = (int)value.Real;
						basicView.TileMapCopy(source);
						break;
					}

					case Token.Load: {
						GetNextToken();
						value = ExprString(0);
						string path = fileManager.FindMedia(value.String);
						basicView.TileMapLoad(path);
						break;
					}

					case Token.Save: {
						GetNextToken();
						value = ExprString(0);
						string path = fileManager.GetFullPath(value.String);
						basicView.TileMapSave(path);
						break;
					}

					case Token.Target:
						GetNextToken();
						basicView.TargetTileMap(tileMapId);
						break;

					case Token.Free:
						GetNextToken();
						basicView.TileMapFree();
						break;

					default:
						throw new BasicException(BasicError.ValidModifierExpected);
				}
				// Set only after a modifier has parsed completely. An unknown token throws before
				// reaching here.
				hasModifier = true;
			}
		} // end of basicTileMap method

		/// <summary>
		/// FONT command.
		/// </summary>
		private void basicFont() {
			// Same select-then-modifiers loop as TILEMAP. LOAD needs both a path and a size.
			bool hasModifier = false;
			Value value = ExprReal(0);
			int fontId = (int)value.Real;
			basicView.Font(fontId);
			while (true) {
				switch (currToken) {
					case Token.EOL:
					case Token.Colon:
						if ( ! hasModifier) throw new BasicException(BasicError.ValidModifierExpected);
						return;

					case Token.Load: {
						GetNextToken();
						value = ExprString(0);
						string path = fileManager.FindMedia(value.String);
						Match(Token.Comma);
						GetNextToken();
						value = ExprReal(0);
						int size = (int)value.Real;
						basicView.FontLoad(path, size);
						break;
					}

					case Token.Free:
						GetNextToken();
						basicView.FontFree();
						break;

					default:
						throw new BasicException(BasicError.ValidModifierExpected);
				}
				hasModifier = true;
			}
		} // end of basicFont method

		/// <summary>
		/// BITMAP command.
		/// </summary>
		private void basicBitmap() {
			// path is shared by the NEW IMAGE, LOAD and SAVE branches and only holds the one used
			// last.
			bool hasModifier = false;
			Value value = ExprReal(0);
			int bitmapId = (int)value.Real;
			basicView.Bitmap(bitmapId);
			string path = "";
			while (true) {
				switch (currToken) {
					case Token.EOL:
					case Token.Colon:
						if ( ! hasModifier) throw new BasicException(BasicError.ValidModifierExpected);
						return;

					case Token.New:
						GetNextToken();
						// GetNextToken after NEW has already run, so the default branch starts the
						// width expression at currToken without advancing.
						switch (currToken) {
							case Token.Texture: {
								GetNextToken();
								value = ExprString(0);
								string texture = value.String;
								string options = "";
								if (currToken == Token.Comma) {
									GetNextToken();
									value = ExprString(0);
									options = value.String;
								}
								basicView.BitmapTexture(bitmapId, texture, options);
								break;
							}

							case Token.Image: {
								// Checked before any arguments are parsed, so without Copilot the
								// statement fails even when its arguments are valid.
								if ( ! HasOpenAI) throw new BasicException(BasicError.NoCopilot);
								path = fileManager.GetFullPath(IMAGE_GENERATOR_FILENAME);
								GetNextToken();
								value = ExprString(0);
								string prompt = value.ToString();
								// 256 is used when no size follows the prompt.
								int size = 256;
								if (currToken == Token.Comma) {
									GetNextToken();
									value = ExprReal(0);
									size = (int)value.Real;
								}
								// Generate, load and remove the temporary image
								basicView.BitmapImage(path, prompt, size);
								basicView.BitmapLoad(path);
								File.Delete(path);
								break;
							}

							default: {
								value = ExprReal(0);
								int width = (int)value.Real;
								Match(Token.Comma);
								GetNextToken();
								value = ExprReal(0);
								int height = (int)value.Real;
								basicView.BitmapNew(width, height);
								break;
							}
						}
						break;

					case Token.Copy: {
						GetNextToken();
						Match(Token.Bitmap);
						GetNextToken();
						value = ExprReal(0);
						int source = (int)value.Real;
						basicView.BitmapCopy(source);
						break;
					}

					case Token.Load:
						GetNextToken();
						// In the SHEET form STRIP is optional. Without it an empty strip string is
						// passed.
						if (currToken == Token.Sheet) {
							GetNextToken();
							value = ExprString(0);
							path = fileManager.FindMedia(value.String);
							if (currToken == Token.Strip) {
								GetNextToken();
								value = ExprString(0);
								string strip = value.String;
								basicView.BitmapLoadSheet(path, strip);
							} else {
								basicView.BitmapLoadSheet(path, "");
							}
						} else {
							value = ExprString(0);
							path = fileManager.FindMedia(value.String);
							basicView.BitmapLoad(path);
						}
						break;

					case Token.Save:
						GetNextToken();
						value = ExprString(0);
						path = fileManager.GetFullPath(value.String);
						basicView.BitmapSave(path);
						break;

					case Token.Target:
						GetNextToken();
						basicView.TargetBitmap(bitmapId);
						break;

					case Token.Rescale: {
						GetNextToken();
						value = ExprReal(0);
						int width = (int)value.Real;
						Match(Token.Comma);
						GetNextToken();
						value = ExprReal(0);
						int height = (int)value.Real;
						basicView.BitmapRescale(width, height);
						break;
					}

					case Token.Free:
						GetNextToken();
						basicView.BitmapFree();
						break;

					default:
						throw new BasicException(BasicError.ValidModifierExpected);
				}
				hasModifier = true;
			}
		} // end of basicBitmap method

		/// <summary>
		/// PATTERN command.
		/// </summary>
		private void basicPattern() {
			bool hasModifier = false;
			Value value = ExprReal(0);
			int patternId = (int)value.Real;
			basicView.Pattern(patternId);
			while (true) {
				switch (currToken) {
					case Token.EOL:
					case Token.Colon:
						if ( ! hasModifier) throw new BasicException(BasicError.ValidModifierExpected);
						return;

					case Token.Use: {
						GetNextToken();
						Match(Token.Bitmap);
						GetNextToken();
						value = ExprReal(0);
						int bitmapId = (int)value.Real;
						basicView.PatternUseBitmap(bitmapId);
						break;
					}

					case Token.Load: {
						GetNextToken();
						value = ExprString(0);
						string path = fileManager.FindMedia(value.String);
						basicView.PatternLoad(path);
						break;
					}

					case Token.Save: {
						GetNextToken();
						value = ExprString(0);
						string path = fileManager.GetFullPath(value.String);
						basicView.PatternSave(path);
						break;
					}

					case Token.Target:
						GetNextToken();
						basicView.TargetPattern(patternId);
						break;

					case Token.Free:
						GetNextToken();
						basicView.PatternFree();
						break;

					default:
						throw new BasicException(BasicError.ValidModifierExpected);
				}
				hasModifier = true;
			}
		} // end of basicPattern method

		/// <summary>
		/// LAYER command.
		/// </summary>
		private void basicLayer() {
			// Same select-then-modifiers loop as TILEMAP. USE must be followed by TILEMAP or
			// BITMAP.
			bool hasModifier = false;
			Value value = ExprReal(0);
			int layerId = (int)value.Real;
			basicView.Layer(layerId);
			while (true) {
				switch (currToken) {
					case Token.EOL:
					case Token.Colon:
						if ( ! hasModifier) throw new BasicException(BasicError.ValidModifierExpected);
						return;

					case Token.Use:
						GetNextToken();
						switch (currToken) {
							case Token.TileMap: {
								GetNextToken();
								value = ExprReal(0);
								int tileMapId = (int)value.Real;
								basicView.LayerUseTileMap(tileMapId);
								break;
							}
							case Token.Bitmap: {
								GetNextToken();
								value = ExprReal(0);
								int bitmapId = (int)value.Real;
								basicView.LayerUseBitmap(bitmapId);
								break;
							}
							default:
								throw new BasicException(BasicError.ValidModifierExpected);
						}
						break;

					case Token.Target:
						GetNextToken();
						basicView.TargetLayerSafe(layerId);
						break;

					case Token.Show:
						GetNextToken();
						basicView.LayerShow();
						break;

					case Token.Hide:
						GetNextToken();
						basicView.LayerHide();
						break;

					case Token.Center:
						GetNextToken();
						basicView.LayerCenter();
						break;

					case Token.Stretch:
						GetNextToken();
						basicView.LayerStretch();
						break;

					case Token.Fill:
						GetNextToken();
						basicView.LayerFill();
						break;

					case Token.Fit:
						GetNextToken();
						basicView.LayerFit();
						break;

					case Token.Tile:
						GetNextToken();
						basicView.LayerTile();
						break;

					case Token.XYSize: {
						GetNextToken();
						value = ExprReal(0);
						// Sizes stay as reals here, unlike ids, which are truncated.
						double width = value.Real;
						Match(Token.Comma);
						GetNextToken();
						value = ExprReal(0);
						double height = value.Real;
						basicView.LayerXYSize(width, height);
						break;
					}

					case Token.Scale: {
						GetNextToken();
						// A leading TO switches to the animated form, which needs a duration after
						// a further comma. Without TO the duration is 0. For example "SCALE TO
						// 2,2,500" animates with duration 500, while "SCALE 2,2" applies at once.
						bool animate = currToken == Token.To;
						if (animate) GetNextToken();
						value = ExprReal(0);
						double scaleX = value.Real;
						Match(Token.Comma);
						GetNextToken();
						value = ExprReal(0);
						double scaleY = value.Real;
						if ( ! animate) {
							basicView.LayerScale(scaleX, scaleY, 0, true);
						} else {
							Match(Token.Comma);
							GetNextToken();
							value = ExprReal(0);
							int duration = (int)value.Real;
							basicView.LayerScale(scaleX, scaleY, duration, true);
						}
						break;
					}

					case Token.Rotate: {
						GetNextToken();
						// Same TO rule as SCALE: only the animated form takes a trailing duration.
						bool animate = currToken == Token.To;
						if (animate) GetNextToken();
						value = ExprReal(0);
						double angle = value.Real;
						if ( ! animate) {
							basicView.LayerRotate(angle, 0, true);
						} else {
							Match(Token.Comma);
							GetNextToken();
							value = ExprReal(0);
							int duration = (int)value.Real;
							basicView.LayerRotate(angle, duration, true);
						}
						break;
					}

					case Token.Tint: {
						GetNextToken();
						// Same TO rule as SCALE. The tint arrives as a real and is converted to
						// uint before use.
						bool animate = currToken == Token.To;
						if (animate) GetNextToken();
						value = ExprReal(0);
						uint tint = (uint)value.Real;
						if ( ! animate) {
							basicView.LayerTint(tint, 0, true);
						} else {
							Match(Token.Comma);
							GetNextToken();
							value = ExprReal(0);
							int duration = (int)value.Real;
							basicView.LayerTint(tint, duration, true);
						}
						break;
					}

					case Token.Flip:
						GetNextToken();
						basicView.LayerFlip();
						break;

					case Token.Mirror:
						GetNextToken();
						basicView.LayerMirror();
						break;

					case Token.Free:
						GetNextToken();
						basicView.LayerFree();
						break;

					default:
						throw new BasicException(BasicError.ValidModifierExpected);
				}
				hasModifier = true;
			}
		} // end of basicLayer method

		/// <summary>
		/// SPRITE command.
		/// </summary>
		private void basicSprite() {
			// Same select-then-modifiers loop as TILEMAP.
			bool hasModifier = false;
			Value value = ExprReal(0);
			int spriteId = (int)value.Real;
			basicView.Sprite(spriteId);
			while (true) {
				switch (currToken) {
					case Token.EOL:
					case Token.Colon:
						if ( ! hasModifier) throw new BasicException(BasicError.ValidModifierExpected);
						return;

					case Token.Use:
						GetNextToken();
						switch (currToken) {
							case Token.TileMap: {
								GetNextToken();
								value = ExprReal(0);
								int tileMapId = (int)value.Real;
								basicView.SpriteUseTileMap(tileMapId);
								break;
							}
							case Token.Bitmap: {
								GetNextToken();
								value = ExprReal(0);
								int bitmapId = (int)value.Real;
								basicView.SpriteUseBitmap(bitmapId);
								break;
							}
							default:
								throw new BasicException(BasicError.ValidModifierExpected);
						}
						break;

					case Token.Select:
						GetNextToken();
						// SELECT ALL takes no argument. Otherwise a string expression names the
						// selection.
						if (currToken == Token.All) {
							GetNextToken();
							basicView.SpriteSelectAll();
						} else {
							value = ExprString(0);
							string selection = value.String;
							basicView.SpriteSelect(selection);
						}
						break;

					case Token.Target:
						GetNextToken();
						basicView.TargetSpriteSafe(spriteId);
						break;

					case Token.Show:
						GetNextToken();
						// SHOW COLLISION CIRCLE toggles the collision circle display, while plain
						// SHOW acts on the sprite itself. A missing CIRCLE fails in Match.
						if (currToken == Token.Collision) {
							GetNextToken();
							Match(Token.Circle);
							GetNextToken();
							basicView.SpriteShowCollisionCircle();
						} else {
							basicView.SpriteShow();
						}
						break;

					case Token.Hide:
						GetNextToken();
						// Mirrors SHOW: COLLISION CIRCLE hides the circle display, and plain HIDE
						// hides the sprite.
						if (currToken == Token.Collision) {
							GetNextToken();
							Match(Token.Circle);
							GetNextToken();
							basicView.SpriteHideCollisionCircle();
						} else {
							basicView.SpriteHide();
						}
						break;

					case Token.Layer: {
						GetNextToken();
						value = ExprReal(0);
						int layerId = (int)value.Real;
						basicView.SpriteLayer(layerId);
						break;
					}

					case Token.Priority: {
						GetNextToken();
						value = ExprReal(0);
						int priority = (int)value.Real;
						basicView.SpritePriority(priority);
						break;
					}

					case Token.Anchor: {
						GetNextToken();
						value = ExprReal(0);
						// Anchor values are narrowed to float for SpriteAnchor, while size and
						// step stay double.
						float anchorX = (float)value.Real;
						Match(Token.Comma);
						GetNextToken();
						value = ExprReal(0);
						float anchorY = (float)value.Real;
						basicView.SpriteAnchor(anchorX, anchorY);
						break;
					}

					case Token.XYSize: {
						GetNextToken();
						value = ExprReal(0);
						double width = value.Real;
						Match(Token.Comma);
						GetNextToken();
						value = ExprReal(0);
						double height = value.Real;
						basicView.SpriteXYSize(width, height);
						break;
					}

					case Token.XYStep: {
						GetNextToken();
						value = ExprReal(0);
						double stepX = value.Real;
						Match(Token.Comma);
						GetNextToken();
						value = ExprReal(0);
						double stepY = value.Real;
						basicView.SpriteXYStep(stepX, stepY);
						break;
					}

					case Token.Move: {
						GetNextToken();
						int x = 0;
						int y = 0;
						// There are three forms. MOVE TO x,y,duration animates, MOVE RELATIVE x,y
						// offsets, and plain MOVE x,y places the sprite at once with duration 0.
						// Coordinates are truncated to int in every form.
						if (currToken == Token.To) {
							// Animated move
							GetNextToken();
							value = ExprReal(0);
							x = (int)value.Real;
							Match(Token.Comma);
							GetNextToken();
							value = ExprReal(0);
							y = (int)value.Real;
							Match(Token.Comma);
							GetNextToken();
							value = ExprReal(0);
							int duration = (int)value.Real;
							basicView.SpriteMove(x, y, duration, true);
						} else if (currToken == Token.Relative) {
							// Relative move
							GetNextToken();
							value = ExprReal(0);
							x = (int)value.Real;
							Match(Token.Comma);
							GetNextToken();
							value = ExprReal(0);
							y = (int)value.Real;
							basicView.SpriteMoveRelative(x, y);
						} else {
							// Immediate move
							value = ExprReal(0);
							x = (int)value.Real;
							Match(Token.Comma);
							GetNextToken();
							value = ExprReal(0);
							y = (int)value.Real;
							basicView.SpriteMove(x, y, 0, true);
						}
						break;
					}

					case Token.Scale: {
						GetNextToken();
						// Same TO rule as the layer SCALE: only the animated form takes a trailing
						// duration.
						bool animate = currToken == Token.To;
						if (animate) GetNextToken();
						value = ExprReal(0);
						double scaleX = value.Real;
						Match(Token.Comma);
						GetNextToken();
						value = ExprReal(0);
						double scaleY = value.Real;
						if ( ! animate) {
							basicView.SpriteScale(scaleX, scaleY, 0, true);
						} else {
							Match(Token.Comma);
							GetNextToken();
							value = ExprReal(0);
							int duration = (int)value.Real;
							basicView.SpriteScale(scaleX, scaleY, duration, true);
						}
						break;
					}

					case Token.Rotate: {
						GetNextToken();
						bool animate = currToken == Token.To;
						if (animate) GetNextToken();
						value = ExprReal(0);
						double angle = value.Real;
						if ( ! animate) {
							basicView.SpriteRotate(angle, 0, true);
						} else {
							Match(Token.Comma);
							GetNextToken();
							value = ExprReal(0);
							int duration = (int)value.Real;
							basicView.SpriteRotate(angle, duration, true);
						}
						break;
					}

					case Token.Tint: {
						GetNextToken();
						bool animate = currToken == Token.To;
						if (animate) GetNextToken();
						value = ExprReal(0);
						uint tint = (uint)value.Real;
						if ( ! animate) {
							basicView.SpriteTint(tint, 0, true);
						} else {
							Match(Token.Comma);
							GetNextToken();
							value = ExprReal(0);
							int duration = (int)value.Real;
							basicView.SpriteTint(tint, duration, true);
						}
						break;
					}

					case Token.Flip:
						GetNextToken();
						basicView.SpriteFlip();
						break;

					case Token.Mirror:
						GetNextToken();
						basicView.SpriteMirror();
						break;

					// CIRCLE is mandatory after COLLISION here, and the radius is truncated to
					// int.
					case Token.Collision: {
						GetNextToken();
						Match(Token.Circle);
						GetNextToken();
						value = ExprReal(0);
						int radius = (int)value.Real;
						basicView.SpriteCollisionCircle(radius);
						break;
					}

					case Token.Free:
						GetNextToken();
						basicView.SpriteFree();
						break;

					default:
						throw new BasicException(BasicError.ValidModifierExpected);
				}
				hasModifier = true;
			}
		} // end of basicSprite method


		//
		//  Diagnostics/errors
		//

		/// <summary>
		/// Gets the warning text.
		/// </summary>
		/// <returns>The warning text.</returns>
		/// <param name="warning">Warning.</param>
		/// <param name="data">Data.</param>
		public static string GetWarningText(BasicWarning warning, string data = "") {
			// None returns the bare word with no " warning" suffix.
			if (warning == BasicWarning.None) return "None";
			// Same placeholder rules as GetErrorText. The " warning" suffix is added first, then
			// "* " is dropped when data is empty, or each "*" is replaced by the quoted data.
			string text = getWarningText(warning) + " warning";
			if (data == "") {
				text = text.Replace("* ", "");
			} else {
				text = text.Replace("*", $"\"{data}\"");
			}
			return text;
		}
		private static string getWarningText(BasicWarning warning) {
			switch (warning) {
				case BasicWarning.RedoFromStart: return "Redo From Start";
				case BasicWarning.ExtraIgnored: return "Extra Ignored";
				// Any warning not listed falls back to "Unknown", giving "Unknown warning".
				default: return "Unknown";
			}
		}


		/// <summary>
		/// Gets the error text.
		/// </summary>
		/// <returns>The error text.</returns>
		/// <param name="error">Error.</param>
		/// <param name="data">Data.</param>
		public static string GetErrorText(BasicError error, string data = "") {
			// None returns the bare word with no " error" suffix.
			if (error == BasicError.None) return "None";
			// The suffix is appended before the placeholder is handled, so a "*" that ends the
			// message text is followed by a space and goes with it. For example "Foo *" becomes
			// "Foo * error" and then "Foo error".
			string text = getErrorText(error) + " error";
			// With no data every "* " is dropped. With data every "*" becomes the quoted data, so
			// "Line * missing" with data 10 gives: Line "10" missing error.
			if (data == "") {
				text = text.Replace("* ", "");
			} else {
				text = text.Replace("*", $"\"{data}\"");
			}
			return text;
		} // end of GetErrorText method

	} // end of Interpreter class

} // end of BrivoZo.Liquid namespace
