/*
 * Checks how the settings XML is loaded, given default profile content, and saved. Loading
 * replaces a root that is not Settings and adds the Game, Resolution and WindowSize children a
 * profile lacks, with "Any" as the locale and blank sizes. Saving drops attributes left blank and
 * keeps the ones that were filled in.
 */
using System.IO;
using System.Xml;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Rennetia.Tests
{
    public class SettingsTests : System.IDisposable
    {
        public void Dispose()
        {
            // The settings file is deleted after each test, so the next test does not start from a
            // file left by another test.
            File.Delete(Settings.SettingsPath);
        }

        [Fact]
        public void LoadGivesAProfileTheChildrenItLacksAndReplacesAForeignRoot()
        {
            File.WriteAllText(Settings.SettingsPath, "<Profiles/>");
            // A document whose root is not Settings is expected to come back with a Settings root
            // in its place.
            Assert.NotNull(Settings.LoadSettings().SelectSingleNode("Settings"));

            File.WriteAllText(Settings.SettingsPath, "<Settings><Profile Name=\"Old\"/></Settings>");

            XmlElement Profile = (XmlElement)Settings.LoadSettings().SelectSingleNode("Settings/Profile");

            // Locale defaults to "Any", while the resolution and window size attributes are added
            // with empty values.
            Assert.Equal("Any", Profile.SelectSingleNode("Game/@Locale").Value);
            Assert.Equal("", Profile.SelectSingleNode("Resolution/@X").Value);
            Assert.Equal("", Profile.SelectSingleNode("Resolution/@Y").Value);
            Assert.Equal("", Profile.SelectSingleNode("WindowSize/@X").Value);
            Assert.Equal("", Profile.SelectSingleNode("WindowSize/@Y").Value);
        }

        [Fact]
        public void AddedProfileIsSavedWithoutItsBlankValues()
        {
            XmlDocument Document = Settings.LoadSettings();
            XmlElement Profile = Settings.AddProfileToSettings("Main", Document);

            Assert.Same(Profile, Document.SelectSingleNode("Settings/Profile[@Name='Main']"));
            ((XmlElement)Profile.SelectSingleNode("Resolution")).SetAttribute("Y", "768");
            ((XmlElement)Profile.SelectSingleNode("WindowSize")).SetAttribute("X", "800");
            ((XmlElement)Profile.SelectSingleNode("Game")).SetAttribute("Locale", "EU");
            // Resolution X stays blank, Y is filled, and WindowSize X and Game Locale are set, so
            // the reload below can show which attributes the save keeps.
            Settings.SaveSettings(Document);

            XmlDocument Saved = new XmlDocument();
            Saved.Load(Settings.SettingsPath);
            XmlElement Resolution = (XmlElement)Saved.SelectSingleNode("Settings/Profile[@Name='Main']/Resolution");
            // A blank attribute is left out of the saved file and is not written as an empty
            // value.
            Assert.False(Resolution.HasAttribute("X"));
            Assert.Equal("768", Resolution.GetAttribute("Y"));
            Assert.Equal("800", Saved.SelectSingleNode("Settings/Profile/WindowSize/@X").Value);
            Assert.Equal("EU", Saved.SelectSingleNode("Settings/Profile/Game/@Locale").Value);
        }
    }
}
