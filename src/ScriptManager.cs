using System;
using System.IO;
using System.Collections;
using System.Text;

namespace CRDebug
{
	/// <summary>
	/// Reads key=value lines from a script file into a lookup table.
	/// </summary>
	public class ScriptManager
	{
		Hashtable ht;

		public ScriptManager(string scriptFile)
		{
			StreamReader sr = new StreamReader(scriptFile, Encoding.ASCII);
			ht = new Hashtable(16);
			// Closed even when a repeated key or a read error ends the parse.
			try
			{
				// parse input file
				string line;
				while ((line = sr.ReadLine()) != null)
				{
					// remove comments
					int comm = line.IndexOf("//");
					// Text after "//" is dropped; lines left empty or without '=' are skipped.
					if (comm != -1) line = line.Substring(0, comm);
					if (line.Length == 0) continue;
					// parse into table
					int eq = line.IndexOf('=');
					if (eq == -1) continue;
					// Hashtable.Add throws on a repeated key, so a duplicate key aborts loading.
					ht.Add(line.Substring(0, eq), line.Substring(eq + 1));
				}
			}
			finally
			{
				sr.Close();
			}
		}

		public string Get(string key)
		{
			if (ht.Contains(key))
				return (string)ht[key];
			// Missing keys give an empty string instead of null.
			return string.Empty;
		}
	}
}
