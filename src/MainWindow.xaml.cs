namespace IQTool
{
	using System;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Media.Imaging;
	using IQComm;

	/// <summary>
	/// Main window: a menu, the master and device tabs and a status line. Only the selected tab's
	/// model is connected at a time.
	/// </summary>
	public partial class MainWindow : Window
	{
		private IQSettings settings;

		public MainWindow ()
		{
			InitializeComponent ();
			Icon = BitmapFrame.Create (new Uri ("pack://application:,,,/icon.ico", UriKind.RelativeOrAbsolute));

			try {
				settings = IQSettings.LoadFromXmlFile ();
			} catch {
				settings = new IQSettings ();
			}
			MasterControl.SetOwner (this);
			DeviceControl.SetOwner (this);
		}

		/// <summary>
		/// Both models are disconnected before a new link is made, so a comport held by one of
		/// them does not hide the box from the search.
		/// </summary>
		private void disconnectAll ()
		{
			MasterControl.GetModel ().Disconnect ();
			DeviceControl.GetModel ().Disconnect ();
			showStatus ("no connection");
		}

		/// <summary>
		/// Queued, because the device model raises Disconnected from its polling thread; every
		/// status goes through the queue, so a Disconnected raised by disconnectAll cannot
		/// overwrite the status of the following Connect.
		/// </summary>
		private void showStatus (string text)
		{
			Dispatcher.BeginInvoke (new Action (() => StatusTextBlock.Text = text));
		}

		private void model_Disconnected ()
		{
			showStatus ("no connection");
		}

		private IQCommunication getCommunication ()
		{
			IQCommunication comm = settings.GetCommunication ();
			if (comm == null)
				MessageBox.Show (this, "iqInterface is not found", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
			return comm;
		}

		private void SettingsMenuItem_Click (object sender, RoutedEventArgs e)
		{
			SettingsWindow settingsWindow = new SettingsWindow (settings) { Owner = this };
			settingsWindow.ShowDialog ();
			settings = settingsWindow.IQSettings;
		}

		private void ConnectMenuItem_Click (object sender, RoutedEventArgs e)
		{
			disconnectAll ();
			IQCommunication comm = getCommunication ();
			if (comm == null)
				return;
			// The tab's model is taken at click time: the device tab swaps its model when a
			// configuration is loaded.
			IQTabModelIface model = ((IQTabIface)((TabItem)TabControl.SelectedItem).Content).GetModel ();
			model.Disconnected -= model_Disconnected;
			model.Disconnected += model_Disconnected;
			if (model.Connect (comm))
				showStatus (comm.ConnectionName + ", " + model.GetStackVersion ());
		}

		private void DisconnectMenuItem_Click (object sender, RoutedEventArgs e)
		{
			disconnectAll ();
		}

		private void FirmwareUpdateMenuItem_Click (object sender, RoutedEventArgs e)
		{
			disconnectAll ();
			IQCommunication comm = getCommunication ();
			if (comm != null)
				new FirmwareUpdateWindow (comm) { Owner = this }.ShowDialog ();
		}

		private void MacrosMenuItem_Click (object sender, RoutedEventArgs e)
		{
			new IQMacroWindow ((IQActionPerformer)DeviceControl.GetModel ()) { Owner = this }.Show ();
		}
	}
}
