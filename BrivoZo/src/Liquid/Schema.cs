/*
 * Runs a SQL workspace: a warehouse explorer on the left, a vertical divider, and a tab control of
 * SQL documents whose views pair a code editor with a text output pane. Pressing F5 queues a run;
 * each call to Next then advances a small state machine. ParseInput reads the active document's
 * selection or whole text and handles meta commands, single SELECT queries or semicolon-split
 * statement batches. PrintOutput prints rows or runs one statement at a time, for at most 3500 ms
 * per call, until the run ends, fails or is broken with Ctrl+C. Pooled database, warehouse and
 * control objects are freed and their fields nulled on reset and shutdown.
 */
using BrivoZo.Sprockets;
using System;
using System.Linq;
using System.Text;

namespace BrivoZo.Liquid
{
    public class Schema : ProjectKit
    {
        // ********************
        // Inner classes, types
        // ********************

        protected enum State
        {
            None,
            Idle,
            /// <summary>
            /// Set by menuRunStart and handled on the next call to Next; every path through
            /// parseInput leaves the state as Idle or PrintOutput.
            /// </summary>
            ParseInput,
            /// <summary>
            /// Kept while a run is in progress, so printOutput is called again on each Next until
            /// printMoreOutput reports that it is done.
            /// </summary>
            PrintOutput
        }

        // ************
        // Public methods
        // ************

        public const int EXPLORER_WIDTH = 320;

        public Schema(Exec.Sandbox sandbox, int id) :
            base(sandbox, id)                        
        {
        }

        public override string Inspect()
        {
            return "Schema";
        }

        /// <summary>
        /// hasTemplates is set before the base constructor runs, so it is already true during base
        /// construction.
        /// </summary>
        public void Constructor(string arguments)
        {
            hasTemplates = true;
            base.Constructor(arguments);
        }

        public void Constructor(string path, string arguments)
        {
            hasTemplates = true;
            base.Constructor(path, arguments);
        }

        // ******
        // Methods
        // ******

        protected override void setLiquidClass()
        {
            name = "Schema";
        }

        /// <summary>
        /// Returns the run state to Idle and clears every run and output reference; fieldWidth is
        /// the column width used for padded SELECT output.
        /// </summary>
        protected override void init()
        {
            base.init();
            state = State.Idle;
            database = null;
            warehouse = null;
            inputSQL = null;
            outputText = null;
            redirectOutput = null;
            runningTabPage = null;
            padded = false;
            // With a width of 20, each column takes 20 characters plus one separating space.
            fieldWidth = 20;
        }

        protected override void initProjectTerms()
        {
            projectPath = Program.LiquidUserWarehousesPath;
            projectExtension = ".warehouse";
            projectTerm = "Warehouse";
            projectTerms = "Warehouses";
        }

        protected override void initDocumentTypes()
        {
            defaultDocumentType = DataType.SqlCode;
            defaultDocumentExtension = ".sql";
            supportedDocuments.Add(DataType.SqlCode);
        }

        protected override void initBackground()
        {
            Background(Program.AssetsPath + "Wallpaper\\Schema.jpg", true);
        }

        protected override void initControls()
        {
            // The layout uses 8-pixel margins: 8 + EXPLORER_WIDTH + 8 + tab width + 8 fills the
            // screen, so a 1280-pixel width gives a tab control 1280 - 320 - 24 = 936 wide.
            int width = screen.BackingStore.Width;
            int height = screen.BackingStore.Height;
            int divx, tabControlWidth, tabControlHeight;

            // TabControl
            tabControlWidth = width - EXPLORER_WIDTH - 16 - 8;
            tabControlHeight = height - 16 - MenuBar.HEIGHT - Program.ToolBarHeight;
            tabControl = sandbox.ObjectFactory.NewTabControl(tabControlWidth, tabControlHeight, thisId);
            tabControl.Show();
            tabControl.HAlign(HorizontalAlignment.Left);
            tabControl.VAlign(VerticalAlignment.Top);
            tabControl.Move(8 + EXPLORER_WIDTH + 8, MenuBar.HEIGHT + Program.ToolBarHeight + 8);
            tabControl.SetBorderColor(TAB_INACTIVE);
            tabControl.SetBackgroundColor(0x400080FF);

            // WarehouseExplorer
            warehouseExplorer = sandbox.ObjectFactory.NewWarehouseExplorer(EXPLORER_WIDTH,
                    height - 16 - MenuBar.HEIGHT - Program.ToolBarHeight,
                    projectTerm, thisId);
            warehouseExplorer.Show();
            warehouseExplorer.HAlign(HorizontalAlignment.Left);
            warehouseExplorer.VAlign(VerticalAlignment.Top);
            warehouseExplorer.Move(8, MenuBar.HEIGHT + Program.ToolBarHeight + 8);
            warehouseExplorer.SetBorderColor(TAB_INACTIVE);
            warehouseExplorer.SetBackgroundColor(0xFF303030);

            // VerticalDivider
            verticalDivider = sandbox.ObjectFactory.NewVerticalDivider(warehouseExplorer.Height + 2, 6, thisId);
            verticalDivider.Show();
            // The divider sits one pixel right of the explorer's right edge and starts one pixel
            // higher, matching its height of explorer height + 2.
            divx = 8 + EXPLORER_WIDTH + 1;
            verticalDivider.Move(divx, MenuBar.HEIGHT + Program.ToolBarHeight + 8 - 1);

            var treeView = warehouseExplorer.TreeView;
            SubscribeEvent(treeView, "treeViewSelected");
            SubscribeEvent(treeView, "treeViewClicked");
            SubscribeEvent(treeView, "treeViewDoubleClicked");
            SubscribeEvent(tabControl, "tabActive");
            SubscribeEvent(tabControl, "tabInactive");
            SubscribeEvent(tabControl, "tabAdd");
            SubscribeEvent(tabControl, "tabRemove");
            SubscribeEvent(verticalDivider, "dividerMove");
            SubscribeEvent(verticalDivider, "dividerMoved");
            SubscribeEvent(verticalDivider, "dividerCollapsed");
            SubscribeEvent(verticalDivider, "dividerExpanded");
        }

        /// <summary>
        /// An empty argument string opens no project; any other value is loaded as a warehouse
        /// path.
        /// </summary>
        protected override void openFirstDocument(string arguments)
        {
            if (arguments == "")
            {
                return;
            }

            loadProject(arguments);
        }

        /// <summary>
        /// The base reset runs first; then each pooled object this class owns is freed and its
        /// field nulled, so later code that checks for null sees no stale objects.
        /// </summary>
        protected override void reset()
        {
            base.reset();

            sandbox.ObjectPool.Free(database);
            database = null;

            sandbox.ObjectPool.Free(warehouse);
            warehouse = null;

            sandbox.ObjectPool.Free(warehouseExplorer);
            warehouseExplorer = null;

            sandbox.ObjectPool.Free(verticalDivider);
            verticalDivider = null;
        }

        protected override void resetForm()
        {
            base.resetForm();
        }

        /// <summary>
        /// Builds a new warehouse at the given path, attaches a database and a SQL file (taken from
        /// the named template when it exists, otherwise created in the project directory), opens
        /// and activates the SQL tab, saves, and keeps a pooled copy of the warehouse's database.
        /// </summary>
        protected override void createProjectFile(string projectURL, string name, string template = "")
        {
            string fileName;
            string sqlFile;
            string dbFile;

            // Turn it into a fully qualified URL
            string fullURL = fileManager.GetFullPath(projectURL);
            string directory = System.IO.Path.GetDirectoryName(fullURL);
            SetCurrentDirectory(directory);

            warehouse = sandbox.ObjectFactory.NewWarehouse(fullURL, name, null, thisId);
            project = sandbox.ObjectPool.Copy(warehouse) as Project;

            // Add Database
            dbFile = "";
            // this.name is the class name set in setLiquidClass, not the name parameter, so
            // templates are looked up under the Schema folder.
            var dbTemplateURL = Program.LiquidTemplatesPath + this.name + "\\" + template + "\\" + template + ".db";
            if (System.IO.File.Exists(dbTemplateURL))
                dbFile = dbTemplateURL;
            if (dbFile == "")
            {
                dbFile = currentDirectory + "\\" + template + ".db";
                // Only the path is kept: the Database object is freed right after it is created,
                // and the file name goes to the warehouse.
                var db = sandbox.ObjectFactory.NewDatabase(dbFile, thisId);
                sandbox.ObjectPool.Free(db);
                db = null;
            }
            warehouse.AddDatabase(dbFile);

            // Add Code 
            sqlFile = "";
            var sqlTemplateURL = Program.LiquidTemplatesPath + this.name + "\\" + template + "\\Template.sql";
            if (System.IO.File.Exists(sqlTemplateURL))
                sqlFile = sqlTemplateURL;
            if (sqlFile == "")
            {
                // Without a template, the code document is named Main plus the default extension,
                // for example Main.sql.
                sqlFile = currentDirectory + "\\Main" + defaultDocumentExtension;
                var code = createDocument(sqlFile);
                sandbox.ObjectPool.Free(code);
                code = null;
            }
            warehouse.Add(sqlFile);
            fileName = System.IO.Path.GetFileName(sqlFile);
            warehouse.AddOpenTab(fileName);
            warehouse.Activate(fileName);

            warehouse.Save();

            // The database field is taken from the warehouse after saving, and createView passes
            // it to each new DatabaseView.
            database = sandbox.ObjectPool.Copy(warehouse.Database) as Database;
        }

        protected override void loadProject(string path)
        {
            // Turn it into a fully qualified URL
            string fullURL = fileManager.GetFullPath(path);
            string directory = System.IO.Path.GetDirectoryName(fullURL);
            SetCurrentDirectory(directory);

            // Both the project and the database fields are pooled copies taken from this
            // warehouse, so each is freed on its own in reset and shutdown.
            warehouse = sandbox.ObjectFactory.NewWarehouse(fullURL, thisId);
            project = sandbox.ObjectPool.Copy(warehouse) as Project;
            database = sandbox.ObjectPool.Copy(warehouse.Database) as Database;

            createTabPages();

            warehouseExplorer.SetWarehouse(warehouse);
        }

        /// <summary>
        /// Opens a query document for a table: the caption plus .sql is the tab key and file name,
        /// so table Users maps to Users.sql.
        /// </summary>
        protected void warehouseExplorerDoubleClicked(string caption)
        {
            var tableIndex = caption + defaultDocumentExtension;

            // An open tab is brought forward, an existing file is loaded, and otherwise a new file
            // is created and saved with a select-all query for the table.
            if (tabControl.Contains(tableIndex))
            {
                var tab = tabControl.LookupTabPage(tableIndex);
                tabControl.Activate(tab);
            }
            else
            {
                var sqlFile = currentDirectory + "\\" + tableIndex;
                if (System.IO.File.Exists(sqlFile))
                {
                    loadDocument(sqlFile);
                }
                else
                {
                    var sql = createDocumentAs(sqlFile) as Code;
                    sql.WriteLine("select * from " + caption);
                    sql.SaveFile();
                }
            }
        }

        //
        // Program execution
        //
        protected override void activateTab(TabPage tabPage)
        {
            // document is read after the base call, and the code below treats it as the tab's
            // current document.
            base.activateTab(tabPage);

            var view = tabPage.View as DatabaseView;
            var sql = document as Code;
            // Only code documents become run input; any other document clears the input and output
            // targets, so parseInput then returns to Idle.
            if (sql != null)
            {
                inputSQL = sql;
                outputText = view.TextView.Text;

                sandbox.Focus = view.CodeEditor;
            }
            else
            {
                inputSQL = null;
                outputText = null;
            }
        }

        /// <summary>
        /// Only .sql documents get a DatabaseView, which is bound to the current database field and
        /// shows the code with an output pane.
        /// </summary>
        protected override View createView(int width, int height, Document document)
        {
            if (document.Extension == ".sql")
            {
                var sql = document as Code;
                var view = sandbox.ObjectFactory.NewDatabaseView(width, height, database, sql, thisId);
                view.SetBorderColor(0xFF000000);
                view.SetBackgroundColor(0xFF101010);
                return view;
            }

            return base.createView(width, height, document);
        }

        protected override void inactivateTab(TabPage tabPage)
        {
            base.inactivateTab(tabPage);

            // With no active code tab, a queued run finds inputSQL null and goes back to Idle.
            inputSQL = null;
            outputText = null;
        }

        private void menuRunStart()
        {
            // A start request is ignored while a run is in progress, because runningTabPage is
            // non-null until stopRunning.
            if (runningTabPage != null) return;
            state = State.ParseInput;
        }

        private void menuRunStop()
        {
            // The flag is checked at the top of each pass in printMoreOutput, which prints Break
            // and ends the run.
            ctrlC = true;
        }

        private void printTopic(string header)
        {
            outputText.Ink = topicColor;
            outputText.WriteLine(header);
        }
        /// <summary>
        /// The key is padded to keyValueWidth before the value, so with a width of 25 the key help
        /// is followed by 21 spaces.
        /// </summary>
        private void printKeyValue(string key, string value)
        {
            key = key.PadRight(keyValueWidth);
            outputText.Ink = keyColor;
            outputText.Write(key);
            outputText.Ink = valueColor;
            outputText.WriteLine(value);
        }

        private void setTopicColor(uint topicColor)
        {
            this.topicColor = topicColor;
        }

        private void setKeyValueColors(uint keyColor, uint valueColor)
        {
            this.keyColor = keyColor;
            this.valueColor = valueColor;
        }

        private void setKeyValueWidth(int width)
        {
            keyValueWidth = width;
        }

        private void printSuccess(string line)
        {
            // A line that is already partly written is ended first, so the message starts in
            // column 0.
            if (outputText.ViewCursorX != 0)
                outputText.WriteLine("");

            outputText.Ink = 0xFF00FF00;  // Green
            outputText.WriteLine(line);
            outputText.Ink = 0xFFFFFFFF;  // White
        }

        private void printWarning(string line)
        {
            if (outputText.ViewCursorX != 0)
                outputText.WriteLine("");

            outputText.Ink = 0xFF00FFFF; // Yellow
            outputText.WriteLine(line);
            outputText.Ink = 0xFFFFFFFF;  // White
        }

        private void printError(string line)
        {
            // While a run is in progress, errors go to the running tab's output pane, not to the
            // active tab's pane.
            var output = runningTabPage != null ? redirectOutput : outputText;
            if (output.ViewCursorX != 0)
                output.WriteLine("");

            output.Ink = 0xFF0000FF;  // Red
            output.WriteLine(line);
            output.Ink = 0xFFFFFFFF;  // White

            // Every printed error also ends the run and returns the state to Idle.
            stopRunning();
        }

        /// <summary>
        /// Marks each database view busy, so no tab can start a second run while one is in
        /// progress.
        /// </summary>
        private void disableRunMenu()
        {
            foreach (var tabPage in tabControl.TabPages)
            {
                var databaseView = tabPage.View as DatabaseView;
                if (databaseView != null)
                    databaseView.MarkAsBusy(true);
            }
        }

        private void enableRunMenu()
        {
            foreach (var tabPage in tabControl.TabPages)
            {
                var databaseView = tabPage.View as DatabaseView;
                if (databaseView != null)
                    databaseView.MarkAsBusy(false);
            }
        }

        /// <summary>
        /// Binds the run to the active tab: its output pane receives the results, and runningSQL
        /// keeps the code being run even if the user switches tabs.
        /// </summary>
        private void startRunning()
        {
            disableRunMenu();

            var activeTab = tabControl.ActiveTab;
            var databaseView = activeTab.View as DatabaseView;

            activeTab.IsBusy = true;
            activeTab.TransitionToColor(TAB_BUSY_ACTIVE);

            redirectOutput = databaseView.TextView.Text;
            sandbox.Focus = databaseView.TextView;

            runningTabPage = activeTab;
            runningSQL = inputSQL;

            ctrlC = false;
            // Setting PrintOutput is last, after every field the output loop reads has been set.
            state = State.PrintOutput;
        }

        private void stopRunning()
        {
            TabPage tab = runningTabPage;

            // The tab's colour reflects whether it is still the active tab when the run ends.
            if (tab != null)
            {
                tab.IsBusy = false;
                if (tabControl.ActiveTab == tab)
                    tab.TransitionToColor(TAB_ACTIVE);
                else
                    tab.TransitionToColor(TAB_INACTIVE);

                var view = tab.View as DatabaseView;
                if (view != null)
                {
                    redirectOutput = view.TextView.Text;
                    sandbox.Focus = view.CodeEditor;
                }

                runningTabPage = null;
            }
            else
            {
                // With no running tab, a second call, as when printError has already stopped the
                // run, only clears the redirect target.
                redirectOutput = null;
            }

            ctrlC = false;
            // Dropping the statement list stops printMoreOutput from running any remaining
            // statements.
            commands = null;
            // The highlight is cleared in the code the run began in, or in the active tab's code
            // when nothing was running.
            var sql = runningSQL ?? inputSQL;
            if (sql != null)
                sql.HighlightLine = -1;
            runningSQL = null;

            enableRunMenu();

            state = State.Idle;
        }

        /// <summary>
        /// Replaces each character outside printable ASCII (32 to 126) with '?', then pads or cuts
        /// the result to width unless width is -1.
        /// </summary>
        private string clean(string text, int width = -1)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                var ch = text[i];
                if (ch >= 32 && ch <= 126)
                {
                    sb.Append(ch);
                }
                else
                {
                    sb.Append('?');
                }
            }
            text = sb.ToString();
            // For example, "Name\t" becomes "Name?", which a width of 6 pads to "Name? ", while
            // "abcdefghij" with a width of 4 is cut to "abcd".
            if (width != -1)
            {
                if (text.Length < width)
                {
                    text = text.PadRight(width);
                }
                else if (text.Length > width)
                {
                    text = text.Substring(0, width);
                }
            }
            return text;
        }

        private void submit(string sql)
        {
            bool errors;
            string errorDescription;

            // ExecuteReader returns true on error; on success the rows are printed later, one pass
            // at a time, by printMoreOutput.
            errors = database.ExecuteReader(sql);

            if (!errors)
            {
                startRunning();
                // Meta command results are printed unpadded, as whole result lines.
                padded = false;
            }
            else
            {
                errorDescription = database.GetError();
                printError(errorDescription);
            }
        }

        // ** State machine

        public override void Next()
        {
            // The base class runs first on each call; this class then advances its own run by at
            // most one step.
            base.Next();

            switch (state)
            {
                case State.ParseInput:
                    {
                        parseInput();
                        break;
                    }
                case State.PrintOutput:
                    {
                        printOutput();
                        break;
                    }
                case State.Idle:
                    {
                        break;
                    }
                default:
                    {
                        break;
                    }
            }
        }

        private void parseInput()
        {
            string trimmedText;
            var selectedText = "";
            int lineNumber = 0;

            // Selected text is run when present, otherwise the whole document, and lineNumber
            // records where that text starts so statements can be traced back to editor lines.
            if (inputSQL == null)
            {
                state = State.Idle;
                return;
            }

            if (inputSQL.IsTextSelected)
            {
                selectedText = inputSQL.GetSelection();
                lineNumber = inputSQL.GetLineNumberAt(inputSQL.SelectionStart);
            }
            else
            {
                selectedText = inputSQL.GetContents();
                lineNumber = inputSQL.GetLineNumberAt(0);
            }

            // Lower-cased, trimmed text is used only to recognise commands; the original text is
            // what goes to the database.
            trimmedText = selectedText.Trim().ToLower();
            if (trimmedText == "")
            {
                state = State.Idle;
                return;
            }
            outputText.Clear();

            // Check for meta commands
            //
            if (trimmedText == "help")
            {
                // help is checked before the database, so it works with no open connection.
                help();
                return;
            }

            if (database == null)
            {
                printError("No open database connection");
                return;
            }

            switch (trimmedText)
            {
                case "version":
                    {
                        version();
                        return;
                    }
                case "tables":
                    {
                        tables();
                        return;
                    }
                case "indexes":
                    {
                        indexes();
                        return;
                    }
                default:
                    {
                        // The table name is cut from the original text after the 7-character
                        // "schema " prefix, so its case is kept: "Schema  Users " yields Users.
                        if (trimmedText.StartsWith("schema "))
                        {
                            var table = selectedText.Trim().Substring(6 + 1).Trim();
                            schema(table);
                            return;
                        }
                        break;
                    }
            }


            // Check for SQL commands
            //
            if (trimmedText.StartsWith("select "))
            {
                // A SELECT statement runs as one reader whose rows are printed in fixed-width
                // columns under a header of column names.
                bool errors;
                string errorDescription;

                errors = database.ExecuteReader(selectedText);

                if (!errors)
                {
                    startRunning();
                    padded = false;

                    // Print field names
                    var names = database.GetNamesList();
                    redirectOutput.Ink = 0xFF0080FF; // Orange
                    var sbline = new StringBuilder();
                    foreach (var name in names)
                    {
                        // Each name is cut or padded to fieldWidth and followed by a space, so the
                        // header lines up with the rows that clean pads the same way.
                        sbline.Append(clean(name, fieldWidth) + " ");
                    }
                    redirectOutput.WriteLine(sbline.ToString());
                    redirectOutput.Ink = 0xFFFFFFFF; // White
                    // padded is set after the header, so printMoreOutput formats every row to the
                    // same column widths.
                    padded = true;
                }
                else
                {
                    errorDescription = database.GetError();
                    printError(errorDescription);
                }
                return;
            }

            // Any other text is run as a batch: it is split into statements that runCommand
            // executes one per pass.
            startRunning();
            inputSQL.MoveCursorToLine(lineNumber);

            commandIndex = 0;
            // Each tuple pairs a line number (Item1) with a statement (Item2), as runCommand reads
            // them, and the line lets each statement be highlighted in the editor.
            commands = Util.SplitSQL(selectedText, ';', '\n', '\'', lineNumber).ToArray();
            // printMoreOutput checks HasErrors before the first statement runs, so an error left
            // by an earlier run is cleared.
            database.ClearError();
        }

        private void printOutput()
        {
            // The reader is closed and the warehouse refreshed after every finished run, whether
            // it ended normally, with an error or with Break; stopRunning may already have run
            // through printError.
            if (printMoreOutput())
            {
                database.CloseDataReader();
                stopRunning();
                warehouse.Refresh();
            }
        }

        private bool printMoreOutput()
        {
            // One call works for at most 3.5 seconds and then returns false, so the run carries on
            // at the next Next call.
            const int TIMEOUT = 3500;
            bool isDone = false;
            long then = Program.AtomicClock; // milliseconds

            var sb = new StringBuilder();
            do
            {
                if (ctrlC)
                {
                    printError("Break");
                    isDone = true;
                    break;
                }

                // Checked before each row or statement, so a failure stops the run before any
                // further output.
                if (database.HasErrors)
                {
                    string errorDescription = database.GetError();
                    printError(errorDescription);
                    isDone = true;
                    break;
                }

                // Print values
                if (database.HasRows && database.Read())
                {
                    // Unpadded reader output, from the meta commands, is appended as the database
                    // returns each line.
                    if (!padded)
                    {
                        string line = database.GetResults();
                        redirectOutput.AppendLine(line);
                    }
                    else
                    {
                        // Padded rows clean each value to fieldWidth, matching the header line
                        // printed by parseInput.
                        var names = database.GetResultsList();
                        sb.Clear();
                        foreach (var name in names)
                        {
                            var text = clean(name, fieldWidth);
                            sb.Append(text + " ");
                        }
                        redirectOutput.AppendLine(sb.ToString());
                    }
                }
                // Didn't get any rows back, check if multiple commands submitted in 
                // OutLine buffer. Typically used for executing INSERT and UPDATE to build
                // tables. Separate by ';'
                else if (commands != null)
                {
                    // Batches issue no reader, so each pass with no row runs the next statement;
                    // runCommand reports done after the last one or on failure.
                    isDone = runCommand();
                }
                else
                {
                    // With no row and no statements left, the reader is exhausted and the run is
                    // done.
                    isDone = true;
                    break;
                }
            } while (Program.AtomicClock < then + TIMEOUT && (!isDone && !screen.IsClosed)); // Give up if going too long without ending, or the screen is closed

            // False means the time slice ran out or the screen closed before the run finished.
            return isDone;
        }

        /// <summary>
        /// Runs at most one statement per call, for example returning false for indexes 0, 1 and 2
        /// of a three-statement batch and true on the fourth call.
        /// </summary>
        private bool runCommand()
        {
            if (commandIndex < commands.Length)
            {
                int lineNumber;
                string statement;

                lineNumber = commands[commandIndex].Item1;
                statement = commands[commandIndex].Item2;
                // The cursor and highlight use runningSQL, the code the run started in, not
                // whichever tab is now active.
                runningSQL.MoveCursorToLine(lineNumber);
                runningSQL.HighlightLine = lineNumber;

                {
                    // Blank statements are skipped but still counted, so the index moves past
                    // them.
                    if (statement.Trim().ToLower() != "")
                    {
                        int result = database.ExecuteNonQuery(statement);
                        // A result of -1 is read as failure; the error is printed and true ends
                        // the run, leaving any later statements unexecuted. The BadSQL the
                        // database raised on this process is cleared, as DocumentKit does.
                        if (result == -1)
                        {
                            ClearError();
                            string errorDescription = database.GetError();
                            printError(errorDescription);
                            return true;
                        }
                    }
                    commandIndex++;
                }
                return false; // Wait for more results
            }

            // The index has passed the last statement, so the batch is done.
            return true;
        }

        //
        // Commands
        //

        private void help()
        {
            // Prints a fixed command list in the output pane and returns to Idle without touching
            // the database.
            outputText.Clear();

            setTopicColor(0xFF00FF00);
            setKeyValueColors(0xFF00FFFF, 0xFFFFFFFF);
            // The width of 25 stays in effect for any later key/value printing until it is set
            // again.
            setKeyValueWidth(25);

            outputText.Ink = 0xFF0000FF;  // Red
            outputText.WriteLine("HELP");
            outputText.WriteLine("");

            printTopic("General");
            printKeyValue("help", "You're reading it now");
            printKeyValue("version", "Print the SQLite version info");
            outputText.WriteLine("");

            printTopic("Database Management");
            printKeyValue("tables", "Print available tables");
            printKeyValue("schema <table>", "Print the structure of a table");
            printKeyValue("indexes", "Print all indexes of the current database");
            outputText.WriteLine("");

            // Unlike the other meta commands, help sets Idle itself, because it never calls submit
            // or printError.
            state = State.Idle;
        }

        /// <summary>
        /// The meta commands below go through submit, so their results print as unpadded lines in
        /// the running tab.
        /// </summary>
        private void version()
        {
            string sql = "SELECT SQLITE_VERSION();";
            submit(sql);
        }

        private void tables()
        {
            string sql = "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%';";
            submit(sql);
        }

        private void schema(string table)
        {
            // Single quotes in the table name are doubled to keep it inside the SQL string
            // literal, so O'Neil is written as 'O''Neil'.
            string sql = "SELECT sql FROM sqlite_master WHERE name = '" + table.Replace("'", "''") + "';";
            submit(sql);
        }

        private void indexes()
        {
            string sql = "SELECT name FROM sqlite_master WHERE type = 'index';";
            submit(sql);
        }

        public override void onKeyDown(Object from, Object to, int key)
        {
            // F5 starts a run.
            if (key == (int)LiquidKey.F5)
            {
                // Keys are turned into messages rather than handled directly, so they go through
                // messageHandler's database check.
                SendMessage(this, "start", "");
            }
            else if (Input.ControlKey && key == 99)  // Ctrl+C
            {
                SendMessage(this, "stop", "");
            }
            else
            {
                base.onKeyDown(from, to, key);
            }
        }

        protected override void messageHandler(Message message)
        {
            // start and stop are acted on only when sent to this instance with a database open;
            // otherwise they, and every other message, go to the base handler.
            if (message.To == this && database != null)
            {
                switch (message.Type)
                {
                    case "start":
                        menuRunStart();
                        break;
                    case "stop":
                        menuRunStop();
                        break;
                    default:
                        base.messageHandler(message);
                        break;
                }
            }
            else
            {
                base.messageHandler(message);
            }
        }

        protected override void eventHandler(Event evt)
        {
            // The base handler runs first on every event; the checks below respond only to the
            // tree view and the divider.
            base.eventHandler(evt);

            if (warehouseExplorer != null && evt.From == warehouseExplorer.TreeView)
            {
                // Double-click on treeView:
                if (evt.Type == "treeViewDoubleClicked")
                {
                    string table = warehouseExplorer.GetTableSelected();
                    // An empty selection, meaning no table is chosen, is ignored.
                    if (table != String.Empty)
                    {
                        warehouseExplorerDoubleClicked(table);
                    }
                }
            }

            if (verticalDivider != null && evt.From == verticalDivider)
            {
                // Divider was moved
                if (evt.Type == "dividerMove")
                {
                    // Pane widths are stored when a drag starts, so each dividerMoved offset
                    // applies to these fixed starting widths.
                    leftPaneWidth = warehouseExplorer.Width;
                    rightPaneWidth = tabControl.Width;
                }
                else if (evt.Type == "dividerMoved")
                {
                    int deltaPane = Util.Int(evt.Parameters); // x-offset divider has moved along from its original position
                    int left = leftPaneWidth + deltaPane;
                    int right = rightPaneWidth - deltaPane;
                    int minimum = Program.ScreenWidth / 2;

                    // The left pane is kept at least EXPLORER_WIDTH wide and the right pane at
                    // least half the screen width, and the offset is corrected to match.
                    if (left < EXPLORER_WIDTH || right < minimum)
                    {
                        if (left < EXPLORER_WIDTH)
                        {
                            // For example, starting widths of 320 and 936 with an offset of -50
                            // give left 270, so the offset becomes 0 and the widths stay 320 and
                            // 936.
                            deltaPane += EXPLORER_WIDTH - left;
                            left = EXPLORER_WIDTH;
                            right = rightPaneWidth - deltaPane;
                        }
                        else
                        {
                            // For example, on a 1280-pixel screen (minimum 640), starting widths
                            // of 320 and 936 with an offset of 400 give right 536, so the offset
                            // becomes 296, left 616 and right 640.
                            deltaPane -= minimum - right;
                            left = leftPaneWidth + deltaPane;
                            right = minimum;
                        }
                    }
                    // The corrected offset is passed back to the divider, and the tab control
                    // moves so it still starts 8 pixels right of the explorer.
                    verticalDivider.ReturnMove(deltaPane);
                    warehouseExplorer.Resize(left, warehouseExplorer.Height);
                    tabControl.Resize(right, tabControl.Height);
                    tabControl.Move(8 + left + 8, MenuBar.HEIGHT + Program.ToolBarHeight + 8);
                }
                else if (evt.Type == "dividerCollapsed")
                {
                    // The divider position and tab width are saved here so dividerExpanded can
                    // restore them.
                    dividerX = verticalDivider.GetAttribute("x-position").CastToInt();
                    rightPaneWidthCollapsed = tabControl.Width;

                    verticalDivider.ForceMove(8);
                    // The tab control fills the screen except for the collapsed divider and its
                    // margins, so a 1280-pixel screen gives 1257.
                    var right = Program.ScreenWidth - 8 - 8 - 8 + 1;
                    tabControl.Resize(right, tabControl.Height);
                    tabControl.Move(8 + 6 + 1, MenuBar.HEIGHT + Program.ToolBarHeight + 8);
                    warehouseExplorer.Hide();
                }
                else if (evt.Type == "dividerExpanded")
                {
                    // Restores the layout saved at collapse; any resize made while collapsed is
                    // not kept.
                    verticalDivider.ForceMove(dividerX);
                    tabControl.Resize(rightPaneWidthCollapsed, tabControl.Height);
                    tabControl.Move(dividerX + 8 - 1, MenuBar.HEIGHT + Program.ToolBarHeight + 8);
                    warehouseExplorer.Show();
                }
            }
        }

        /// <summary>
        /// Pooled objects are freed and every run and output reference dropped before the base
        /// shutdown runs.
        /// </summary>
        protected override void shutdown()
        {
            sandbox.ObjectPool.Free(database);
            database = null;
            sandbox.ObjectPool.Free(warehouse);
            warehouse = null;
            sandbox.ObjectPool.Free(warehouseExplorer);
            warehouseExplorer = null;
            sandbox.ObjectPool.Free(verticalDivider);
            verticalDivider = null;
            inputSQL = null;
            outputText = null;
            redirectOutput = null;
            runningTabPage = null;

            base.shutdown();
        }

        // ******
        // Fields
        // ******

        protected State state;
        protected Database database;
        protected Warehouse warehouse;
        protected WarehouseExplorer warehouseExplorer;
        protected VerticalDivider verticalDivider;
        /// <summary>
        /// Divider x-position saved on collapse and restored on expand.
        /// </summary>
        protected int dividerX;
        /// <summary>
        /// Left and right pane widths captured when a divider drag starts.
        /// </summary>
        protected int leftPaneWidth;
        protected int rightPaneWidth;
        /// <summary>
        /// Tab control width saved on collapse and restored on expand.
        /// </summary>
        protected int rightPaneWidthCollapsed;
        protected bool ctrlC;
        /// <summary>
        /// The active tab's code and output pane; both are null when the active document is not
        /// code.
        /// </summary>
        protected Code inputSQL;
        protected Text outputText;
        /// <summary>
        /// Output pane of the tab a run started in, where results and run errors are written.
        /// </summary>
        protected Text redirectOutput;
        /// <summary>
        /// Non-null only while a run is in progress, and that blocks new start requests.
        /// </summary>
        protected TabPage runningTabPage;
        /// <summary>
        /// Code being run, kept so its highlight can be moved and cleared even after a tab switch.
        /// </summary>
        private Code runningSQL;
        /// <summary>
        /// True when reader rows must be formatted as fixed-width columns (SELECT output), false
        /// for whole-line meta command output.
        /// </summary>
        protected bool padded;
        protected int fieldWidth;
        /// <summary>
        /// Index of the next statement in commands for runCommand; commands is null outside a batch
        /// run.
        /// </summary>
        protected int commandIndex;
        protected Tuple<int, string>[] commands;
        /// <summary>
        /// Key column width for printKeyValue; help sets it to 25.
        /// </summary>
        private int keyValueWidth = 40;
        // Default output color scheme
        private uint topicColor = 0xFF00FF00; // Green
        private uint keyColor = 0xFFFFFFFF; // White
        private uint valueColor = 0xFFFFFFFF; // White
    }
}
