using System;
using System.Linq;

namespace setpath
{
	internal class Program
	{
		static void Main(string[] args)
		{
			// BaseDirectory ends with a backslash; trimming it lets an entry written without one
			// match, so rerunning does not append a duplicate.
			string exeDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
			string current = Environment.GetEnvironmentVariable("Path", EnvironmentVariableTarget.User) ?? "";

			// Dropping empty entries also removes stray ";;" gaps when the list is rejoined.
			var dirs = current.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();

			if (!dirs.Any(p => p.Equals(exeDir, StringComparison.OrdinalIgnoreCase)))
			{
				dirs.Add(exeDir);
				string newPath = string.Join(";", dirs);
				Environment.SetEnvironmentVariable("Path", newPath, EnvironmentVariableTarget.User);
				Console.WriteLine("Added to PATH: " + exeDir);
			}
			else
			{
				Console.WriteLine("Already in PATH: " + exeDir);
			}
		}
	}
}
