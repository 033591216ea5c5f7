using BrivoZo.Exec;
using System;

namespace BrivoZo.Liquid
{
    /// <summary>
    /// A base class on which the core data, such as programs and collections, 
    /// are based on.
    /// </summary>
    public class Data : Object
    {
        protected DataType dataType;
        protected bool isModified;
        protected string path;
        protected string directory;
        protected string filename;
        protected string extension;
        protected string fileFilter;

        /// <summary>
        /// The data type.
        /// </summary>
        public DataType DataType
        {
            get { return dataType; }
        }

        /// <summary>
        /// True if the data has been modified, otherwise false.
        /// </summary>
        public bool IsModified
        {
            get { return isModified; }
            set { isModified = value; }
        }

        /// <summary>
        /// The document path and filename.
        /// </summary>
        public string Path
        {
            get { return path; }
        }

        /// <summary>
        /// The document directory.
        /// </summary>
        public string Directory
        {
            get { return directory; }
        }

        /// <summary>
        /// The document filename with extension.
        /// </summary>
        public string Filename
        {
            get { return filename; }
        }

        /// <summary>
        /// The file extension.
        /// </summary>
        public string Extension
        {
            get { return extension; }
        }

        /// <summary>
        /// The filename filter, which is used in the file save and open dialogs.
        /// </summary>
        public string FileFilter
        {
            get { return fileFilter; }
        }


        /// <summary>
        /// Data constructor.
        /// </summary>
        public Data(Sandbox sandbox, int id)
            : base(sandbox, id)
        {
        }


        /// <summary>
        /// Returns a string containing the raw data for debugging purpose.
        /// </summary>
        public override string Inspect()
        {
            return "Data (Path: \"" + path + "\")";
        }
        
        public void Constructor()
        {
            base.Constructor();

            dataType = DataType.None;
            isModified = false;
            path = "";
            directory = "";
            filename = "";
            extension = "";
            fileFilter = "";

            // dataPathChanged is broadcast whenever initFileStructure(path) sets a path, and
            // dataSaved is broadcast by saveFile.
            RegisterEvent("dataPathChanged");
            RegisterEvent("dataSaved");
        }

        /// <summary>
        /// Clears the file fields without broadcasting dataPathChanged; fileFilter is kept.
        /// </summary>
        protected void initFileStructure()
        {
            path = "";
            directory = "";
            filename = "";
            extension = "";
        }

        protected virtual void initFileStructure(string path)
        {
            this.path = path;
            // For "dir\name.ext" these give "dir", "name.ext" and ".ext".
            directory = System.IO.Path.GetDirectoryName(path);
            filename = System.IO.Path.GetFileName(path);
            extension = System.IO.Path.GetExtension(path);

            // Broadcast only after every field is set, so handlers see a consistent path,
            // directory, filename and extension.
            BroadcastEvent("dataPathChanged", path);
        }

        protected virtual void create()
        {
            initFileStructure();

            // A new document starts modified, so the next Create, CreateFile or OpenFile tries to
            // save it first.
            isModified = true;
        }

        protected virtual void createFile(string path)
        {
            // The path is resolved to a full path, and the new document is saved immediately.
            string fullPath = process.FileManager.GetFullPath(path);

            initFileStructure(fullPath);
            saveFile();
        }

        protected virtual void loadFile(string path)
        {
            string fullPath = process.FileManager.FindMedia(path);

            // An empty string from FindMedia means not found. The error carries only the file
            // name, and the current path fields stay unchanged.
            if (fullPath == "")
            {
                RaiseError(ErrorCode.FileNotFound, System.IO.Path.GetFileName(path));
                return;
            }

            initFileStructure(fullPath);
            // A freshly loaded document has no unsaved changes.
            isModified = false;
        }

        protected virtual void renameFile(string path)
        {
            string fullPath = process.FileManager.GetFullPath(path);

            // Only the path changes; isModified is untouched and nothing is saved.
            initFileStructure(fullPath);
        }

        protected virtual void saveFile()
        {
            // Create, CreateFile and OpenFile call saveFile and read isModified still being true
            // afterwards as a failed save.
            isModified = false;

            BroadcastEvent("dataSaved", "");
        }
        
        protected void saveFileAs(string path)
        {
            string fullPath = process.FileManager.GetFullPath(path);

            initFileStructure(fullPath);
            saveFile();
        }


        /// <summary>
        /// Creates a new empty document.
        /// </summary>
        /// <returns>True if the data has been created successfully, or false.</returns>
        public bool Create()
        {
            // Unsaved changes are saved first. If they remain unsaved, the new document is not
            // created and false is returned.
            if (isModified)
            {
                saveFile();

                if (isModified)
                    return false;
            }
            
            create();

            return true;
        }

        /// <summary>
        /// Creates a new document with the specified path and filename.
        /// </summary>
        /// <param name="path">The path and filename of the document to be created.</param>
        public bool CreateFile(string path)
        {
            if (isModified)
            {
                saveFile();

                if (isModified)
                    return false;
            }

            createFile(path);

            return true;
        }

        /// <summary>
        /// Marks the data as unmodified.
        /// </summary>
        public void DiscardChanges()
        {
            isModified = false;            
        }

        /// <summary>
        /// Opens a document with the specified path and filename.
        /// </summary>
        /// <param name="path">The path and filename of the document to be opened.</param>
        /// <returns>True if the data has been loaded successfully, or false.</returns>
        public bool OpenFile(string path)
        {
            if (isModified)
            {
                saveFile();

                if (isModified)
                    return false;
            }

            // An empty path opens the file dialog. An empty dialog result means it was cancelled,
            // and false is returned.
            if (path == "")
            {
                path = Program.OpenFileDialog(fileFilter, true, "", 1, "");
                process.LastTime = Program.AtomicClock;
                
                if (path == "")
                    return false;
            }

            loadFile(path);

            // loadFile raises an error and loads nothing when the media cannot be found.
            if (process.FileManager.FindMedia(path) == "")
                return false;

            return true;
        }

        /// <summary>
        /// Assigns the specified path and filename to the document.
        /// </summary>
        public void RenameFile(string path)
        {
            renameFile(path);
        }

        /// <summary>
        /// Saves the data to a file.
        /// </summary>
        public bool SaveFile()
        {
            // An unmodified document has nothing to save, which counts as success.
            if (!isModified)
                return true;
            
            // A document without a path is saved through the save dialog instead, and a cancelled
            // dialog returns false.
            if (path != "")
            {
                saveFile();
            }
            else
            {
                string dialogPath = Program.SaveFileDialog(fileFilter, false, extension, 1, "");

                process.LastTime = Program.AtomicClock;

                if (dialogPath == "")
                    return false;

                saveFileAs(dialogPath);
            }
            
            return true;
        }

        /// <summary>
        /// Saves the data to a file under a different path and name, using
        /// a save file dialog system window, if path is an empty string.
        /// </summary>
        /// <param name="path">The new path and filename.</param>
        /// <returns>True if the data has been saved successfully, or false.</returns>
        public bool SaveFileAs(string path)
        {
            // Unlike SaveFile, this saves even when nothing was modified.
            if (path == "")
            {
                path = Program.SaveFileDialog(fileFilter, false, extension, 1, "");
                process.LastTime = Program.AtomicClock;

                if (path == "")
                    return false;
            }

            saveFileAs(path);

            return true;
        }
    }
}
