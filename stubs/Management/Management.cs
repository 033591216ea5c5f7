/*
 * Stand-in for System.Management (WMI), whose Mono build throws NotImplementedException: only the
 * members the program calls (the boot banner's memory size, L/BasicInterpreter.BootAndSprites.cs).
 * A query on Win32_ComputerSystem gives this machine with its TotalPhysicalMemory in bytes, read
 * from /proc/meminfo; a query on any other class gives no objects.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
	public class ManagementObjectSearcher
	{
		private readonly string className;

		/// <summary>
		/// Takes a WQL query such as "SELECT * FROM Win32_ComputerSystem"; the class is the word after FROM.
		/// </summary>
		public ManagementObjectSearcher(string queryString)
		{
			className = Regex.Match(queryString, @"\bFROM\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
		}

		public List<ManagementObject> Get()
		{
			var objects = new List<ManagementObject>();
			if (string.Equals(className, "Win32_ComputerSystem", StringComparison.OrdinalIgnoreCase))
			{
				// MemTotal is in kB
				string memTotal = File.ReadLines("/proc/meminfo").First(line => line.StartsWith("MemTotal:"));
				var computer = new ManagementObject();
				computer.Properties["TotalPhysicalMemory"] = ulong.Parse(Regex.Match(memTotal, @"\d+").Value) * 1024;
				objects.Add(computer);
			}
			return objects;
		}
	}

	public class ManagementObject
	{
		internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

		public object this[string propertyName]
		{
			get { return Properties[propertyName]; }
		}
	}
}
