/*
 * Stores string metadata under trimmed, lower-cased keys, so " Path" and "path" name the same
 * entry. Constructor builds the dictionary and then calls Refresh, which subclasses override to
 * fill it, so they must set their own fields first.
 */
using System.Collections.Generic;
using BrivoZo.Exec;

namespace BrivoZo.Liquid
{
	// Abstract class for File/DirectoryInfo objects.
	public class Info : Object
	{
		// Memebers.
		protected Dictionary<string, string> metadata;
		// Constructor, destructor.
		public Info(Sandbox sandbox, int id) : base(sandbox, id) { }
		public override string Inspect() { return "Info"; }
		// Constructor.
		public new void Constructor()
		{
			base.Constructor();
			this.metadata = new Dictionary<string, string>();
			this.Refresh();
		}
		// Public methods.
		public string Get(string key)
		{
			// A missing key raises KeyNotFound and returns an empty string.
			key = key.Trim().ToLower();
			if (!this.metadata.ContainsKey(key))
			{
				this.RaiseError(ErrorCode.KeyNotFound);
				return "";
			}
			return this.metadata[key];
		}
		public List<string> GetKeys()
		{
			// A new list, so changing it leaves the metadata as it is.
			List<string> keys = new List<string>();
			foreach (KeyValuePair<string, string> kvp in this.metadata)
				keys.Add(kvp.Key);
			return keys;
		}
		public virtual void Refresh()
		{
		}
		public void Remove(string key)
		{
			key = key.Trim().ToLower();
			if (!this.metadata.ContainsKey(key))
			{
				this.RaiseError(ErrorCode.KeyNotFound);
				return;
			}
			this.metadata.Remove(key);
		}
		public void Set(string key, int value)
		{
			key = key.Trim().ToLower();
			// Overwrites an existing key; numbers are stored as current-culture text.
			this.metadata[key] = value.ToString();
		}
		public void Set(string key, double value)
		{
			key = key.Trim().ToLower();
			this.metadata[key] = value.ToString();
		}
		public void Set(string key, string value)
		{
			key = key.Trim().ToLower();
			this.metadata[key] = value.ToString();
		}
		protected override void shutdown()
		{
			this.metadata = null;
			base.shutdown();
		}
	}
}
