/*
 * Exposes a file's path, name, extension, size, last access date and time, read-only flag, and
 * what FileManager's IsImageFile, IsImageSaveFile and IsSoundFile report, as Info metadata. The
 * path is checked and stored before the base Constructor, which calls Refresh.
 */
using System.IO;
using BrivoZo.Exec;

namespace BrivoZo.Liquid
{
	public class FileInfo : Info
	{
		// Members.
		private string fullPath;
		// Constructor, destructor.
		public FileInfo(Sandbox sandbox, int id) : base(sandbox, id) { }
		public override string Inspect() { return "FileInfo"; }
		public void Constructor(string path)
		{
			// Determine full path.
			string fullPath = this.process.FileManager.GetFullPath(path);
			// Check existance.
			if (!File.Exists(fullPath))
			{
				// Reports only the file name part of the given path.
				this.RaiseError(ErrorCode.FileNotFound, Path.GetFileName(path));
				return;
			}
			this.fullPath = fullPath;
			this.Constructor();
		}
		public override void Refresh()
		{
			base.Refresh();
			System.IO.FileInfo fileInfo = new System.IO.FileInfo(this.fullPath);
			this.Set("path", this.fullPath);
			this.Set("name", fileInfo.Name);
			this.Set("extension", fileInfo.Extension);
			// The byte count goes through Set(double), so it is stored as current-culture text.
			this.Set("size", (double)fileInfo.Length);
			this.Set("date", fileInfo.LastAccessTime.ToString("MM/dd/yyyy"));
			this.Set("time", fileInfo.LastAccessTime.ToString("HH:mm:ss"));
			// Flags are stored as the strings "true" and "false".
			this.Set("readonly", fileInfo.IsReadOnly ? "true" : "false");
			bool isImageType = this.process.FileManager.IsImageFile(this.fullPath);
			this.Set("image", isImageType ? "true" : "false");
			bool isImageSaveType = this.process.FileManager.IsImageSaveFile(this.fullPath);
			this.Set("imagesave", isImageSaveType ? "true" : "false");
			bool isAudioType = this.process.FileManager.IsSoundFile(this.fullPath);
			this.Set("audio", isAudioType ? "true" : "false");
		}
	}
}
