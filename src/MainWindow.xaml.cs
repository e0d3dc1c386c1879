/*
 * Runs the launcher's main window. It loads the settings XML once and exposes that same document
 * through an XmlDataProvider to the settings grid and the profile combo box, so edits from
 * bindings, profile buttons and saving all act on one shared document. A component manager, built
 * from the Rennetia folder and the plugin depot URL, backs the plugins grid and handles install
 * and update requests.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using System.Diagnostics;
using System.Windows.Documents;
using System.Windows.Data;

namespace Rennetia
{
	public partial class MainWindow : Window
	{
		XmlDocument m_SettingsDocument;
		XmlDataProvider m_SettingsDataProvider;
		ComponentManager m_ComponentManager;

		public MainWindow()
		{
			InitializeComponent();

			// LoadSettings always returns a document with a Settings root, and each profile gets
			// Game, Resolution and WindowSize children, so the bindings always find these
			// elements.
			m_SettingsDocument	= Settings.LoadSettings();

			m_SettingsDataProvider	= new XmlDataProvider();
			// Synchronous, so the document is already in place when the bindings set up below
			// first read it.
			m_SettingsDataProvider.IsAsynchronous	= false;
			m_SettingsDataProvider.Document			= m_SettingsDocument;

			SettingsGrid.DataContext		= m_SettingsDataProvider;
			StartProfileComboBox.DataContext= m_SettingsDataProvider;

			m_ComponentManager				= ComponentManager.Create( 
															new Uri( RennetiaUtilities.GetRennetiaFolder() ),
															RennetiaUtilities.PluginDepotUrl	);

			PluginsGrid.DataContext			= m_ComponentManager;
		}

        private void HandleRequestNavigate( object sender, RoutedEventArgs e )
        {
            Hyperlink Hyper = sender as Hyperlink;
            if ( Hyper != null )
            {
                string Url = Hyper.NavigateUri.ToString();
                Process.Start( new ProcessStartInfo( Url ) );
                e.Handled = true;
            }
        }
        
		private void SaveButton_Click( object sender, RoutedEventArgs e )
		{
			// Saving also removes empty X and Y attributes from each profile's Resolution and
			// WindowSize in the live document, not just in the file.
			Settings.SaveSettings( m_SettingsDataProvider.Document );
		}

		private void LaunchButton_Click( object sender, RoutedEventArgs e )
		{
			// Grab our settings; if they don't exist, use our default
			string ProfileName		= null;
			// With no selection or no Name attribute, a null name is passed to LaunchRennetia.
			if ( StartProfileComboBox.SelectedItem != null )
			{
				XmlElement ProfileElement	= (XmlElement)StartProfileComboBox.SelectedItem;
				if ( ProfileElement.HasAttribute( "Name" ) )
				{
					ProfileName				= ProfileElement.GetAttribute( "Name" );
				}
			}

			RennetiaUtilities.LaunchRennetia( ProfileName );
		}

		private void NewProfileButton_Click( object sender, RoutedEventArgs e )
		{
			AddProfileDialog AddDia		= new AddProfileDialog();
			AddDia.Owner				= this;

			bool? Result				= AddDia.ShowDialog();
			if ( Result.HasValue && Result.Value )
			{
				string ProfileName		= AddDia.ProfileNameText.Text;
				// Adds the new profile to the document the provider exposes, so the combo boxes
				// list it before it is selected here.
				XmlElement NewElement	= Settings.AddProfileToSettings( ProfileName, m_SettingsDocument );

				ProfileComboBox.SelectedItem= NewElement;
			}
		}

		private void DeleteProfileButton_Click( object sender, RoutedEventArgs e )
		{
			if ( ProfileComboBox.SelectedItem != null )
			{
				XmlElement Profile			= (XmlElement)ProfileComboBox.SelectedItem;

				// Remove this profile from our active document
				if ( Profile.ParentNode != null )
				{
					Profile.ParentNode.RemoveChild( Profile );
				}
				// Removing the selected profile can clear the selection, and index 0 then moves it
				// to the first remaining profile.
				if ( ProfileComboBox.SelectedIndex == -1 )
				{
					ProfileComboBox.SelectedIndex	= 0;
				}
			}
		}
		
		private void InstallButton_Click( object sender, RoutedEventArgs e )
		{
			Control Button	= (Control)sender;
			// The button's DataContext is the item its row is bound to; any item that is not a
			// Component is ignored.
			Component Comp	= Button.DataContext as Component;
			if ( Comp != null )
			{
				m_ComponentManager.Install( Comp );
			}
		}
		
		private void UpdateButton_Click( object sender, RoutedEventArgs e )
		{
			m_ComponentManager.Update();
		}

	}
}
