// Stand-in for WMI (System.Management), whose searcher throws NotImplementedException under Mono:
// it answers the one query that the launcher asks, a Win32_Process's ParentProcessId by its
// ProcessId, from /proc/<id>/stat.
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
	public class ManagementObjectSearcher
	{
		private readonly string query;

		public ManagementObjectSearcher(string scope, string queryString)
		{
			query = queryString;
		}

		/// <summary>
		/// One object for a running process, none for one that is not there.
		/// </summary>
		public ManagementBaseObject[] Get()
		{
			Match match = Regex.Match(query, @"^SELECT ParentProcessId FROM Win32_Process WHERE ProcessId = (\d+)$", RegexOptions.IgnoreCase);
			if (!match.Success)
				throw new NotSupportedException("Unsupported query: " + query);
			string stat = "/proc/" + match.Groups[1].Value + "/stat";
			if (!File.Exists(stat))
				return new ManagementBaseObject[0];
			// The command name stands in parentheses and may hold spaces; the state and then the
			// parent's id follow the last ')'.
			string text = File.ReadAllText(stat);
			string[] fields = text.Substring(text.LastIndexOf(')') + 2).Split(' ');
			ManagementBaseObject process = new ManagementBaseObject();
			process.properties["ParentProcessId"] = uint.Parse(fields[1]);
			return new[] { process };
		}
	}

	public class ManagementBaseObject
	{
		internal readonly Dictionary<string, object> properties = new Dictionary<string, object>();

		public object this[string propertyName]
		{
			get { return properties[propertyName]; }
		}
	}
}
