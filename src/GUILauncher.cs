using System;
using System.Windows;
using System.Xml;
using System.IO;
using System.Windows.Controls;

namespace Rennetia
{
	/// <summary>
	/// Helper code for loading and manipulating our launcher's settings and profiles
	/// </summary>
	static class Settings
	{
		public static string SettingsPath
		{
			get { return RennetiaUtilities.GetRennetiaPath( "settings.xml" ); }
		}

		/// <summary>
		/// Loads our settings; should only be called at the application start
		/// </summary>
		static public XmlDocument LoadSettings()
		{
			XmlDocument SettingsDoc		= new XmlDocument();
			// A null resolver stops Load from fetching external DTDs or entities named in the
			// file.
			SettingsDoc.XmlResolver		= null;

			// First, try to load our document if it exists
			if ( File.Exists( SettingsPath ) ) 
			{
				// A malformed file makes Load throw; this is not caught here.
				SettingsDoc.Load( SettingsPath );
			}

			// Grab our Settings element; create one if it doesn't exist
			XmlElement SettingsElement	= (XmlElement)SettingsDoc.SelectSingleNode( "Settings" );
			// Covers both a missing file and a file with a different root, which is dropped, so
			// Settings always exists afterwards.
			if ( SettingsElement == null )
			{
				SettingsElement			= SettingsDoc.CreateElement( "Settings" );
				SettingsDoc.RemoveAll();
				SettingsDoc.AppendChild( SettingsElement );
			}

			// Get a collection of all our current profiles
			XmlNodeList ProfileCollection	= SettingsElement.SelectNodes( "Profile" );
			// Each profile gets its Game, Resolution and WindowSize children so the editor
			// bindings always have nodes to write to.
			foreach ( XmlElement ProfileElement in ProfileCollection )
			{
				// Sanitize our profile
				SanitizeProfileForLoad( ProfileElement );
			}

			return SettingsDoc;
		}

		/// <summary>
		/// Sanitize our profile's elements and attributes to load
		/// </summary>
		/// <param name="Element"></param>
		public static void SanitizeProfileForLoad( XmlElement Element )
		{
			// Ensure our child elements exists; or create it
			XmlElement GameElement			= (XmlElement) Element.SelectSingleNode( "Game" );
			if ( GameElement == null )
			{
				GameElement					= Element.OwnerDocument.CreateElement( "Game" );
				Element.AppendChild( GameElement );
			}
			SanitizeGameSettingsForLoad( GameElement );

			XmlElement ResolutionElement	= (XmlElement) Element.SelectSingleNode( "Resolution" );
			if ( ResolutionElement == null )
			{
				ResolutionElement			= Element.OwnerDocument.CreateElement( "Resolution" );
				Element.AppendChild( ResolutionElement );
			}
			SanitizeResolutionSettingsForLoad( ResolutionElement );

			XmlElement WindowSizeElement	= (XmlElement) Element.SelectSingleNode( "WindowSize" );
			if ( WindowSizeElement == null )
			{
				WindowSizeElement			= Element.OwnerDocument.CreateElement( "WindowSize" );
				Element.AppendChild( WindowSizeElement );
			}

			SanitizeWindowSizeSettingsForLoad( WindowSizeElement );
		}

		/// <summary>
		/// Sanitize our game-related settings for loading
		/// </summary>
		private static void SanitizeGameSettingsForLoad( XmlElement Game )
		{
			if ( !Game.HasAttribute( "Locale" ) )
			{
				// Matches the converter's index-0 fallback.
				Game.SetAttribute( "Locale", "Any" );
			}
		}

		/// <summary>
		/// Sanitize our our resolution settings to load
		/// </summary>
		private static void SanitizeResolutionSettingsForLoad( XmlElement Resolution )
		{
			if ( !Resolution.HasAttribute( "X" ) )
			{
				// Empty values give the text boxes an attribute to bind to; they are stripped
				// again on save.
				Resolution.SetAttribute( "X", String.Empty );
			}

			if ( !Resolution.HasAttribute( "Y" ) )
			{
				Resolution.SetAttribute( "Y", String.Empty );
			}
		}

		/// <summary>
		/// Sanitize our our window size settings to load
		/// </summary>
		private static void SanitizeWindowSizeSettingsForLoad( XmlElement WindowSize )
		{
			if ( !WindowSize.HasAttribute( "X" ) )
			{
				WindowSize.SetAttribute( "X", String.Empty );
			}

			if ( !WindowSize.HasAttribute( "Y" ) )
			{
				WindowSize.SetAttribute( "Y", String.Empty );
			}
		}

		/// <summary>
		/// Saves our document to its target on disk
		/// </summary>
		static public void SaveSettings( XmlDocument Document )
		{
			// Make sure we're sane
			if ( Document != null )
			{
				// Get our profile list, and sanitize every one
				XmlNodeList ProfileList	= Document.SelectNodes( "Settings/Profile" );
				// Sanitizing mutates the live bound document, so after save, empty size attributes
				// are gone until the next load recreates them.
				foreach ( XmlElement ProfileElement in ProfileList )
				{
					SanitizeProfileForSave( ProfileElement );
				}

				// Save the file out
				Document.Save( SettingsPath );
			}
		}

		private class XmlElementSanitizer
		{
			public XmlElementSanitizer( string Query, SanitizeFunction Func )
			{
				XPath		= Query;
				Sanitizer	= Func;
			}
			
			public delegate void SanitizeFunction( XmlElement Parent, XmlElement Element );
			
			public string XPath { get; set; }
			public SanitizeFunction Sanitizer { get; set; }
		}

		private class XmlAttributeSanitizer
		{
			public XmlAttributeSanitizer( string Attribute, SanitizeFunction Func )
			{
				Name		= Attribute;
				Sanitizer	= Func;
			}
			
			public delegate void SanitizeFunction( XmlElement Parent, XmlAttribute Attribute );
			
			public string Name { get; set; }
			public SanitizeFunction Sanitizer { get; set; }
		}

		private static void ApplySanitizers( XmlElement Element, XmlElementSanitizer[] Sanitizers )
		{
			if ( Element != null )
			{
				foreach ( XmlElementSanitizer Sanitizer in Sanitizers )
				{
					// XPath is relative to the profile element, so only direct children with that
					// name are visited.
					XmlNodeList ItemList		= Element.SelectNodes( Sanitizer.XPath );
					foreach ( XmlElement Item in ItemList )
					{
						Sanitizer.Sanitizer( Element, Item );
					}
				}
			}
		}

		private static void ApplySanitizers( XmlElement Element, XmlAttributeSanitizer[] Sanitizers )
		{
			if ( Element != null )
			{
				foreach ( XmlAttributeSanitizer Sanitizer in Sanitizers )
				{
					// Absent attributes are skipped, so sanitizers only ever see an existing node.
					if ( Element.HasAttribute( Sanitizer.Name ) )
					{
						Sanitizer.Sanitizer( Element, Element.GetAttributeNode( Sanitizer.Name ) );
					}
				}
			}
		}

		/// <summary>
		/// Sanitize our profile's elements and attributes to save
		/// </summary>
		private static void SanitizeProfileForSave( XmlElement Element )
		{
			// WindowSize reuses the Resolution sanitizer because both hold only X and Y.
			XmlElementSanitizer[] Sanitizers = {
					new XmlElementSanitizer( "Game", SanitizeGameSettingsForSave ),
					new XmlElementSanitizer( "Resolution", SanitizeResolutionSettingsForSave ),
					new XmlElementSanitizer( "WindowSize", SanitizeResolutionSettingsForSave )
				};

			ApplySanitizers( Element, Sanitizers );
		}

		/// <summary>
		/// Sanitize our game-related settings for saving
		/// </summary>
		private static void SanitizeGameSettingsForSave( XmlElement Parent, XmlElement Game )
		{
			// Nothing to do
		}

		/// <summary>
		/// Sanitize our our resolution settings to save
		/// </summary>
		private static void SanitizeResolutionSettingsForSave( XmlElement Parent, XmlElement Resolution )
		{
			XmlAttributeSanitizer[] Sanitizers = {
					new XmlAttributeSanitizer( "X", RemoveEmptyAttribute),
					new XmlAttributeSanitizer( "Y", RemoveEmptyAttribute)
				};

			ApplySanitizers( Resolution, Sanitizers );
		}

		/// <summary>
		/// Removes our attribute if its empty
		/// </summary>
		private static void RemoveEmptyAttribute( XmlElement Parent, XmlAttribute Attribute )
		{
			if ( Attribute != null )
			{
				// Treats "" and a missing value alike, so an X left blank in the editor is not
				// written to disk.
				if ( string.IsNullOrEmpty( Attribute.Value ) )
				{
					if ( Parent != null )
					{
						// Remove our item
						Parent.RemoveAttributeNode( Attribute );
					}
				}
			}
		}

		/// <summary>
		/// Helper function to add our profile name to our settings document
		/// </summary>
		public static XmlElement AddProfileToSettings( string ProfileName, XmlDocument Doc )
		{
			XmlElement ProfileElement 	= null;

			// Sanity check
			if ( Doc != null )
			{
				// Create our profile element with the profile name attributes
				ProfileElement			= Doc.CreateElement( "Profile" );
				// A null name leaves the profile without a Name attribute, so LaunchButton_Click
				// would pass null for it.
				if ( ProfileName != null )
				{
					ProfileElement.SetAttribute( "Name", ProfileName );
				}

				XmlElement SettingsElement	= (XmlElement)Doc.SelectSingleNode( "Settings" );
				// Without a Settings root the element is created but not added or sanitized, and
				// is still returned.
				if ( SettingsElement != null )
				{
					SettingsElement.AppendChild( ProfileElement );

					// Make sure all our attributes and elements are sane
					SanitizeProfileForLoad( ProfileElement );
				}
			}

			return ProfileElement;
		}
	}
}

namespace GUILauncher
{
	public class App : Application
	{
		// Entry point for our layout
		public void InitializeComponent()
		{
 			StartupUri = new System.Uri( "MainWindow.xaml", System.UriKind.Relative );
		}

		/// <summary>
		/// Main entry point
		/// </summary>
		[STAThread]
		public static void Main()
		{
			App app		= new App();
			app.InitializeComponent();
			// Run blocks until the last window closes; StartupUri opens MainWindow once the loop
			// starts.
			app.Run();
		}
	}
}
