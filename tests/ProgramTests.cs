/*
 * Tests HelloWorld.exe, setpath.exe and MyInstaller by running them under mono inside a fresh temp
 * folder. HOME and MONO_REGISTRY_PATH point into that folder, so registry values and Visual Studio
 * settings are read from copies there. The machine Path lives in a copied values.xml. Install,
 * uninstall, rollback and an existing entry are each checked against that file and the two
 * .vssettings files. RecursiveDelete is also called directly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Xml.Linq;
using HelloWorld;
using Xunit;

namespace Tests
{
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// The copy under temp/reg is the machine environment key that mono's file registry reads
        /// once MONO_REGISTRY_PATH points at temp/reg.
        /// </summary>
        const string PathValues = "LocalMachine/system/currentcontrolset/control/session manager/environment/values.xml";
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own random folder,
        /// which Dispose removes.
        /// </summary>
        readonly string temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        readonly string app, assembly, entry, registry, seed, settings, expressSettings;
        /// <summary>
        /// The second line starts with &lt;Category&gt;, which is why the install test looks for
        /// the library entry right after a '&gt;'.
        /// </summary>
        const string Settings = "<PropertyValue name=\"IncludeDirectories\">Win32|$(VCInstallDir)include;</PropertyValue>\n"
            + "<Category><PropertyValue name=\"LibraryDirectories\">Win32|$(VCInstallDir)lib;</PropertyValue>\n";

        public ProgramTests()
        {
            app = Dir("app");
            // Quoted so that a temp path with spaces stays one argument on the InstallUtil command
            // line.
            assembly = "\"" + app + "/HelloWorld.exe\"";
            // The Path entry that install is expected to add, written with Windows separators;
            // MONO_IOMAP=all lets mono resolve such paths.
            entry = app + @"\lib\root\bin";
            File.Copy(Path.Combine(Bin, "HelloWorld.exe"), Path.Combine(app, "HelloWorld.exe"));
            // An empty lib.exe placed beside the app; the install test expects it to be gone
            // afterwards.
            File.WriteAllText(Path.Combine(app, "lib.exe"), "");
            Dir(Path.GetDirectoryName("reg/" + PathValues));
            registry = Path.Combine(temp, "reg", PathValues);
            File.Copy(Path.Combine(Bin, "registry", PathValues), registry);
            // The Path value before any test step runs; the assertions compare against it.
            seed = MachinePath;
            settings = Path.Combine(Dir("home/Visual Studio 2008/Settings"), "CurrentSettings.vssettings");
            expressSettings = Path.Combine(Dir("home/Visual Studio 2008/Settings/C++ Express"), "CurrentSettings.vssettings");
            File.WriteAllText(settings, Settings);
            File.WriteAllText(expressSettings, Settings);
        }

        public void Dispose()
        {
            Directory.Delete(temp, true);
        }

        string Dir(string name)
        {
            return Directory.CreateDirectory(Path.Combine(temp, name)).FullName;
        }

        /// <summary>
        /// Reads or rewrites the first value element of the copied machine environment file, which
        /// holds the machine Path.
        /// </summary>
        string MachinePath
        {
            get { return XElement.Load(registry).Element("value").Value; }
            set
            {
                XElement values = XElement.Load(registry);
                values.Element("value").Value = value;
                values.Save(registry);
            }
        }

        /// <summary>
        /// Runs a built exe from the test bin folder under mono and returns its exit code. Stdout
        /// is read to the end before WaitForExit, so a child that fills the pipe cannot block both
        /// processes.
        /// </summary>
        int Run(string exe, string args, out string output)
        {
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, exe) + "\" " + args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            start.EnvironmentVariables["HOME"] = Path.Combine(temp, "home");
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(temp, "reg");
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process process = Process.Start(start))
            {
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Output is discarded; only the exit code is checked.
        /// </summary>
        int InstallUtil(string args)
        {
            string output;
            return Run("InstallUtil.exe", args, out output);
        }

        [Fact]
        public void HelloWorldGreets()
        {
            string output;
            Assert.Equal(0, Run("HelloWorld.exe", "", out output));
            Assert.Equal("Hello, world!", output.Trim());
        }

        [Fact]
        public void SetpathAddsItsOwnFolderOnce()
        {
            string userPath = Path.Combine(Dir("home/.mono/registry/CurrentUser/environment"), "values.xml");
            // Seeds the user Path with one expand-type value so the test can check that the new
            // folder is appended after a ';'.
            File.WriteAllText(userPath, "<values><value name=\"Path\" type=\"expand\">%SystemRoot%\\x</value></values>");
            string output;
            Assert.Equal(0, Run("setpath.exe", "", out output));
            Assert.Equal("Added to PATH: " + Bin + "/", output.Trim());
            Assert.Equal("<value name=\"Path\" type=\"expand\">%SystemRoot%\\x;" + Bin + "/</value>", XElement.Load(userPath).Element("value").ToString());

            // A second run must find the folder and report it instead of adding it again.
            Run("setpath.exe", "", out output);
            Assert.StartsWith("Already in PATH: ", output);
        }

        [Fact]
        public void InstallAddsPathEntryAndIdeFolders()
        {
            Assert.Equal(0, InstallUtil(assembly));

            Assert.Equal(seed + ";" + entry, MachinePath);
            Assert.False(File.Exists(Path.Combine(app, "lib.exe")));
            foreach (string file in new[] { settings, expressSettings })
            {
                string text = File.ReadAllText(file);
                Assert.Contains("\"IncludeDirectories\">Win32|" + app + @"\lib\fftw-3.2.1\api;", text);
                Assert.Contains("><PropertyValue name=\"LibraryDirectories\">Win32|" + app + @"\lib\ifort;", text);
            }
        }

        [Fact]
        public void UninstallRemovesOnlyOwnEntries()
        {
            Assert.Equal(0, InstallUtil(assembly));
            // An entry added after install, which uninstall must keep: it may remove only what
            // install added.
            MachinePath += @";C:\later";

            Assert.Equal(0, InstallUtil("/u " + assembly));

            Assert.Equal(seed + @";C:\later", MachinePath);
            Assert.Equal(Settings, File.ReadAllText(settings));
            Assert.Equal(Settings, File.ReadAllText(expressSettings));
        }

        [Fact]
        public void EntryAlreadyOnPathIsLeftAlone()
        {
            // The entry is put first and in upper case, so install must match it regardless of
            // case and position. Uninstall must then leave it, since install did not add it.
            string path = entry.ToUpperInvariant() + ";" + seed;
            MachinePath = path;

            Assert.Equal(0, InstallUtil(assembly));
            Assert.Equal(path, MachinePath);
            Assert.Equal(0, InstallUtil("/u " + assembly));
            Assert.Equal(path, MachinePath);
        }

        [Fact]
        public void FailedInstallRollsBackPath()
        {
            // The first assembly installs, then loading the missing second one throws. InstallUtil
            // rolls back the first and returns 1, so Path must equal seed again.
            Assert.NotEqual(0, InstallUtil(assembly + " \"" + temp + "/missing.exe\""));
            Assert.Equal(seed, MachinePath);
        }

        [Fact]
        public void RecursiveDeleteRemovesWholeTrees()
        {
            // The tree has nested and sibling subfolders with a file in each. Deleting a folder
            // that is already gone must return false.
            var installer = new MyInstaller();
            string flat = Dir("flat");
            File.WriteAllText(Path.Combine(flat, "f"), "");
            foreach (string sub in new[] { "tree", "tree/s2", "tree/s1", "tree/s1/inner", "tree/s3" })
            {
                File.WriteAllText(Path.Combine(Dir(sub), "f"), "");
            }

            Assert.True(installer.RecursiveDelete(flat, true));
            Assert.True(installer.RecursiveDelete(Path.Combine(temp, "tree"), true));
            Assert.False(Directory.Exists(flat) || Directory.Exists(Path.Combine(temp, "tree")));
            Assert.False(installer.RecursiveDelete(flat, true));
        }
    }
}
