using BrivoZo.Exec;
using System;
using System.Collections.Generic;
using System.IO;

namespace BrivoZo.Liquid
{
    /// <summary>
    /// A project whose settings-style project file holds the database file name in a "database"
    /// section.
    /// </summary>
    public class Warehouse : Project
    {
        protected Database database;

        public Database Database { get { return database; } }

        public Warehouse(Sandbox sandbox, int id) : base(sandbox, id) { }

        public override String Inspect()
        {
            return "Warehouse (Name: \"" + name + "\")";
        }

        public void Constructor(string path, String name, Database database,
            List<String> contents)
        {
            // build a path relative to the process folder
            string absolutePath = process.FileManager.GetFullPath(path);

            // The path is resolved against the process folder before the base project is set up.
            Constructor();

            // let this object own its own copy of the database
            this.database = sandbox.ObjectPool.Copy(database) as Database;

            // create the project file
            create(absolutePath, name, contents);

            // Listeners get "projectChanged" from AddDatabase.
            RegisterEvent("projectChanged");
        }

        /// <summary>
        /// Rebuilds the "database" section from scratch, so no stale keys remain. Only the file
        /// name is stored, leaving out the folder; a new warehouse has no database until
        /// AddDatabase.
        /// </summary>
        private void buildDatabaseSection()
        {
            if (data.Sections.ContainsSection("database"))
            {
                data["database"].RemoveAllKeys();
            }
            else
            {
                data.Sections.AddSection("database");
            }

            // grab the actual name of the database, leaving the path out
            string filename = System.IO.Path.GetFileName(database?.Path);

            // overwrite the database section
            data["database"].AddKey("filename", filename);
        }

        protected override void create(String path, String name, List<String> contents = null)
        {
            base.create(path, name, contents);

            data.Sections.AddSection("database");
            // buildDatabaseSection also copes with a section that already exists.
            buildDatabaseSection();

            save();  // write out to disk
        }

        protected override void load(string path)
        {
            // store the path for later
            this.path = path;
            this.directoryName = System.IO.Path.GetDirectoryName(path);
            String extension = System.IO.Path.GetExtension(path);

            parser = new IniParser.FileIniDataParser();
            data = parser.ReadFile(path);

            // grab the info from the "general" section
            name = data["general"]["name"];

            // Missing keys get defaults in memory only; they reach disk on the next save.
            if (!data["general"].ContainsKey("version"))
            {
                data["general"].AddKey("version", "1");
            }
            version = Util.Int(data["general"]["version"]);

            if (!data["general"].ContainsKey("publishfolder"))
            {
                data["general"].AddKey("publishfolder", ".");
            }

            // grab the info from the "database" section
            string databasePath = System.IO.Path.Combine(directoryName, data["database"]["filename"]);
            database = sandbox.ObjectFactory.NewDatabase(databasePath, thisId);

            // grab the other project components
            contents = new List<String>();

            // and last session one
            openTabs = new List<String>();
            // Tab keys start at 1, so a count of 3 reads "tab1", "tab2" and "tab3". A missing
            // count reads no tabs.
            int openTabCount = Util.Int(data["opentabs"]["count"]);
            for (int i = 0; i < openTabCount; i++)
            {
                // open tab names will be numbered "tab#" but I added the 1 internally
                string nextTab = data["opentabs"]["tab" + (i + 1)];
                openTabs.Add(nextTab);
            }

            // grab the active tab from when the project was last used
            activeTab = data.Sections.ContainsSection("lastsession") ? data["lastsession"]["activetab"] : null;
        }

        protected override void save()
        {
            // save to disk
            parser.WriteFile(path, data);
        }

        /// <summary>
        /// A missing file raises FileNotFound and leaves the project unchanged.
        /// </summary>
        public void AddDatabase(string path)
        {
            // check file exits
            if (!File.Exists(path))
            {
                RaiseError(ErrorCode.FileNotFound, System.IO.Path.GetFileName(path));
                return;
            }

            // move file to project folder (if it isn't already there)
            string dir = System.IO.Path.GetDirectoryName(path);
            string filename = System.IO.Path.GetFileName(path);
            if (dir != directoryName)
            {
                // Overwrites any file of the same name already in the project folder.
                File.Copy(path, directoryName + "\\" + filename, true);
            }

            // discard the old database object, sending it to the garbage heap
            sandbox.ObjectPool.Free(database);
            database = null;

            // create a new database object
            database = sandbox.ObjectFactory.NewDatabase(System.IO.Path.Combine(directoryName, filename), thisId);

            // update the project file database entry
            buildDatabaseSection();

            // save the project file
            save();

            // notify of the change
            BroadcastEvent("projectChanged", "");
        }

        #region destruction

        protected override void shutdown()
        {
            sandbox.ObjectPool.Free(database);
            database = null;

            base.shutdown();
        }
        #endregion
    }
}
