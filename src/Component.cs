/*
 * Tracks one component as seen locally and on the depot, and turns the difference between its two
 * manifests into queued file operations. Name, Description and IsInstalled are computed from
 * whichever manifest is present, so setting either manifest also raises change notifications for
 * them. Update needs RemoteManifest, InstallPath and RemoteFolder to be set first. It walks the
 * local and remote file lists in path order and asks the Updater to download, delete or keep each
 * file, but it never touches the disk itself.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Rennetia
{
    class Component : NotifyPropertyChangedBase
    {
        ComponentManifest m_LocalManifest;
        ComponentManifest m_RemoteManifest;
        /// <summary>
        /// Name given at construction. It is used only while neither manifest is loaded, and it is
        /// null for components built with the parameterless constructor.
        /// </summary>
        string m_CachedName;

        /// <summary>
        /// The local manifest wins over the remote one, then the cached name. A component made by
        /// the parameterless constructor has a null Name until a manifest is assigned.
        /// </summary>
        public String Name { get
            {
                if (LocalManifest != null)
                {
                    return LocalManifest.Name;
                }
                else if (RemoteManifest != null)
                {
                    return RemoteManifest.Name;
                }
                else
                {
                    return m_CachedName;
                }
            }
        }
        public String Description
        {
            get
            {
                // An empty local description falls through to the remote one, and an empty remote
                // one falls through to the fixed text below, so this never returns null or empty.
                if ((LocalManifest != null) && (!String.IsNullOrEmpty(LocalManifest.Description)))
                {
                    return LocalManifest.Description; 
                }
                else if ((RemoteManifest != null) && (!String.IsNullOrEmpty(RemoteManifest.Description)))
                {
                    return RemoteManifest.Description; 
                }

                return "No description for this component was provided.";
            }
        }

        /// <summary>
        /// File name of the local manifest, filled in by ComponentManager's local scan.
        /// </summary>
        public string ManifestName { get; set; }
        
        public ComponentManifest LocalManifest
        {
            get
            {
                return m_LocalManifest;
            }
            set
            {
                m_LocalManifest = value;

                NotifyPropertyChanged("LocalManifest");
                // Name, Description and IsInstalled are derived from the manifests, so listeners
                // bound to them must be told as well.
                NotifySharedManifestPropertiesChanged();
            }
        }

        public Uri LocalManifestPath { get; set; }
        public Uri LocalFolder { get; set; }

        public ComponentManifest RemoteManifest
        {
            get
            {
                return m_RemoteManifest;
            }
            set
            {
                m_RemoteManifest = value;

                NotifyPropertyChanged("RemoteManifest");
                NotifySharedManifestPropertiesChanged();
            }
        }

        private void NotifySharedManifestPropertiesChanged()
        {
            NotifyPropertyChanged("Name");
            NotifyPropertyChanged("Description");
            NotifyPropertyChanged("IsInstalled");
        }

        public Uri RemoteManifestPath { get; set; }
        public Uri RemoteFolder { get; set; }

        public string InstallPath { get; set; }

 
        public bool IsInstalled
        {
            // Installed means the last local scan found a manifest for this component; the remote
            // state plays no part.
            get { return (LocalManifest != null);}
        }

        public Component(string SetName)
        {
            // ComponentManager uses this constructor for depot-listed components, so they have a
            // name before any manifest loads.
            m_CachedName = SetName;
        }

        public Component()
        { 
        }

        #region Update
        string GetFilePath(FileManifest Manifest)
        {
            // InstallPath must be set, because Path.Combine throws on null. Manifest paths are
            // parsed as relative with no .. segments, so they are appended to InstallPath instead
            // of replacing it as a rooted path would.
            return Path.Combine(InstallPath, Manifest.Path);
        }

        Uri GetRemoteFilePath(FileManifest Manifest)
        {
            // Relative resolution against RemoteFolder. ComponentManager gives RemoteFolder a
            // trailing slash, so the file path lands below the component folder: .../Foo/ plus
            // bin/a.dll gives .../Foo/bin/a.dll.
            return new Uri(RemoteFolder, Manifest.Path);
        }

        /// <summary>
        /// Returns false without queuing anything if Up or RemoteManifest is null or the two
        /// manifest names differ; otherwise it returns true. It only queues work, and the Updater
        /// performs it later.
        /// </summary>
        public bool Update(Updater Up)
        {
            if (Up == null)
            {
                return false;
            }

            if (RemoteManifest == null)
            {
                return false;
            }

            if (LocalManifest != null && RemoteManifest != null && LocalManifest.Name != RemoteManifest.Name)
            {
                //This is a mismatch.
                return false;
            }

            if (LocalManifest == null)
            {
                // Not installed yet, so every remote file is a fresh download.
                foreach (FileManifest File in RemoteManifest.Files)
                {
                    Up.QueueDownloadOperation(GetFilePath(File), GetRemoteFilePath(File), File);
                }
            }
            else
            {
                // Copies are sorted so the manifests' own lists stay untouched. Both sides use
                // ComparePaths, so the merge below sees one consistent order.
                FileManifest[] RemoteFiles = new FileManifest[RemoteManifest.Files.Count];
                FileManifest[] LocalFiles = new FileManifest[LocalManifest.Files.Count];

                RemoteManifest.Files.CopyTo(RemoteFiles);
                LocalManifest.Files.CopyTo(LocalFiles);

                Array.Sort(RemoteFiles, FileManifest.ComparePaths);
                Array.Sort(LocalFiles, FileManifest.ComparePaths);

                int LocalIndex = 0;
                int RemoteIndex = 0;

                // Merge walk over two sorted lists that advances whichever side holds the smaller
                // path. Example: remote [a v2, c v1] and local [a v1, b v1]. The two a entries
                // match and 2>1 queues a download. c sorts after b, so b is deleted. Local is then
                // exhausted, so c is downloaded.
                while ((RemoteIndex < RemoteFiles.Length) || (LocalIndex < LocalFiles.Length))
                {
                    if (LocalIndex >= LocalFiles.Length)
                    {
                        //Just download what is remaining in the remote list.

                        FileManifest RemoteFile = RemoteFiles[RemoteIndex];

                        Up.QueueDownloadOperation(GetFilePath(RemoteFile), GetRemoteFilePath(RemoteFile), RemoteFile);

                        RemoteIndex++;
                    }
                    else if (RemoteIndex >= RemoteFiles.Length)
                    {
                        //Just remove what is remaining in the local list.

                        FileManifest LocalFile = LocalFiles[LocalIndex];

                        Up.QueueDeleteOperation(GetFilePath(LocalFile), LocalFile);

                        LocalIndex++;
                    }
                    else
                    {

                        FileManifest RemoteFile = RemoteFiles[RemoteIndex];
                        FileManifest LocalFile = LocalFiles[LocalIndex];

                        int Comparison = FileManifest.ComparePaths(RemoteFile, LocalFile);

                        if (Comparison == 0)
                        {
                            // Same path on both sides: download only when the remote version is
                            // strictly higher; an equal or lower remote version keeps the local
                            // file.
                            if (RemoteFile.Version > LocalFile.Version)
                            {
                                //We need to upgrade.
                                Up.QueueDownloadOperation(GetFilePath(RemoteFile), GetRemoteFilePath(RemoteFile), RemoteFile);
                            }
                            else
                            {
                                //Same version as remote, which is older than us - so we don't want the remote package - keep this file.
                                Up.QueueKeepOperation(GetFilePath(LocalFile), LocalFile);
                            }

                            LocalIndex++;
                            RemoteIndex++;
                        }
                        else if (Comparison < 0)
                        {
                            // The remote path sorts first, so no local file has it: a new file to
                            // download.
                            Up.QueueDownloadOperation(GetFilePath(RemoteFile), GetRemoteFilePath(RemoteFile), RemoteFile);

                            RemoteIndex++;
                        }
                        else
                        {
                            // The local path sorts first, so the remote manifest no longer lists
                            // it: queue a delete.
                            Up.QueueDeleteOperation(GetFilePath(LocalFile), LocalFile);

                            LocalIndex++;
                        }
                    }

                }
            }

            return true;
        }
        #endregion
    }
}
