/*
 * Starts the Liquid BASIC host. Main checks the command line and the Documents Liquid folders,
 * records the clock origin and reads an optional OpenAI key. It then builds an OpenTK window, the
 * OpenGL state, the Exec and RenderEngine objects and a BASIC interpreter, and runs the window
 * loop at 60 updates per second. All state lives in static fields that Main fills in order, so
 * properties such as ScreenWidth, SystemClock or Exec work only after Main has set the window,
 * timer or exec they read. During the loop, window events pass input to exec, each update frame
 * calls exec.Epoch and closes the window when it returns true, and each render frame drives the
 * render engine.
 */
using System;
using System.IO;
using System.Windows.Forms;
using OpenTK;
using OpenAI_API;
using BrivoZo.Exec;
using BrivoZo.Sprockets;
using System.Drawing;

namespace BrivoZo
{
    public class Program
    {
        // BOOT-MODE:
        //   APPLET   = expect to run a single APPLET
        //   APP      = expect to run a single APP
        //   BASIC    = expect to run a Liquid BASIC interpreter
        //   SHELL    = expect to run a Liquid SHELL
        //   ORBITAL  = allow triple-tapping F12 to invoke the ORBITAL desktop
        //   SCHEMA   = expect to run the CLR loading hook to invoke the Metabase VM
        public const BootMode BOOT_MODE = BootMode.BASIC;

        public static string TracerL = "";
        public static string TracerR = "";

        public static double BumpCount;
        public static int BreakWhenFreedId;

        // Filepath where assets are loaded from
        private static string basePath = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// The concatenation relies on BaseDirectory ending in a path separator, which gives a path
        /// such as ...\Assets\.
        /// </summary>
        private static string assetsPath = AppDomain.CurrentDomain.BaseDirectory + "Assets\\";

        public static string AssetsPath { get { return assetsPath; } }

        public const string TITLE = "Liquid BASIC 3";
        public const int BUILD = 21737;
        public const double VERSION = 3.00;
        public const double BASIC_VERSION = 3.07;
        public const bool BETA = true;
        public const string RELEASED = "July 31, 2023";
        public const string OPENAI_API_KEY_FILENAME = "OpenAI API Key.txt";
        public const string OPENAI_API_URL_FILENAME = "OpenAI API Url.txt";

        public const bool IS_REGISTERED = true;

        // MaxSandBoxes
        public const int MAX_SANDBOXES = 8;

        // Base window dimensions
        public const int WIDTH = 1920;
        public const int HEIGHT = 1080;

        // Video modes
        public const bool IS_FULLSCREEN = false;
        public const bool IS_HIRES = false;
        public const bool IS_MULTISAMPLED = false;
        public const int SAMPLES = 4;

        // VSync mode
        public const OpenTK.VSyncMode VSYNC = OpenTK.VSyncMode.On;

        public const bool SPLASH_SCREEN = false;

        // PreEmptive Multitasking Mode
        public const bool USE_PREEMPTIVE_MULTITASKING = true;

        // Quantum definitions to control task switching in liquidOS
        public const int QUANTUM_PROCESS = 1000;
        public const int QUANTUM_WIDGET = 1000;
        public const int QUANTUM_APP = 5000;
        public const int QUANTUM_APPLET = 2500;
        public const int QUANTUM_BASIC = 3333;
        public const int QUANTUM_SHELL = 3333;
        public const int QUANTUM_SCHEMA = 3500;
        public const int QUANTUM_ACTIVE_SANDBOX = 10000;
        public const int QUANTUM_INACTIVE_SANDBOX = 3333;

        public const int EPOCH = 13333;

        // VM parameters
        public const int VM_STACK_SIZE = 4096;
        public const int VM_CALL_STACK_SIZE = 64;

        // GUI 'dead zone' delay rate in milliseconds
        public const int GUI_DELAY = 80;

        // GUI Font Size
        public const int GUI_FONT_SIZE = 15;

        // GUI Code Font Size
        public const int GUI_CODE_SIZE = 15;

        // GUI Colors
        public const uint DEFAULT_BORDER = 0xFF000000;
        public const uint DEFAULT_BACKGROUND = 0xFF101010;

        // TIMESTAMP
        public const string TIMESTAMP = "HH:mm:ss";
        public const string DATESTAMP = "yyyy-MM-dd";

        // TIMESTAMP-LENGTH
        public const int TIMESTAMP_LENGTH = 10;
        public const int DATESTAMP_LENGTH = 12;

        // Liquid directories on the user's filesystem
        private static string liquidBasicPath;
        private static string liquidPath;
        private static string liquidLogsPath;
        private static string liquidTempPath;
        private static string liquidTemplatesPath;
        private static string liquidUserPath;
        private static string liquidUserEtcPath;
        private static string liquidUserProjectsPath;
        private static string liquidUserSolutionsPath;
        private static string liquidUserWarehousesPath;
        private static string liquidUserModelsPath;

        // Liquid directory properties
        public static string LiquidBasicPath { get { return liquidBasicPath; } }
        public static string LiquidPath { get { return liquidPath; } }
        public static string LiquidLogsPath { get { return liquidLogsPath; } }
        public static string LiquidTempPath { get { return liquidTempPath; } }
        public static string LiquidTemplatesPath { get { return liquidTemplatesPath; } }
        public static string LiquidUserPath { get { return liquidUserPath; } }
        public static string LiquidUserEtcPath { get { return liquidUserEtcPath; } }
        public static string LiquidUserProjectsPath { get { return liquidUserProjectsPath; } }
        public static string LiquidUserSolutionsPath { get { return liquidUserSolutionsPath; } }
        public static string LiquidUserWarehousesPath { get { return liquidUserWarehousesPath; } }
        public static string LiquidUserModelsPath { get { return liquidUserModelsPath; } }

        private static bool isFullScreen;
        private static bool hasTitleBar;
        private static bool hasSandBar;
        private static bool hasMenuBar;

        /// <summary>
        /// This is the height of the bars drawn above the BASIC screen. With the flags Main sets
        /// (no title bar, a sand bar), it is 0 + 32 = 32.
        /// </summary>
        public static int Header { get { return TitleBarHeight + SandBarHeight; } }
        public static bool IsFullScreen { get { return isFullScreen; } }

        private static GameWindow gameWindow;
        public static GameWindow GameWindow { get { return gameWindow; } }
        /// <summary>
        /// Reads gameWindow, so it throws until Main has created the window.
        /// </summary>
        public static int ScreenWidth { get { return gameWindow.Width; } }
        /// <summary>
        /// The window is created 800 + 32 = 832 pixels high, so this returns 800, the drawable
        /// height below the header.
        /// </summary>
        public static int ScreenHeight { get { return gameWindow.Height - Header; } }

        private static HiResTimer hiResTimer;
        private static long startTime = 0;

        private static Random random;
        public static Random Random { get { return random; } }

        private static bool hasOpenAi;
        private static string openAiApiKey;
        private static string openAiApiUrlFormat;

        public static bool HasOpenAI { get { return hasOpenAi; } }
        public static string OpenAIAPIKey { get { return openAiApiKey; } }
        public static string OpenAIAPIUrlFormat { get { return openAiApiUrlFormat; } }

        // Get the liquidOS microcode operations
        private static Microcode microcode;
        public static Microcode Microcode { get { return microcode; } }

        // Get an instance of the main execution object
        private static Exec.Exec exec;
        public static Exec.Exec Exec { get { return exec; } }

        // Run the main RenderEngine
        private static RenderEngine renderEngine;
        public static RenderEngine RenderEngine { get { return renderEngine; } }

        public static bool HasTitleBar { get { return hasTitleBar; } }

        /// <summary>
        /// Each bar height is a fixed 32 pixels when its flag is set and 0 otherwise, so layout
        /// code can add the heights without checking the flags.
        /// </summary>
        public static int TitleBarHeight
        {
            get
            {
                if (!hasTitleBar)
                    return 0;

                return 32;
            }
        }

        public static bool HasSandBar { get { return hasSandBar; } }

        public static int SandBarHeight
        {
            get
            {
                if (!hasSandBar)
                    return 0;

                return 32;
            }
        }

        public static bool HasMenuBar { get { return hasMenuBar; } }

        public static int MenuBarHeight
        {
            get
            {
                if (!hasMenuBar)
                    return 0;

                return 32;
            }
        }

        /// <summary>
        /// Unlike the other bars, the tool bar height is 32 with no flag to turn it off.
        /// </summary>
        public static int ToolBarHeight
        {
            get
            {
                return 32;
            }
        }

        // System clock in milliseconds
        public static int SystemClock
        {
            get
            {
                // Ticks elapsed since startTime are divided by ticks per millisecond. With a
                // Frequency of 10,000,000, there are 10,000 ticks per millisecond, so 25,000,000
                // ticks give 2,500 ms. The int result holds about 24.8 days of run time.
                var clock = hiResTimer.Value - startTime;
                double ticksPerMS = ((double)hiResTimer.Frequency / 1000);
                int clockMS = (int)((double)clock / ticksPerMS);
                return clockMS;
            }
        }

        // System clock in microseconds
        public static long AtomicClock
        {
            get
            {
                var clock = hiResTimer.Value - startTime;
                double ticksPerMicrosecond = ((double)hiResTimer.Frequency / 1000000);
                // The division is done in double, so a Frequency below one million still gives a
                // fractional ticks-per-microsecond instead of zero. With a Frequency of
                // 10,000,000, 25,000,000 ticks give 2,500,000 µs.
                long clockMicroseconds = (long)((double)clock / ticksPerMicrosecond);
                return clockMicroseconds;
            }
        }

        public static long StartTime { get { return startTime; } }

        public static int UpdateFrameCount = 0;
        public static int RenderFrameCount = 0;
        public static int[] ClassCounters = new int[Enum.GetNames(typeof(LiquidClass)).Length - 17];

        // Run the program
        // ==========
        // LBASIC.EXE
        // ==========
        [STAThread]
        public static void Main(string[] args)
        {
            // Intercept thread and unhandled exceptions and route them to our logging engine
            Application.ThreadException += new System.Threading.ThreadExceptionEventHandler(OnThreadException);
            // Both handlers are attached before any other startup step, so exceptions thrown
            // during startup also reach them. Application.ThreadException catches Windows Forms
            // thread exceptions, and the AppDomain event catches the rest.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

            // Relative file names used later, such as the OpenAI key and URL files and
            // LiquidBasic.ico, then resolve next to the executable wherever the program was
            // launched from.
            Directory.SetCurrentDirectory(basePath);

            // Parse command line args which should contain the path to an BASIC program
            string initProgram = "";
            // One argument is taken as a BASIC program path; a quoted path with spaces still
            // counts as one. With no argument the interpreter starts empty, and with more than one
            // the program shows an error and exits.
            if (args.Length == 1)
            {
                initProgram = args[0];
            }
            else if (args.Length > 1)
            {
                System.Windows.Forms.MessageBox.Show
                (
                    "Unable to parse the command line",
                    TITLE,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
                return;
            }

            // Verify that the main Liquid directory exists
            var userPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\";
            if (userPath == "")
            {
                System.Windows.Forms.MessageBox.Show
                (
                    "Unable to find the " + userPath + " folder",
                    TITLE,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
                return;
            }

            // Only this folder must exist, for example Documents\Liquid\BASIC\. The Studio 3
            // folders below are derived here but are neither checked nor created.
            liquidBasicPath = userPath + "Liquid\\BASIC\\";
            if (!Directory.Exists(liquidBasicPath))
            {
                System.Windows.Forms.MessageBox.Show
                (
                    "Unable to find the " + liquidBasicPath + " folder",
                    TITLE,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
                return;
            }

            // The liquidOS folders, under the Studio folder the compiler also uses (Temp, User).
            liquidPath = userPath + "Liquid\\Studio 3\\";
            liquidLogsPath = liquidPath + "Logs\\";
            liquidTempPath = liquidPath + "Temp\\";
            liquidTemplatesPath = liquidPath + "Templates\\";
            liquidUserPath = liquidPath + "User\\";
            liquidUserEtcPath = liquidUserPath + "Etc\\";
            liquidUserProjectsPath = liquidUserPath + "Projects\\";
            liquidUserSolutionsPath = liquidUserPath + "Solutions\\";
            liquidUserWarehousesPath = liquidUserPath + "Warehouses\\";
            liquidUserModelsPath = liquidUserPath + "Models\\";

            WriteLog(new string('=', GUI_DELAY));
            WriteLog("BrivoZo has started");
            WriteLog(new string('-', GUI_DELAY));

            // Allocate our HiResTimer instance and save the starting real time of the clock
            hiResTimer = new HiResTimer();
            // Both SystemClock and AtomicClock subtract this value, so they count from this point
            // in Main.
            startTime = hiResTimer.Value;

            // Allocate our random number generator
            random = new Random();

            hasOpenAi = false;
            openAiApiKey = "";
            if (System.IO.File.Exists(OPENAI_API_KEY_FILENAME))
            {
                var key = System.IO.File.ReadAllText(OPENAI_API_KEY_FILENAME);
                // The file must hold exactly 51 characters starting with "sk-". The text is not
                // trimmed, so a trailing newline makes the length 52 and the key is skipped with
                // no message.
                if ((key.Length == 51) && (key.Substring(0,3) == "sk-"))
                {
                    try
                    {
                        // If the constructor or a file read throws, the catch shows a warning and
                        // leaves hasOpenAi false and the key empty.
                        var openai = new OpenAIAPI(key);
                        // A file beside the key can point the client at another service, as a format
                        // like "http://127.0.0.1:8089/{0}/{1}" ({0} the API version, {1} the endpoint).
                        openAiApiUrlFormat = System.IO.File.Exists(OPENAI_API_URL_FILENAME) ? System.IO.File.ReadAllText(OPENAI_API_URL_FILENAME).Trim() : openai.ApiUrlFormat;
                        // The flag and key are set only after the URL format has been resolved, so
                        // a failure earlier in the try block leaves both at their defaults.
                        hasOpenAi = true;
                        openAiApiKey = key;
                    }
                    catch
                    {
                        System.Windows.Forms.MessageBox.Show
                        (
                            "Unable to initialize OpenAI with the OpenAI API Key provided.",
                            TITLE,
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning
                        );

                    }
                }
            }

            // Initialize our microcode and compile-time AST
            microcode = new Microcode();

            // Initialize our OpenTK environment
            ToolkitOptions options = new ToolkitOptions();
            // With IS_HIRES false, the toolkit starts with high-resolution support turned off.
            options.EnableHighResolution = IS_HIRES;

            // The toolkit stays alive for the whole loop and is disposed only after FreeGL,
            // including on the early return when no window is made.
            using (var toolKit = Toolkit.Init(options))
            {
                isFullScreen = IS_FULLSCREEN;
                // The title bar follows the full-screen flag. With IS_FULLSCREEN false, Header
                // works out to 32 (sand bar only), and the window height below comes to 832.
                hasTitleBar = isFullScreen;
                hasSandBar = true;
                hasMenuBar = false;
                // The window opens at 1280x800 rather than the WIDTH and HEIGHT constants, with the
                // header (the sand bar) above the BASIC screen.
                gameWindow = NewGameWindow(isFullScreen, 1280, 800 + Header);

                // If no window is made, the program returns here and the using block still
                // disposes the toolkit.
                if (gameWindow == null)
                    return;

                // Initialize our color wheel array for plasmaColor
                Sprockets.Color.Init();

                // Initialize our OpenGL Environment
                Sprockets.Graphics.InitGL();

                // Initialize our main execution object
                exec = new Exec.Exec();

                // Initialize our RenderEngine
                renderEngine = new RenderEngine();

                // The admin is loaded before the interpreter. The interpreter is then started with
                // the one-argument overload when no path was given, and with the path plus an
                // empty second argument otherwise.
                exec.LoadAdmin(String.Empty);

                // Load and Run a new instance of the Liquid BASIC Interpreter
                if (initProgram == "")
                    exec.LoadBasicInterpreter("");
                else
                    exec.LoadBasicInterpreter(initProgram, "");

                // Start our GameLoop - we don't need to pass an UpdateTime, since we have an OnUpdateFrame
                using (gameWindow)
                    gameWindow.Run(60);

                // Cleanup our OpenGL Environment
                Sprockets.Graphics.FreeGL();

                // These lines run only after Run returns, which happens once the window has
                // closed.
                WriteLog(new string('-', GUI_DELAY));
                WriteLog("BrivoZo has ended");
                WriteLog(new string('=', GUI_DELAY));
            }
        }

        // Handle unhandled exceptions on anything not on the main thread
        public static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject.ToString includes the stack trace, so the message box shows where
            // the failure came from.
            var message = "CurrentDomain_UnhandledException: " + e.ExceptionObject.ToString();
            WriteLog(message);
            MessageBox.Show(message, "Guru Meditation Error");
        }

        // Handle thread exceptions something not on the main thread
        public static void OnThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            var message = "OnThreadException: " + e.Exception.ToString();
            WriteLog(message);
            MessageBox.Show(message, "Guru Meditation Error");
        }

        /// <summary>
        /// Returns the chosen path, or "" when the user cancels. Without an initialDirectory,
        /// RestoreDirectory puts the process's current directory back after the dialog, keeping the
        /// relative names set up in Main working. With an initialDirectory, the dialog may leave
        /// the current directory at the folder chosen.
        /// </summary>
        public static string OpenFileDialog(string filter, bool checkFileExists, string defaultExt="", int filterIndex = 1, string initialDirectory = "")
        {
            string file = "";

            OpenFileDialog openFileDialog;
            if (initialDirectory == "")
            {
                openFileDialog = new OpenFileDialog
                {
                    Filter = filter,
                    DefaultExt = defaultExt,
                    FilterIndex = filterIndex,
                    Multiselect = false,
                    CheckFileExists = checkFileExists,
                    RestoreDirectory = true
                };
            }
            else
            {
                openFileDialog = new OpenFileDialog
                {
                    Filter = filter,
                    DefaultExt = defaultExt,
                    FilterIndex = filterIndex,
                    Multiselect = false,
                    CheckFileExists = checkFileExists,
                    RestoreDirectory = false,
                    InitialDirectory = initialDirectory
                };
            }

            // ShowDialog is modal, so the calling thread, and with it the window loop, waits here
            // until the dialog closes.
            var result = openFileDialog.ShowDialog();
            // Nothing else runs the Windows Forms message loop: the closed dialog leaves the screen,
            // and gives the keyboard back, only when it runs.
            Application.DoEvents();
            if (result == DialogResult.OK)
                file = openFileDialog.FileName;

            return file;
        }

        /// <summary>
        /// These wrappers differ only in their filter strings. Each filter is a list of
        /// "label|pattern" pairs, and a FilterIndex of 1 selects the first pair.
        /// </summary>
        public static string OpenFileDialog_All(bool checkFileExists, string initialDirectory = "")
        {
            return OpenFileDialog("All files (*.*)|*.*", checkFileExists, "", 1, initialDirectory);
        }

        public static string OpenFileDialog_BASIC(bool checkFileExists, string initialDirectory="")
        {
            return OpenFileDialog("BASIC files (*.bas)|*.bas|All files (*.*)|*.*", checkFileExists,"",1, initialDirectory);
        }

        public static string OpenFileDialog_Code(bool checkFileExists, string initialDirectory = "")
        {
            return OpenFileDialog("Code files (*.ldc;*.ldi)|*.ldc;*.ldi|All files (*.*)|*.*", checkFileExists,"",1, initialDirectory);
        }

        public static string OpenFileDialog_Executable(bool checkFileExists, string initialDirectory = "")
        {
            return OpenFileDialog("Executable files (*.ldx)|*.ldx|All files (*.*)|*.*", checkFileExists, "", 1, initialDirectory);
        }

        public static string OpenFileDialog_CodeOrExecutable(bool checkFileExists, string initialDirectory = "")
        {
            return OpenFileDialog("Code or executable files (*.ldc;*.ldx)|*.ldc;*.ldx|All files (*.*)|*.*", checkFileExists, "", 1, initialDirectory);
        }

        /// <summary>
        /// Returns "" when the user cancels. When checkFileExists is true, only an existing file
        /// can be chosen.
        /// </summary>
        public static string SaveFileDialog(string filter, bool checkFileExists, string defaultExt = "", int filterIndex = 1, string initialDirectory = "")
        {
            string file = "";

            SaveFileDialog saveFileDialog;
            if (initialDirectory == "")
            {
                saveFileDialog = new SaveFileDialog
                {
                    Filter = filter,
                    DefaultExt = defaultExt, 
                    FilterIndex = filterIndex,
                    CheckFileExists = checkFileExists,
                    RestoreDirectory = true
                };
            }
            else
            {
                saveFileDialog = new SaveFileDialog
                {
                    Filter = filter,
                    DefaultExt = defaultExt,
                    FilterIndex = filterIndex,
                    CheckFileExists = checkFileExists,
                    RestoreDirectory = false,
                    InitialDirectory = initialDirectory
                };
            }

            var result = saveFileDialog.ShowDialog();
            if (result == DialogResult.OK)
                file = saveFileDialog.FileName;

            return file;
        }

        /// <summary>
        /// Passes false for checkFileExists, so a new file name is accepted.
        /// </summary>
        public static string SaveFileDialog_Code()
        {
            return SaveFileDialog("Code files (*.ldc;*.ldi)|*.ldc;*.ldi|All files (*.*)|*.*", false, "", 1, "");
        }

        public static void WriteLog(string info)
        {
        }

        public static GameWindow NewGameWindow(bool isFullScreen, int width, int height)
        {
            var screenWidth = Screen.PrimaryScreen.Bounds.Width;
            var screenHeight = Screen.PrimaryScreen.Bounds.Height;
            // This gives 8 bits for each of the red, green, blue and alpha channels, with a 24-bit
            // depth buffer and an 8-bit stencil buffer.
            var colorFormat = new OpenTK.Graphics.ColorFormat(8, 8, 8, 8);
            var graphicsMode = new OpenTK.Graphics.GraphicsMode(colorFormat, 24, 8);  // depth, stencil buffer and alpha

            GameWindow gameWindow;

            if (isFullScreen)
            {
                gameWindow = new GameWindow(width, height, graphicsMode);
                gameWindow.WindowState = OpenTK.WindowState.Fullscreen;
                gameWindow.WindowBorder = OpenTK.WindowBorder.Fixed;
                
                // The icon is loaded by a relative name, so it depends on the working directory
                // Main sets; the Icon constructor throws if the file is missing.
                gameWindow.Icon = new Icon("LiquidBasic.ico");

                gameWindow.Title = TITLE;
                gameWindow.VSync = VSYNC;
            }
            else
            {
                gameWindow = new GameWindow(width, height, graphicsMode);
                gameWindow.WindowState = OpenTK.WindowState.Normal;
                gameWindow.WindowBorder = OpenTK.WindowBorder.Fixed;
                gameWindow.Icon = new Icon("LiquidBasic.ico");
                gameWindow.Title = TITLE;
                gameWindow.Width = width;
                gameWindow.Height = height;
                gameWindow.VSync = VSYNC;
            }

            if (gameWindow == null)
            {
                MessageBox.Show("Unable to initialize the OpenTK GameWindow", TITLE, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }

            if (!isFullScreen)
            {
                // Centers the window on the primary screen. For example, a 1920x1080 screen and a
                // 1280x832 window give x = 320 and y = 124. A window larger than the screen gets a
                // negative offset.
                if (screenWidth != 0 && screenHeight != 0)
                {
                    var x = (screenWidth - width) / 2;
                    var y = (screenHeight - height) / 2;
                    gameWindow.Location = new System.Drawing.Point(x, y);
                }
            }

            // The handlers use exec and renderEngine, which Main creates after this method returns
            // but before Run starts the loop that raises these events.
            gameWindow.Closed += gameWindow_Closed;
            gameWindow.KeyDown += gameWindow_KeyDown;
            gameWindow.KeyUp += gameWindow_KeyUp;
            gameWindow.MouseMove += gameWindow_MouseMove;
            gameWindow.MouseDown += gameWindow_MouseDown;
            gameWindow.MouseUp += gameWindow_MouseUp;
            gameWindow.MouseWheel += gameWindow_MouseWheel;
            gameWindow.Move += gameWindow_Move;
            gameWindow.Resize += gameWindow_Resize;
            gameWindow.WindowStateChanged += gameWindow_WindowStateChanged;
            gameWindow.UpdateFrame += gameWindow_UpdateFrame;
            gameWindow.RenderFrame += gameWindow_RenderFrame;

            return gameWindow;
        }

        /// <summary>
        /// Closing the window raises Closed, which kills exec and the render engine, and then lets
        /// Run return to Main.
        /// </summary>
        public static void Close()
        {
            gameWindow.Close();
        }

        private static void gameWindow_Closed(object sender, EventArgs e)
        {
            // Both engines are stopped here when the window closes, exec first.
            exec.Kill();
            renderEngine.Kill();
        }

        private static void gameWindow_KeyDown(object sender, OpenTK.Input.KeyboardKeyEventArgs e)
        {
            // TranslateKey maps the OpenTK key to the program's own key code. A result of 0 means
            // there is no mapping, so the key is dropped.
            var key = BrivoZo.Sprockets.Input.TranslateKey(e.Key);
            if (key != 0)
            {
                exec.KeyDown(key);
            }
        }

        private static void gameWindow_KeyUp(object sender, OpenTK.Input.KeyboardKeyEventArgs e)
        {
            var key = BrivoZo.Sprockets.Input.TranslateKey(e.Key);
            if (key != 0)
            {
                exec.KeyUp(key);
            }
        }

        private static void gameWindow_MouseMove(object sender, OpenTK.Input.MouseMoveEventArgs e)
        {
            exec.MouseMove(e.X, e.Y);
        }

        private static void gameWindow_MouseDown(object sender, OpenTK.Input.MouseButtonEventArgs e)
        {
            // The left button is sent as 0 and the right button as 1; other buttons are ignored.
            if (e.Button == OpenTK.Input.MouseButton.Left)
            {
                exec.MouseDown(e.IsPressed, 0);
            }
            else if (e.Button == OpenTK.Input.MouseButton.Right)
            {
                exec.MouseDown(e.IsPressed, 1);
            }
        }

        private static void gameWindow_MouseUp(object sender, OpenTK.Input.MouseButtonEventArgs e)
        {
            if (e.Button == OpenTK.Input.MouseButton.Left)
            { 
                // IsPressed is passed along as it is, so on a release exec receives false.
                exec.MouseUp(e.IsPressed, 0);
            }
            else if (e.Button == OpenTK.Input.MouseButton.Right)
            {
                exec.MouseUp(e.IsPressed, 1);
            }
        }

        private static void gameWindow_MouseWheel(object sender, OpenTK.Input.MouseWheelEventArgs e)
        {
            // Delta is the change in wheel position since the previous wheel event.
            exec.MouseWheel(e.Delta);
        }

        private static void gameWindow_Move(object sender, EventArgs e)
        {
        }

        private static void gameWindow_Resize(object sender, EventArgs e)
        {
        }

        private static void gameWindow_WindowStateChanged(object sender, EventArgs e)
        {
           Sprockets.Graphics.GetError();
        }

        private static void gameWindow_UpdateFrame(object sender, FrameEventArgs e)
        {
            // Each update refreshes the plasma color, polls the mouse and then runs one exec
            // epoch, in that order. Sleep(0) afterwards gives up the rest of the time slice to
            // other ready threads.
            UpdateFrameCount++;

            // Display the updated plasma color
            BrivoZo.Sprockets.Color.UpdatePlasmaColor();

            // Poll the mouse button state for Check-Box FSMs
            BrivoZo.Sprockets.Input.MouseUpdate();

            // Close the window once the epoch reports that execution has ended
            if (exec.Epoch())                
                gameWindow.Close();
            else
                System.Threading.Thread.Sleep(0);
        }

        private static void gameWindow_RenderFrame(object sender, FrameEventArgs e)
        {
            // Rendering is skipped while the window is minimized. Otherwise the render engine's
            // PreRender, Render, PostRender and ReadPixel run in that order.
            RenderFrameCount++;

            // Render pre-Epoch
            if (gameWindow.WindowState != OpenTK.WindowState.Minimized)
            {
                renderEngine.PreRender();

                // Enforce an Epoch of Render for all queued data objects.
                renderEngine.Render();
            }

            if (gameWindow.WindowState != OpenTK.WindowState.Minimized)
            {
                renderEngine.PostRender();
                renderEngine.ReadPixel();
            }

            // Sleep(0) gives up the rest of the time slice to another ready thread of equal
            // priority and returns at once when there is none.
            System.Threading.Thread.Sleep(0);
        }
    }
}
