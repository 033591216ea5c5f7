/*
 * Keeps a project's settings in an INI document and its item list, open tabs and active tab in
 * memory, backed by the files of one folder. A Constructor overload either builds a fresh INI
 * through create, which writes it at once, or reads an existing one through load. Both register
 * the projectChanged event afterwards. The build helpers rewrite whole sections of the in-memory
 * data, and changes reach disk only when save runs. Methods that change the item list broadcast
 * projectChanged, while the tab list methods save without broadcasting.
 */
using System.Collections.Generic;
using System.IO;
using BrivoZo.Exec;
using BrivoZo.Sprockets;
using IniParser;
using IniParser.Model;


namespace BrivoZo.Liquid
{
    public class Project : Object
    {
        /// <summary>
        /// Full path of the INI project file; directoryName is its folder, where items are copied,
        /// moved and deleted.
        /// </summary>
        protected string path;
        protected string directoryName;
        protected string name;
        protected int version;
        protected string publishFolder;
        /// <summary>
        /// Item names as bare file names (captions), not paths; this list isn't written to the INI,
        /// and load rebuilds it from a directory listing.
        /// </summary>
        protected List<string> contents;
        /// <summary>
        /// Captions of open tabs in order; a tab's position becomes the 1-based number in its tabN
        /// key.
        /// </summary>
        protected List<string> openTabs;
        protected string activeTab;
        protected FileIniDataParser parser;
        /// <summary>
        /// In-memory INI document; edits to it reach the file only through save.
        /// </summary>
        protected IniData data;

        public string Path { get => path; }
        public string DirectoryName { get => directoryName; }
        public string Name { get => name; }
        public int Version { get => version; }
        public string PublishFolder { get => publishFolder; }
        public List<string> Contents { get => contents; }
        public List<string> OpenTabs { get => openTabs; }
        public string ActiveTab { get => activeTab; }


        public Project(Sandbox sandbox, int id) : base(sandbox, id) { }

        public override string Inspect()
        {
            return "Project (Name: \"" + name + "\")";
        }

        public void Constructor(string path, string name, List<string> contents)
        {
            var fullPath = process.FileManager.GetFullPath(path);

            Constructor();

            // create writes the new INI file to disk before the event is registered.
            create(fullPath, name, contents);

            RegisterEvent("projectChanged");
        }

        public void Constructor(string path)
        {
            var fullPath = process.FileManager.GetFullPath(path);

            // A missing file raises FileNotFound with just the file name and returns before the
            // base Constructor, load and event registration run.
            if (!File.Exists(fullPath))
            {
                RaiseError(ErrorCode.FileNotFound, System.IO.Path.GetFileName(fullPath));
                return;
            }

            Constructor();

            load(fullPath);

            RegisterEvent("projectChanged");
        }


        /// <summary>
        /// Existing keys are cleared first, so a shorter list leaves no stale tabN keys behind.
        /// With openTabs [a.txt, b.txt] it writes count=2, tab1=a.txt and tab2=b.txt. Only data
        /// changes here; callers save.
        /// </summary>
        private void buildOpenTabsSection()
        {
            if (data.Sections.ContainsSection("opentabs")) { data["opentabs"].RemoveAllKeys(); }
            else { data.Sections.AddSection("opentabs"); }

            var count = openTabs.Count;
            data["opentabs"].AddKey("count", count.ToString());
            for (int i = 0; i < count; i++)
            {
                data["opentabs"].AddKey(string.Format("tab{0}", i + 1), openTabs[i]);
            }
        }

        /// <summary>
        /// Replaces the lastsession section with a single activetab key; like the tab section, it
        /// isn't saved here.
        /// </summary>
        private void buildLastSessionSection()
        {
            if (data.Sections.ContainsSection("lastsession")) { data["lastsession"].RemoveAllKeys(); }
            else { data.Sections.AddSection("lastsession"); }

            data["lastsession"].AddKey("activetab", activeTab);
        }

        /// <summary>
        /// When contents is non-empty, its first item becomes the only open tab and the active tab.
        /// For contents [index.html, style.css], the file gets name, version=1 and publishfolder=.,
        /// then opentabs count=1 and tab1=index.html, then lastsession activetab=index.html. With
        /// no contents, the opentabs section stays empty and activetab is written as "".
        /// </summary>
        protected virtual void create(string path, string name, List<string> contents = null)
        {
            if (contents == null) { contents = new List<string>(); }
            this.path = path;
            directoryName = System.IO.Path.GetDirectoryName(path);
            this.name = name;
            this.contents = contents;
            openTabs = new List<string>();
            parser = new FileIniDataParser();
            data = new IniData();
            data.Sections.AddSection("general");
            data["general"].AddKey("name", name);
            data["general"].AddKey("version", "1");
            data["general"].AddKey("publishfolder", ".");
            // The section is added even when empty, so buildOpenTabsSection later takes its
            // clear-keys branch.
            data.Sections.AddSection("opentabs");
            if (contents.Count > 0)
            {
                var caption = contents[0];
                openTabs.Add(caption);
                buildOpenTabsSection();
            }
            // load reads the active tab, so a new project starts with the first tab active.
            activeTab = openTabs.Count > 0 ? openTabs[0] : "";
            buildLastSessionSection();
            save();
        }

        /// <summary>
        /// Reads the INI and adds version 1 and publishfolder . when those keys are absent. It then
        /// rebuilds contents from the files in the process's current directory, not from the INI.
        /// Names ending in the project file's extension are skipped: for a project file site.proj,
        /// every .proj file there is left out.
        /// </summary>
        protected virtual void load(string path)
        {
            this.path = path;
            directoryName = System.IO.Path.GetDirectoryName(path);
            var extension = System.IO.Path.GetExtension(path);
            parser = new FileIniDataParser();
            data = parser.ReadFile(path);
            name = data["general"]["name"];
            if (!data["general"].ContainsKey("version")) { data["general"].AddKey("version", "1"); }
            version = Util.Int(data["general"]["version"]);
            if (!data["general"].ContainsKey("publishfolder")) { data["general"].AddKey("publishfolder", "."); }
            publishFolder = data["general"]["publishfolder"];
            contents = new List<string>();
            var files = Directory.GetFiles(process.CurrentDirectory);
            foreach (var file in files)
            {
                var caption = System.IO.Path.GetFileName(file);
                if (!caption.EndsWith(extension)) { contents.Add(caption); }
            }
            openTabs = new List<string>();
            // Tabs are read as tab1..tabN from the stored count, the same numbering
            // buildOpenTabsSection writes.
            var count = Util.Int(data["opentabs"]["count"]);
            for (int i = 0; i < count; i++)
            {
                var caption = data["opentabs"][string.Format("tab{0}", i + 1)];
                openTabs.Add(caption);
            }
            // Without a lastsession section activeTab is null, whereas create uses an empty
            // string.
            activeTab = data.Sections.ContainsSection("lastsession") ? data["lastsession"]["activetab"] : null;
        }

        protected virtual void save()
        {
            parser.WriteFile(path, data, null);
        }


        /// <summary>
        /// Only the in-memory lastsession section changes; the choice reaches disk at the next
        /// save.
        /// </summary>
        public void Activate(string caption)
        {
            activeTab = caption;
            buildLastSessionSection();
        }

        /// <summary>
        /// Returns the item's path inside the project folder, or "" after raising FileNotFound or
        /// DuplicateItem. Duplicates are judged by file name alone, so a same-named file from
        /// another folder is refused.
        /// </summary>
        public string Add(string path)
        {
            var caption = System.IO.Path.GetFileName(path);

            if (!File.Exists(path))
            {
                RaiseError(ErrorCode.FileNotFound, caption);
                return "";
            }

            if (contents.Contains(caption))
            {
                RaiseError(ErrorCode.DuplicateItem, caption);
                return "";
            }

            // A file outside the project folder is copied in, overwriting any file of that name; a
            // file already inside is only listed.
            if (System.IO.Path.GetDirectoryName(path) != directoryName)
            {
                File.Copy(path, directoryName + "\\" + caption, true);
            }
            contents.Add(caption);

            BroadcastEvent("projectChanged", "");

            return directoryName + "\\" + caption;
        }

        /// <summary>
        /// The new name is appended to contents, and an open tab or the active tab with the old
        /// name is repointed to it before the tab list is saved.
        /// </summary>
        public void AddAndRename(string caption, string newCaption)
        {
            if (!contents.Contains(caption))
            {
                RaiseError(ErrorCode.ItemNotFound, caption);
                return;
            }

            contents.Add(newCaption);
            if (openTabs.Contains(caption))
            {
                var index = openTabs.IndexOf(caption);
                openTabs[index] = newCaption;
            }
            if (activeTab == caption) { activeTab = newCaption; }
            buildOpenTabsSection();
            save();

            BroadcastEvent("projectChanged", "");
        }

        public void AddOpenTab(string caption)
        {
            openTabs.Add(caption);
            buildOpenTabsSection();
            save();
        }

        /// <summary>
        /// The file is deleted before the list entry is removed, so if File.Delete throws, the item
        /// stays listed.
        /// </summary>
        public void Delete(string path)
        {
            var caption = System.IO.Path.GetFileName(path);

            if (!contents.Contains(caption))
            {
                RaiseError(ErrorCode.ItemNotFound, caption);
                return;
            }

            File.Delete(directoryName + "\\" + caption);
            contents.Remove(caption);

            BroadcastEvent("projectChanged", "");
        }

        /// <summary>
        /// Updates both the field and the INI value, then saves; version 3 becomes 4 and is written
        /// as "4".
        /// </summary>
        public void IncrementVersion()
        {
            version++;
            data["general"]["version"] = version.ToString();
            save();
        }

        public virtual void Refresh()
        {
            BroadcastEvent("projectChanged", "");
        }

        /// <summary>
        /// Only the list changes and the file stays on disk, so a later load, which lists the
        /// folder, picks it up again.
        /// </summary>
        public void Remove(string path)
        {
            var caption = System.IO.Path.GetFileName(path);

            if (!contents.Contains(caption))
            {
                RaiseError(ErrorCode.ItemNotFound, caption);
                return;
            }

            contents.Remove(caption);

            BroadcastEvent("projectChanged", "");
        }

        /// <summary>
        /// Removes the first matching caption, rewrites the opentabs section and saves.
        /// </summary>
        public void RemoveOpenTab(string caption)
        {
            if (!openTabs.Contains(caption))
            {
                RaiseError(ErrorCode.ItemNotFound, caption);
                return;
            }

            openTabs.Remove(caption);
            buildOpenTabsSection();
            save();
        }

        /// <summary>
        /// The file is moved before any list changes, so a failing File.Move leaves contents, the
        /// tabs and the INI as they were. The item keeps its position in contents and in openTabs.
        /// </summary>
        public void Rename(string caption, string newCaption)
        {
            if (!contents.Contains(caption))
            {
                RaiseError(ErrorCode.ItemNotFound, caption);
                return;
            }

            var index = contents.IndexOf(caption);
            File.Move(directoryName + "\\" + caption, directoryName + "\\" + newCaption);
            contents[index] = newCaption;
            if (openTabs.Contains(caption))
            {
                index = openTabs.IndexOf(caption);
                openTabs[index] = newCaption;
            }
            if (activeTab == caption) { activeTab = newCaption; }
            buildOpenTabsSection();
            save();

            BroadcastEvent("projectChanged", "");
        }

        /// <summary>
        /// Copies an outside file over the same name in the project folder and returns that
        /// in-project path, without the duplicate check or list update that Add does.
        /// </summary>
        public string Replace(string path)
        {
            var caption = System.IO.Path.GetFileName(path);

            if (!File.Exists(path))
            {
                RaiseError(ErrorCode.FileNotFound, caption);
                return "";
            }

            if (System.IO.Path.GetDirectoryName(path) != directoryName)
            {
                File.Copy(path, directoryName + "\\" + caption, true);
            }

            return directoryName + "\\" + caption;
        }

        public void Save()
        {
            save();
        }

        /// <summary>
        /// Drops the parser and item list before the base shutdown runs.
        /// </summary>
        protected override void shutdown()
        {
            parser = null;
            contents = null;

            base.shutdown();
        }
    }
}
