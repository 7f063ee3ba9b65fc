/*
 * Prints a greeting from the console entry point, and supplies an installer class that the .NET
 * install tooling runs to add the install folder's lib\root\bin directory to the machine-wide Path
 * in the registry and to edit per-user IDE settings files with extra include and library
 * directories. Install saves the earlier Path and a changed flag in the state dictionary, and
 * Rollback and Uninstall read those keys back. Commit adds the settings entries, and Uninstall
 * strips them by plain text replacement. Every location is built from the folder that holds the
 * executing assembly.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.IO;
using System.Reflection;
using System.ComponentModel;
using System.Configuration.Install;

namespace HelloWorld
{
    /// <summary>
    /// Entry point only prints a greeting; the setup work lives in the installer class below.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("Hello, world!");
        }
    }

    /// <summary>
    /// RunInstaller(true) lets installer tools find this class by reflection and call its
    /// overrides.
    /// </summary>
    [RunInstaller(true)]
    public class MyInstaller : Installer
    {
        /// <summary>
        /// Reads the raw Path, saves it under "previousPath" and writes the registry only when the
        /// bin folder was not already listed; e.g. "C:\A;C:\B" becomes
        /// "C:\A;C:\B;D:\app\lib\root\bin" and "changedPath" is true.
        /// </summary>
        public override void Install(System.Collections.IDictionary stateSaver)
        {
            base.Install(stateSaver);
            string oldpath = GetPath();
            stateSaver.Add("previousPath", oldpath);
            string newpath = AddPath(oldpath, MyPath() + @"\lib\root\bin");

            // AddPath returns its input unchanged when the item is already present
            // (case-insensitive), so equal strings mean nothing needs writing.
            if (oldpath != newpath)
            {
                stateSaver.Add("changedPath", true);
                SetPath(newpath);
            }
            else
            {
                stateSaver.Add("changedPath", false);
            }
        }

        /// <summary>
        /// Runs after a successful install; File.Delete does not throw when lib.exe is already
        /// gone.
        /// </summary>
        public override void Commit(System.Collections.IDictionary savedState)
        {
            base.Commit(savedState);
            //tidy up
            File.Delete(MyPath() + @"\lib.exe");

            // Each AddInclude inserts right after the "Win32|" marker, so the last call in this
            // list ends up first in the stored value; $(ROOTSYS) is written as literal text.
            AddInclude(@"$(ROOTSYS)\include");
            AddInclude(MyPath() + @"\svdreg");
            AddInclude(MyPath() + @"\lib\gsl-1.12vc9");
            AddInclude(MyPath() + @"\lib\gsl-1.12vc9\gsl");
            AddInclude(MyPath() + @"\lib\fftw-3.2.1\api");

            AddLibrary(@"$(ROOTSYS)\lib");
            AddLibrary(MyPath() + @"\lib\gsl-1.12vc9\GSLLIBMT\Release");
            AddLibrary(MyPath() + @"\lib\fftw-3.2.1\win32\Release");
            AddLibrary(MyPath() + @"\lib\lapack\Release");
            AddLibrary(MyPath() + @"\lib\blas\Release");
            AddLibrary(MyPath() + @"\lib\ifort");
        }

        /// <summary>
        /// Edits Path only when Install itself added the entry, so an entry that existed beforehand
        /// is left in place; it removes from the current Path, so other changes made since install
        /// are kept.
        /// </summary>
        public override void Uninstall(System.Collections.IDictionary savedState)
        {
            base.Uninstall(savedState);
            if ((bool)savedState["changedPath"])
            {
                SetPath(RemovePath(GetPath(), MyPath() + @"\lib\root\bin"));
            }

            // RemoveInclude removes every "dir;" occurrence anywhere in each file, not only inside
            // the include property.
            RemoveInclude(@"$(ROOTSYS)\include");
            RemoveInclude(MyPath() + @"\svdreg");
            RemoveInclude(MyPath() + @"\lib\gsl-1.12vc9");
            RemoveInclude(MyPath() + @"\lib\gsl-1.12vc9\gsl");
            RemoveInclude(MyPath() + @"\lib\fftw-3.2.1\api");

            RemoveLibrary(@"$(ROOTSYS)\lib");
            RemoveLibrary(MyPath() + @"\lib\gsl-1.12vc9\GSLLIBMT\Release");
            RemoveLibrary(MyPath() + @"\lib\fftw-3.2.1\win32\Release");
            RemoveLibrary(MyPath() + @"\lib\lapack\Release");
            RemoveLibrary(MyPath() + @"\lib\blas\Release");
            RemoveLibrary(MyPath() + @"\lib\ifort");
        }

        /// <summary>
        /// Unlike Uninstall, restores the whole saved Path string rather than removing just the
        /// added item.
        /// </summary>
        public override void Rollback(System.Collections.IDictionary savedState)
        {
            base.Rollback(savedState);
            if ((bool)savedState["changedPath"])
            {
                SetPath((string)savedState["previousPath"]);
            }
        }

        /// <summary>
        /// Edits two settings files under the user's Documents folder; ReplaceInFile ignores
        /// errors, so a missing file is silently skipped, and every occurrence of the marker gets
        /// the directory.
        /// </summary>
        public void AddInclude(string dir)
        {
            //You need the This PC > Documents Path
            string myDocumentsPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            DirectoryInfo documents = new DirectoryInfo(myDocumentsPath);

            // Example: "Win32|C:\x;" with dir "D:\y" becomes "Win32|D:\y;C:\x;".
            ReplaceInFile(documents.ToString() + @"\Visual Studio 2008\Settings\CurrentSettings.vssettings", @"<PropertyValue name=""IncludeDirectories"">Win32|", @"<PropertyValue name=""IncludeDirectories"">Win32|" + dir + @";");
            ReplaceInFile(documents.ToString() + @"\Visual Studio 2008\Settings\C++ Express\CurrentSettings.vssettings", @"<PropertyValue name=""IncludeDirectories"">Win32|",  @"<PropertyValue name=""IncludeDirectories"">Win32|" + dir + @";");
        }

        public void RemoveInclude(string dir)
        {
            string myDocumentsPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            DirectoryInfo documents = new DirectoryInfo(myDocumentsPath);
            
            ReplaceInFile(documents.ToString() + @"\Visual Studio 2008\Settings\CurrentSettings.vssettings", dir + @";", "");
            ReplaceInFile(documents.ToString() + @"\Visual Studio 2008\Settings\C++ Express\CurrentSettings.vssettings", dir + @";", "");
        }

        /// <summary>
        /// Same pattern for the LibraryDirectories property, with the search text starting at the
        /// preceding "&gt;".
        /// </summary>
        public void AddLibrary(string dir)
        {
            string myDocumentsPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            DirectoryInfo documents = new DirectoryInfo(myDocumentsPath);

            ReplaceInFile(documents.ToString() + @"\Visual Studio 2008\Settings\CurrentSettings.vssettings", @"><PropertyValue name=""LibraryDirectories"">Win32|",  @"><PropertyValue name=""LibraryDirectories"">Win32|" + dir + @";");
            ReplaceInFile(documents.ToString() + @"\Visual Studio 2008\Settings\C++ Express\CurrentSettings.vssettings", @"><PropertyValue name=""LibraryDirectories"">Win32|",  @"><PropertyValue name=""LibraryDirectories"">Win32|" + dir + @";");
        }

        public void RemoveLibrary(string dir)
        {
            string myDocumentsPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            DirectoryInfo documents = new DirectoryInfo(myDocumentsPath);

            ReplaceInFile(documents.ToString() + @"\Visual Studio 2008\Settings\CurrentSettings.vssettings", dir + @";", "");
            ReplaceInFile(documents.ToString() + @"\Visual Studio 2008\Settings\C++ Express\CurrentSettings.vssettings", dir + @";", "");
        }

        /// <summary>
        /// Deletes the files in dir and, when recursive, the files of each subdirectory before
        /// recursing into it, then removes dir with a non-recursive Directory.Delete. With
        /// recursive false and subfolders present, that final delete throws and false is returned;
        /// any exception yields false.
        /// </summary>
        public bool RecursiveDelete(string dir, bool recursive)
        {
            bool success = false;
            try
            {
                if (!Directory.Exists(dir))
                {
                    throw new DirectoryNotFoundException(dir + " cannot be found! Please retry your request");
                }

                string[] dirFiles = Directory.GetFiles(dir);

                foreach (string file in dirFiles)
                {
                    if (File.Exists(file))
                    {
                        File.Delete(file);
                    }
                }

                //"Directory.GetDirectories(dir)" GETS THE LIST PATHS OF NEXT CHILD DIRECTORIES IN A DIRECTORY
                string[] dirs = Directory.GetDirectories(dir);
                for (int i = 0; i < dirs.Length; i++)
                {
                    //"Directory.GetFiles(dirs[i])" GETS THE LIST PATHS OF FILES IN A DIRECTORY
                    string[] subdirFiles = Directory.GetFiles(dirs[i]);

                    //CHECK IF RECURSIVE OPTION IS TRUE
                    if (recursive)
                    {
                        foreach (string file in subdirFiles)
                        {
                            if (File.Exists(file))
                            {
                                File.Delete(file);
                            }
                        }
                        //CALL SAME METHOD AGAIN TILL HIGHER RECURSIVE LEVEL
                        RecursiveDelete(dirs[i], recursive);
                    }
                }
                success = true;
                if (Directory.Exists(dir))
                {
                    Directory.Delete(dir);
                }
            }
            catch (Exception)
            {
                success = false;
            }
            return success;
        }

        /// <summary>
        /// The folder of the installer assembly, which is the install folder every added path is
        /// built from.
        /// </summary>
        private static string MyPath()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        /// <summary>
        /// Machine-wide environment variables live under HKLM, so opening the key for writing needs
        /// administrator rights.
        /// </summary>
        private static RegistryKey GetPathRegKey(bool writable)
        {
            return Registry.LocalMachine.OpenSubKey(
              @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment",
              writable);
        }

        private static void SetPath(string value)
        {
            using (RegistryKey pathKey = GetPathRegKey(true))
            {
                // ExpandString keeps %VAR% references expandable when the Path is later read.
                pathKey.SetValue("Path", value, RegistryValueKind.ExpandString);
            }
        }

        private static string GetPath()
        {
            using (RegistryKey pathKey = GetPathRegKey(false))
            {
                // Reads the unexpanded text so that writing it back does not freeze %VAR%
                // references into fixed paths; "" is returned when Path is absent.
                return (string)pathKey.GetValue("Path", "", RegistryValueOptions.DoNotExpandEnvironmentNames);
            }
        }

        /// <summary>
        /// Splits on ';' and appends the item only if no entry matches it case-insensitively. For
        /// an empty list, Split gives one empty entry, so the result is ";item".
        /// </summary>
        private static string AddPath(string list, string item)
        {
            List<string> items = new List<string>(list.Split(';'));
            foreach (string path in items)
            {
                if (string.Compare(path, item, true) == 0)
                {
                    return list;
                }
            }
            items.Add(item);
            return string.Join(";", items.ToArray());
        }

        /// <summary>
        /// Reads the whole file, replaces every occurrence and rewrites it; any exception is
        /// swallowed, so callers never learn whether the edit happened.
        /// </summary>
        public static void ReplaceInFile(string filePath, string searchText, string replaceText)
        {
            try
            {
                StreamReader reader = new StreamReader(filePath);
                string content = reader.ReadToEnd();
                reader.Close();

                StreamWriter writer = new StreamWriter(filePath);
                writer.Write(content.Replace(searchText, replaceText));
                writer.Close();
            }
            catch (Exception)
            {
                //The exception is probably due to other non registered (standard) Visual Studio installation in the user's pc.
            }
        }

        /// <summary>
        /// Removes only the first case-insensitive match; e.g. "C:\A;D:\b;C:\C" minus "d:\B" gives
        /// "C:\A;C:\C", and a list without the item is returned unchanged.
        /// </summary>
        private static string RemovePath(string list, string item)
        {
            List<string> items = new List<string>(list.Split(';'));
            for (int i = 0; i < items.Count; i++)
            {
                if (string.Compare(items[i], item, true) == 0)
                {
                    items.RemoveAt(i);
                    return string.Join(";", items.ToArray());
                }
            }
            return list;
        }
    }
}
