/*
 * Drives a project-based editor on top of DocumentKit. On boot it shows a start dialog, and from
 * there the user can create a project folder, open an existing project file or quit. Each dialog
 * is a modal window built from a Form: messageHandler turns a button click into a close code, and
 * the paired post callback turns that code into the next step, so the dialogs chain into one
 * another. Once a project is open, the tab overrides copy tab changes into the Project object, and
 * createTabPages restores the saved tabs on the next load. The form, project and passThruError
 * fields are shared across these callbacks and reset between dialogs.
 */
using System;
using System.Collections.Generic;

using BrivoZo.Exec;
using BrivoZo.Sprockets;

namespace BrivoZo.Liquid
{
    public class ProjectKit : DocumentKit
    {
        /*  Members  */
        
        protected Project project;
        /// <summary>
        /// Folder that new projects are created under and where the open-project dialog starts; set
        /// by initProjectTerms.
        /// </summary>
        protected string projectPath;
        protected string projectExtension;
        /// <summary>
        /// Singular and plural words shown to the user in prompts and file filters;
        /// initProjectTerms is virtual, so an override can change all of them at once.
        /// </summary>
        protected string projectTerm;
        protected string projectTerms;
        /// <summary>
        /// Form of the dialog currently being built or shown; resetForm returns it to the pool
        /// before the next dialog builds its own.
        /// </summary>
        protected Form form;
        protected Window window;

        /// <summary>
        /// When true, the new-project form adds a TemplateView, and the selected template name is
        /// passed to createProjectFile.
        /// </summary>
        protected bool hasTemplates;
        /// <summary>
        /// Together with openProject, this delays opening a project passed to the two-argument
        /// Constructor until Next finds no render transition in progress.
        /// </summary>
        protected bool holdUntilActive;
        protected string openProject;





        /*  Constructors & Destructor  */
        
        public ProjectKit(Sandbox sandbox, int id) : base(sandbox, id) { }





        /*  Public methods  */

        public override string Inspect()
        {
            return "ProjectKit";
        }

        /// <summary>
        /// Plain start: nothing is queued, so Next never opens a project by itself.
        /// </summary>
        public void Constructor(string arguments)
        {
            base.Constructor(arguments);

            holdUntilActive = false;
            openProject = "";
        }
        /// <summary>
        /// Start with a project to open: any modal window already showing is closed with code 0,
        /// and the path is queued for Next rather than opened here.
        /// </summary>
        public void Constructor(string path, string arguments)
        {
            base.Constructor(arguments);

            if (modalWindow != null)
            {
                modalWindow.Close(0);
            }

            holdUntilActive = true;
            openProject = path;
        }





        /*  Protected Methods  */

        protected override void setLiquidClass()
        {
            name = "ProjectKit";
        }

        public override void Next()
        {
            base.Next();

            // The queued open runs only once the render engine is out of its transition; clearing
            // the flag and the path afterwards makes it run once.
            if (holdUntilActive && !Program.RenderEngine.InTransition)
            {
                modalOpenProject(openProject);
                holdUntilActive = false;
                openProject = "";
            }
        }

        /// <summary>
        /// Order matters: the project terms must be set before modalStart, because the start form's
        /// button captions are built from projectTerm.
        /// </summary>
        protected override void boot(string arguments)
        {
            init();

            initProjectTerms();
            initDocumentTypes();
            initBackground();
            initToolBar();

            modalStart();
        }
        protected virtual void initProjectTerms()
        {
            projectPath = Program.LiquidUserProjectsPath;
            projectExtension = ".project";
            projectTerm = "Project";
            projectTerms = "Projects";
        }
        /// <summary>
        /// Text is the default type, so new documents and the project's start file get the .txt
        /// extension unless an override changes it.
        /// </summary>
        protected override void initDocumentTypes()
        {
            defaultDocumentType = DataType.Text;
            defaultDocumentExtension = ".txt";

            supportedDocuments.Add(DataType.Text);
            supportedDocuments.Add(DataType.RichText);
            supportedDocuments.Add(DataType.Image);
            supportedDocuments.Add(DataType.TileSet);
            supportedDocuments.Add(DataType.Font);
            supportedDocuments.Add(DataType.Sound);
        }
        protected override void initBackground()
        {
            this.Background(Program.AssetsPath + "Wallpaper\\Project.jpg", true);
        }
        protected override void initToolBar()
        {
            // The Back button names this kit as target and "back" as the message, which
            // messageHandler handles; it is placed ahead of the inherited buttons.
            toolBar.AddButton("Left", 500, "Back", this, "back");
            toolBar.AddSeparator();

            base.initToolBar();
        }

        /// <summary>
        /// Receives the project file path from modalOpenProject; an empty string opens nothing.
        /// </summary>
        protected override void openFirstDocument(string arguments)
        {
            if (arguments != "")
            {
                loadProject(arguments);
            }
        }

        /// <summary>
        /// Drops the current project on top of the base reset, so the start menu never holds an old
        /// project.
        /// </summary>
        protected override void reset()
        {
            base.reset();

            sandbox.ObjectPool.Free(project);
            project = null;
        }
        /// <summary>
        /// Also clears passThruError, so a duplicate-name flag left by an earlier dialog cannot
        /// send a fresh attempt down the error path.
        /// </summary>
        protected virtual void resetForm()
        {
            sandbox.ObjectPool.Free(form);
            form = null;
            passThruError = false;
        }

        /// <summary>
        /// Start of the dialog chain: clears the project and the form, then shows the start form.
        /// The three start buttons close this window with 1, 2 or 3, which onPostStart receives.
        /// </summary>
        protected virtual void modalStart()
        {
            reset();
            resetForm();

            form = createStartForm(640, 480);

            WindowKitBitFlag kitFlags = WindowKitBitFlag.Switcher | WindowKitBitFlag.Center | WindowKitBitFlag.Movable;
            WindowBitFlag windowFlags = WindowBitFlag.Caption | WindowBitFlag.NotClosable | WindowBitFlag.NotCollapsable;
            Window modalWindow = sandbox.ObjectFactory.NewWindow("Let's get started...", form, kitFlags, windowFlags, thisId);

            this.InternalShowModal(modalWindow, false, onStart, onPostStart);

            // messageHandler later closes the dialog through the modalWindow field, not through
            // this local variable, so the local reference is released right after showing.
            sandbox.ObjectPool.Free(modalWindow);
            modalWindow = null;
        }
        /// <summary>
        /// Lays out a prompt and three stacked buttons around the horizontal centre. With the 640
        /// wide form used by modalStart, cx is 320 and the buttons sit at y 200, 300 and 400.
        /// </summary>
        protected virtual Form createStartForm(int width, int height)
        {
            Form newForm = sandbox.ObjectFactory.NewForm(width, height, thisId);
            int cx = width / 2;

            newForm.SetBackgroundColor(0xFF252525);

            Font titleFont = sandbox.GetResourceFont("Metropolis", 30, FontFamily.Style.Bold);

            Label promptLabel = newForm.AddLabel("What would you like to do?", titleFont);
            promptLabel.Move(cx, 85);
            promptLabel.SetForegroundColor(0xFFFFFFFF);

            Button button1 = newForm.AddButton(320, 50, "Create a new " + projectTerm);
            button1.Move(cx, 200);
            button1.SetBackgroundColor(0xFF333333, 0xFF404040, 0xFFCC7A00);
            button1.SetBorderColor(0xFF333333, 0xFF404040, 0xFFFFFFFF);
            button1.SetForegroundColor(0xFFFFFFFF);
            // messageHandler switches on this Tag to map a click to a close code.
            button1.Tag = "startButton1";

            Button button2 = newForm.AddButton(320, 50, "Open an existing " + projectTerm);
            button2.Move(cx, 300);
            button2.SetBackgroundColor(0xFF333333, 0xFF404040, 0xFFCC7A00);
            button2.SetBorderColor(0xFF333333, 0xFF404040, 0xFFFFFFFF);
            button2.SetForegroundColor(0xFFFFFFFF);
            button2.Tag = "startButton2";

            Button button3 = newForm.AddButton(320, 50, "Quit");
            button3.Move(cx, 400);
            button3.SetBackgroundColor(0xFF333333, 0xFF404040, 0xFFCC7A00);
            button3.SetBorderColor(0xFF333333, 0xFF404040, 0xFFFFFFFF);
            button3.SetForegroundColor(0xFFFFFFFF);
            button3.Tag = "startButton3";

            // Only the local references are returned to the pool here; later clicks are recognised
            // by the button Tag read from message.From.
            sandbox.ObjectPool.Free(promptLabel);
            promptLabel = null;
            sandbox.ObjectPool.Free(button1);
            button1 = null;
            sandbox.ObjectPool.Free(button2);
            button2 = null;
            sandbox.ObjectPool.Free(button3);
            button3 = null;

            return newForm;
        }

        protected virtual void onStart(Window window)
        {
            
        }
        /// <summary>
        /// Code 1 opens the new-project dialog, 2 opens a file dialog and 3 opens the quit
        /// confirmation; any other code does nothing further.
        /// </summary>
        protected virtual void onPostStart(int returnValue)
        {
            switch (returnValue)
            {
                case 1:
                    modalNewProject();
                    break;
                case 2:
                    // With the default terms this builds: Project files (*.project)|*.project|All
                    // files (*.*)|*.*
                    string filter = projectTerm + " files (*" + projectExtension + ")|*" + projectExtension + "|All files (*.*)|*.*";
                    string path = Program.OpenFileDialog(filter, true, "", 1, projectPath);

                    // An empty path is treated as a cancelled dialog, so the start menu is shown
                    // again.
                    if (path == "")
                    {
                        modalStart();
                    }
                    else
                    {
                        modalOpenProject(path);
                    }

                    break;
                case 3:
                    modalExit();
                    break;
            }
        }

        /// <summary>
        /// Shows the name form, then moves focus to the name field so typing goes straight into it.
        /// Back closes the window with 1; Next, or submitting the field, closes it with 2.
        /// </summary>
        protected virtual void modalNewProject()
        {
            resetForm();

            form = createNewProjectForm(800, 600);

            WindowKitBitFlag kitFlags = WindowKitBitFlag.Switcher | WindowKitBitFlag.Center | WindowKitBitFlag.Movable;
            WindowBitFlag windowFlags = WindowBitFlag.Caption | WindowBitFlag.NotClosable | WindowBitFlag.NotCollapsable;
            Window modalWindow = sandbox.ObjectFactory.NewWindow("Let's get started...", form, kitFlags, windowFlags, thisId);
            
            this.InternalShowModal(modalWindow, false, onNewProject, onPostNewProject);

            GraphicElement input = form.Get("newProjectInput");
            sandbox.Focus = input;

            sandbox.ObjectPool.Free(modalWindow);
            modalWindow = null;
        }
        /// <summary>
        /// With the 800 by 600 form from modalNewProject, the name field is 760 wide, the template
        /// list is 760 by 390 at y 130, and Back and Next sit at x 640 and 740 on y 570.
        /// </summary>
        protected virtual Form createNewProjectForm(int width, int height)
        {
            Form newForm = sandbox.ObjectFactory.NewForm(width, height, thisId);

            newForm.SetBackgroundColor(0xFF252525);

            Font font = sandbox.GetResourceFont("Sans", 15, FontFamily.Style.Regular);

            Label projectLabel = newForm.AddLabel(projectTerm + " name", font);
            projectLabel.Move(20, 20);
            projectLabel.HAlign(HorizontalAlignment.Left);
            projectLabel.VAlign(VerticalAlignment.Top);
            projectLabel.SetForegroundColor(0xFFFFFFFF);

            TextField projectTextField = newForm.AddTextField(width - 40, 25, "Untitled");
            projectTextField.Move(20, 50);
            projectTextField.HAlign(HorizontalAlignment.Left);
            projectTextField.VAlign(VerticalAlignment.Top);
            projectTextField.Tag = "newProjectInput";

            if (hasTemplates)
            {
                Label templateLabel = newForm.AddLabel("Templates available", font);
                templateLabel.Move(20, 100);
                templateLabel.HAlign(HorizontalAlignment.Left);
                templateLabel.VAlign(VerticalAlignment.Top);
                templateLabel.SetForegroundColor(0xFFFFFFFF);

                // Templates are looked up in a folder named after this kit's name, which
                // setLiquidClass sets to ProjectKit.
                TemplateView templateView = newForm.AddTemplateView(width - 40, height - 210, Program.LiquidTemplatesPath + name + "\\");
                templateView.Move(20, 130);
                templateView.HAlign(HorizontalAlignment.Left);
                templateView.VAlign(VerticalAlignment.Top);
                templateView.Tag = "newProjectTemplate";

                sandbox.ObjectPool.Free(templateLabel);
                templateLabel = null;
                sandbox.ObjectPool.Free(templateView);
                templateView = null;
            }

            Button backButton = newForm.AddButton(80, 30, "Back");
            backButton.Move(width - 160, height - 30);
            backButton.SetBackgroundColor(0xFF333333, 0xFF404040, 0xFFCC7A00);
            backButton.SetBorderColor(0xFF333333, 0xFF404040, 0xFFFFFFFF);
            backButton.SetForegroundColor(0xFFFFFFFF);
            backButton.Tag = "newProjectBackButton";

            Button nextButton = newForm.AddButton(80, 30, "Next");
            nextButton.Move(width - 60, height - 30);
            nextButton.SetBackgroundColor(0xFF333333, 0xFF404040, 0xFFCC7A00);
            nextButton.SetBorderColor(0xFF333333, 0xFF404040, 0xFFFFFFFF);
            nextButton.SetForegroundColor(0xFFFFFFFF);
            nextButton.Tag = "newProjectNextButton";

            sandbox.ObjectPool.Free(projectLabel);
            projectLabel = null;
            sandbox.ObjectPool.Free(projectTextField);
            projectTextField = null;
            sandbox.ObjectPool.Free(backButton);
            backButton = null;
            sandbox.ObjectPool.Free(nextButton);
            nextButton = null;

            return newForm;
        }
        /// <summary>
        /// Runs with the closing window, before onPostNewProject, and acts only for code 2 (Next).
        /// A name that already has a folder under projectPath sets passThruError instead of
        /// creating anything, because the post callback receives only the return code.
        /// </summary>
        protected virtual void onNewProject(Window window)
        {
            if (window.ReturnValue == 2)
            {
                string projectName = (form.Get("newProjectInput") as TextField).GetText();
                // For the name Demo this gives projectPath followed by Demo\, and the project file
                // becomes Demo\Demo.project inside that folder.
                string projectURL = projectPath + projectName + "\\";

                if (process.FileManager.DirectoryExists(projectURL))
                {
                    passThruError = true;
                }
                else
                {
                    System.IO.Directory.CreateDirectory(projectURL);

                    if (!hasTemplates)
                    {
                        createProjectFile(projectURL + projectName + projectExtension, projectName);
                    }
                    else
                    {
                        string templateName = (form.Get("newProjectTemplate") as TemplateView).SelectedName;
                        createProjectFile(projectURL + projectName + projectExtension, projectName, templateName);
                    }
                }
            }
        }
        /// <summary>
        /// Code 1 is Back. Otherwise, either the duplicate error is shown, which leads back to the
        /// name form, or the project just built by createProjectFile is released and reopened from
        /// its saved path through modalOpenProject.
        /// </summary>
        protected virtual void onPostNewProject(int returnValue)
        {
            if (returnValue == 1)
            {
                modalStart();
            }
            else if (passThruError)
            {
                // Clearing the form also clears passThruError before the message box appears, so
                // the retry starts without the flag.
                resetForm();
                MessageBox("That project already exists.", name, MessageBoxButtons.Ok, MessageBoxIcon.Error, 1, null, onPostNewProjectError);
            }
            else
            {
                string path = project.Path;
                sandbox.ObjectPool.Free(project);
                project = null;

                modalOpenProject(path);
            }
        }
        protected virtual void onPostNewProjectError(int returnValue)
        {
            modalNewProject();
        }

        /// <summary>
        /// Leaves the dialog chain for the editor: the toolbar, menus and controls are set up, then
        /// the project file at path is loaded into tabs.
        /// </summary>
        protected virtual void modalOpenProject(string path)
        {
            resetForm();
            toolBar.Show();

            Background(0xFF000000);

            initMenus();
            initControls();

            openFirstDocument(path);
        }
        protected virtual void createOpenProjectForm(int width, int height)
        {

        }
        /// <summary>
        /// Result of the plain back confirmation: Yes saves the project and returns to the start
        /// menu, and any other answer stays in the project.
        /// </summary>
        protected virtual void onPostOpenProject(int returnValue)
        {
            if (returnValue == (int)MessageBoxSelection.Yes)
            {
                if (project != null)
                {
                    project.Save();
                }

                initBackground();
                
                modalStart();
            }
        }

        /// <summary>
        /// closeCaption comes from the base kit. Yes closes the kit and any other answer returns to
        /// the start menu.
        /// </summary>
        protected virtual void modalExit()
        {
            resetForm();
            MessageBox(closeCaption, name, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, 2, null, onPostExit);
        }
        protected virtual void createExitForm(int width, int height)
        {

        }
        protected virtual void onPostExit(int returnValue)
        {
            if (returnValue == (int)MessageBoxSelection.Yes)
            {
                Close();
            }
            else
            {
                modalStart();
            }
        }

        /// <summary>
        /// Creates the project file with a first document. SetCurrentDirectory runs first, and
        /// currentDirectory is then used to build the start document path, which is Start.txt with
        /// the .txt default. The document is added, listed as an open tab and made active before
        /// saving, so the first load of the project restores that tab.
        /// </summary>
        protected virtual void createProjectFile(string projectURL, string name, string template = "")
        {
            string projectFullPath = fileManager.GetFullPath(projectURL);
            string projectDir = System.IO.Path.GetDirectoryName(projectFullPath);
            
            SetCurrentDirectory(projectDir);

            project = sandbox.ObjectFactory.NewProject(projectFullPath, name, null, thisId);
            string url = currentDirectory + "\\Start" + defaultDocumentExtension;

            // The Document object is not kept; its reference goes straight back to the pool.
            Document document = createDocument(url);
            sandbox.ObjectPool.Free(document);
            document = null;

            project.Add(url);

            string tabName = System.IO.Path.GetFileName(url);

            project.AddOpenTab(tabName);
            project.Activate(tabName);

            project.Save();
        }
        /// <summary>
        /// Opens an existing project file: its folder becomes the current directory, the Project is
        /// read from the file, and the saved open tabs are rebuilt.
        /// </summary>
        protected virtual void loadProject(string path)
        {
            string projectFullPath = fileManager.GetFullPath(path);
            string projectDir = System.IO.Path.GetDirectoryName(projectFullPath);

            SetCurrentDirectory(projectDir);

            project = sandbox.ObjectFactory.NewProject(projectFullPath, thisId);
            
            createTabPages();
        }

        /// <summary>
        /// Proposes a free name in the current directory. onProjectCreateItem handles the entered
        /// name, and onPostProjectCreateItem reports a clash.
        /// </summary>
        protected virtual void createProjectItem()
        {
            string defaultName = System.IO.Path.GetFileName(findNextFreeFile(currentDirectory, defaultDocumentExtension));

            this.InputBox("Enter a filename.", name, defaultName, onProjectCreateItem, onPostProjectCreateItem);
        }
        /// <summary>
        /// Adds a file from any folder to the project. If a file of the same name is already
        /// listed, a Yes/No box decides, and the chosen path reaches onProjectAddItem as that box's
        /// *passThru property.
        /// </summary>
        protected virtual void addProjectItem()
        {
            string defaultExt = defaultDocumentExtension;
            string filters = "";
            int index = 1;
            string lastDir = Program.LiquidUserPath;

            // Replaces the initial filters and index with the base kit's filter string and default
            // filter index.
            getFileFilters(out filters, out index);

            string path = Program.OpenFileDialog(filters, true, defaultExt, index, lastDir);

            process.LastTime = Program.AtomicClock;

            if (path == "")
            {
                return;
            }

            string filename = System.IO.Path.GetFileName(path);

            List<string> contents = project.Contents;

            // Matching is by file name only, so a file with the same name from another folder also
            // counts as already present.
            if (contents != null && contents.Contains(filename))
            {
                this.MessageBox("The file " + filename + " already exists in this " + projectTerm + ". Do you want to replace it?", name, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, 2, onProjectAddItem, null);
                modalWindow?.SetProperty("*passThru", path);
            }
            else
            {
                path = project.Add(path);
                loadDocument(path);
            }
        }
        protected virtual void deleteProjectItem()
        {
        }
        protected virtual void renameProjectItem()
        {

        }

        /// <summary>
        /// Duplicate check for a new item. A name without an extension gets the default one, so
        /// notes becomes notes.txt. An existing file only sets passThruError, which
        /// onPostProjectCreateItem then reports.
        /// </summary>
        protected virtual void onProjectCreateItem(Window window)
        {
            passThruError = false;

            InputBox input = window as InputBox;

            if (window.ReturnValue == (int)MessageBoxSelection.Ok)
            {
                string filename = input.GetInput();
                string path = currentDirectory + "\\" + filename;

                if (System.IO.Path.GetExtension(path) == "")
                {
                    path += defaultDocumentExtension;
                }

                if (System.IO.File.Exists(path))
                {
                    passThruError = true;
                }
                else
                {
                    createDocumentAs(path);
                    project.Add(path);
                    string tabName = System.IO.Path.GetFileName(path);
                    project.Activate(tabName);
                }
            }
        }
        protected virtual void onPostProjectCreateItem(int returnValue)
        {
            if (returnValue == (int)MessageBoxSelection.Ok && passThruError)
            {
                MessageBox("That file already exists.", name, MessageBoxButtons.Ok, MessageBoxIcon.Error, 1, null, null);
            }
        }
        /// <summary>
        /// On Yes, any open tab for the same file name is discarded without saving and removed
        /// first, so the replacement file is loaded without the old copy's tab still open.
        /// </summary>
        protected virtual void onProjectAddItem(Window window)
        {
            if (window.ReturnValue == (int)MessageBoxSelection.Yes)
            {
                string path = window.GetProperty("*passThru");
                string name = System.IO.Path.GetFileName(path);

                TabPage existing = tabControl.LookupTabPage(name);
                if (existing != null)
                {
                    existing.Document.DiscardChanges();
                    removeTab(existing);
                }

                path = project.Replace(path);
                loadDocument(path);
            }
        }

        /// <summary>
        /// On Yes the project is saved, the process state is set to Running and Exit is called; any
        /// other answer leaves the kit open.
        /// </summary>
        protected override void onExit(Window window)
        {
            if (window.ReturnValue == (int)MessageBoxSelection.Yes)
            {
                if (project != null)
                {
                    project.Save();
                }

                process.PCB.State = ProcessState.Running;

                Exit();
            }
        }

        /// <summary>
        /// Yes on the unsaved-changes box saves every document before onPostBack runs.
        /// </summary>
        protected virtual void onBack(Window window)
        {
            if (window.ReturnValue == (int)MessageBoxSelection.Yes)
            {
                menuDocumentSaveAll();
            }
        }
        /// <summary>
        /// Yes also saves the project itself. Codes 1 and 2 return to the start menu; any other
        /// code keeps the project open.
        /// </summary>
        protected virtual void onPostBack(int returnValue)
        {
            if (returnValue == (int)MessageBoxSelection.Yes && project != null)
            {
                project.Save();
            }

            if (returnValue == 1 || returnValue == 2)
            {
                initBackground();
                modalStart();
            }
        }

        /// <summary>
        /// Rebuilds the tabs from the project's saved list. Entries whose file no longer exists in
        /// the project folder are skipped without error. The tab whose caption equals the saved
        /// active name is activated.
        /// </summary>
        protected virtual void createTabPages()
        {
            tabControl.Clear();

            string path = project.DirectoryName;
            List<string> docs = project.OpenTabs;
            string active = project.ActiveTab;

            for (int i = 0; i < docs.Count; ++i)
            {
                string file = docs[i];
                string fullPath = path + "\\" + file;

                if (System.IO.File.Exists(fullPath))
                {
                    Document document = openDocument(fullPath);
                    TabPage page = createTabPage(document);

                    tabControl.Add(page);

                    if (page.Caption == active)
                    {
                        tabControl.Activate(page);
                    }

                    sandbox.ObjectPool.Free(page);
                    page = null;
                    sandbox.ObjectPool.Free(document);
                    document = null;
                }
            }

            restoreFocus();
        }

        /// <summary>
        /// Each tab override calls the base first, then records the change in the project by
        /// caption, so the saved open-tab list and active tab follow the tab control.
        /// </summary>
        protected override void activateTab(TabPage tabPage)
        {
            base.activateTab(tabPage);

            string name = tabPage.Caption;
            project.Activate(name);
        }
        protected override void addTab(TabPage tabPage)
        {
            base.addTab(tabPage);

            string name = tabPage.Caption;
            project.AddOpenTab(name);
        }
        protected override void inactivateTab(TabPage tabPage)
        {
            base.inactivateTab(tabPage);
        }
        protected override void removeTab(TabPage tabPage)
        {
            base.removeTab(tabPage);

            string name = tabPage.Caption;
            project.RemoveOpenTab(name);
        }

        /// <summary>
        /// The old caption has to be read before the base save-as runs, because afterwards the
        /// active tab reports the new filename; the project then swaps the old entry for the new
        /// path.
        /// </summary>
        protected override void menuDocumentSaveDocumentAs()
        {
            string prevName = tabControl.ActiveTabCaption;
            base.menuDocumentSaveDocumentAs();

            TabPage tabPage = tabControl.ActiveTab;
            if (tabPage != null)
            {
                string newPath = tabPage.Document.Filename;
                project.AddAndRename(prevName, newPath);
            }
        }

        /// <summary>
        /// Ctrl+A is sent as an addProjectItem message rather than calling the method directly, so
        /// it passes through messageHandler and is ignored while a modal window is up.
        /// </summary>
        public override void onKeyDown(Object from, Object to, int key)
        {
            if (Input.ControlKey)
            {
                if (key == (int)'A')
                {
                    SendMessage(this, "addProjectItem", "");
                    return;
                }
            }

            base.onKeyDown(from, to, key);
        }

        /// <summary>
        /// Works in two modes. With no modal window, messages addressed to this kit handle back and
        /// addProjectItem. With a modal window up, clicks and field submits from the dialogs close
        /// it with a code. Codes overlap between dialogs (startButton1 and newProjectBackButton
        /// both give 1), so the callback that receives the code decides what it means. Anything not
        /// handled here goes to the base handler.
        /// </summary>
        protected override void messageHandler(Message message)
        {
            if (modalWindow == null)
            {
                if (message.To == this)
                {
                    switch (message.Type)
                    {
                        case "back":
                            if (modalWindow == null)
                            {
                                // With unsaved documents the user gets Yes/No/Cancel, handled by
                                // onBack and onPostBack; otherwise a plain confirmation, handled
                                // by onPostOpenProject.
                                if (isUnsaved())
                                {
                                    this.MessageBox("Do you want to save all changes?", name, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, 1, onBack, onPostBack);
                                }
                                else
                                {
                                    this.MessageBox("Are you sure you want to go back to the Start Menu?", name, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, 2, null, onPostOpenProject);
                                }
                            }
                            return;
                        case "addProjectItem":
                            addProjectItem();
                            return;
                    }
                }
            }
            else
            {
                if (message.Type == "clicked")
                {
                    Button button = message.From as Button;
                    if (button != null)
                    {
                        switch (button.Tag)
                        {
                            case "startButton1":
                                modalWindow.Close(1);
                                return;
                            case "startButton2":
                                modalWindow.Close(2);
                                return;
                            case "startButton3":
                                modalWindow.Close(3);
                                return;
                            case "newProjectBackButton":
                                modalWindow.Close(1);
                                return;
                            case "newProjectNextButton":
                                modalWindow.Close(2);
                                return;
                        }
                    }
                }
                else if (message.Type == "textFieldSubmit")
                {
                    TextField field = message.From as TextField;
                    if (field != null && field.Tag == "newProjectInput")
                    {
                        modalWindow.Close(2);
                        return;
                    }
                }
            }

            base.messageHandler(message);
        }

        /// <summary>
        /// Releases this kit's own references before the base shutdown.
        /// </summary>
        protected override void shutdown()
        {
            sandbox.ObjectPool.Free(project);
            project = null;
            sandbox.ObjectPool.Free(form);
            form = null;
            sandbox.ObjectPool.Free(window);
            window = null;

            base.shutdown();
        }
    }
}
