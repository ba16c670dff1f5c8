// Stand-in for the framework's System.Management (WMI) off Windows, where Mono's own assembly only
// throws NotImplementedException and no served package does WMI. It holds only the members that
// CFScan.GetLocalDrives calls, and answers "select * from Win32_LogicalDisk" queries, with at most one
// "where Property=Value" condition, from the drives this machine has mounted.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
	public class ObjectQuery
	{
		public ObjectQuery(string query)
		{
			QueryString = query;
		}

		public string QueryString { get; private set; }
	}

	public class SelectQuery : ObjectQuery
	{
		public SelectQuery(string queryString) : base(queryString)
		{
		}
	}

	public class ManagementObject
	{
		private readonly Dictionary<string, object> _properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

		internal ManagementObject(string name, uint driveType)
		{
			_properties["Name"] = name;
			_properties["DriveType"] = driveType;
		}

		public object this[string propertyName]
		{
			get { return _properties[propertyName]; }
		}
	}

	public class ManagementObjectCollection : IEnumerable
	{
		private readonly List<ManagementObject> _objects;

		internal ManagementObjectCollection(List<ManagementObject> objects)
		{
			_objects = objects;
		}

		public IEnumerator GetEnumerator()
		{
			return _objects.GetEnumerator();
		}
	}

	public class ManagementObjectSearcher
	{
		private static readonly Regex k_LogicalDiskQuery = new Regex(@"^\s*select\s+\*\s+from\s+Win32_LogicalDisk(\s+where\s+(\w+)\s*=\s*'?([^']*?)'?)?\s*$", RegexOptions.IgnoreCase);
		private readonly ObjectQuery _query;

		public ManagementObjectSearcher(ObjectQuery query)
		{
			_query = query;
		}

		public ManagementObjectCollection Get()
		{
			Match match = k_LogicalDiskQuery.Match(_query.QueryString);
			if (!match.Success)
			{
				throw new NotSupportedException("Only Win32_LogicalDisk can be queried here: " + _query.QueryString);
			}

			List<ManagementObject> disks = new List<ManagementObject>();
			foreach (DriveInfo drive in DriveInfo.GetDrives())
			{
				// DriveType numbers the kinds of drive as Win32_LogicalDisk does, from 0 unknown to 6 RAM disk.
				ManagementObject disk = new ManagementObject(drive.Name, (uint)drive.DriveType);
				if (!match.Groups[1].Success ||
					String.Equals(Convert.ToString(disk[match.Groups[2].Value]), match.Groups[3].Value, StringComparison.OrdinalIgnoreCase))
				{
					disks.Add(disk);
				}
			}
			return new ManagementObjectCollection(disks);
		}
	}
}
