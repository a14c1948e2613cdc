/*
 * Runs ConfigureIIS end to end through its entry point against the stub metabase. The constructor
 * builds a fresh WINDIR in the temp folder with copies of inetinfo.exe and MetaBase.xml from the
 * test output folder and notes how long the shared log already is. Each test calls Run with
 * command-line arguments, checks the exit code, then reads keys back from the copied metabase
 * through Key, or this test's log lines through NewLog.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Win32;
using Xunit;

namespace ConfigureIIS.Tests
{
    /// <summary>
    /// Runs the jobs through Main, each test on its own copy of the sample metabase in a temporary WINDIR.
    /// WINDIR is the process's own, so these tests stay in one class, which xunit runs one test at a time.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance, and xunit makes one instance per test, so no test sees
        /// another's metabase.
        /// </summary>
        private readonly string windir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        /// <summary>
        /// The log sits in the shared temp folder and is never cleared here, so tests read only
        /// what follows logLength.
        /// </summary>
        private readonly string log = Path.Combine(Path.GetTempPath(), "ConfigureIIS.log");
        private readonly int logLength;

        public ProgramTests()
        {
            string inetsrv = Path.Combine(windir, "system32", "inetsrv");
            Directory.CreateDirectory(inetsrv);
            foreach (string file in new[] { "inetinfo.exe", "MetaBase.xml" })
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(inetsrv, file));
            }
            Environment.SetEnvironmentVariable("WINDIR", windir);
            logLength = File.Exists(log) ? File.ReadAllText(log).Length : 0;
        }

        public void Dispose()
        {
            Directory.Delete(windir, true);
        }

        private string MetaBase
        {
            get { return Path.Combine(windir, "system32", "inetsrv", "MetaBase.xml"); }
        }

        private static int Run(params string[] args)
        {
            // Calls the program's Main by reflection with args as its one string[] argument; the
            // cast expects Main to return int, and Run() with no arguments passes an empty array.
            return (int)typeof(IISManager).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }

        private XElement Key(string location)
        {
            // SingleOrDefault gives null for a missing key and throws if two keys share the
            // Location.
            return XDocument.Load(MetaBase).Root.Elements().SingleOrDefault(
                key => string.Equals((string)key.Attribute("Location"), location, StringComparison.OrdinalIgnoreCase));
        }

        private string NewLog()
        {
            return File.ReadAllText(log).Substring(logLength);
        }

        [Fact]
        public void InstallCreatesTheVirtualDirectoryInPoolOtsUnderTheNamedSite()
        {
            Assert.Equal(0, Run("MyApp", "/srv/myapp", "Intranet"));

            // Intranet is site 2 of the sample metabase, so the directory lands under
            // /W3SVC/2/ROOT.
            XElement vdir = Key("/W3SVC/2/ROOT/MyApp");
            Assert.Equal("IIsWebVirtualDir", vdir.Name.LocalName);
            Assert.Equal("/srv/myapp", (string)vdir.Attribute("Path"));
            Assert.Equal("true", (string)vdir.Attribute("AccessRead"));
            Assert.Equal("true", (string)vdir.Attribute("AccessScript"));
            Assert.Equal("OTS", (string)vdir.Attribute("AppPoolId"));
            Assert.Equal("2", (string)vdir.Attribute("AppIsolated"));
            Assert.Equal("IIsApplicationPool", Key("/W3SVC/AppPools/OTS").Name.LocalName);
        }

        [Fact]
        public void UninstallDeletesTheVirtualDirectoryOnly()
        {
            Assert.Equal(0, Run("MyApp", "/srv/myapp"));
            // The second argument _uninstall_ turns the run into a removal of MyApp alone, leaving
            // ROOT and the site in place.
            Assert.Equal(0, Run("MyApp", "_uninstall_", "Default Web Site"));

            Assert.Null(Key("/W3SVC/1/ROOT/MyApp"));
            Assert.NotNull(Key("/W3SVC/1/ROOT"));
            Assert.NotNull(Key("/W3SVC/1"));
        }

        [Fact]
        public void SaveSitesToRegistryWritesEveryServerComment()
        {
            Assert.Equal(0, Run("SaveSitesToRegistry"));

            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\D76D5174-2C00-4da3-8613-24C8BC79D8c4"))
            {
                // This writes to the real HKEY_CURRENT_USER, outside the temporary WINDIR; each
                // site's ServerComment is followed by a semicolon, the last one included.
                Assert.Equal("Default Web Site;Intranet;", key.GetValue("IIS_Sites_List"));
            }
        }

        [Fact]
        public void NoArgumentFails()
        {
            Assert.Equal(1, Run());
        }

        [Fact]
        public void UpdateVDirPathSetsThePathOfAnExistingVirtualDirectory()
        {
            Assert.Equal(0, Run("MyApp", "/srv/myapp"));
            IISManager iisManager = new IISManager();

            // Site 1 is given by number; a missing directory name comes back as the string "Not
            // found." rather than an exception.
            Assert.Equal("Ok", iisManager.UpdateVDirPath(Environment.MachineName, 1, "MyApp", "/srv/moved"));
            Assert.Equal("/srv/moved", (string)Key("/W3SVC/1/ROOT/MyApp").Attribute("Path"));
            Assert.Equal("Not found.", iisManager.UpdateVDirPath(Environment.MachineName, 1, "Other", "/srv/moved"));
        }

        [Fact]
        public void UnknownSiteNameFallsBackToSiteOne()
        {
            Assert.Equal(0, Run("MyApp", "/srv/myapp", "No such site"));

            Assert.NotNull(Key("/W3SVC/1/ROOT/MyApp"));
        }

        [Fact]
        public void InstallReplacesAVirtualDirectoryOfTheSameName()
        {
            Assert.Equal(0, Run("MyApp", "/srv/old"));
            Assert.Equal(0, Run("MyApp", "/srv/new"));

            Assert.Equal("/srv/new", (string)Key("/W3SVC/1/ROOT/MyApp").Attribute("Path"));
            // NewLog skips the text that was in the log before this test, so an older run's
            // message cannot satisfy this.
            Assert.Contains("Trying to delete existing", NewLog());
        }

        [Fact]
        public void InstallWithNoWebSiteFailsAndLogsWhy()
        {
            XDocument metabase = XDocument.Load(MetaBase);
            // Removing every IIsWebServer key leaves no site at all, not even site 1 to fall back
            // to.
            metabase.Root.Elements("IIsWebServer").Remove();
            metabase.Save(MetaBase);

            Assert.Equal(1, Run("MyApp", "/srv/myapp"));
            Assert.Contains("No web sites", NewLog());
        }
    }
}
