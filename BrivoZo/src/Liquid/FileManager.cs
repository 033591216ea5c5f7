/*
 * Gives sandboxed programs file-system operations, with most path arguments resolved against the
 * owning process's current directory through GetFullPath. Constructor must run first, because it
 * fills the extension lists that IsImageFile, IsSoundFile, the filter builders, GetFileType,
 * GetFilter and IsAsset read; before that the fields are null. Copy, move and remove operations
 * return how many files they handled, and on a caught failure they raise an error code and return
 * 0. Type queries map extensions to display names and, for .ldx files, read the executable header.
 * ExpandPath and ReducePath convert between a "$\" prefix and Program.LiquidPath.
 */
using BrivoZo.Exec;

using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BrivoZo.Liquid {

  public class FileManager : Liquid.Object {

    /// <summary>
    /// Each list holds lowercase dotted extensions such as ".png". The Is*File checks lowercase the
    /// input's extension and then look it up here.
    /// </summary>
    protected List<string> imageExtensions;
    protected List<string> imageSaveExtensions;
    protected List<string> soundExtensions;
    protected List<string> soundSaveExtensions;

    /// <summary>
    /// The properties return the live lists rather than copies, so a caller that adds or removes
    /// entries changes what IsImageFile, IsAsset and the filter builders see.
    /// </summary>
    public List<string> ImageExtensions {
      get { return imageExtensions; }
    }

    public List<string> ImageSaveExtensions {
      get { return imageSaveExtensions; }
    }

    public List<string> SoundExtensions {
      get { return soundExtensions; }
    }

    public List<string> SoundSaveExtensions {
      get { return soundSaveExtensions; }
    }

    public FileManager (Sandbox sandbox, int id)
      : base (sandbox, id) {}

    public override string Inspect() {
      return "FileManager";
    }

    /// <summary>
    /// Must run before any extension-based query, since every list field starts out null.
    /// </summary>
    public void Constructor() {
      base.Constructor();

      // Image extensions
      imageExtensions = new List<string>();
      imageExtensions.Add (".bmp");
      imageExtensions.Add (".gif");
      imageExtensions.Add (".ico");
      imageExtensions.Add (".iff");
      imageExtensions.Add (".jpg");
      imageExtensions.Add (".jpeg");
      imageExtensions.Add (".lbm");
      imageExtensions.Add (".png");
      imageExtensions.Add (".tga");
      imageExtensions.Add (".webp");
      // The default string comparer sorts the list. Distinct keeps the first occurrence and
      // preserves order, so the list stays sorted with no repeats; a second ".png" added above
      // would leave a single entry.
      imageExtensions.Sort();
      imageExtensions = imageExtensions.Distinct().ToList();

      // Save image extensions
      imageSaveExtensions = new List<string>();
      imageSaveExtensions.Add (".bmp");
      imageSaveExtensions.Add (".gif");
      imageSaveExtensions.Add (".jpg");
      imageSaveExtensions.Add (".jpeg");
      imageSaveExtensions.Add (".png");
      imageSaveExtensions.Add (".tga");
      imageSaveExtensions.Sort();
      imageSaveExtensions = imageSaveExtensions.Distinct().ToList();

      // Sound extensions
      soundExtensions = new List<string>();
      soundExtensions.Add (".wav");
      soundExtensions.Add (".mp3");
      soundExtensions.Add (".cda");
      soundExtensions.Add (".aac");
      soundExtensions.Add (".adt");
      soundExtensions.Add (".adts");
      soundExtensions.Add (".flac");
      soundExtensions.Sort();
      soundExtensions = soundExtensions.Distinct().ToList();

      // Save sound extensions
      soundSaveExtensions = new List<string>();
      soundSaveExtensions.Sort();
      soundSaveExtensions = soundSaveExtensions.Distinct().ToList();
    }

		#region ChangeExtension
    
		/// <summary>
		/// Works on the string as given, without GetFullPath. For example, ("a\b.txt", ".png")
		/// gives "a\b.png".
		/// </summary>
		public string ChangeExtension (string path, string extension) {
			return Path.ChangeExtension (path, extension);
		}
		
		#endregion
    
		#region CopyFile
		
    /// <summary>
    /// Resolves both paths and copies with overwrite enabled. Returns 1 on success, or 0 after
    /// raising an error.
    /// </summary>
    public int CopyFile (string source, string destination) {
      string sourcePath = GetFullPath (source);
      string destinationPath = GetFullPath (destination);
      int count = 0;

      try {
        File.Copy (sourcePath, destinationPath, true);
        count++;
      } catch (FileNotFoundException) {
        RaiseError (ErrorCode.FileNotFound, Path.GetFileName (sourcePath));
        return 0;
      } catch (IOException) {
        RaiseError (ErrorCode.FileInUse, Path.GetFileName (sourcePath));
        return 0;
      } catch {
        RaiseError (ErrorCode.Denied, "");
        return 0;
      }

      return count;
    }
		#endregion
    
		#region CopyFiles
		
    /// <summary>
    /// searchPattern is matched only among the top-level files of process.CurrentDirectory, while
    /// destination goes through GetFullPath. When destination is an existing directory, each file
    /// keeps its own name inside it; otherwise destination is used as the target file for every
    /// match. The first failure raises an error and returns 0, and files copied before it stay
    /// copied.
    /// </summary>
    public int CopyFiles (string searchPattern, string destination) {
      List<string> sourceFiles = Directory.GetFiles (process.CurrentDirectory, searchPattern).ToList();
      string destinationPath = GetFullPath (destination);
      int count = 0;

      if (sourceFiles.Count >= 1) {
        foreach (string path in sourceFiles) {
          string targetPath = Directory.Exists (destinationPath) ? Path.Combine (destinationPath, Path.GetFileName (path)) : destinationPath;
          try {
            File.Copy (path, targetPath, true);
            count++;
          } catch (FileNotFoundException) {
            RaiseError (ErrorCode.FileNotFound, Path.GetFileName (path));
            return 0;
          } catch (IOException) {
            RaiseError (ErrorCode.FileInUse, Path.GetFileName (path));
            return 0;
          } catch {
            RaiseError (ErrorCode.Denied, "");
            return 0;
          }
        }
      }

      return count;
    }
		#endregion
    
		#region CreateDirectory
		
    /// <summary>
    /// Directory.CreateDirectory also succeeds when the folder already exists, so that case returns
    /// true too. Its exceptions are not caught here.
    /// </summary>
    public bool CreateDirectory (string path) {
      return Directory.CreateDirectory (GetFullPath (path)).Exists;
    }
		
		#endregion
    
		#region DirectoryExists
		
    /// <summary>
    /// True only for an existing directory; IsDirectory performs the same check.
    /// </summary>
    public bool DirectoryExists (string path) {
      return Directory.Exists (GetFullPath (path));
    }
		
		#endregion
    
		#region Exists
		
    /// <summary>
    /// Checks files only, so a directory path gives false; IsFile performs the same check.
    /// </summary>
    public bool Exists (string path) {
      return File.Exists (GetFullPath (path));
    }
		
		#endregion
    
		#region ExpandPath
		
    /// <summary>
    /// Only a path that starts with "$\" is rewritten, with the marker replaced by
    /// Program.LiquidPath. For example, "$\fonts\a.ttf" becomes Program.LiquidPath followed by
    /// "fonts\a.ttf".
    /// </summary>
    public string ExpandPath (string path) {
      if (path.StartsWith ("$\\")) {
        return path.Replace ("$\\", Program.LiquidPath);
      }
      else {
        return path;
      }
    }
		
		#endregion
    
		#region FindExecutable
		
    /// <summary>
    /// Adds ".ldx" when the name has no extension, so "tool" is looked up as "tool.ldx". The
    /// current directory is tried first. After that, the bare file name is appended to each
    /// SearchExePath entry by plain concatenation, so those entries need a trailing separator.
    /// Returns the first existing full path, or "" when none matches.
    /// </summary>
    public string FindExecutable (string path) {
      // Force extension
      if (Path.GetExtension (path) == "") {
        path += ".ldx";
      }

      // Search in current directory
      string fullPath = GetFullPath (path);
      if (File.Exists (fullPath)) {
        return fullPath;
      }

      // Search in execpath
      string filename = Path.GetFileName (fullPath);
      foreach (string searchPath in sandbox.Root.SearchExePath) {
        fullPath = searchPath + filename;
        if (File.Exists (fullPath)) {
          return fullPath;
        }
      }

      // File not found
      return "";
    }
		#endregion
    
		#region FindMedia
		
    /// <summary>
    /// Same search as FindExecutable, but it adds no extension and walks SearchMediaPath instead.
    /// </summary>
    public string FindMedia (string path) {
      // Search in current directory
      string fullPath = GetFullPath (path);
      if (File.Exists (fullPath)) {
        return fullPath;
      }

      // Search in mediapath
      string filename = Path.GetFileName (fullPath);
      foreach (string searchPath in sandbox.Root.SearchMediaPath) {
        fullPath = searchPath + filename;
        if (File.Exists (fullPath)) {
          return fullPath;
        }
      }

      // File not found
      return "";
    }
		#endregion
    
		#region GetAllFilters
		
    /// <summary>
    /// Builds a file-dialog filter of description|pattern pairs joined by '|'. The image and sound
    /// entries come from the extension lists, so Constructor must have run. "All files" is placed
    /// last.
    /// </summary>
    public string GetAllFilters() {
			return
				"Executable files (*.ldx)|*.ldx|" 
        + "Text files (*.txt)|*.txt|"
        + "Rich text files (*.lrt)|*.lrt|"
        + "Code files (*.ldc;*.ldi)|*.ldc;*.ldi|"
        + "BASIC files (*.bas)|*.bas|"
        + "SQL files (*.sql)|*.sql|"
        + GetImageFileFilter() + "|"
        + "TileSet files (*.lts)|*.lts|"
        + "Font files (*.otf;*.ttf)|*.otf;*.ttf|"
        + GetSoundFileFilter() + "|"
        + "Widget files (*.ldw)|*.ldw|"
        + "All files (*.*)|*.*";
		}
		
		#endregion
    
		#region GetExecutableType
		
    /// <summary>
    /// Opens the file read-only and checks, in order, that the header string begins with "LDXv",
    /// that its next four characters are "3.00", and that the next int is 32. Any mismatch raises
    /// Denied with a message and returns "". The following int is cast to ProcessType and mapped to
    /// its name; a value outside the listed cases throws instead of raising an error. Exceptions
    /// from File.Open are not caught here, and the using block closes the file on every exit.
    /// </summary>
    public string GetExecutableType (string path) {
      using (BinaryReader reader = new BinaryReader (File.Open (GetFullPath (path), FileMode.Open, FileAccess.Read))) {
        string header = Reader.ReadString (reader);
        if (header.Substring (0, 4) != "LDXv") {
          RaiseError (ErrorCode.Denied, "File header is corrupted");
          return "";
        }
        if (header.Substring (4, 4) != "3.00") {
          RaiseError (ErrorCode.Denied, "Unsupported file version");
          return "";
        }
        int arch = Reader.ReadInt (reader);
        if (arch != 32) {
          RaiseError (ErrorCode.Denied, "Unsupported architecture");
          return "";
        }

        ProcessType processType = (ProcessType)Reader.ReadInt (reader);
        switch (processType) {
          case ProcessType.Library:
            return "Library";
          case ProcessType.Process:
            return "Process";
          case ProcessType.Widget:
            return "Widget";
          case ProcessType.App:
            return "App";
          case ProcessType.RetroApp:
            return "RetroApp";
          case ProcessType.Applet:
            return "Applet";
          case ProcessType.RetroApplet:
            return "RetroApplet";
          case ProcessType.GLApp:
            return "GLApp";
          case ProcessType.Console:
            return "Console";
          default:
            throw new System.Exception ("Unsupported process type");
        }
      }
    }
		
		#endregion
    
		#region GetDirectoryName
		
    /// <summary>
    /// Works on the path string as given, without resolving it or touching the disk; the
    /// GetExtension, GetFilename and GetFilenameWithoutExtension wrappers behave the same way.
    /// </summary>
    public string GetDirectoryName (string path) {
      return Path.GetDirectoryName (path);
    }
		#endregion
    
		#region GetExtension
		
    public string GetExtension (string path) {
      return Path.GetExtension (path);
    }
		#endregion
    
		#region GetFilename
		
    public string GetFilename (string path) {
      return Path.GetFileName (path);
    }
		
		#endregion
    
		#region GetFilenameWithoutExtension
		
    public string GetFilenameWithoutExtension (string path) {
      return Path.GetFileNameWithoutExtension (path);
    }
		
		#endregion
    
		#region GetFileSubType
		
    /// <summary>
    /// Returns "" for ".." and for directories, and raises FileNotFound for a missing file.
    /// Otherwise it maps the lowercased extension to a format description: "Photo.JPG" becomes
    /// ".jpg" and returns "JPEG - JFIF Compliant". An ".ldx" file is opened and classified by
    /// GetExecutableType, and unlisted extensions give "". This table is separate from the
    /// extension lists, so it covers formats those lists omit.
    /// </summary>
    public string GetFileSubType (string path) {
      // Check for parent directory
      if (path == ".." || IsDirectory (path)) {
        return "";
      }

      // Check the file does exist
      if (!Exists (path)) {
        RaiseError (ErrorCode.FileNotFound, Path.GetFileName (path));
        return "";
      }

      // Check the extension
      string extension = Path.GetExtension (path).ToLower();
      switch (extension) {
        case ".bmp": return "Windows or OS/2 Bitmap";
        case ".cut": return "Dr. Halo";
        case ".dds": return "DirectX Surface";
        case ".exr": return "ILM OpenEXR";
        case ".g3": return "Raw fax format CCITT G.3";
        case ".gif": return "Graphics Interchange Format";
        case ".hdr": return "High Dynamic Range";
        case ".ico": return "Windows Icon";
        case ".iff": case ".lbm": return "IFF Interleaved Bitmap";
        case ".j2k": case ".j2c": return "JPEG-2000 codestream";
        case ".jng": return "JPEG Network Graphics";
        case ".jp2": return "JPEG-2000 File Format";
        case ".jpg": case ".jif": case ".jpeg": case ".jpe": return "JPEG - JFIF Compliant";
        case ".koa": return "C64 Koala Graphics";
        case ".mng": return "Multiple Network Graphics";
        case ".pbm": return "Portable Bitmap";
        case ".pcd": return "Kodak PhotoCD";
        case ".pcx": return "Zsoft Paintbrush";
        case ".pgm": return "Portable Graymap";
        case ".png": return "Portable Network Graphics";
        case ".ppm": return "Portable Pixelmap";
        case ".psd": return "Adobe Photoshop";
        case ".ras": return "Sun Raster Image";
        case ".sgi": return "Silicon Graphics SGI image format";
        case ".tga": case ".targa": return "Truevision Targe";
        case ".tif": case ".tiff": return "Tagged Image File Format";
        case ".wap": case ".wbmp": case ".wbm": return "Wireless Bitmap";
        case ".xbm": return "X11 Bitmap Format";
        case ".xpm": return "X11 Pixmap Format";
        case ".wav": return "Waveform Audio";
        case ".mid": return "MIDI";
        case ".mp3": return "MPEG Audio Stream, Layer III";
        case ".ldx": return GetExecutableType (path);
        default: return "";
      }
    }
		#endregion
    
		#region GetFileType
		
    /// <summary>
    /// Same checks as GetFileSubType, except that directories and ".." return "Folder". Fixed
    /// extensions are matched first. Anything else falls through to the extension lists:
    /// "song.flac" misses the switch, is not an image, matches soundExtensions and returns "Sound".
    /// Only when both lists miss does the break lead to "Unknown".
    /// </summary>
    public string GetFileType (string path) {
      // Check parent directory and sub-directory
      if (path == ".." || IsDirectory (path)) {
        return "Folder";
      }

      // Check the file does exist
      if (!Exists (path)) {
        RaiseError (ErrorCode.FileNotFound, Path.GetFileName (path));
        return "";
      }

      // Check the extension
      string extension = Path.GetExtension (path).ToLower();
      switch (extension) {
        case ".ldx": return "Liquid executable";
        case ".ldw": return "Widget";
        case ".txt": return "Text";
        case ".lrt": return "RichText";
        case ".ldc": case ".ldi": return "Liquid code";
        case ".bas": return "BASIC";
        case ".sql": return "SQL";
        case ".lts": return "TileSet";
        case ".otf": case ".ttf": return "Font";
        case ".project": case ".solution": case ".warehouse": case ".model":
          return "Project";
        default: {
          if (IsImageFile (path)) {
            return "Image";
          }
          else if (IsSoundFile (path)) {
            return "Sound";
          }
        }
        break;
      }

      // Not supported
      return "Unknown";
    }
		#endregion
    
		#region GetFilter
		
    /// <summary>
    /// The switch compares the extension exactly as passed. IsImageFile and IsSoundFile lowercase
    /// it, so ".PNG" still gets the image filter. Extensions with no match, including ".ldx", get
    /// the all-files filter.
    /// </summary>
    public string GetFilter (string extension) {
      switch (extension) {
        case ".txt": return "Text files (*.txt)|*.txt";
        case ".lrt": return "Rich text files (*.lrt)|*.lrt";
        case ".ldc": case ".ldi": return "Code files (*.ldc;*.ldi)|*.ldc;*.ldi";
        case ".bas": return "BASIC files (*.bas)|*.bas";
        case ".sql": return "SQL files (*.sql)|*.sql";
        case ".lts": return "TileSet files (*.lts)|*.lts";
        case ".otf": case ".ttf": return "Font files (*.otf;*.ttf)|*.otf;*.ttf";
        case ".ldw": return "Widget files (*.ldw)|*.ldw";
      }

      if (IsImageFile (extension)) {
        return GetImageFileFilter();
      }

      if (IsSoundFile (extension)) {
        return GetSoundFileFilter();
      }

      return "All files (*.*)|*.*";
    }
		
    /// <summary>Get the corresponding extension filter for the document type received.</summary>
		public string GetFilter (DataType documentType) {
      // Any DataType value without a case here falls back to the all-files filter.
      switch (documentType) {
        case DataType.Text:     return "Text files (*.txt)|*.txt";
        case DataType.RichText: return "Rich text files (*.lrt)|*.lrt";
        case DataType.Code:     return "Code files (*.ldc;*.ldi)|*.ldc;*.ldi";
        case DataType.BasicCode: return "BASIC files (*.bas)|*.bas";
        case DataType.SqlCode:  return "SQL files (*.sql)|*.sql";
        case DataType.Image:    return GetImageFileFilter();
        case DataType.TileSet:  return "TileSet files (*.lts)|*.lts";
        case DataType.Font:     return "Font files (*.otf;*.ttf)|*.otf;*.ttf";
        case DataType.Sound:    return GetSoundFileFilter();
        case DataType.Widget:   return "Widget files (*.ldw)|*.ldw";
      }
      return "All files (*.*)|*.*";
    }
    #endregion
    
		#region GetFullPath
		
    /// <summary>
    /// null gives "", and an empty string gives the current directory. A path starting with '\' or
    /// '$' is returned unchanged, so "$\" paths are not expanded here. Anything else is combined
    /// with process.CurrentDirectory and normalized: "..\data.txt" from C:\work\app gives
    /// C:\work\data.txt, while a rooted path such as "D:\x" replaces the current directory in
    /// Path.Combine. If normalization throws, Denied is raised and "" is returned.
    /// </summary>
    public string GetFullPath (string path) {
      if (path == null) {
        return "";
      }

      string fullPath = "";
      if (path.Length > 0) {
        if (path [0] == '\\' || path [0] == '$') {
          fullPath = path;
        }
        else {
          try {
            fullPath = Path.GetFullPath (Path.Combine (process.CurrentDirectory, path));
          } catch {
            RaiseError (ErrorCode.Denied, "");
            return "";
          }
        }
      }
      else {
        fullPath = process.CurrentDirectory;
      }

      return fullPath;
    }
		
		#endregion
    
		#region GetImageFileFilter

    /// <summary>
    /// Joins the image extensions in list order as "*.ext;" and trims the final ';'. For example,
    /// [".bmp", ".gif"] gives "Image files (*.bmp;*.gif)|*.bmp;*.gif". The list is read live, so
    /// Constructor must have run.
    /// </summary>
    public string GetImageFileFilter() {
      List<string> exts = ImageExtensions;
      string filter = "";
      foreach (string ext in exts) {
        filter += "*" + ext + ";";
      }
      filter = filter.TrimEnd (';');
      return "Image files (" + filter + ")|" + filter;
    }
		
		#endregion
    
		#region GetSoundFileFilter
		
    /// <summary>
    /// Built the same way as GetImageFileFilter, but over the sound extension list.
    /// </summary>
    public string GetSoundFileFilter() {
      List<string> exts = SoundExtensions;
      string filter = "";
      foreach (string ext in exts) {
        filter += "*" + ext + ";";
      }
      filter = filter.TrimEnd (';');
      return "Sound files (" + filter + ")|" + filter;
    }
		
		#endregion
    
		#region GetRandomFilename
		
    /// <summary>
    /// Path.GetRandomFileName only produces a name; no file is created.
    /// </summary>
    public string GetRandomFilename() {
      return Path.GetRandomFileName();
    }
		
		#endregion
    
		#region IsAsset
		
    /// <summary>
    /// The fixed cases compare the extension case-sensitively. After them, the bare extension is
    /// handed to IsImageFile and IsSoundFile, which resolve it against the current directory, take
    /// the extension again and lowercase it, so "logo.PNG" counts as an asset.
    /// </summary>
    public bool IsAsset (string path) {
      string extension = Path.GetExtension (path);
      switch (extension) {
        case ".txt":    return true;
        case ".lrt":    return true;
        case ".bas":    return true;
        case ".sql":    return true;
        case ".lts":    return true;
        case ".otf":    return true;
        case ".ttf":    return true;
        case ".wav":    return true;
        case ".ldw":    return true;
      }

      if (IsImageFile (extension)) {
        return true;
      }
      if (IsSoundFile (extension)) {
        return true;
      }

      return false;
    }
		
		#endregion
    
		#region IsDirectory
		
    public bool IsDirectory (string path) {
      return Directory.Exists (GetFullPath (path));
    }
		
		#endregion
    
		#region IsFile
		
    public bool IsFile (string path) {
      return File.Exists (GetFullPath (path));
    }
		
		#endregion
    
		#region IsImageFile
		
    /// <summary>
    /// Resolves the path first, so an input that GetFullPath rejects becomes "" and gives false.
    /// The extension is lowercased before lookup, so "A.PNG" matches ".png".
    /// </summary>
    public bool IsImageFile (string path) {
      string extension = Path.GetExtension (GetFullPath (path)).ToLower();
      return imageExtensions.Contains (extension);
    }
		
		#endregion
    
		#region IsImageSaveFile
		
    /// <summary>
    /// Checks the narrower list of formats that can be saved; ".webp", for example, is readable but
    /// absent here.
    /// </summary>
    public bool IsImageSaveFile (string path) {
      string extension = Path.GetExtension (GetFullPath (path)).ToLower();
      return imageSaveExtensions.Contains (extension);
    }
		
		#endregion
    
		#region IsSoundFile
		
    public bool IsSoundFile (string path) {
      string extension = Path.GetExtension (GetFullPath (path)).ToLower();
      return soundExtensions.Contains (extension);
    }
		
		#endregion
    
		#region IsSoundSaveFile
		
    public bool IsSoundSaveFile (string path) {
      string extension = Path.GetExtension (GetFullPath (path)).ToLower();
      return soundSaveExtensions.Contains (extension);
    }
		
		#endregion
    
		#region MoveFile
		
    /// <summary>
    /// Unlike CopyFile, this does not overwrite: File.Move throws IOException when the destination
    /// exists, and that is reported as FileInUse. Returns 1 on success, or 0 after raising an
    /// error.
    /// </summary>
    public int MoveFile (string source, string destination) {
      string sourcePath = GetFullPath (source);
      string destinationPath = GetFullPath (destination);
      int count = 0;

      try {
        File.Move (sourcePath, destinationPath);
        count++;
      } catch (FileNotFoundException) {
        RaiseError (ErrorCode.FileNotFound, Path.GetFileName (sourcePath));
        return 0;
      } catch (IOException) {
        RaiseError (ErrorCode.FileInUse, Path.GetFileName (sourcePath));
        return 0;
      } catch {
        RaiseError (ErrorCode.Denied, "");
        return 0;
      }

      return count;
    }
		#endregion
    
		#region MoveFiles
		
    /// <summary>
    /// Matches searchPattern among the top-level files of the current directory. Each file is moved
    /// into destination, keeping its name, when destination is an existing directory; otherwise
    /// destination is the target name. Because File.Move does not overwrite, an existing target
    /// stops the loop with FileInUse. Files moved before a failure stay moved, even though 0 is
    /// returned.
    /// </summary>
    public int MoveFiles (string searchPattern, string destination) {
      List<string> sourceFiles = Directory.GetFiles (process.CurrentDirectory, searchPattern).ToList();
      string destinationPath = GetFullPath (destination);
      int count = 0;

      if (sourceFiles.Count >= 1) {
        foreach (string path in sourceFiles) {
          string targetPath = Directory.Exists (destinationPath) ? Path.Combine (destinationPath, Path.GetFileName (path)) : destinationPath;
          try {
            File.Move (path, targetPath);
            count++;
          } catch (FileNotFoundException) {
            RaiseError (ErrorCode.FileNotFound, Path.GetFileName (path));
            return 0;
          } catch (IOException) {
            RaiseError (ErrorCode.FileInUse, Path.GetFileName (path));
            return 0;
          } catch {
            RaiseError (ErrorCode.Denied, "");
            return 0;
          }
        }
      }

      return count;
    }
		#endregion
    
		#region ReducePath
		
    /// <summary>
    /// Inverse of ExpandPath: a path that begins with Program.LiquidPath has that text replaced by
    /// "$\", giving a form that GetFullPath leaves unchanged.
    /// </summary>
    public string ReducePath (string path) {
      if (path.StartsWith (Program.LiquidPath)) {
        return path.Replace (Program.LiquidPath, "$\\");
      }
      else {
        return path;
      }
    }
		#endregion
    
		#region RemoveDirectory
		
    /// <summary>
    /// Without the recursive flag, Directory.Delete removes only an empty directory. Its
    /// exceptions, for example for a non-empty or missing folder, are not caught here.
    /// </summary>
    public void RemoveDirectory (string path) {
      Directory.Delete (GetFullPath (path));
    }
		
		#endregion
    
		#region RemoveFile
		
    /// <summary>
    /// Returns 1 after File.Delete succeeds, or 0 after raising an error; the catch order follows
    /// CopyFile.
    /// </summary>
    public int RemoveFile (string source) {
      string sourcePath = GetFullPath (source);
      int count = 0;

      try {
        File.Delete (sourcePath);
        count++;
      } catch (FileNotFoundException) {
        RaiseError (ErrorCode.FileNotFound, Path.GetFileName (sourcePath));
        return 0;
      } catch (IOException) {
        RaiseError (ErrorCode.FileInUse, Path.GetFileName (sourcePath));
        return 0;
      } catch {
        RaiseError (ErrorCode.Denied, "");
        return 0;
      }

      return count;
    }
		#endregion
    
		#region RemoveFiles
		
    /// <summary>
    /// Deletes each top-level file in the current directory that matches searchPattern, such as
    /// "*.tmp". The first failure raises an error and returns 0, and earlier deletions remain done.
    /// </summary>
    public int RemoveFiles (string searchPattern) {
      List<string> sourceFiles = Directory.GetFiles (process.CurrentDirectory, searchPattern).ToList();
      int count = 0;

      if (sourceFiles.Count >= 1) {
        foreach (string path in sourceFiles) {
          try {
            File.Delete (path);
            count++;
          } catch (FileNotFoundException) {
            RaiseError (ErrorCode.FileNotFound, Path.GetFileName (path));
            return 0;
          } catch (IOException) {
            RaiseError (ErrorCode.FileInUse, Path.GetFileName (path));
            return 0;
          } catch {
            RaiseError (ErrorCode.Denied, "");
            return 0;
          }
        }
      }

      return count;
    }
		#endregion
	}
}
