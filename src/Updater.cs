/*
 * Collects file operations keyed by local path, then runs them one at a time on a background
 * thread and reports progress through events. The Queue methods merge requests for the same path,
 * compared lower-cased, so operations from several components collapse into one per file. The
 * worker reads the queue during the run. Downloads use WebClient's async download, but the worker
 * waits on an auto-reset event after each one, so downloads run one after another.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Net;
using System.IO;
using System.ComponentModel;

namespace Rennetia
{
    public class Updater
    {
        public enum UpdateOperation
        {
            /// <summary>
            /// Keep does nothing to disk. It marks a path so that a later delete request for it is
            /// not carried out.
            /// </summary>
            Keep,
            Download,
            Delete
        }

        public struct UpdateOperationInfo
        {
            public UpdateOperation Operation { get; set; }
            public String LocalPath { get; set; }
            public Uri RemotePath { get; set; }
            public FileManifest Manifest { get; set; }
        }

        /// <summary>
        /// The key is the lower-cased local path, so paths differing only in case share one entry,
        /// and SortedDictionary runs the entries in key order.
        /// </summary>
        SortedDictionary<string, UpdateOperationInfo> Operations { get; set; }

        public delegate void OnUpdateStartDelegate();
        public delegate void OnUpdateStopDelegate();
        public delegate void OnStartOperationDelegate(UpdateOperationInfo Info);
        public delegate void OnOperationProgressDelegate(int Progress);
        public delegate void OnCompleteOperationDelegate();
        public event OnUpdateStartDelegate OnUpdateStart;
        public event OnUpdateStopDelegate OnUpdateStop;
        public event OnStartOperationDelegate OnStartOperation;
        public event OnOperationProgressDelegate OnOperationProgress;
        public event OnCompleteOperationDelegate OnCompleteOperation;

        /// <summary>
        /// Auto-reset: each Set from the completion handler releases exactly one WaitOne, pairing
        /// one completion with one download.
        /// </summary>
        EventWaitHandle m_DownloadCompleteEvent = new EventWaitHandle(false, EventResetMode.AutoReset);
        /// <summary>
        /// Written by the completion handler before it signals, then read by the worker after
        /// WaitOne returns.
        /// </summary>
        Exception m_DownloadError;

        Thread m_OpThread;

        public Updater()
        {
            Operations = new SortedDictionary<string, UpdateOperationInfo>();
        }

        #region Operation Queue

        /// <summary>
        /// Merge rules for an existing entry: a Delete becomes a Download, and a Download or Keep
        /// switches to this request only if its version is higher. Example: component A queues a
        /// delete of bin/x.dll and component B queues its download, so x.dll is downloaded. Always
        /// returns true.
        /// </summary>
        public bool QueueDownloadOperation(string LocalPath, Uri RemotePath, FileManifest Manifest)
        {
            UpdateOperationInfo Info;

            if (Operations.TryGetValue(LocalPath.ToLower(), out Info))
            {
                if (Info.Operation == UpdateOperation.Delete)
                {
                    //If we are going to delete it, just change it to download it.
                    Info.Operation = UpdateOperation.Download;
                    Info.RemotePath = RemotePath;
                    Info.Manifest = Manifest;
                }
                else if (Info.Operation == UpdateOperation.Download)
                {
                    if (Info.Manifest.Version < Manifest.Version)
                    {
                        Info.Operation = UpdateOperation.Download;
                        Info.RemotePath = RemotePath;
                        Info.Manifest = Manifest;
                    }
                }
                else if (Info.Operation == UpdateOperation.Keep)
                {
                    if (Info.Manifest.Version < Manifest.Version)
                    {
                        Info.Operation = UpdateOperation.Download;
                        Info.RemotePath = RemotePath;
                        Info.Manifest = Manifest;
                    }
                }

                // UpdateOperationInfo is a struct, so Info is a copy and must be written back for
                // the changes to take effect.
                Operations[LocalPath.ToLower()] = Info;
            }
            else
            {
                Info = new UpdateOperationInfo();
                Info.Operation = UpdateOperation.Download;
                Info.LocalPath = LocalPath;
                Info.RemotePath = RemotePath;
                Info.Manifest = Manifest;
                 
                Operations.Add(LocalPath.ToLower(), Info);
            }

            return true;
        }

        /// <summary>
        /// An existing Download is left as it is, and an existing Keep stays Keep with the new
        /// manifest. Delete over Delete keeps the higher-versioned manifest.
        /// </summary>
        public void QueueDeleteOperation(string LocalPath, FileManifest Manifest)
        {
            UpdateOperationInfo Info;

            if (Operations.TryGetValue(LocalPath.ToLower(), out Info))
            {
                if (Info.Operation == UpdateOperation.Delete)
                {
                    if (Info.Manifest.Version < Manifest.Version)
                    {
                        //There is a newer file to delete.
                        Info.Manifest = Manifest;
                    }
                }
                else if (Info.Operation == UpdateOperation.Keep)
                {
                    //It wants to keep the file.
                    Info.Operation = UpdateOperation.Keep;
                    Info.Manifest = Manifest;
                }

                Operations[LocalPath.ToLower()] = Info;
            }
            else
            {
                Info = new UpdateOperationInfo();
                Info.Operation = UpdateOperation.Delete;
                Info.LocalPath = LocalPath;
                Info.Manifest = Manifest;
                Operations.Add(LocalPath.ToLower(), Info);
            }
        }

        /// <summary>
        /// Keep beats Delete, a pending Download is left untouched, and Keep over Keep retains the
        /// higher-versioned manifest.
        /// </summary>
        public void QueueKeepOperation(string LocalPath, FileManifest Manifest)
        {
            UpdateOperationInfo Info;

            if (Operations.TryGetValue(LocalPath.ToLower(), out Info))
            {
                if (Info.Operation == UpdateOperation.Delete)
                {
                    Info.Operation = UpdateOperation.Keep;
                    Info.Manifest = Manifest;
                }
                else if (Info.Operation == UpdateOperation.Keep)
                {
                    if (Info.Manifest.Version < Manifest.Version)
                    {
                        Info.Manifest = Manifest;
                    }
                }

                Operations[LocalPath.ToLower()] = Info;
            }
            else
            {
                Info = new UpdateOperationInfo();
                Info.Operation = UpdateOperation.Keep;
                Info.LocalPath = LocalPath;
                Info.Manifest = Manifest;
                Operations.Add(LocalPath.ToLower(), Info);
            }
        }
        #endregion

        #region Run
        public bool RunOperationsAsync()
        {
            // Returns false while a run is in progress. The worker clears m_OpThread under the
            // same lock when it finishes, so a new run can then start.
            lock (this)
            {
                if (m_OpThread == null)
                {
                    m_OpThread = new Thread(RunOperationsInternal);
                    m_OpThread.Start();
                    return true;
                }
            }

            return false;
        }

        void RunOperationsInternal()
        {
            if (OnUpdateStart != null)
            {
                OnUpdateStart(); 
            }

            WebClient DownloadClient = new WebClient();

            DownloadClient.DownloadFileCompleted += Client_DownloadFileCompleted;
            DownloadClient.DownloadProgressChanged += Client_DownloadProgressChanged;

            // Each entry raises OnStartOperation and a progress of 0. Keep and a successful Delete
            // then report 100, while downloads report WebClient's percentages.
            foreach(UpdateOperationInfo Info in Operations.Values)
            {
                if (OnStartOperation != null)
                {
                    OnStartOperation(Info);
                }

                if (OnOperationProgress != null)
                {
                    OnOperationProgress(0);
                }

                switch(Info.Operation)
                {
                    case UpdateOperation.Keep:

                        if (OnOperationProgress != null)
                        {
                            OnOperationProgress(100);
                        }

                        break;

                    case UpdateOperation.Download:

                        // Downloads and deletes run only for paths under the executable folder;
                        // other paths are skipped.
                        if (!RennetiaUtilities.IsPathInRennetiaFolder(Info.LocalPath))
                        {
                            continue;
                        }

                        try
                        {
                            //Make sure the path exists.
                            string Folder = Path.GetDirectoryName(Info.LocalPath);

                            if (!Directory.Exists(Folder))
                            {
                                Directory.CreateDirectory(Folder);
                            }

                            // This call returns immediately. The WaitOne below blocks until
                            // Client_DownloadFileCompleted signals, so only one download is in
                            // flight at a time.
                            DownloadClient.DownloadFileAsync(Info.RemotePath, Info.LocalPath);

                            m_DownloadCompleteEvent.WaitOne();

                            if (m_DownloadError != null)
                            {
                                continue;
                            }
                        }
                        catch (Exception)
                        {
                            continue;
                        }

                        break;

                    case UpdateOperation.Delete:

                        if (!RennetiaUtilities.IsPathInRennetiaFolder(Info.LocalPath))
                        {
                            continue;
                        }

                        try
                        {
                            // A file that is already gone does not make File.Delete throw.
                            File.Delete(Info.LocalPath);
                        }
                        catch (Exception)
                        {
                            continue;
                        }

                        if (OnOperationProgress != null)
                        {
                            OnOperationProgress(100);
                        }

                        break;

                }

                if (OnCompleteOperation != null)
                {
                    OnCompleteOperation();
                }
            }

            if (OnUpdateStop != null)
            {
                OnUpdateStop();
            }

            lock (this)
            {
                m_OpThread = null;
            }
        }

        void Client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            if (OnOperationProgress != null)
            {
                OnOperationProgress(e.ProgressPercentage);
            }
        }

        void Client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // The error is stored before Set so the worker sees this download's outcome; null
            // means success.
            m_DownloadError = e.Error;
            m_DownloadCompleteEvent.Set();
        }
        #endregion
    }
}
