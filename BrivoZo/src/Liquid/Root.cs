/*
 * Turns file paths into running processes inside the sandbox and holds the shared state they need:
 * executable and media search paths, a table of file-extension associations, a default framebuffer
 * and a single process-manager instance. Constructor must run before anything else, because it
 * creates the lists that the other methods read and fills them. The public load entry points reset
 * loadError to "", then pass the path through optional compilation, FindExecutable and
 * ParseHeader, and finally pick a factory method by header type; each step records failure in
 * loadError, and the next step checks it. Launch routes a path by extension to LoadAndRun, to one
 * of the Exec loaders, or to the tool or widget named by its association. shutdown frees the
 * associations, the framebuffer and the process manager before the base shutdown runs.
 */
using System.Collections.Generic;
using System.IO;


namespace BrivoZo.Liquid
{
  public class Root : BackgroundProcess
  {
    /// <summary>
    /// Filled in order with the Commands, Tools and Widgets folders under LiquidPath; the property
    /// returns this same list object, so a caller's changes affect later lookups.
    /// </summary>
    protected List<string> searchExePath;
    /// <summary>
    /// The user Etc folder is added before the shared Etc folder, so it comes first in the list.
    /// </summary>
    protected List<string> searchMediaPath;
    /// <summary>
    /// Looked up by a linear scan that returns the first match, so for a duplicate extension only
    /// the entry added earliest is used.
    /// </summary>
    protected List<FileAssociation> fileAssociations;
    /// <summary>
    /// An empty string means no error; Compile, ParseHeader and the load paths set it, and callers
    /// test it against "".
    /// </summary>
    protected string loadError;
    protected DefaultFramebuffer defaultFramebuffer;
    /// <summary>
    /// Null until OpenProcessManager creates it, and set back to null when a processRemove event
    /// carrying its id arrives.
    /// </summary>
    protected ProcessManager processManager;

    public List<string> SearchExePath { get { return searchExePath; } }
    public List<string> SearchMediaPath { get { return searchMediaPath; } }
    public string LoadError { get { return loadError; } }
    public DefaultFramebuffer DefaultFramebuffer { get { return defaultFramebuffer; } }
    public ProcessManager ProcessManager { get { return processManager; } }

    // C o n s t r u c t o r

    public Root(BrivoZo.Exec.Sandbox sandbox, int id)
      : base(sandbox, id)
    {
    }

    public override string Inspect()
    {
      return "Root";
    }

    /// <summary>
    /// The base constructor runs first; the lists must exist before initSearchPaths and
    /// loadFileAssociations fill them, and the subscription to its own processRemove event lets
    /// eventHandler clear processManager.
    /// </summary>
    public void Constructor(string arguments)
    {
      base.Constructor(arguments);

      searchExePath = new List<string>();
      searchMediaPath = new List<string>();
      initSearchPaths();

      fileAssociations = new List<FileAssociation>();
      loadFileAssociations();

      loadError = "";
      sandbox.ResourceManager.LoadResources(thisId);
      
      defaultFramebuffer = sandbox.ObjectFactory.NewDefaultFramebuffer(thisId);
      processManager = null;

      RegisterEvent("processAdd");
      RegisterEvent("processRemove");
      RegisterEvent("processRemoving");
      SubscribeEvent(this, "processRemove");
    }

    #region Procedures

    // C o n f i g u r a t i o n

    protected override void setLiquidClass()
    {
      name = "Root";
    }

    // S e a r c h   P a t h s

    private void initSearchPaths()
    {
      searchExePath.Clear();
      // Plain concatenation, so each entry relies on LiquidPath ending in a backslash.
      searchExePath.Add(Program.LiquidPath + "Commands\\");
      searchExePath.Add(Program.LiquidPath + "Tools\\");
      searchExePath.Add(Program.LiquidPath + "Widgets\\");

      searchMediaPath.Clear();
      searchMediaPath.Add(Program.LiquidUserEtcPath);
      searchMediaPath.Add(Program.LiquidPath + "Etc\\");
    }

    // F i l e   A s s o c i a t i o n s

    private void loadFileAssociations()
    {
      var red = BrivoZo.Sprockets.Color.CLUT["red"];
      var orange = BrivoZo.Sprockets.Color.CLUT["orange"];
      var yellow = BrivoZo.Sprockets.Color.CLUT["yellow"];
      var green = BrivoZo.Sprockets.Color.CLUT["green"];
      var cyan = BrivoZo.Sprockets.Color.CLUT["cyan"];
      var blue = BrivoZo.Sprockets.Color.CLUT["blue"];
      var purple = BrivoZo.Sprockets.Color.CLUT["purple"];

      // The five-argument overload stores one tool; the six-argument overload stores a view widget
      // and an editor widget. Executable and project extensions get an empty tool because Launch
      // handles them before it looks at associations.
      addFileAssociation(".txt", "Text files", red, null, "Notepad.ldx");
      addFileAssociation(".lrt", "Rich text files", red, null, "RichNotepad.ldx");
      addFileAssociation(".ldc", "Code files", orange, null, "Codepad.ldx");
      addFileAssociation(".ldi", "Code files", orange, null, "Codepad.ldx");
      addFileAssociation(".ldx", "Executable files", yellow, null, "");
      addFileAssociation(".ldw", "Executable files", yellow, null, "");
      addFileAssociation(".project", "Project files", cyan, null, "");
      addFileAssociation(".solution", "Solution files", cyan, null, "");
      addFileAssociation(".warehouse", "Warehouse files", cyan, null, "");
      addFileAssociation(".model", "Model files", cyan, null, "");
      // Image extensions get colour 0, a view widget and an empty editor widget, so Launch falls
      // through to ImageWidget.ldw.
      addFileAssociations(fileManager.ImageExtensions, "Image files", 0, null, "ImageWidget.ldw", "");
      addFileAssociation(".lts", "TileSet files", blue, null, "TileSetWidget.ldw", "");
      // One image object is passed to both font associations, then returned to the pool and the
      // local reference is cleared.
      var image = sandbox.ObjectFactory.NewImage(Program.AssetsPath + "Images\\GenericText.png", 64, thisId);
      addFileAssociation(".otf", "Font files", 0, image, "FontWidget.ldw", "");
      addFileAssociation(".ttf", "Font files", 0, image, "FontWidget.ldw", "");
      sandbox.ObjectPool.Free(image);
      image = null;
      addFileAssociations(fileManager.SoundExtensions, "Sound files", purple, null, "SoundWidget.ldw", "");
    }

    private void addFileAssociation(string extension, string description, uint color, Image image, string tool)
    {
      var fileAssociation = sandbox.ObjectFactory.NewFileAssociation(extension, tool, thisId);
      fileAssociation.Describe(description);
      fileAssociation.Describe(color);
      fileAssociation.Describe(image);
      fileAssociations.Add(fileAssociation);
    }

    /// <summary>
    /// Same as the tool overload, except that the factory receives a view widget and an editor
    /// widget.
    /// </summary>
    private void addFileAssociation(string extension, string description, uint color, Image image, string viewWidget, string editorWidget)
    {
      var fileAssociation = sandbox.ObjectFactory.NewFileAssociation(extension, viewWidget, editorWidget, thisId);
      fileAssociation.Describe(description);
      fileAssociation.Describe(color);
      fileAssociation.Describe(image);
      fileAssociations.Add(fileAssociation);
    }

    /// <summary>
    /// Adds one association per extension with identical description, colour, image and tool.
    /// </summary>
    private void addFileAssociations(List<string> extensions, string description, uint color, Image image, string tool)
    {
      foreach (string extension in extensions)
      {
        addFileAssociation(extension, description, color, image, tool);
      }
    }

    private void addFileAssociations(List<string> extensions, string description, uint color, Image image, string viewWidget, string editorWidget)
    {
      foreach (string extension in extensions)
      {
        addFileAssociation(extension, description, color, image, viewWidget, editorWidget);
      }
    }

    /// <summary>
    /// Returns each association to the pool but leaves the list itself in place; shutdown clears
    /// the field afterwards.
    /// </summary>
    private void ClearFileAssociations()
    {
      foreach (var fileAssociation in fileAssociations)
      {
        sandbox.ObjectPool.Free(fileAssociation);
      }
    }

    /// <summary>
    /// Exact, case-sensitive comparison that includes the leading dot, matching what
    /// Path.GetExtension returns, e.g. ".txt".
    /// </summary>
    public bool ContainsFileAssociation(string extension)
    {
      foreach (var fileAssociation in fileAssociations)
      {
        if (fileAssociation.Extension == extension)
          return true;
      }
      return false;
    }

    /// <summary>
    /// Returns the first association whose extension matches, or null if none does.
    /// </summary>
    public FileAssociation GetFileAssociation(string extension)
    {
      foreach (var fileAssociation in fileAssociations)
      {
        if (fileAssociation.Extension == extension)
          return fileAssociation;
      }
      return null;
    }

    /// <summary>
    /// Returns the live list rather than a copy.
    /// </summary>
    public List<FileAssociation> GetFileAssociations()
    {
      return fileAssociations;
    }

    // L o a d   M e t h o d s

    public void Compile(string path)
    {
      // Only .ldc paths are compiled; any other extension leaves loadError empty and does nothing.
      loadError = "";

      if (Path.GetExtension(path) == ".ldc")
      {
        var compilerResults = LiquidCompiler.Program.Compile(path, true, true, true);
        if (!compilerResults.Success)
        {
          loadError = compilerResults.Exception;
        }
      }
    }

    /// <summary>
    /// The header is read as a string whose first four characters must be "LDXv" and next four
    /// "3.00", then a cell-size int that must be 32, then the process type as an int. On failure it
    /// sets loadError and returns ProcessType.None. It never clears loadError, so callers reset it
    /// first.
    /// </summary>
    public ProcessType ParseHeader(string path)
    {
      using (var reader = new BinaryReader(File.Open(path, FileMode.Open, FileAccess.Read)))
      {
        string magic = Reader.ReadString(reader);
        if (magic.Substring(0, 4) != "LDXv")
        {
          loadError = "File header is corrupted";
          return ProcessType.None;
        }
        else if (magic.Substring(4, 4) != "3.00")
        {
          loadError = "Unsupported file version";
          return ProcessType.None;
        }
        int sizeOfCell = Reader.ReadInt(reader);
        if (sizeOfCell != 32)
        {
          loadError = "Unsupported architecture";
          return ProcessType.None;
        }
        // Cast without a range check; a value that no case in load or loadAndRun handles reaches
        // their default branch, which throws NotImplementedException.
        return (ProcessType)Reader.ReadInt(reader);
      }
    }

    /// <summary>
    /// FindExecutable returns "" when nothing is found. The loadError test after ParseHeader
    /// depends on Load having already reset loadError.
    /// </summary>
    private Process load(string path, string arguments, int parentId)
    {
      var absolutePath = fileManager.FindExecutable(path);
      if (absolutePath == "")
      {
        loadError = "File \"" + Path.GetFileName(path) + "\" not found";
        return null;
      }

      var type = ParseHeader(absolutePath);
      if (loadError != "")
        return null;

      Process process;

      // Libraries are refused. Process and Widget receive parentId; App, RetroApp and GLApp
      // receive no parent; Applet, RetroApplet and Console receive 0.
      switch (type)
      {
      case ProcessType.Library:
        loadError = "Can't load a Library";
        return null;
      case ProcessType.Process:
        process = sandbox.ObjectFactory.NewProcess(absolutePath, arguments, parentId);
        break;
      case ProcessType.Widget:
        process = sandbox.ObjectFactory.NewWidget(absolutePath, arguments, parentId);
        break;
      case ProcessType.App:
        process = sandbox.ObjectFactory.NewApp(absolutePath, arguments);
        break;
      case ProcessType.RetroApp:
        process = sandbox.ObjectFactory.NewRetroApp(absolutePath, arguments);
        break;
      case ProcessType.Applet:
        process = sandbox.ObjectFactory.NewApplet(absolutePath, arguments, 0);
        break;
      case ProcessType.RetroApplet:
        process = sandbox.ObjectFactory.NewRetroApplet(absolutePath, arguments, 0);
        break;
      case ProcessType.GLApp:
        process = sandbox.ObjectFactory.NewGLApp(absolutePath, arguments);
        break;
      case ProcessType.Console:
        process = sandbox.ObjectFactory.NewConsole(absolutePath, arguments, 0);
        break;
      default:
        throw new System.NotImplementedException();
      }

      // Any non-empty loadError at this point also yields null, and the process just created is
      // not returned.
      if (loadError != "")
        return null;

      // The new process inherits the current directory of this.process.
      process.SetCurrentDirectory(this.process.CurrentDirectory);
      return process;
    }

    /// <summary>
    /// Loads without adding the process to the sandbox or running it. An .ldc is compiled first and
    /// the path is switched to its .ldx sibling, e.g. "game.ldc" becomes "game.ldx". If compilation
    /// fails, the extension stays .ldc, so the else-if branch is skipped and the compiler's message
    /// is kept. Only .ldx is accepted here.
    /// </summary>
    public Process Load(string path, string arguments, int parentId = 0)
    {
      Process process = null;
      loadError = "";

      var extension = Path.GetExtension(path);

      if (extension == ".ldc")
      {
        var compilerResults = LiquidCompiler.Program.Compile(path, true, false, true);
        if (compilerResults.Success)
        {
          path = Path.ChangeExtension(path, ".ldx");
          extension = ".ldx";
        }
        else
        {
          loadError = compilerResults.Exception;
        }
      }

      if (extension == ".ldx")
      {
        process = load(path, arguments, parentId);
      }
      else if (loadError == "")
      {
        loadError = "File must have .ldx extension to load";
      }

      return process;
    }

    /// <summary>
    /// Unlike load, it also refuses Process, wraps Widget in a WidgetHost, and adds and runs the
    /// result.
    /// </summary>
    private Process loadAndRun(string path, string arguments, int parentId)
    {
      var absolutePath = fileManager.FindExecutable(path);
      if (absolutePath == "")
      {
        loadError = "File \"" + Path.GetFileName(path) + "\" not found";
        return null;
      }

      var type = ParseHeader(absolutePath);
      if (loadError != "")
        return null;

      Process process = null;

      switch (type)
      {
      case ProcessType.Library:
        loadError = "Can't run a Library";
        return null;
      case ProcessType.Process:
        loadError = "Can't run a Process";
        return null;
      case ProcessType.Widget:
        process = sandbox.ObjectFactory.NewWidgetHost(absolutePath, arguments, 0);
        break;
      case ProcessType.App:
        process = sandbox.ObjectFactory.NewApp(absolutePath, arguments);
        break;
      case ProcessType.RetroApp:
        process = sandbox.ObjectFactory.NewRetroApp(absolutePath, arguments);
        break;
      case ProcessType.Applet:
        process = sandbox.ObjectFactory.NewApplet(absolutePath, arguments, 0);
        break;
      case ProcessType.RetroApplet:
        process = sandbox.ObjectFactory.NewRetroApplet(absolutePath, arguments, 0);
        break;
      case ProcessType.GLApp:
        process = sandbox.ObjectFactory.NewGLApp(absolutePath, arguments);
        break;
      case ProcessType.Console:
        process = sandbox.ObjectFactory.NewConsole(absolutePath, arguments, 0);
        break;
      default:
        throw new System.NotImplementedException();
      }

      if (loadError != "")
        return null;

      process.SetCurrentDirectory(this.process.CurrentDirectory);

      // The host is added first. For widgets, the inner widget is then added and run before the
      // host's own Run.
      sandbox.AddProcess(process);
      if (type == ProcessType.Widget)
      {
        var widget = ((WidgetHost)process).Widget;
        sandbox.AddProcess(widget);
        widget.Run();
      }
      process.Run();

      return process;
    }

    /// <summary>
    /// .bas files go straight to a BASIC interpreter, with no compilation or header check. Any
    /// recorded error is shown in an error message box, and the method returns null.
    /// </summary>
    public Process LoadAndRun(string path, string arguments, int parentId = 0)
    {
      Process process = null;
      loadError = "";

      var extension = Path.GetExtension(path);

      if (extension == ".bas")
      {
        process = sandbox.ObjectFactory.NewBasicInterpreter(path, arguments, 0);
        process.SetCurrentDirectory(this.process.CurrentDirectory);
        sandbox.AddProcess(process);
        process.Run();
        return process;
      }

      if (extension == ".ldc")
      {
        var compilerResults = LiquidCompiler.Program.Compile(path, true, false, true);
        if (compilerResults.Success)
        {
          path = Path.ChangeExtension(path, ".ldx");
          extension = ".ldx";
          // After a successful compile of "game.ldc", "game.ldx" is tried first; if that file does
          // not exist, the path becomes "game.ldw".
          if (!File.Exists(path))
          {
            path = Path.ChangeExtension(path, ".ldw");
            extension = ".ldw";
          }
        }
        else
        {
          loadError = compilerResults.Exception;
        }
      }

      if (extension == ".ldx" || extension == ".ldw")
      {
        process = loadAndRun(path, arguments, parentId);
      }
      else if (loadError == "")
      {
        loadError = "File must have .ldx extension to open";
      }

      if (loadError != "")
      {
        System.Windows.Forms.MessageBox.Show(loadError, "Liquid BASIC 3", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
        return null;
      }

      return process;
    }

    public void Launch()
    {
      // An empty path from the dialog means nothing is launched.
      string path = Program.OpenFileDialog_CodeOrExecutable(true, "");
      if (path != "")
      {
        LoadAndRun(path, "");
      }
    }

    /// <summary>
    /// Every "$\" in the path is replaced with LiquidPath, not only the leading one, e.g.
    /// "$\Tools\X.ldx" becomes LiquidPath + "Tools\X.ldx". Extensions are checked in order:
    /// executables, then the four project kinds, then associations. An unmatched extension does
    /// nothing.
    /// </summary>
    public void Launch(string path, string arguments)
    {
      if (path.StartsWith("$\\"))
        path = path.Replace("$\\", Program.LiquidPath);

      var extension = Path.GetExtension(path);
      if (extension == ".ldx" || extension == ".ldw")
      {
        var absolutePath = fileManager.FindExecutable(path);
        LoadAndRun(absolutePath, arguments);
      }
      else if (extension == ".project")
      {
        Program.Exec.LoadProjectApp(path, "");
      }
      else if (extension == ".solution")
      {
        Program.Exec.LoadCreator(path, "");
      }
      else if (extension == ".warehouse")
      {
        Program.Exec.LoadSchema(path, "");
      }
      else if (extension == ".model")
      {
        Program.Exec.LoadTrainer(path, "");
      }
      else if (ContainsFileAssociation(extension))
      {
        // The caller's arguments are replaced with the quoted full path of the file. The tool has
        // priority, then the editor widget, then the view widget; if all three are empty, nothing
        // runs.
        arguments = "\"" + fileManager.GetFullPath(path) + "\"";
        var fileAssociation = GetFileAssociation(extension);
        var tool = fileAssociation.Tool;
        var viewWidget = fileAssociation.ViewWidget;
        var editorWidget = fileAssociation.EditorWidget;
        if (tool != "")
        {
          LoadAndRun(Program.LiquidPath + "Tools\\" + tool, arguments);
        }
        else if (editorWidget != "")
        {
          LoadAndRun(Program.LiquidPath + "Widgets\\" + editorWidget, arguments);
        }
          else if (viewWidget != "")
          {
            LoadAndRun(Program.LiquidPath + "Widgets\\" + viewWidget, arguments);
          }
      }
    }

    public void NativeLaunch(string path, string arguments)
    {
      // Hands the path to the operating system through Process.Start, outside the sandbox.
      System.Diagnostics.Process.Start(path, arguments);
    }

    public void OpenBasicInterpreter(string arguments = "")
    {
      // The interpreter is owned by thisId and starts in LiquidBasicPath.
      var basicInterpreter = sandbox.ObjectFactory.NewBasicInterpreter(arguments, thisId);
      basicInterpreter.SetCurrentDirectory(Program.LiquidBasicPath);
      sandbox.AddProcess(basicInterpreter);
      basicInterpreter.Run();
    }

    public void OpenShell(string arguments = "")
    {
      var shell = sandbox.ObjectFactory.NewShell(arguments, thisId);
      shell.SetCurrentDirectory(Program.LiquidPath + "\\");
      sandbox.AddProcess(shell);
      shell.Run();
    }

    public void OpenDebugger(Process debugProcess)
    {
      var debugger = sandbox.ObjectFactory.NewDebugger(debugProcess, thisId);
      sandbox.AddProcess(debugger);
      debugger.Run();
    }

    public void OpenInspector(string arguments = "")
    {
      var inspector = sandbox.ObjectFactory.NewInspector(arguments, thisId);
      sandbox.AddProcess(inspector);
      inspector.Run();
    }

    public void OpenMonitor(Process debugProcess)
    {
      var monitor = sandbox.ObjectFactory.NewMonitor(debugProcess, thisId);
      sandbox.AddProcess(monitor);
      monitor.Run();
    }

    /// <summary>
    /// Keeps a single instance. An existing manager is restored if minimized, otherwise activated
    /// if open; if it is neither, nothing happens.
    /// </summary>
    public void OpenProcessManager()
    {
      if (processManager == null)
      {
        processManager = sandbox.ObjectFactory.NewProcessManager(thisId);
        sandbox.AddProcess(processManager);
        processManager.Run();
      }
      else
      {
        var window = processManager.Window;
        if (window.IsMinimized)
        {
          processManager.Window.Restore();
        }
        else if (window.IsOpen)
        {
          window.Activate();
        }
      }
    }

    /// <summary>
    /// Background processes are never asked to close; any other process receives a
    /// processCloseRequest message.
    /// </summary>
    public void SoftKill(Process process)
    {
      // A softkill means send a closeRequest message to process
      // That request may be ignored by the process

      if (process is BackgroundProcess)
        return;

      SendMessage(process, "processCloseRequest", "");
    }

    /// <summary>
    /// Stops the process directly, without asking it to close; background processes are exempt.
    /// </summary>
    public void Kill(Process process)
    {
      if (process is BackgroundProcess)
        return;

      process.Stop();
    }

    #endregion

    #region Virtual Methods

    protected override void eventHandler(Event evt)
    {
      base.eventHandler(evt);

      // Only this object's own processRemove events are handled. The parameters are parsed as an
      // int process id, and a match clears processManager so the next OpenProcessManager creates a
      // new one.
      if (evt.From == this && evt.Type == "processRemove")
      {
        if (processManager != null && Util.Int(evt.Parameters) == processManager.ThisId)
        {
          processManager = null;
        }
      }
    }

    protected override void dispose()
    {
      // The null-conditional calls let dispose run even when the sandbox or its resource manager
      // is absent.
      sandbox?.ResourceManager?.FreeResources();
      base.dispose();
    }

    protected override void shutdown()
    {
      // Clear file associations
      ClearFileAssociations();

      // Free default framebuffer
      sandbox.ObjectPool.Free(defaultFramebuffer);
      // The fields are cleared after each Free so that later code cannot reach the freed objects.
      defaultFramebuffer = null;

      // Free process manager
      sandbox.ObjectPool.Free(processManager);
      processManager = null;

      // Base class shutdown
      base.shutdown();

      // Encapsulate member objects
      searchExePath = null;
      searchMediaPath = null;
      fileAssociations = null;
    }

    #endregion
  }
}
