// A plain stand-in for the .NET Framework's InstallUtil.exe, the host that loads MyInstaller on
// Windows: "InstallUtil.exe [/u] assembly...". It installs and commits the assemblies' installers
// as one transaction, rolls them all back when one fails, and keeps their saved state in
// <assembly>.InstallState for a later /u.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;

namespace InstallUtil
{
    class Program
    {
        static int Main(string[] args)
        {
            // Only a leading /u is read here; InstallUtil also accepts /uninstall and options such
            // as /LogFile in any position, while this stub takes every other argument as an
            // assembly path.
            bool uninstall = args.Length > 0 && args[0] == "/u";
            var started = new List<KeyValuePair<Installer, Hashtable>>();
            var stateFiles = new Dictionary<string, ArrayList>();
            try
            {
                for (int i = uninstall ? 1 : 0; i < args.Length; i++)
                {
                    string path = Path.GetFullPath(args[i]);
                    string stateFile = Path.ChangeExtension(path, ".InstallState");
                    Console.WriteLine((uninstall ? "Uninstalling " : "Installing ") + path);
                    Assembly assembly = Assembly.LoadFrom(path);
                    var states = new ArrayList();
                    if (uninstall)
                        using (var file = File.OpenRead(stateFile))
                            states = (ArrayList)new BinaryFormatter().Deserialize(file);
                    int n = 0;
                    foreach (Type type in assembly.GetExportedTypes())
                    {
                        var run = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
                        if (!typeof(Installer).IsAssignableFrom(type) || type.IsAbstract || run == null || !run.RunInstaller)
                            continue;
                        // No Context is set on the installer, unlike InstallUtil, which fills it
                        // with the command-line options and the assembly path; this stub also
                        // writes no .InstallLog files.
                        var installer = (Installer)Activator.CreateInstance(type);
                        if (uninstall)
                        {
                            installer.Uninstall((Hashtable)states[n++]);
                            continue;
                        }
                        var state = new Hashtable();
                        states.Add(state);
                        started.Add(new KeyValuePair<Installer, Hashtable>(installer, state));
                        installer.Install(state);
                    }
                    if (uninstall)
                        File.Delete(stateFile);
                    else
                        stateFiles[stateFile] = states;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                if (uninstall)
                    return 1;
                Console.WriteLine("Rolling back");
                for (int i = started.Count - 1; i >= 0; i--)
                {
                    try
                    {
                        started[i].Key.Rollback(started[i].Value);
                    }
                    catch (Exception r)
                    {
                        Console.WriteLine(r.Message);
                    }
                }
                Console.WriteLine("The install failed and was rolled back.");
                return 1;
            }
            if (uninstall)
                return 0;
            Console.WriteLine("Committing");
            foreach (var pair in started)
                pair.Key.Commit(pair.Value);
            foreach (var pair in stateFiles)
                using (var file = File.Create(pair.Key))
                    new BinaryFormatter().Serialize(file, pair.Value);
            Console.WriteLine("The install completed.");
            return 0;
        }
    }
}
