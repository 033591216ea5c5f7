/*
 * Exposes a directory's path, name, last access date and time, parent and root as metadata keys
 * through Info. The path is resolved, checked and stored before the base Constructor, which calls
 * Refresh.
 */
using System.IO;
using BrivoZo.Exec;

namespace BrivoZo.Liquid
{
	public class DirectoryInfo : Info
	{
		// Members.
		private string fullPath;
		// Constructor, destructor.
		public DirectoryInfo(Sandbox sandbox, int id) : base(sandbox, id) { }
		public override string Inspect() { return "DirectoryInfo"; }
		public void Constructor(string path)
		{
			// Determine full path.
			string fullPath = this.process.FileManager.GetFullPath(path);
			// Check existance.
			if (!Directory.Exists(fullPath))
			{
				// Returning before this.Constructor leaves no metadata dictionary.
				this.RaiseError(ErrorCode.DirectoryNotFound, path);
				return;
			}
			this.fullPath = fullPath;
			this.Constructor();
		}
		public override void Refresh()
		{
			base.Refresh();
			System.IO.DirectoryInfo directoryInfo = new System.IO.DirectoryInfo(this.fullPath);
			this.Set("path", this.fullPath);
			this.Set("name", directoryInfo.Name);
			// Uses the last access time; in custom formats, "/" and ":" become the culture's
			// separators.
			this.Set("date", directoryInfo.LastAccessTime.ToString("MM/dd/yyyy"));
			this.Set("time", directoryInfo.LastAccessTime.ToString("HH:mm:ss"));
			string parentFullPath = directoryInfo.Parent == null ? "" : directoryInfo.Parent.FullName;
			this.Set("parent", parentFullPath);
			string rootFullPath = directoryInfo.Root == null ? "" : directoryInfo.Root.FullName;
			this.Set("root", rootFullPath);
		}
	}
}
