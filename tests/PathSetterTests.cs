/*
 * Tests PathSetter.exe end to end. Each test seeds Mono's file-backed registry with values.xml
 * files under a throwaway HOME, runs the program with installer-style arguments, then reads the
 * user PATH value back from the same XML. SetValue must create a key's file before UserPath can
 * read it. Two arguments mean install (key name, then folder), one means uninstall, and any other
 * count must leave PATH untouched.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Case2927_action.Tests
{
    // Each test runs the built PathSetter.exe under Mono, as an installer runs it, with HOME
    // pointed at a fresh folder: Mono keeps HKCU there under .mono/registry.
    public class PathSetterTests : IDisposable
    {
        /// <summary>
        /// xUnit builds one instance per test, so each test gets its own GUID-named home and no
        /// registry state is shared.
        /// </summary>
        private readonly String _home = Path.Combine(Path.GetTempPath(), "pathsetter-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // Recursive, because the program and SetValue leave nested key folders behind.
            Directory.Delete(_home, true);
        }

        private String KeyFile(String a_keyPath)
        {
            // Key paths become lower-cased folders, so "Environment" maps to
            // .mono/registry/CurrentUser/environment/values.xml.
            return Path.Combine(_home, ".mono", "registry", "CurrentUser", a_keyPath.ToLowerInvariant().Replace('\\', Path.DirectorySeparatorChar), "values.xml");
        }

        private void SetValue(String a_keyPath, String a_name, Object a_value)
        {
            String file = KeyFile(a_keyPath);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // A string array is stored as a string-array value with one string element per entry;
            // anything else is stored as a plain string.
            XElement value = a_value is String[] entries
                ? new XElement("value", new XAttribute("name", a_name), new XAttribute("type", "string-array"), entries.Select(e => new XElement("string", e)))
                : new XElement("value", new XAttribute("name", a_name), new XAttribute("type", "string"), a_value);
            // Save overwrites the whole file, so each call leaves that key holding only this one
            // value.
            new XElement("values", value).Save(file);
        }

        private String UserPath()
        {
            // Single throws if PATH is missing or appears twice, which fails the test.
            return XElement.Load(KeyFile("Environment")).Elements("value").Single(v => (String)v.Attribute("name") == "PATH").Value;
        }

        private void Run(String a_arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PathSetter.exe") + "\" " + a_arguments)
            {
                UseShellExecute = false,
            };
            start.EnvironmentVariables["HOME"] = _home;
            // With this variable removed, the config folder falls under the fresh HOME, where the
            // logging test looks for .config.
            start.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
            using (Process process = Process.Start(start))
            {
                process.WaitForExit();
                // Even the failing run is expected to exit with 0.
                Assert.Equal(0, process.ExitCode);
            }
        }

        [Fact]
        public void InstallPutsFolderFirstAndDropsOlderInstallationAndDuplicates()
        {
            // The registered C:\Old matches c:\old in PATH regardless of case, and C:\NEW drops as
            // a repeat of the new folder.
            SetValue("Software\\Tornera\\App", "InstallPath", "C:\\Old");
            SetValue("Environment", "PATH", "C:\\Win;c:\\old;C:\\NEW;C:\\Tools");

            // An installer's "C:\New\" reaches the program as C:\New" .
            Run("App \"C:\\New\\\"\"");

            Assert.Equal("C:\\New;C:\\Win;C:\\Tools", UserPath());
        }

        [Fact]
        public void InstallReadsMultiStringPathInOrderWithSeparators()
        {
            SetValue("Environment", "PATH", new[] { "C:\\a", "C:\\b" });

            Run("App \"C:\\New\"");

            Assert.Equal("C:\\New;C:\\a;C:\\b;", UserPath());
        }

        [Fact]
        public void UninstallDropsEveryCasingOfFolderAndEmptyEntries()
        {
            SetValue("Environment", "PATH", "C:\\Win;c:\\app;;C:\\APP;C:\\Tools");

            Run("\"C:\\App\"");

            Assert.Equal("C:\\Win;C:\\Tools;", UserPath());
        }

        [Fact]
        public void FailureIsLoggedAndPathIsLeftAsItWas()
        {
            String logDir = Path.Combine(_home, ".config", "Tornera");
            Directory.CreateDirectory(logDir);
            SetValue("Environment", "PATH", "C:\\Win");

            // An empty folder argument makes the program log an exception instead of writing PATH.
            Run("App \"\"");

            String log = File.ReadAllText(Directory.GetFiles(logDir, "pathSetterLog_*.log").Single());
            Assert.Contains("IndexOutOfRangeException", log);
            Assert.Equal("C:\\Win", UserPath());
        }

        [Fact]
        public void OtherArgumentCountsLeavePathAsItWas()
        {
            SetValue("Environment", "PATH", "C:\\Win;C:\\Win");

            // Zero and three arguments are checked; the kept duplicate shows PATH was not
            // rewritten.
            Run("");
            Run("App C:\\New extra");

            Assert.Equal("C:\\Win;C:\\Win", UserPath());
        }

        [Fact]
        public void InstallWithoutRegisteredInstallationStillPutsFolderFirst()
        {
            SetValue("Environment", "PATH", "C:\\Win;;C:\\Tools");

            Run("App \"C:\\New\"");

            Assert.Equal("C:\\New;C:\\Win;C:\\Tools", UserPath());
        }
    }
}
