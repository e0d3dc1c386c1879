/*
 * Static helpers that locate the running executable's folder, build depot URIs, start the launcher
 * and test whether a path lies under the executable's folder.
 */
using System;
using System.IO;
using System.Windows;
using System.Diagnostics;
using System.Reflection;

namespace Rennetia
{
    static class RennetiaUtilities
    {
        #region Webpaths

        public static Uri RennetiaSiteUrl
        {
            get { return new Uri("http://depot.example"); }
        }
        public static Uri PluginDepotUrl
        {
            get { return new Uri(RennetiaSiteUrl, "/plugindepot/"); }
        }

        #endregion

        #region Folder methods

        public static string GetExecutablePath()
        {
            return Assembly.GetExecutingAssembly().Location;
        }

        public static string GetRennetiaFolder()
        {
            return Path.GetDirectoryName(GetExecutablePath());
        }

        public static string GetRennetiaPath(string FilePath)
        {
            return Path.Combine(GetRennetiaFolder(), FilePath);
        }
        #endregion

        #region Launcher process

        public static int LaunchRennetia()
        {
            return LaunchRennetia(null);
        }

        /// <summary>
        /// Blocks until the launcher exits and returns its exit code, or -1 if Launcher.exe is
        /// missing beside the executable. A profile My "X" becomes --profile "My \"X\"".
        /// </summary>
        public static int LaunchRennetia(string Profile)
        {
            string LauncherPath = GetRennetiaPath("Launcher.exe");

            if (!File.Exists(LauncherPath))
            {
                return -1;
            }

            ProcessStartInfo Info = new ProcessStartInfo(LauncherPath);

            if (Profile != null) { Info.Arguments += String.Format("--profile \"{0}\"", Profile.Replace("\"", "\\\"")); }

            Process LauncherProcess = Process.Start(Info);

            LauncherProcess.WaitForExit();

            return LauncherProcess.ExitCode; 
        }

        #endregion

        #region In Folder

        /// <summary>
        /// Relative paths return false. The check walks up from the path's directory, comparing
        /// case-insensitively with the executable folder. With folder C:\App and path
        /// C:\App\bin\a.dll, C:\App\bin fails and its parent C:\App matches. A drive root is never
        /// compared, because the loop stops when Parent is null.
        /// </summary>
        public static bool IsPathInRennetiaFolder(string SubPath)
        {
            if (!Path.IsPathRooted(SubPath))
            {
                return false;
            }

            string SubFolder = Path.GetDirectoryName(SubPath);

            DirectoryInfo RootInfo = new DirectoryInfo(GetRennetiaFolder());

            DirectoryInfo TestInfo = new DirectoryInfo(SubFolder);

            while (TestInfo.Parent != null)
            {
                if (TestInfo.FullName.ToLower() == RootInfo.FullName.ToLower())
                {
                    return true;
                }

                TestInfo = TestInfo.Parent;
            }

            return false;
        }

        #endregion
    }
}
