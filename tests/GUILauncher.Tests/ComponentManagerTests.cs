/*
 * Checks the plugin component manager and updater against a throwaway depot folder reached through
 * a DepotServer and against the real plugins folder under the program folder. The constructor
 * writes a component list and manifests for Alpha and Beta into the depot, and Dispose removes the
 * depot and the whole plugins folder. Tests build a ComponentManager with Create, let components
 * queue work into an Updater, execute it with Run, then call ScanLocal so the manager re-reads
 * what is now on disk.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using Stubs;
using Xunit;

namespace Rennetia.Tests
{
    public class ComponentManagerTests : IDisposable
    {
        string m_ProgramFolder = RennetiaUtilities.GetRennetiaFolder();
        string m_PluginFolder = RennetiaUtilities.GetRennetiaPath("plugins");
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own randomly named depot
        /// folder.
        /// </summary>
        string m_DepotFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        DepotServer m_Depot;

        public ComponentManagerTests()
        {
            Directory.CreateDirectory(m_DepotFolder);
            // Alpha names an InstallPath and Beta does not, which
            // ListShowsInstalledAndOfferedPlugins relies on to check both install path cases.
            File.WriteAllText(Path.Combine(m_DepotFolder, "components.xml"),
                "<Components><Component InstallPath=\"plugins/Alpha\">Alpha</Component><Component>Beta</Component></Components>");
            // Depot Alpha is at version 2 for its manifest and new.dll but version 1 for same.dll,
            // so an installed Alpha at version 1 needs new.dll but not same.dll.
            WriteManifest(Path.Combine(m_DepotFolder, "Alpha"), "Alpha", "Alpha.manifest.xml:2", "new.dll:2", "same.dll:1");
            File.WriteAllText(Path.Combine(m_DepotFolder, "Alpha", "new.dll"), "new from depot");
            File.WriteAllText(Path.Combine(m_DepotFolder, "Alpha", "same.dll"), "same from depot");
            WriteManifest(Path.Combine(m_DepotFolder, "Beta"), "Beta", "Beta.manifest.xml:1");
            m_Depot = new DepotServer(m_DepotFolder);
        }

        public void Dispose()
        {
            m_Depot.Dispose();
            Directory.Delete(m_DepotFolder, true);
            // Tests that only read the depot never create the plugins folder, so it is deleted
            // only if it exists.
            if (Directory.Exists(m_PluginFolder))
            {
                Directory.Delete(m_PluginFolder, true);
            }
        }

        static void WriteManifest(string Folder, string Name, params string[] Files)
        {
            Directory.CreateDirectory(Folder);
            // Each "path:version" entry splits into a two-element array that fills both Format
            // slots, so "new.dll:2" becomes <File Path="new.dll" Version="2"/>.
            string FileList = string.Concat(Files.Select(File => string.Format("<File Path=\"{0}\" Version=\"{1}\"/>", File.Split(':'))));
            File.WriteAllText(Path.Combine(Folder, Name + ".manifest.xml"),
                string.Format("<Manifest><Header><Name>{0}</Name></Header><Files>{1}</Files></Manifest>", Name, FileList));
        }

        ComponentManager Create()
        {
            return ComponentManager.Create(new Uri(m_ProgramFolder), m_Depot.Url);
        }

        /// <summary>
        /// Subscribes to OnUpdateStop before starting, so a run that ends quickly still sets the
        /// event, then fails the test if stopping takes over 30 seconds.
        /// </summary>
        static void Run(Updater Up)
        {
            ManualResetEventSlim Stopped = new ManualResetEventSlim();
            Up.OnUpdateStop += () => Stopped.Set();
            Assert.True(Up.RunOperationsAsync());
            Assert.True(Stopped.Wait(TimeSpan.FromSeconds(30)));
        }

        [Fact]
        public void ListShowsInstalledAndOfferedPlugins()
        {
            WriteManifest(Path.Combine(m_PluginFolder, "Local"), "Local", "Local.manifest.xml:1");
            string ListPath = Path.Combine(m_DepotFolder, "components.xml");
            // Hides the component list so Create sees only the locally installed plugin, then
            // restores it so ScanRemote can add the offered ones.
            File.Move(ListPath, ListPath + ".off");

            ComponentManager Manager = Create();
            Assert.Equal(new[] { "Local" }, Manager.Components.Select(Comp => Comp.Name));
            File.Move(ListPath + ".off", ListPath);
            Assert.True(Manager.ScanRemote());

            Assert.Equal(new[] { "Alpha", "Beta", "Local" }, Manager.Components.Select(Comp => Comp.Name).OrderBy(Name => Name));
            Assert.Equal(new[] { "Local" }, Manager.Components.Where(Comp => Comp.IsInstalled).Select(Comp => Comp.Name));
            // A relative InstallPath is expected to be joined onto the program folder, and Beta,
            // with no InstallPath, to install into the program folder itself.
            Assert.Equal(Path.Combine(m_ProgramFolder, "plugins/Alpha"), Manager.Components.Single(Comp => Comp.Name == "Alpha").InstallPath);
            Assert.Equal(m_ProgramFolder, Manager.Components.Single(Comp => Comp.Name == "Beta").InstallPath);
        }

        [Fact]
        public void InstallFetchesThePluginFiles()
        {
            ComponentManager Manager = Create();
            Component Alpha = Manager.Components.Single(Comp => Comp.Name == "Alpha");

            Updater Up = new Updater();
            // Update only queues operations into Up; nothing reaches disk until Run, and
            // IsInstalled is only expected after ScanLocal.
            Assert.True(Alpha.Update(Up));
            Run(Up);
            Assert.True(Manager.ScanLocal());

            Assert.True(Alpha.IsInstalled);
            Assert.Equal("new from depot", File.ReadAllText(Path.Combine(m_PluginFolder, "Alpha", "new.dll")));
            Assert.Equal("same from depot", File.ReadAllText(Path.Combine(m_PluginFolder, "Alpha", "same.dll")));
        }

        [Fact]
        public void UpdateDownloadsNewerDeletesDroppedAndKeepsUnchangedFiles()
        {
            string AlphaFolder = Path.Combine(m_PluginFolder, "Alpha");
            // The local manifest is version 1 for every file and lists old.dll, which the depot
            // manifest drops.
            WriteManifest(AlphaFolder, "Alpha", "Alpha.manifest.xml:1", "new.dll:1", "old.dll:1", "same.dll:1");
            File.WriteAllText(Path.Combine(AlphaFolder, "new.dll"), "local");
            File.WriteAllText(Path.Combine(AlphaFolder, "old.dll"), "local");
            File.WriteAllText(Path.Combine(AlphaFolder, "same.dll"), "local");

            ComponentManager Manager = Create();
            Updater Up = new Updater();
            // Only installed components have a local manifest; here that is Alpha.
            foreach (Component Comp in Manager.Components.Where(Comp => Comp.LocalManifest != null))
            {
                Assert.True(Comp.Update(Up));
            }
            Run(Up);
            Assert.True(Manager.ScanLocal());

            Assert.Equal("new from depot", File.ReadAllText(Path.Combine(AlphaFolder, "new.dll")));
            Assert.False(File.Exists(Path.Combine(AlphaFolder, "old.dll")));
            // same.dll keeps its local text because both manifests give it version 1, while
            // new.dll is replaced because the depot has version 2.
            Assert.Equal("local", File.ReadAllText(Path.Combine(AlphaFolder, "same.dll")));
            Assert.Equal(2u, Manager.Components.Single(Comp => Comp.Name == "Alpha").LocalManifest.FindPath("new.dll").Version);
        }

        [Fact]
        public void CreateRefusesAnythingButAFileFolderAndAnHttpOrHttpsDepot()
        {
            // An https depot is accepted, an ftp depot is refused, and an http program folder is
            // refused.
            Assert.NotNull(ComponentManager.Create(new Uri(m_ProgramFolder), new UriBuilder(m_Depot.Url) { Scheme = "https" }.Uri));
            Assert.Null(ComponentManager.Create(new Uri(m_ProgramFolder), new Uri("ftp://127.0.0.1/")));
            Assert.Null(ComponentManager.Create(m_Depot.Url, m_Depot.Url));
        }

        [Fact]
        public void ManifestWithoutNameOrNumericVersionOrWithAPathOutsideItsFolderIsRejected()
        {
            XmlDocument Document = new XmlDocument();
            Document.LoadXml("<Manifest><Header/><Files/></Manifest>");
            // The four documents lack a Name, have a non-numeric Version, climb out with "..", and
            // use a rooted path.
            Assert.Null(ComponentManifest.LoadManifest(Document));
            Document.LoadXml("<Manifest><Header><Name>Alpha</Name></Header><Files><File Path=\"a.dll\" Version=\"beta\"/></Files></Manifest>");
            Assert.Null(ComponentManifest.LoadManifest(Document));
            Document.LoadXml("<Manifest><Header><Name>Alpha</Name></Header><Files><File Path=\"../Beta/a.dll\" Version=\"1\"/></Files></Manifest>");
            Assert.Null(ComponentManifest.LoadManifest(Document));
            Document.LoadXml("<Manifest><Header><Name>Alpha</Name></Header><Files><File Path=\"/a.dll\" Version=\"1\"/></Files></Manifest>");
            Assert.Null(ComponentManifest.LoadManifest(Document));
        }

        [Fact]
        public void UpdaterMergesQueuedOperationsStaysInsideProgramFolderAndCompletesOnlyWhatItDid()
        {
            string Outside = Path.Combine(m_DepotFolder, "outside.dll");
            File.WriteAllText(Outside, "outside");
            string Fetched = Path.Combine(m_PluginFolder, "fetched.dll");
            string Kept = Path.Combine(m_PluginFolder, "kept.dll");
            Directory.CreateDirectory(m_PluginFolder);
            File.WriteAllText(Kept, "kept");
            XmlDocument Document = new XmlDocument();
            Document.LoadXml("<Manifest><Header><Name>Alpha</Name></Header><Files><File Path=\"a.dll\" Version=\"1\"/></Files></Manifest>");
            FileManifest Manifest = ComponentManifest.LoadManifest(Document).Files[0];
            Uri Remote = new Uri(m_Depot.Url, "Alpha/new.dll");

            Updater Up = new Updater();
            // A delete followed by a download or keep of the same path should leave only the later
            // operation.
            Up.QueueDeleteOperation(Fetched, Manifest);
            Up.QueueDownloadOperation(Fetched, Remote, Manifest);
            Up.QueueDeleteOperation(Kept, Manifest);
            Up.QueueKeepOperation(Kept, Manifest);
            // The two paths under the depot folder lie outside the program folder and must be left
            // untouched.
            Up.QueueDeleteOperation(Outside, Manifest);
            Up.QueueDownloadOperation(Path.Combine(m_DepotFolder, "fetched.dll"), Remote, Manifest);
            Up.QueueDownloadOperation(Path.Combine(m_PluginFolder, "missing.dll"), new Uri(m_Depot.Url, "Alpha/missing.dll"), Manifest);
            int Completed = 0;
            Up.OnCompleteOperation += () => Completed++;
            Run(Up);

            Assert.Equal("new from depot", File.ReadAllText(Fetched));
            Assert.Equal("kept", File.ReadAllText(Kept));
            Assert.True(File.Exists(Outside));
            Assert.False(File.Exists(Path.Combine(m_DepotFolder, "fetched.dll")));
            // Seven calls are queued, but only the merged entries for Fetched and Kept are
            // expected to complete; the refused paths and the download of a file the depot lacks
            // are not counted.
            Assert.Equal(2, Completed);
        }
    }
}
