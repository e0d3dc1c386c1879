using System.Windows;

namespace Rennetia
{
	/// <summary>
	/// Interaction logic for AddProfileDialog.xaml
	/// </summary>
	public partial class AddProfileDialog : Window
	{
		public AddProfileDialog()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Accepts the profile name; the caller reads it from ProfileNameText
		/// </summary>
		private void OkButton_Click( object sender, RoutedEventArgs e )
		{
			DialogResult		= true;
		}

	} // End AddProfileDialog class

} // End Rennetia namespace
