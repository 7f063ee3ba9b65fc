using System;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace setpath
{
	internal class Program
	{
		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint msg, UIntPtr wParam, string lParam, uint flags, uint timeout, out UIntPtr result);

		static void Main(string[] args)
		{
			// BaseDirectory ends with a backslash; trimming it lets an entry written without one
			// match, so rerunning does not append a duplicate.
			string exeDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
			// The value is read and written in the registry itself: the Environment class expands
			// %VARIABLE% entries on reading and writes a plain string, which would lose them.
			RegistryKey environment = Registry.CurrentUser.CreateSubKey("Environment");
			string current = (string)environment.GetValue("Path", "", RegistryValueOptions.DoNotExpandEnvironmentNames);

			// Dropping empty entries also removes stray ";;" gaps when the list is rejoined.
			var dirs = current.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();

			if (!dirs.Any(p => p.Equals(exeDir, StringComparison.OrdinalIgnoreCase)))
			{
				dirs.Add(exeDir);
				string newPath = string.Join(";", dirs);
				environment.SetValue("Path", newPath, RegistryValueKind.ExpandString);
				environment.Close();
				if (Environment.OSVersion.Platform == PlatformID.Win32NT)
				{
					// Tell running programs, Explorer among them, that the environment changed.
					UIntPtr result;
					SendMessageTimeout(new IntPtr(0xffff), 0x1a, UIntPtr.Zero, "Environment", 2, 1000, out result);
				}
				Console.WriteLine("Added to PATH: " + exeDir);
			}
			else
			{
				Console.WriteLine("Already in PATH: " + exeDir);
			}
		}
	}
}
