/*
 * Runs the Liquid IDE screen: a tabbed editor on the left, a solution explorer on the right and an
 * output text pane below, with draggable, collapsible dividers between them. Messages from the
 * explorer's tool bar and from this kit (compile, run, debug, tab close) arrive in messageHandler,
 * which hands them to the create, add, rename, delete, build and publish routines. Most of these
 * routines report to the output pane through printLine and lineBreak. Build queues every .ldc file
 * on a CompilerThread and sets the state to RunCompiler, so each later Next call drains results
 * until nothing is pending. Programs started by run or debug are recorded in processTabPage
 * against their tab, which stays busy until the root raises processRemove for that process.
 */
using System;
using System.IO;
using System.Collections.Generic;
using BrivoZo;
using BrivoZo.Exec;
using BrivoZo.Sprockets;
using LiquidCompiler.Echoes;

namespace BrivoZo.Liquid
{

  public class Creator : ProjectKit
  {
    /// <summary>
    /// Both constants are the starting sizes of the explorer and output pane and also the smallest
    /// sizes the dividers allow; the layout uses 8-pixel outer margins.
    /// </summary>
    public const int EXPLORER_WIDTH = 320;
    public const int OUTPUT_HEIGHT = 168;

    /// <summary>
    /// Set by Ctrl+C in onKeyDown and read by runCompiler, which uses it to drop queued compile
    /// jobs; solutionExplorerBuild clears it before each build.
    /// </summary>
    protected bool ctrlC;
    /// <summary>
    /// Chooses what Next does: only RunCompiler adds work.
    /// </summary>
    protected State state;

    protected Solution solution;
    protected SolutionExplorer solutionExplorer;

    protected Text text;
    protected TextView textView;
    /// <summary>
    /// Number of dashes lineBreak writes, computed once in initControls from the starting editor
    /// width; divider moves do not change it.
    /// </summary>
    protected int lineBreakCount;

    protected VerticalDivider verticalDivider;
    /// <summary>
    /// Divider x and editor width saved on collapse so that the expand event can restore them.
    /// </summary>
    protected int dividerX;
    /// <summary>
    /// Pane widths captured on dividerMove; dividerMoved adds its offset to these starting values,
    /// not to the live sizes.
    /// </summary>
    protected int leftPaneWidth;
    protected int leftPaneWidthCollapsed;
    protected int rightPaneWidth;

    protected HorizontalDivider horizontalDivider;
    /// <summary>
    /// Same roles as the vertical fields above, for the divider's y and the pane heights.
    /// </summary>
    protected int dividerY;
    protected int topPaneHeight;
    protected int topPaneHeightCollapsed;
    protected int bottomPaneHeight;

    /// <summary>
    /// Maps each process started by run or debug to the tab it came from; the entry is removed when
    /// the root reports processRemove for that process.
    /// </summary>
    protected Dictionary<Process, TabPage> processTabPage;

    /// <summary>
    /// Background compiler used by Build; it is stopped when its work runs out, when a project is
    /// opened and on dispose.
    /// </summary>
    protected CompilerThread compiler;


    public Creator(Sandbox sandbox, int id)
      : base(sandbox, id)
    {
    }

    public override string Inspect()
    {
      return "Creator";
    }

    public void Constructor(string arguments)
    {
      // hasTemplates is set before the base constructor runs, so it is already true during that
      // call.
      hasTemplates = true;
      base.Constructor(arguments);
    }

    public void Constructor(string path, string arguments)
    {
      hasTemplates = true;
      base.Constructor(path, arguments);
    }

    protected override void setLiquidClass()
    {
      name = "Creator";
    }

    protected override void init()
    {
      base.init();

      state = State.Idle;

      solution = null;

      processTabPage = new Dictionary<Process, TabPage>();

      compiler = new CompilerThread();

      // Root processRemove events let eventHandler release the tabs whose programs have ended.
      SubscribeEvent(sandbox.Root, "processRemove");
    }

    protected override void initProjectTerms()
    {
      projectPath = Program.LiquidUserSolutionsPath;
      projectExtension = ".solution";
      projectTerm = "Solution";
      projectTerms = "Solutions";
    }

    protected override void initDocumentTypes()
    {
      defaultDocumentType = DataType.Code;
      // New documents default to .ldc, the same extension Build compiles and the explorer lists
      // under Code.
      defaultDocumentExtension = ".ldc";

      supportedDocuments.Add(DataType.Code);
      supportedDocuments.Add(DataType.Widget);
      supportedDocuments.Add(DataType.Text);
      supportedDocuments.Add(DataType.RichText);
      supportedDocuments.Add(DataType.Image);
      supportedDocuments.Add(DataType.TileSet);
      supportedDocuments.Add(DataType.Font);
      supportedDocuments.Add(DataType.Sound);
    }

    protected override void initBackground()
    {
      Background(Program.AssetsPath + @"Wallpaper\Creator.jpg", true);
    }

    protected override void initControls()
    {
      int screenWidth = screen.BackingStore.Width;
      int screenHeight = screen.BackingStore.Height;

      // Example with a 1920-pixel-wide backing store: 1920 - 320 - 16 - 8 = 1576 pixels for the
      // tab control, leaving the explorer, two outer margins and 8 pixels between the panes.
      int tabControlWidth = screenWidth - EXPLORER_WIDTH - 16 - 8;
      int tabControlHeight = screenHeight - OUTPUT_HEIGHT - 16 - 8 - MenuBar.HEIGHT - Program.ToolBarHeight;

      tabControl = sandbox.ObjectFactory.NewTabControl(tabControlWidth, tabControlHeight, thisId);
      tabControl.Show();
      tabControl.HAlign(HorizontalAlignment.Left);
      tabControl.VAlign(VerticalAlignment.Top);
      tabControl.Move(8, MenuBar.HEIGHT + Program.ToolBarHeight + 8);
      tabControl.SetBorderColor(TAB_INACTIVE);
      tabControl.SetBackgroundColor(0x400080ff);

      // The explorer is right-aligned, so Move sets its right edge 8 pixels in from the screen
      // edge; it spans the full height below the tool bar.
      solutionExplorer = sandbox.ObjectFactory.NewSolutionExplorer(EXPLORER_WIDTH, screenHeight - 16 - MenuBar.HEIGHT - Program.ToolBarHeight, projectTerm, thisId);
      solutionExplorer.Show();
      solutionExplorer.HAlign(HorizontalAlignment.Right);
      solutionExplorer.VAlign(VerticalAlignment.Top);
      solutionExplorer.Move(screenWidth - 8, MenuBar.HEIGHT + Program.ToolBarHeight + 8);
      solutionExplorer.SetBorderColor(TAB_INACTIVE);
      solutionExplorer.SetBackgroundColor(0xff303030);

      text = sandbox.ObjectFactory.NewText(thisId);
      // The output pane has the editor's width and is bottom-aligned, so Move sets its lower edge.
      textView = sandbox.ObjectFactory.NewTextView(tabControlWidth, OUTPUT_HEIGHT, text, thisId);
      textView.Show();
      textView.HAlign(HorizontalAlignment.Left);
      textView.VAlign(VerticalAlignment.Bottom);
      textView.Move(8, screenHeight - 8);
      textView.SetBorderColor(TAB_INACTIVE);
      textView.SetBackgroundColor(0xff303030);
      // Example: a 1576-pixel editor and a font that reports 8 for GetWidth(72) give 1576 / 8 - 3
      // = 194 dashes per separator.
      lineBreakCount = tabControlWidth / text.Font.GetWidth(72) - 1 - 1 - 1;

      text.WriteLine("The IDE has started");
      if (Program.Random.Range(1, 20) == 15)
      {
        printLine();
        printLine("\"All you touch and all you see is all your life will ever be...\" - Pink Floyd");
      }
      lineBreak();

      // The vertical divider sits 1 pixel right of the tab control and starts 1 pixel above the
      // explorer, so it is 2 pixels taller.
      verticalDivider = sandbox.ObjectFactory.NewVerticalDivider(solutionExplorer.Height + 2, 6, thisId);
      verticalDivider.Show();
      verticalDivider.Move(8 + tabControlWidth + 1, MenuBar.HEIGHT + Program.ToolBarHeight + 8 - 1);

      // Its length tracks the editor width and is reset whenever the vertical divider resizes the
      // editor.
      horizontalDivider = sandbox.ObjectFactory.NewHorizontalDivider(tabControl.Width + 2, 6, thisId);
      horizontalDivider.Show();
      horizontalDivider.Move(7, MenuBar.HEIGHT + Program.ToolBarHeight + 8 + tabControlHeight + 1);

      TreeView treeView = solutionExplorer.TreeView;
      // This class's eventHandler reacts only to treeViewDoubleClicked; the base handler receives
      // every event first.
      SubscribeEvent(treeView, "treeViewSelected");
      SubscribeEvent(treeView, "treeViewClicked");
      SubscribeEvent(treeView, "treeViewDoubleClicked");

      SubscribeEvent(tabControl, "tabActive");
      SubscribeEvent(tabControl, "tabInactive");
      SubscribeEvent(tabControl, "tabAdd");
      SubscribeEvent(tabControl, "tabRemove");

      // Both dividers raise the same four event types; eventHandler tells them apart by sender.
      SubscribeEvent(verticalDivider, "dividerMove");
      SubscribeEvent(verticalDivider, "dividerMoved");
      SubscribeEvent(verticalDivider, "dividerCollapsed");
      SubscribeEvent(verticalDivider, "dividerExpanded");

      SubscribeEvent(horizontalDivider, "dividerMove");
      SubscribeEvent(horizontalDivider, "dividerMoved");
      SubscribeEvent(horizontalDivider, "dividerCollapsed");
      SubscribeEvent(horizontalDivider, "dividerExpanded");
    }

    protected override void openFirstDocument(string arguments)
    {
      // The argument is taken as a solution path and passed to loadProject; an empty string throws
      // ArgumentException.
      if (arguments == "")
        throw new ArgumentException("A " + projectTerm + " path is required.", "arguments");
      loadProject(arguments);
    }

    protected override void reset()
    {
      // After base.reset, each pooled object this class created is freed and its field nulled;
      // shutdown frees the same set.
      base.reset();

      sandbox.ObjectPool.Free(solution);
      solution = null;

      sandbox.ObjectPool.Free(solutionExplorer);
      solutionExplorer = null;

      sandbox.ObjectPool.Free(text);
      text = null;

      sandbox.ObjectPool.Free(textView);
      textView = null;

      sandbox.ObjectPool.Free(verticalDivider);
      verticalDivider = null;

      sandbox.ObjectPool.Free(horizontalDivider);
      horizontalDivider = null;
    }

    protected override void resetForm()
    {
      base.resetForm();
    }

    protected void printLine(string text = "")
    {
      // Moving the cursor to the end first makes each line append to the output even if the cursor
      // was moved in the pane.
      this.text.MoveCursorToEnd(false);
      this.text.WriteLine(text);
    }

    protected void lineBreak()
    {
      text.MoveCursorToEnd(false);
      text.WriteLine(new string('-', lineBreakCount));
    }

    protected override void onPostOpenProject(int returnValue)
    {
      // A return of 1 stops any running build and sets Idle before the base opens the project, so
      // Next no longer drains build results.
      if (returnValue == 1)
      {
        compiler.Stop();
        state = State.Idle;
      }

      base.onPostOpenProject(returnValue);
    }

    protected override void createProjectFile(string projectURL, string name, string template = "")
    {
      // The working directory becomes the solution's folder; Main.ldc and rename checks are built
      // from it.
      string projectPath = fileManager.GetFullPath(projectURL);
      string projectDirectoryName = Path.GetDirectoryName(projectPath);
      SetCurrentDirectory(projectDirectoryName);

      solution = sandbox.ObjectFactory.NewSolution(projectPath, name, null, thisId);
      project = sandbox.ObjectPool.Copy(solution) as Project;

      string mainURL = "";

      // Example: template "Game" looks for LiquidTemplatesPath + Creator\Game\Template.ldc, since
      // setLiquidClass set name to "Creator". If found, that file becomes the main entry;
      // otherwise a new Main.ldc is created in the solution folder.
      string templateURL = Program.LiquidTemplatesPath + this.name + @"\" + template + @"\Template.ldc";
      if (File.Exists(templateURL))
        mainURL = templateURL;
      else
      {
        mainURL = currentDirectory + @"\Main" + defaultDocumentExtension;
        Document document = createDocument(mainURL);
        // Only the file on disk is needed, so the document object goes back to the pool at once.
        sandbox.ObjectPool.Free(document);
        document = null;
      }

      // The main file is added, recorded as an open tab by file name, made active and saved with
      // the solution.
      solution.Add(mainURL);

      string mainFilename = Path.GetFileName(mainURL);
      solution.AddOpenTab(mainFilename);
      solution.Activate(mainFilename);
      solution.Save();
    }

    protected override void loadProject(string path)
    {
      string projectPath = fileManager.GetFullPath(path);
      string projectDirectoryName = Path.GetDirectoryName(projectPath);
      SetCurrentDirectory(projectDirectoryName);

      solution = sandbox.ObjectFactory.NewSolution(projectPath, thisId);
      project = sandbox.ObjectPool.Copy(solution) as Project;

      // Tabs are created after project is set, and the explorer tree is built last from the same
      // solution.
      createTabPages();
      solutionExplorer.SetSolution(solution);
    }

    protected override void createProjectItem()
    {
      base.createProjectItem();
    }

    protected override void onPostProjectCreateItem(int returnValue)
    {
      base.onPostProjectCreateItem(returnValue);
      // Logging is skipped when the action failed or passThruError is set; the caption comes from
      // the tab left active by the base create.
      if (returnValue == 1 && !passThruError)
      {
        string filename = tabControl.ActiveTab.Caption;
        printLine("Created file '" + filename + "' and added to " + projectTerm);
        lineBreak();
      }
    }

    protected override void addProjectItem()
    {
      base.addProjectItem();
      string filename = tabControl.ActiveTab.Caption;
      printLine("Added file '" + filename + "' to " + projectTerm);
      lineBreak();
    }

    protected override void deleteProjectItem()
    {
      // Root and group nodes are selectable too; the Contents check limits deletion to real
      // entries, and an empty selection matches none.
      string filename = solutionExplorer.GetSelected();
      List<string> items = solution.Contents;
      if (items != null && items.Contains(filename))
      {
        MessageBox("Are you sure you want to permanently delete " + filename + "?", name, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, 2, new WindowHandler(onDeleteItem));
        // The file name travels on the modal window as *passThru so the handler can read it back;
        // with no modal window it is not set.
        modalWindow?.SetProperty("*passThru", filename);
      }
    }

    protected override void renameProjectItem()
    {
      string filename = solutionExplorer.GetSelected();
      List<string> items = solution.Contents;
      if (items != null && items.Contains(filename))
      {
        InputBox(
          "What do you want to rename " + filename + " to?",
          name,
          filename,
          new WindowHandler(onRenameItem),
          new WindowPostHandler(onPostRenameItem)
        );
        modalWindow?.SetProperty("*passThru", filename);
      }
    }

    protected virtual void onDeleteItem(Window window)
    {
      if (window.ReturnValue == 1)
      {
        string target = window.GetProperty("*passThru");

        TabPage tabPage = tabControl.LookupTabPage(target);
        if (tabPage != null)
        {
          // An open tab's changes are discarded and the tab removed before the file is deleted
          // through the solution.
          tabPage.Document.DiscardChanges();
          removeTab(tabPage);
        }

        solution.Delete(target);

        printLine("Deleted file '" + target + "' from " + projectTerm);
        lineBreak();
      }
    }

    protected virtual void onRenameItem(Window window)
    {
      // Reset on every close of the input box and set only on a name clash; onPostRenameItem reads
      // it to decide on the error box.
      passThruError = false;

      InputBox inputBox = window as InputBox;

      if (window.ReturnValue == 1)
      {
        string target = window.GetProperty("*passThru");

        string newName = inputBox.GetInput();
        // The check uses the current directory, which loadProject and createProjectFile set to the
        // solution folder; on a clash nothing is renamed.
        if (File.Exists(currentDirectory + @"\" + newName))
        {
          passThruError = true;
          return;
        }

        TabPage tabPage = tabControl.LookupTabPage(target);
        // An open tab's document is renamed along with the solution entry.
        if (tabPage != null)
          tabPage.Document.RenameFile(newName);

        solution.Rename(target, newName);

        printLine("Renamed file '" + target + "' to '" + newName + "'");
        lineBreak();
      }
    }

    protected virtual void onPostRenameItem(int returnValue)
    {
      // On a clash an error box is shown; its post handler reopens the rename prompt.
      if (returnValue == 1 && passThruError)
        MessageBox("That file already exists.", name, MessageBoxButtons.Ok, MessageBoxIcon.Error, 1, null, new WindowPostHandler(onPostRenameItemError));
    }

    protected virtual void onPostRenameItemError(int returnValue)
    {
      // Addressed to the explorer, so messageHandler routes it back to renameProjectItem and the
      // prompt appears again for the still-selected item.
      SendMessage(solutionExplorer, "renameProjectItem", "");
    }

    protected void solutionExplorerBuild()
    {
      // Contents hold names relative to the solution folder; each .ldc entry is queued with its
      // full path, and other files are skipped.
      string directoryName = solution.DirectoryName;

      foreach (string fileUrl in solution.Contents)
        if (fileUrl.EndsWith(".ldc"))
        {
          string path = directoryName + @"\" + fileUrl;
          compiler.SubmitJob(path, true);
        }

      // ctrlC is cleared so an earlier Ctrl+C cannot cancel this build; RunCompiler makes Next
      // poll for results.
      ctrlC = false;
      compiler.Start();
      state = State.RunCompiler;
    }

    protected void solutionExplorerDoubleClicked(string caption)
    {
      // An already open file is only activated; otherwise it is loaded from the solution folder.
      if (tabControl.Contains(caption))
      {
        TabPage tabPage = tabControl.LookupTabPage(caption);
        tabControl.Activate(tabPage);
      }
      else
      {
        string path = solution.DirectoryName + @"\" + caption;
        loadDocument(path);
      }
    }

    protected void solutionExplorerPublish()
    {
      string name = solution.Name;
      MessageBox("Are you sure you want to publish " + solution.Name + "?", name, MessageBoxButtons.YesNo, MessageBoxIcon.Question, 1, new WindowHandler(onPublish));
    }

    protected virtual void onPublish(Window window)
    {
      if (window.ReturnValue == 1)
      {
        // The version is raised on every confirmed publish, even when PublishFolder is "." and
        // nothing is copied.
        solution.IncrementVersion();

        string folder = solution.PublishFolder;
        if (folder != ".")
        {
          string path = Program.LiquidPath + folder;

          // Every .ldx file in the current directory is copied to the publish folder, overwriting
          // files of the same name.
          string[] fileEntries = Directory.GetFiles(currentDirectory, "*.ldx");
          foreach (string src in fileEntries)
          {
            string filename = Path.GetFileName(src);
            string dest = path + filename;
            File.Copy(src, dest, true);
          }
        }

        printLine("Published '" + solution.Name + "'");
        lineBreak();
      }
    }

    protected override void menuDocumentCreateDocument()
    {
      base.menuDocumentCreateDocument();
    }

    protected override void onPostDocumentCreate(int returnValue)
    {
      base.onPostDocumentCreate(returnValue);
      if (returnValue == 1 && !passThruError)
      {
        string filename = tabControl.ActiveTab.Caption;
        printLine("Created file '" + filename + "'");
        lineBreak();
      }
    }

    protected override bool menuDocumentOpenDocument()
    {
      bool returnValue;

      string caption = tabControl.ActiveTabCaption;
      returnValue = base.menuDocumentOpenDocument();
      if (returnValue)
      {
        printLine("Opened file '" + caption + "'");
        lineBreak();
      }

      return returnValue;
    }

    protected override void menuDocumentSaveDocument()
    {
      // Read before the base call, so the message names the tab active when saving began.
      string caption = tabControl.ActiveTabCaption;
      base.menuDocumentSaveDocument();
      printLine("Saved file '" + caption + "'");
      lineBreak();
    }

    protected override void menuDocumentSaveDocumentAs()
    {
      string caption = tabControl.ActiveTabCaption;
      base.menuDocumentSaveDocumentAs();
      printLine("Saved file as '" + caption + "'");
      lineBreak();
    }

    protected override void menuDocumentSaveAll()
    {
      base.menuDocumentSaveAll();
      printLine("Saved all files");
      lineBreak();
    }

    protected override void menuDocumentCloseDocument()
    {
      // Captured before the base call closes the tab, so the message can still name it.
      string caption = tabControl.ActiveTabCaption;
      base.menuDocumentCloseDocument();
      printLine("Closed file '" + caption + "'");
      lineBreak();
    }

    protected void menuRunCompile()
    {
      // Saving first makes the compiler read the editor's current text from disk.
      document.SaveFile();
      TabPage tabPage = tabControl.ActiveTab;
      string caption = tabPage.Caption;
      CodeEditor codeEditor = tabPage.View as CodeEditor;
      // Only a CodeEditor view that reports CanCompile is compiled; any other view prints the
      // can't-compile line.
      if (codeEditor != null && codeEditor.CanCompile)
      {
        printLine("Compiling file '" + caption + "'...");
        sandbox.Root.Compile(document.Path);
        // A failed compile leaves the compiler's exception in LoadError; its first line is the
        // message.
        printLine(sandbox.Root.LoadError == "" ? "Done" : sandbox.Root.LoadError.Split('\n')[0]);
      }
      else
        printLine("Can't compile file '" + caption + "'");
    }

    protected void menuRunRun()
    {
      document.SaveFile();
      TabPage tabPage = tabControl.ActiveTab;
      string caption = tabPage.Caption;
      CodeView codeView = tabPage.View as CodeView;
      // Run checks neither CanCompile nor CanDebug; arguments come from the view only when it is a
      // CodeView.
      string args = codeView != null ? codeView.CodeArguments : "";
      Process process = sandbox.Root.LoadAndRun(document.Path, args, thisId);

      // A null process means nothing was started; otherwise the tab is tied to the process, marked
      // busy and recolored until processRemove arrives.
      if (process != null)
      {
        printLine("Running file '" + caption + "'...");
        processTabPage.Add(process, tabPage);
        tabPage.IsBusy = true;
        tabPage.TransitionToColor(TAB_BUSY_ACTIVE);
      }
      else
        printLine("Can't run file '" + caption + "'");
    }

    protected void menuRunDebug()
    {
      document.SaveFile();
      TabPage tabPage = tabControl.ActiveTab;
      string caption = tabPage.Caption;
      CodeEditor codeEditor = tabPage.View as CodeEditor;
      if (codeEditor != null && codeEditor.CanDebug)
      {
        // The view is cast again as CodeView only to read arguments; a CodeEditor that is not a
        // CodeView runs with none.
        CodeView codeView = tabPage.View as CodeView;
        string args = codeView != null ? codeView.CodeArguments : "";
        Process process = sandbox.Root.LoadAndRun(document.Path, args, thisId);
        if (process != null)
        {
          printLine("Debugging file '" + caption + "'...");
          processTabPage.Add(process, tabPage);
          // Debug also opens the monitor and debugger; the early return skips the failure line
          // below.
          sandbox.Root.OpenMonitor(process);
          sandbox.Root.OpenDebugger(process);
          tabPage.IsBusy = true;
          tabPage.TransitionToColor(TAB_BUSY_ACTIVE);
          return;
        }
      }
      printLine("Can't debug file '" + caption + "'");
    }

    public override void Next()
    {
      base.Next();

      switch (state)
      {
        case State.RunCompiler: runCompiler(); break;
      }
    }

    private void runCompiler()
    {
      // Drains every ready result on this call. Example: with currentDirectory C:\S, InputPath
      // C:\S\lib and InputFile Foo.ldc the printed name is \lib\Foo; paths outside
      // currentDirectory print only the file name.
      while (compiler.AreResultsPending())
      {
        CompilerResults results = compiler.GetResults();
        if (results == null)
          break;

        string baseFilename = "";
        string inputPath = results.InputPath;
        string inputFile = results.InputFile;
        if (inputPath.StartsWith(currentDirectory))
          baseFilename = inputPath.Substring(currentDirectory.Length) + @"\";
        baseFilename += Path.GetFileNameWithoutExtension(inputFile);

        if (results.Success)
          printLine("Compiled '" + baseFilename + "'");
        else
        {
          printLine("Failed to compile '" + baseFilename + "'");
          printLine(String.Format("Error in file '{0}' at line {1}", results.TokenFileName, results.TokenLineNumber));
          printLine(results.ExceptionMessage ?? "");
        }
      }

      // While the flag is set, queued jobs are dropped; Break is printed and the flag cleared only
      // on a call that finds no jobs and no results pending at this check.
      if (ctrlC)
      {
        if (compiler.AreJobsPending())
          compiler.ClearJobs();
        else if (!compiler.AreResultsPending())
        {
          printLine("Break");
          ctrlC = false;
        }
      }

      // With both queues empty the build ends: a separator is printed, the thread stopped and the
      // state set to Idle so Next stops polling.
      if (!compiler.AreJobsPending() && !compiler.AreResultsPending())
      {
        lineBreak();

        compiler.Stop();
        state = State.Idle;
      }
    }

    public override void onKeyDown(Object from, Object to, int key)
    {
      // Ctrl+C only raises a flag that runCompiler acts on, and the key is consumed. F4 still
      // reaches the base handler after sending compile; F5 does not.
      if (Input.ControlKey && key == 99)
      {
        ctrlC = true;
        return;
      }
      else if (key == (int)LiquidKey.F4)
        SendMessage(this, "compile", "");
      else if (key == (int)LiquidKey.F5)
      {
        // Ctrl+F5 debugs and plain F5 runs.
        if (Input.ControlKey)
          SendMessage(this, "debug", "");
        else
          SendMessage(this, "run", "");
        return;
      }

      base.onKeyDown(from, to, key);
    }

    protected override void messageHandler(Message message)
    {
      if (message.To == this)
      {
        if (message.Type == "tabClose")
        {
          // The tab arrives as a pool id in the parameters.
          int tabPageId = Util.Int(message.Parameters);
          TabPage tabPage = sandbox.ObjectPool[tabPageId] as TabPage;

          Document document = tabPage.Document;
          // A modified document prompts to save unless a modal window is already open, in which
          // case the request is dropped; an unmodified tab closes only if no program started from
          // it is running.
          if (document != null && document.IsModified)
          {
            if (modalWindow == null)
            {
              tabControl.Activate(tabPage);
              MessageBox("Do you want to save changes?", name, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, 1, new WindowHandler(onTabClose));
            }
          }
          else if (!tabPage.IsBusy)
            removeTab(tabPage);
          return;
        }

        // onKeyDown sends these three to this object.
        switch (message.Type)
        {
          case "compile": menuRunCompile(); return;
          case "run": menuRunRun(); return;
          case "debug": menuRunDebug(); return;
        }
      }
      else if (message.To == solutionExplorer)
      {
        // The explorer's tool bar buttons send these names with the explorer as target.
        switch (message.Type)
        {
          case "createProjectItem": createProjectItem(); return;
          case "addProjectItem": addProjectItem(); return;
          case "renameProjectItem": renameProjectItem(); return;
          case "deleteProjectItem": deleteProjectItem(); return;
          case "build": solutionExplorerBuild(); return;
          case "publish": solutionExplorerPublish(); return;
        }
      }

      // Anything not handled above, including other message types for this object, goes to the
      // base handler.
      base.messageHandler(message);
    }

    protected override void eventHandler(Event evt)
    {
      base.eventHandler(evt);

      if (solutionExplorer != null && evt.From == solutionExplorer.TreeView)
      {
        if (evt.Type == "treeViewDoubleClicked")
        {
          string caption = solutionExplorer.GetSelected();
          // Double clicks on root or group nodes are ignored; only captions in Contents open a
          // file.
          if (solution.Contents.Contains(caption))
            solutionExplorerDoubleClicked(caption);
        }
      }

      if (verticalDivider != null && evt.From == verticalDivider)
      {
        switch (evt.Type)
        {

          case "dividerMove":
            leftPaneWidth = tabControl.Width;
            rightPaneWidth = solutionExplorer.Width;
            break;

          case "dividerMoved":
            int x = Util.Int(evt.Parameters);
            int leftMoved = leftPaneWidth + x;
            int rightMoved = rightPaneWidth - x;
            // The editor keeps at least half the screen width and the explorer at least
            // EXPLORER_WIDTH. Example: widths 1576 and 320, minWidth 960, x = 100 gives right 220,
            // so x becomes 0 and both widths stay. With x = -700, left is 876 < 960, so x becomes
            // -616, left 960 and right 936.
            int minWidth = Program.ScreenWidth / 2;

            if (leftMoved < minWidth || rightMoved < EXPLORER_WIDTH)
            {
              if (leftMoved < minWidth)
              {
                x += minWidth - leftMoved;
                leftMoved = minWidth;
                rightMoved = rightPaneWidth - x;
              }
              else
              {
                x -= (EXPLORER_WIDTH - rightMoved);
                leftMoved = leftPaneWidth + x;
                rightMoved = EXPLORER_WIDTH;
              }
            }

            // The clamped offset goes back to the divider, then the horizontal divider, editor,
            // output pane and explorer are resized to match.
            verticalDivider.ReturnMove(x);

            horizontalDivider.SetLength(leftMoved + 2);
            tabControl.Resize(leftMoved, tabControl.Height);
            textView.Resize(leftMoved, textView.Height);
            solutionExplorer.Resize(rightMoved, solutionExplorer.Height);
            break;

          case "dividerCollapsed":
            // Collapse saves the divider x and editor width, pushes the divider to the right
            // margin, widens editor and output to fill the space and hides the explorer.
            dividerX = verticalDivider.GetAttribute("x-position").CastToInt();
            leftPaneWidthCollapsed = tabControl.Width;

            verticalDivider.ForceMove(screen.BackingStore.Width - 8 - verticalDivider.Thickness);

            // New editor width is the divider's x minus the 8-pixel margin and a 1-pixel gap.
            int editorWidth = verticalDivider.GetAttribute("x-position").CastToInt() - 8 - 1;
            horizontalDivider.SetLength(editorWidth + 2);
            tabControl.Resize(editorWidth, tabControl.Height);
            textView.Resize(editorWidth, textView.Height);
            solutionExplorer.Hide();
            break;

          case "dividerExpanded":
            // Expanding restores the saved x and widths; the explorer keeps the size it had before
            // collapsing.
            verticalDivider.ForceMove(dividerX);

            horizontalDivider.SetLength(leftPaneWidthCollapsed + 2);
            tabControl.Resize(leftPaneWidthCollapsed, tabControl.Height);
            textView.Resize(leftPaneWidthCollapsed, textView.Height);
            solutionExplorer.Show();
            break;

        }
      }

      if (horizontalDivider != null && evt.From == horizontalDivider)
      {
        switch (evt.Type)
        {

          case "dividerMove":
            topPaneHeight = tabControl.Height;
            bottomPaneHeight = textView.Height;
            break;

          case "dividerMoved":
            int y = Util.Int(evt.Parameters);
            int topMoved = topPaneHeight + y;
            int bottomMoved = bottomPaneHeight - y;
            // The editor keeps at least half of ScreenHeight minus Header, and the output pane at
            // least OUTPUT_HEIGHT. Example: minHeight 400, a starting top of 500 and y = -150 give
            // top 350, so y becomes -100 and top 400.
            int minHeight = (Program.ScreenHeight - Program.Header) / 2;

            if (topMoved < minHeight || bottomMoved < OUTPUT_HEIGHT)
            {
              if (topMoved < minHeight)
              {
                y += minHeight - topMoved;
                topMoved = minHeight;
                bottomMoved = bottomPaneHeight - y;
              }
              else
              {
                y -= (OUTPUT_HEIGHT - bottomMoved);
                topMoved = topPaneHeight + y;
                bottomMoved = OUTPUT_HEIGHT;
              }
            }

            horizontalDivider.ReturnMove(y);

            tabControl.Resize(tabControl.Width, topMoved);
            textView.Resize(textView.Width, bottomMoved);
            break;

          case "dividerCollapsed":
            // Collapse moves the divider to the bottom margin, gives the editor all the height
            // below the bars and hides the output pane; widths are left unchanged.
            dividerY = horizontalDivider.GetAttribute("y-position").CastToInt();
            topPaneHeightCollapsed = tabControl.Height;

            horizontalDivider.ForceMove(screen.BackingStore.Height - 8 - horizontalDivider.Thickness + 1);

            int editorHeight = horizontalDivider.GetAttribute("y-position").CastToInt() - MenuBar.HEIGHT - Program.ToolBarHeight - 8 - 1;
            tabControl.Resize(tabControl.Width, editorHeight);
            textView.Hide();
            break;

          case "dividerExpanded":
            // Restores the saved y and editor height and shows the output pane again.
            horizontalDivider.ForceMove(dividerY);

            tabControl.Resize(tabControl.Width, topPaneHeightCollapsed);
            textView.Show();
            break;

        }
      }

      if (evt.From == sandbox.Root && evt.Type == "processRemove")
      {
        int pid = Util.Int(evt.Parameters);
        Process process = sandbox.ObjectPool[pid] as Process;
        // Only processes launched from this IDE are in the map; any other ending process is
        // ignored.
        if (processTabPage.ContainsKey(process))
        {
          TabPage tabPage = processTabPage[process];
          tabPage.IsBusy = false;
          tabPage.TransitionToColor(TAB_INACTIVE);
          processTabPage.Remove(process);
          // Prints the process's final PCB state in upper case, then its exit code.
          printLine("(" + process.PCB.State.ToString().ToUpper() + ")");
          printLine(String.Format("The process has ended with code {0}", process.ExitCode));
          lineBreak();
          // The active tab may differ from the one whose process ended and may still be busy, so
          // its color is recomputed.
          tabPage = tabControl.ActiveTab;
          if (!tabPage.IsBusy)
            tabPage.TransitionToColor(TAB_ACTIVE);
          else
            tabPage.TransitionToColor(TAB_BUSY_ACTIVE);
        }
      }
    }

    protected override void dispose()
    {
      // compiler is null after shutdown, hence the null-conditional call.
      compiler?.Stop();
      base.dispose();
    }

    protected override void shutdown()
    {
      sandbox.ObjectPool.Free(solution);
      solution = null;

      sandbox.ObjectPool.Free(solutionExplorer);
      solutionExplorer = null;

      sandbox.ObjectPool.Free(text);
      text = null;

      sandbox.ObjectPool.Free(textView);
      textView = null;

      sandbox.ObjectPool.Free(verticalDivider);
      verticalDivider = null;

      sandbox.ObjectPool.Free(horizontalDivider);
      horizontalDivider = null;

      // The process map and compiler are dropped before base.shutdown, which runs last.
      processTabPage = null;

      compiler = null;

      base.shutdown();
    }

    protected enum State
    {
      None,
      Idle,
      RunCompiler
    }
  }


}
