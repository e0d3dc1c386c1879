using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace Rennetia
{
	/// <summary>
	/// Interaction logic for UpdateDialog.xaml
	/// </summary>
	public partial class UpdateDialog : Window
	{
		Updater m_Updater;
		
		/// <summary>
		/// Constructs an update dialog and assigns it to a requested updater
		/// </summary>
		/// <param name="Up">Updater to assign</param>
		public UpdateDialog( Updater Up )
		{
			// Owner must be set before ShowDialog so WindowStartupLocation="CenterOwner" centres
			// the dialog over the main window.
			this.Owner			= Application.Current.MainWindow;

			m_Updater			= Up;
			// Handlers are attached before the updater runs, which only happens once Loaded fires,
			// so no early event is missed.
			m_Updater.OnUpdateStart			+= Updater_OnUpdateStart;
			m_Updater.OnUpdateStop			+= Updater_OnUpdateStop;
			m_Updater.OnStartOperation		+= Updater_OnStartOperation;
			m_Updater.OnOperationProgress	+= Updater_OnOperationProgress;
			m_Updater.OnCompleteOperation	+= Updater_OnCompleteOperation;

			InitializeComponent();

			Loaded += UpdateDialog_Loaded;
		}

		/// <summary>
		/// Sets the Text of our UI element through our Dispatcher
		/// </summary>
		private void SetUpdateText( string Text )
		{
			// Updater events may arrive off the UI thread; BeginInvoke marshals the assignment to
			// the dispatcher without blocking the caller.
			Dispatcher.BeginInvoke( System.Windows.Threading.DispatcherPriority.Normal, new Action(
						delegate() {
							UpdateText.Text			= Text;
						} ) );
		}

		/// <summary>
		/// Called when our updater announces that an update has started
		/// </summary>
		private void Updater_OnUpdateStart()
		{
			SetUpdateText( "Starting update" );
		}

		/// <summary>
		/// Called when our updater announces that an update has completed
		/// </summary>
		private void Updater_OnUpdateStop()
		{
			SetUpdateText( "Update complete" );

			// Queued after the "Update complete" text at the same priority, so the text is set
			// before the window closes and ShowDialog returns.
			Dispatcher.BeginInvoke( System.Windows.Threading.DispatcherPriority.Normal, new Action(
						delegate() {
							Close();
						} ) );
		}

		/// <summary>
		/// Notified when our updater starts an operation (such as deleting or downloading a file)
		/// </summary>
		private void Updater_OnStartOperation( Updater.UpdateOperationInfo Info )
		{
			switch ( Info.Operation )
			{
				case Updater.UpdateOperation.Keep:
					SetUpdateText( String.Format( "File is up to date: {0}", Info.Manifest.Path ) );
					break;
				
				case Updater.UpdateOperation.Delete:
					SetUpdateText( String.Format( "Deleting file: {0}", Info.Manifest.Path ) );
					break;

				case Updater.UpdateOperation.Download:
					SetUpdateText( String.Format( "Downloading file: {0}", Info.Manifest.Path ) );
					break;
			}
		}

		/// <summary>
		/// Notified when our updater makes progress on its current operation
		/// </summary>
		private void Updater_OnOperationProgress( int Progress )
		{
			// The progress bar runs from 0 to 100, so Progress is expected in that range; values
			// outside are clamped by the control.
			Dispatcher.BeginInvoke( System.Windows.Threading.DispatcherPriority.Normal, new Action(
						delegate() {
							OperationProgressBar.Value	= Progress;
						} ) );
		}

		/// <summary>
		/// Notified when our updater completes the current operation
		/// </summary>
		private void Updater_OnCompleteOperation()
		{			
		}

		/// <summary>
		/// Runs the current update
		/// </summary>
		/// <returns>True if an update ran</returns>
		public bool RunUpdate()
		{
			// Blocks until Updater_OnUpdateStop closes the window; the result is always true
			// whatever the update did.
			ShowDialog();
			return true;
		}

		/// <summary>
		/// Starts our update operation once our dialog has loaded
		/// </summary>
		private void UpdateDialog_Loaded( object sender, RoutedEventArgs e )
		{
			// Started from Loaded rather than the constructor so the controls exist before the
			// first progress text is set.
			m_Updater.RunOperationsAsync();
		}

	} // End UpdateDialog class
		
} // End Rennetia namespace
