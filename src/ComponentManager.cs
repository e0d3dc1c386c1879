/*
 * Builds and keeps the component list by merging two sources: manifest files found under a local
 * folder, and a component list plus per-component manifests fetched over HTTP from a depot. Create
 * validates both locations, then runs a local scan followed by a remote scan. Components are
 * matched by Name across the two sources, so a local and a remote manifest with the same name end
 * up on one Component. Update and Install feed components into a fresh Updater and hand it to
 * UpdateDialog. Afterwards they rescan the local folder so LocalManifest reflects what is now on
 * disk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Collections.ObjectModel;
using System.Xml;

namespace Rennetia
{
    /// <summary>
    /// One entry of the depot's component list: the element text is Name, and InstallPath comes
    /// from an optional attribute and is null when absent.
    /// </summary>
    internal struct RemoteComponentItem
    {
        public String Name { get; set; }
        public String InstallPath { get; set; }
    }

    class ComponentManager : NotifyPropertyChangedBase
    {
        /// <summary>
        /// Matched case-insensitively against the end of file names, so any file ending in
        /// manifest.xml is tried as a manifest.
        /// </summary>
        const string ManifestSuffix = "manifest.xml";

        ObservableCollection<Component> m_Components; 

        public Uri LocalPath { get; set; }
        public Uri DepotPath { get; set; }

        public ObservableCollection<Component> Components
        {
            get
            {
                return m_Components;
            }

            set
            {
                m_Components = value;

                NotifyPropertyChanged("Components");
            }
        }

        /// <summary>
        /// Depot component list, fetched once and reused while it is non-empty.
        /// </summary>
        public List<RemoteComponentItem> RemoteComponents { get; set; }

        #region Create

        /// <summary>
        /// Returns null if either URI fails validation or a scan fails. The constructor is private,
        /// so this is the only way to build a manager.
        /// </summary>
        public static ComponentManager Create(Uri LocalComponentPath, Uri DepotComponentPath)
        {
            ComponentManager Manager = new ComponentManager();

            if (!Manager.Load(LocalComponentPath, DepotComponentPath))
            {
                return null;
            }

            return Manager;
        }

        ComponentManager()
        {
            Components = new ObservableCollection<Component>();
        }

        /// <summary>
        /// The local URI must be an absolute file URI and the depot URI an absolute http or https
        /// URI. Both are stored before scanning because the scans read LocalPath and DepotPath.
        /// </summary>
        bool Load(Uri LocalComponentPath, Uri DepotComponentPath)
        {
            if (LocalComponentPath == null || DepotComponentPath == null)
            {
                return false;
            }

            if (!LocalComponentPath.IsAbsoluteUri || !LocalComponentPath.IsFile)
            {
                return false;
            }

            if (!DepotComponentPath.IsAbsoluteUri || (DepotComponentPath.Scheme != Uri.UriSchemeHttp && DepotComponentPath.Scheme != Uri.UriSchemeHttps))
            {
                return false;
            }

            LocalPath = LocalComponentPath;
            DepotPath = DepotComponentPath;

            if (!ScanLocal())
            {
                return false;
            }

            if (!ScanRemote())
            {
                return false;
            }

            return true;
        }
        #endregion

        #region Install/Update

        public bool Update()
        {
            if (!ScanLocal())
            {
                return false;
            }

            foreach (Component Comp in Components)
            {
                // ScanRemote only fetches manifests for components whose RemoteManifest is null.
                // Clearing them here forces fresh depot data and re-checks names against the
                // just-rescanned local manifests.
                Comp.RemoteManifest = null;
            }

            if (!ScanRemote())
            {
                return false;
            }

            // One Updater collects operations from all installed components and merges entries
            // that share a local path.
            Updater Update = new Updater();

            foreach (Component Comp in Components)
            {
                // Only components with both manifests are queued, so depot components that are not
                // installed are left to Install.
                if (Comp.LocalManifest != null && Comp.RemoteManifest != null)
                {
                    // Stops at the first component whose Update fails, for example when the local
                    // and remote names differ. No operation has run at that point.
                    if (!Comp.Update(Update))
                    {
                        return false;
                    }
                }
            }

            UpdateDialog Dialog = new UpdateDialog(Update);

            if (!Dialog.RunUpdate())
            {
                return false;
            }

            // Rescan so LocalManifest and IsInstalled match the files now on disk.
            if (!ScanLocal())
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Uses the component's current RemoteManifest. Without a local manifest every remote file
        /// is downloaded; with one, this acts as an update of that single component.
        /// </summary>
        public bool Install(Component Comp)
        {
            if (Comp == null) { return false; }

            Updater Update = new Updater();

            if (!Comp.Update(Update))
            {
                return false;
            }

            UpdateDialog Dialog = new UpdateDialog(Update);

            if (!Dialog.RunUpdate())
            {
                return false;
            }

            if (!ScanLocal())
            {
                return false;
            }

            return true; 
        }
        #endregion

        #region Scan
        /// <summary>
        /// Returns true at once if a non-empty list already exists. A load failure returns false
        /// and leaves an empty list, so the next call retries the fetch.
        /// </summary>
        bool GetRemoteComponents()
        {
            if (RemoteComponents != null && RemoteComponents.Count > 0)
            {
                return true;
            }

            RemoteComponents = new List<RemoteComponentItem>();

            XmlDocument ComponentsDocument = new XmlDocument();
            // With no resolver, external resources referenced by the fetched XML are not resolved.
            ComponentsDocument.XmlResolver = null;

            Uri ComponentsUri;

            // The depot URI needs a trailing slash, or its last segment is replaced: base
            // .../depot/ gives .../depot/components.xml, but base .../depot gives
            // .../components.xml. If the URI cannot be built, the document stays empty and the
            // list ends up empty.
            if (Uri.TryCreate(DepotPath, "components.xml", out ComponentsUri))
            {
                try
                {
                    ComponentsDocument.Load(ComponentsUri.AbsoluteUri);
                }
                catch (Exception)
                {
                    return false;
                }
            }

            if (ComponentsDocument != null)
            {
                // Expects a Components root with Component children. A missing root yields an
                // empty list and still returns true.
                XmlElement Root = (XmlElement)ComponentsDocument.SelectSingleNode("Components");

                if (Root != null)
                {
                    XmlNodeList ItemList = Root.SelectNodes("Component");

                    foreach (XmlElement Item in ItemList)
                    {
                        // Entries with empty text are skipped because the name doubles as the
                        // manifest folder.
                        if (!String.IsNullOrEmpty(Item.InnerText))
                        {
                            RemoteComponentItem Comp = new RemoteComponentItem();
                            Comp.Name = Item.InnerText;

                            if (Item.HasAttribute("InstallPath"))
                            {
                                Comp.InstallPath = Item.Attributes["InstallPath"].Value;
                            }

                            RemoteComponents.Add(Comp);
                        }
                    }
                }
            }

            return true; 
        }

        public bool ScanRemote()
        {
            // The fetch result is not checked. On failure RemoteComponents is empty, and only
            // components already in the list are probed below.
            GetRemoteComponents();

            //Add all remote components into the component list.
            foreach (RemoteComponentItem RemoteComponent in RemoteComponents)
            {
                // The name match is exact and case-sensitive, so a locally found component with
                // the same name is reused rather than duplicated.
                if (!Components.Any((Comp) => Comp.Name == RemoteComponent.Name))
                {
                    Component NewComponent = new Component(RemoteComponent.Name);

                    if (RemoteComponent.InstallPath != null)
                    {
                        // Depot install paths are relative to the executable's folder; without
                        // one, the component installs into that folder itself.
                        NewComponent.InstallPath = Path.Combine(RennetiaUtilities.GetRennetiaFolder(), RemoteComponent.InstallPath);
                    }
                    else
                    {
                        NewComponent.InstallPath = RennetiaUtilities.GetRennetiaFolder();
                    }

                    Components.Add(NewComponent);
                }
            }

            foreach (Component Comp in Components)
            {
                //We haven't looked for the manifest yet.
                if (Comp.RemoteManifest == null)
                {
                    // The manifest URI is computed once and kept. For a component named Foo it is
                    // Foo's folder plus Foo.manifest.xml, resolved against DepotPath.
                    if (Comp.RemoteManifestPath == null)
                    {
                        Uri RelManifestUri = null;
                        string RelManifestPath = Path.Combine(Comp.Name, Comp.Name + ".manifest.xml");

                        if (Uri.TryCreate(DepotPath, RelManifestPath, out RelManifestUri))
                        {
                            Comp.RemoteManifestPath = RelManifestUri;
                        }
                        else
                        {
                            continue;
                        }
                    }

                    XmlDocument Manifest = new XmlDocument();
                    Manifest.XmlResolver = null;

                    try
                    {
                        Manifest.Load(Comp.RemoteManifestPath.AbsoluteUri);
                    }
                    catch (Exception)
                    {
                        // A failed fetch skips the component with RemoteManifest still null, so
                        // the next ScanRemote tries again.
                        continue;
                    }

                    ComponentManifest Info = ComponentManifest.LoadManifest(Manifest);

                    //Always take the update server over the local manifest server.
                    if (Info != null)
                    {
                        // A remote manifest whose name differs from the installed local one is
                        // ignored, matching the mismatch check in Component.Update.
                        if ((Comp.LocalManifest == null) || (Comp.LocalManifest.Name == Info.Name))
                        {
                            Comp.RemoteManifest = Info;
                            // The trailing slash makes file paths resolve beneath the component's
                            // depot folder.
                            Comp.RemoteFolder = new Uri(DepotPath, Comp.Name + "/");
                        }
                    }
                }
            }

            return true;
        }

        public bool ScanLocal()
        {
            // Local fields are reset first, so a component whose manifest has vanished reads as
            // not installed after the scan. Components are never removed from the list here.
            foreach (Component Comp in Components)
            {
                Comp.LocalManifest = null;
                Comp.LocalFolder = null;
                Comp.LocalManifestPath = null;
            }

            // LocalPath.LocalPath turns the file URI into an operating-system path.
            DirectoryInfo Folder = new DirectoryInfo(LocalPath.LocalPath);

            if (!FindAndLoadManifests(Folder, Folder))
            {
                return false;
            }

            return true;
        }

        bool FindAndLoadManifests(DirectoryInfo RootDirectory, DirectoryInfo Directory)
        {
            // A missing directory is not an error; it just contributes nothing.
            if (Directory.Exists)
            {
                foreach (FileInfo File in Directory.GetFiles())
                {
                    if (File.Name.EndsWith(ManifestSuffix, StringComparison.CurrentCultureIgnoreCase))
                    {
                        XmlDocument Document = new XmlDocument();
                        Document.XmlResolver = null;

                        try
                        {
                            Document.Load(File.FullName);
                        }
                        catch(Exception)
                        {
                            // Files that are not well-formed XML are skipped, and the scan goes
                            // on.
                            continue;
                        }
                      

                        ComponentManifest Manifest = ComponentManifest.LoadManifest(Document);

                        if (Manifest != null)
                        {
                            Component LoadedComponent = null;

                            try
                            {
                                // First throws when nothing matches, which gives an unknown
                                // manifest a fresh unnamed Component whose Name then comes from
                                // its LocalManifest. If two manifests share a Name, the one
                                // scanned later overwrites the earlier one on the same Component.
                                LoadedComponent = Components.First((SearchComp) => SearchComp.Name == Manifest.Name);
                            }
                            catch (Exception)
                            {
                                LoadedComponent = new Component();
                            }

                            LoadedComponent.ManifestName = File.Name;
                            LoadedComponent.LocalManifest = Manifest;
                            LoadedComponent.LocalManifestPath = new Uri(File.FullName);
                            LoadedComponent.LocalFolder = new Uri(File.Directory.FullName);
                            
                            // Depot-listed components keep their configured install path; only
                            // components found solely on disk install where their manifest lives.
                            if (LoadedComponent.InstallPath == null)
                            {
                                LoadedComponent.InstallPath = File.Directory.FullName;
                            }

                            //Just to make sure
                            if (Components.Contains(LoadedComponent))
                            {
                                Components.Remove(LoadedComponent);
                            }

                            // Together with the removal above, this leaves exactly one entry, now
                            // at the end of the collection, and raises a collection change for
                            // each step.
                            Components.Add(LoadedComponent);
                        }
                    }
                }

                // Recurses depth-first into every subfolder with no depth limit.
                foreach (DirectoryInfo ChildDirectory in Directory.GetDirectories())
                {
                    if (!FindAndLoadManifests(RootDirectory, ChildDirectory))
                    {
                        return false;
                    }
                }
            }
            
            return true;
        }
        #endregion
    }

}
