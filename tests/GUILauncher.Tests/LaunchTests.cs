/*
 * Runs the program-folder launcher with a profile name and checks the arguments it receives and
 * the result when no launcher is present.
 */
using System.IO;
using Xunit;

namespace Rennetia.Tests
{
    public class LaunchTests : System.IDisposable
    {
        string m_LauncherPath = RennetiaUtilities.GetRennetiaPath("Launcher.exe");
        string m_ArgsPath = RennetiaUtilities.GetRennetiaPath("Launcher.args");

        /// <summary>
        /// File.Delete does not throw when the file is missing, so this also works after the test
        /// that never copies a launcher.
        /// </summary>
        public void Dispose()
        {
            File.Delete(m_LauncherPath);
            File.Delete(m_ArgsPath);
        }

        [Fact]
        public void LaunchPassesTheProfileToLauncher()
        {
            // Copies the stub into place as Launcher.exe; the stub records its arguments in
            // Launcher.args.
            File.Copy(RennetiaUtilities.GetRennetiaPath("stubs/Launcher.exe"), m_LauncherPath);

            Assert.Equal(0, RennetiaUtilities.LaunchRennetia("My \"best\" profile"));

            // The profile name must reach the launcher as a single argument with its quotes
            // intact.
            Assert.Equal(new[] { "--profile", "My \"best\" profile" }, File.ReadAllLines(m_ArgsPath));
        }

        [Fact]
        public void LaunchWithoutLauncherGivesMinusOne()
        {
            Assert.Equal(-1, RennetiaUtilities.LaunchRennetia("Main"));
        }
    }
}
