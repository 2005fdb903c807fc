/*
 * Records, stores and replays macros grouped by folder, keeping every group's macros in memory
 * after loading all XML files under the macros folder at startup. The group combo box drives what
 * is shown: changing it points MacroGroup at that group's dictionary and rebuilds one row per
 * macro, with a checkbox and a run button. Recording is toggled by a single button whose caption
 * doubles as its state, and a stopped macro is saved to the folder of the group selected at that
 * moment. Running the checked macros chains them through each macro's Performed event, so each one
 * starts only after the previous one reports completion.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.ComponentModel;
using System.IO;


namespace IQTool
{
	/// <summary>
	/// Interaction logic for IQMacroWindow.xaml
	/// </summary>
	public partial class IQMacroWindow : Window, INotifyPropertyChanged
	{
		/// <summary>
		/// The default group folder is created at startup and refused by the delete handler, so it
		/// is always available as a fallback selection.
		/// </summary>
		private const string defGroupName = "default";
        /// <summary>
        /// Ends with a separator, so group and file names are appended directly.
        /// </summary>
        private static readonly string macrosPath = IQSettings.userPath + "\\macros\\";

		
		/// <summary>
		/// Maps group folder names to that group's macros keyed by macro name; MacroGroup is the
		/// same dictionary object as the selected group's entry here, so adding to or removing from
		/// it updates this map too.
		/// </summary>
		private Dictionary<string, Dictionary<string, IQMacro>> MacroGroups = new Dictionary<string, Dictionary<string,IQMacro>>();
		private Dictionary<string, IQMacro> MacroGroup = new Dictionary<string, IQMacro>();
		/// <summary>
		/// Holds checkboxes only for rows of the currently shown group and is cleared on every
		/// group switch.
		/// </summary>
		private Dictionary<string, CheckBox> MacroSelect = new Dictionary<string, CheckBox>();
		private IQActionPerformer MacroPerformer;

		/// <summary>
		/// Height to restore on a group switch, before rows are added back at 30 each.
		/// </summary>
		private double initHeight;

		public IQMacroWindow(IQActionPerformer macroPerformer)
		{
			MacroPerformer = macroPerformer;
			InitializeComponent();
			initHeight = Height;
			
			BitmapFrame bf = BitmapFrame.Create(new Uri("pack://application:,,,/icon.ico", UriKind.RelativeOrAbsolute));
			Icon = bf;
			DataContext = this;

			// If the default folder cannot be created, the constructor returns before loading
			// groups or selecting one, leaving the window empty.
			try
			{
				if (!Directory.Exists(macrosPath + defGroupName))
				{
					Directory.CreateDirectory(macrosPath + defGroupName);
				}
			}
			catch (Exception)
			{
				MessageBox.Show("Can not create macros folder in tool folder. Try to run the tool as administrator or copy/install it to other folder", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}

			foreach (string groupdir in Directory.GetDirectories(macrosPath))
			{
				Dictionary<string, IQMacro> macrosDict = new Dictionary<string,IQMacro>();
				MacroGroups.Add(new DirectoryInfo(groupdir).Name, macrosDict);

				// Any file whose path contains ".xml" is tried, and files for which loadFromXML
				// returns null are skipped.
				foreach (string macroxml in new List<string>(Directory.GetFiles(groupdir)).FindAll((f) => f.Contains(".xml")))
				{
					IQMacro macro = IQMacro.loadFromXML(macroxml);
					if (macro != null)
					{
						macrosDict.Add(macro.Name, macro);
					}
				}
			}
			// Setting the selection raises SelectionChanged, which fills the row list for the
			// default group.
			GroupComboBox.SelectedItem = defGroupName;
		}
		private void StartStopMacroButton_Click(object sender, RoutedEventArgs e)
		{
			if ((string)StartStopButton.Content == "Start")
			{
				// Names are checked only against the currently selected group.
				if (MacroGroup.ContainsKey(MacroNameTextBox.Text))
				{
					MessageBox.Show("Macro with such name already exists", "Can not start new macro", MessageBoxButton.OK, MessageBoxImage.Error);
					return;
				}
				StartStopButton.Content = "Stop";
				MacroPerformer.StartWriteMacro(MacroNameTextBox.Text);
				// Disabling group add and delete while recording keeps the group folders in place
				// until Stop saves the macro.
				MacroNameTextBox.IsEnabled = false;
				DelayButton.IsEnabled = true;
				DelayTextBox.IsEnabled = true;
				AddGroupButton.IsEnabled = false;
				DeleteGroupButton.IsEnabled = false;
			}
			else
			{
				// The group switched to while recording may already hold a macro of this name; the
				// recording goes on until another group is selected.
				if (MacroGroup.ContainsKey(MacroNameTextBox.Text))
				{
					MessageBox.Show("Macro with such name already exists in this group", "Can not save macro", MessageBoxButton.OK, MessageBoxImage.Error);
					return;
				}
				StartStopButton.Content = "Start";
				DelayButton.IsEnabled = false;
				DelayTextBox.IsEnabled = false;
				AddGroupButton.IsEnabled = true;
				DeleteGroupButton.IsEnabled = true;


				// The save path uses the group selected when Stop is clicked; if saving fails, the
				// macro is neither listed nor kept in memory, and the name box is enabled again.
				IQMacro macro = MacroPerformer.StopWriteMacro();
				
				if (!macro.saveToXML(macrosPath + GroupComboBox.SelectedItem + "\\" + macro.Name + ".xml"))
				{
					MacroNameTextBox.IsEnabled = true;
					MessageBox.Show("Can not save macro file. Try to run the tool as administrator or copy/install it to other folder", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
					return;
				}
				addMacro(macro);
				MacroGroup.Add(macro.Name, macro);
			}
		}

		/// <summary>
		/// Builds one row, registers its checkbox under the macro name and grows the window, so
		/// callers must avoid passing a name already in MacroSelect.
		/// </summary>
		private void addMacro(IQMacro macro)
		{
			MacroNameTextBox.IsEnabled = true;
			StackPanel stackPanel = new StackPanel();
			stackPanel.Orientation = Orientation.Horizontal;

			CheckBox selectCheckBox = new CheckBox();
			selectCheckBox.IsChecked = false;
			selectCheckBox.Margin = new Thickness(5, 7, 5, 5);
			selectCheckBox.VerticalAlignment = VerticalAlignment.Center;
			stackPanel.Children.Add(selectCheckBox);
			MacroSelect.Add(macro.Name, selectCheckBox);

			Button button = new Button();
			button.Content = macro.Name;
			button.Margin = new Thickness(5, 5, 5, 5);
			button.Width = 135;

			// The handler captures this macro, so each row's button runs its own macro directly,
			// outside the Run chain.
			button.Click += delegate(object sender1, RoutedEventArgs e1)
			{
				macro.perform(MacroPerformer);
			};


			stackPanel.Children.Add(button);
			MacroListPanel.Children.Add(stackPanel);

			// From the initial 200, growth stops once Height reaches 800, i.e. after 20 rows.
			if (Height < 800)
			{
				Height += 30;
			}
		}

		private void AddDelayButton_Click(object sender, RoutedEventArgs e)
		{
			// The text is interpreted as a uint16 value; empty text or a parse error is rejected
			// before any delay is recorded.
			IOLData data = new IOLData();
			data.Type = IOLDataType.uint16;
			data.StringData = DelayTextBox.Text;
			if (DelayTextBox.Text == "" || data.IsError)
			{
				MessageBox.Show("Wrong delay", "Can not add delay", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}
			MacroPerformer.AddDelayMS(data.UInt16Data);
		}
		/// <summary>
		/// Returns the shown group's macros whose row checkbox is checked, treating an
		/// indeterminate (null) state as unchecked, in the dictionary's enumeration order.
		/// </summary>
		private List<IQMacro> selectedMacros
		{
			get
			{
				return MacroGroup.Values.ToList().FindAll(
					(macro) => MacroSelect.ContainsKey(macro.Name) && MacroSelect[macro.Name].IsChecked != null && MacroSelect[macro.Name].IsChecked.Value
				);
			}
		}
		private void DeleteButton_Click(object sender, RoutedEventArgs e)
		{
			List<IQMacro> macrosToDelete = selectedMacros;
			if (macrosToDelete.Count == 0)
			{
				MessageBox.Show("No selected macros", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
				return;
			}
			// The default button is No, and both No and Cancel abort the deletion.
			if (MessageBox.Show("Are you sure that you want to delete the seletcted macro(s)?", "Delete Macro(s) Confirmation",
				MessageBoxButton.YesNoCancel,
				MessageBoxImage.Question,
				MessageBoxResult.No) != MessageBoxResult.Yes)
			{
				return;
			}
			foreach (IQMacro macro in macrosToDelete)
			{
				// The row is found through its checkbox's parent StackPanel, which addMacro
				// created.
				MacroListPanel.Children.Remove((FrameworkElement)MacroSelect[macro.Name].Parent);
				MacroSelect.Remove(macro.Name);
				MacroGroup.Remove(macro.Name);
				string fpath = macrosPath + GroupComboBox.SelectedItem + "\\" + macro.Name + ".xml";
				try
				{
					if (File.Exists(fpath))
					{
						File.Delete(fpath);
					}
				}
				catch (Exception)
				{
					MessageBox.Show("Can not delete xml macro file " + fpath,
						"Error",
						MessageBoxButton.OK,
						MessageBoxImage.Error);
				}
				// The window shrinks by one row height only while fewer rows are left than grew it in
				// addMacro.
				if (initHeight + 30 * MacroListPanel.Children.Count < Height)
				{
					Height -= 30;
				}
			}
			if (MacroGroup.Values.Count == 0)
			{
				SelectAllCheckBox.IsChecked = false;
			}
		}
		private void RunButton_Click(object sender, RoutedEventArgs e)
		{
			selectedMacrosEnumerator = selectedMacros.GetEnumerator();
			runNextMacro();
		}

		/// <summary>
		/// Kept as a field so the Performed callback advances the same enumerator across
		/// runNextMacro calls; once MoveNext passes the end, Current is null and the chain stops.
		/// </summary>
		private List<IQMacro>.Enumerator selectedMacrosEnumerator;
		private void runNextMacro()
		{
			Action onPerformed = null;
			selectedMacrosEnumerator.MoveNext();
			if (selectedMacrosEnumerator.Current != null)
			{
				IQMacro currentMacro = selectedMacrosEnumerator.Current;
				if (onPerformed == null)
				{
					// When the current macro raises Performed, its handlers are cleared through
					// ClearPerformed before the next macro is started.
					onPerformed = () =>
					{
						selectedMacrosEnumerator.Current.ClearPerformed();
						runNextMacro();
					};
				}
				currentMacro.Performed += onPerformed;
				selectedMacrosEnumerator.Current.perform(MacroPerformer);
			}
		}

		/// <summary>
		/// Unchecking and checking both go through checkAll, so every row follows the header
		/// checkbox.
		/// </summary>
		private void SelectAllCheckBox_Unchecked(object sender, RoutedEventArgs e)
		{
			checkAll();
		}
		private void SelectAllCheckBox_Checked(object sender, RoutedEventArgs e)
		{
			checkAll();
		}
		private void checkAll()
		{
			if (SelectAllCheckBox.IsChecked != null)
				foreach (CheckBox checkBox in MacroSelect.Values)
				{
					checkBox.IsChecked = SelectAllCheckBox.IsChecked.Value;
				}
		}

		public ObservableCollection<string> MacroGroupsList
		{
			get 
			{
				// Builds a fresh snapshot on every read, which is why group changes reassign
				// ItemsSource and raise PropertyChanged.
				return new ObservableCollection<string>(MacroGroups.Keys);
			}
		}
		private void AddGroupButton_Click(object sender, RoutedEventArgs e)
		{
			// An empty or dotted name, or one with a path character, would point the group at the
			// macros folder itself or outside it, which deleting the group would then wipe.
			if (GroupNameTextBox.Text.Trim('.', ' ') == "" || GroupNameTextBox.Text.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
			{
				MessageBox.Show("Wrong macro group name " + GroupNameTextBox.Text,
					"Can not add macro group",
					MessageBoxButton.OK,
					MessageBoxImage.Error);
				return;
			}
			if (MacroGroups.ContainsKey(GroupNameTextBox.Text))
			{
				MessageBox.Show("Macro group " + GroupNameTextBox.Text + " already exists", 
					"Can not add macro group", 
					MessageBoxButton.OK, 
					MessageBoxImage.Error);
				return;
			}
			string groupDir = macrosPath + GroupNameTextBox.Text;
			try
			{
				if (!Directory.Exists(groupDir))
				{
					Directory.CreateDirectory(groupDir);
				}
			}
			catch (Exception)
			{
				MessageBox.Show("Can not create macro group directory " + groupDir,
					"Error",
					MessageBoxButton.OK,
					MessageBoxImage.Error);
				return;
			}
			Dictionary<string, IQMacro> macrosDict = new Dictionary<string, IQMacro>();
			MacroGroups.Add(GroupNameTextBox.Text, macrosDict);
			GroupComboBox.ItemsSource = MacroGroupsList;
			// Selecting the new group triggers SelectionChanged, which shows its empty list.
			GroupComboBox.SelectedItem = GroupNameTextBox.Text;
			OnPropertyChanged("MacroGroupsList");
		}

		private void DeleteGroupButton_Click(object sender, RoutedEventArgs e)
		{
			if ((string)GroupComboBox.SelectedItem == defGroupName)
			{
				MessageBox.Show("Can not delete default macro group",
					"Error",
					MessageBoxButton.OK,
					MessageBoxImage.Error);
				return;
			}
			if (MessageBox.Show("Are you sure that you want to delete the seletcted macro group?", "Delete Macro Group Confirmation",
				MessageBoxButton.YesNoCancel,
				MessageBoxImage.Question,
				MessageBoxResult.No) != MessageBoxResult.Yes)
			{
				return;
			}
			string groupDir = macrosPath + (string)GroupComboBox.SelectedItem;
			try
			{
				DirectoryInfo localDirectoryInfo = new DirectoryInfo(groupDir);
				// Deletes the folder recursively, including every macro file in it.
				localDirectoryInfo.Delete(true);
			}
			catch (Exception)
			{
				MessageBox.Show("Can not delete macro group directory " + groupDir,
					"Error",
					MessageBoxButton.OK,
					MessageBoxImage.Error);
			}
			// The group is removed from memory even when deleting its folder failed, and the
			// default group is selected again.
			MacroGroups.Remove((string)GroupComboBox.SelectedItem);
			GroupComboBox.ItemsSource = MacroGroupsList;
			GroupComboBox.SelectedItem = defGroupName;
			OnPropertyChanged("MacroGroupsList");
		}

		private void GroupComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Replacing ItemsSource can raise this event while the selection is null, so
			// non-string selections are ignored.
			if (!(GroupComboBox.SelectedItem is string))
			{
				return;
			}
			Height = initHeight;
			MacroListPanel.Children.Clear();
			MacroSelect.Clear();
			MacroGroup = MacroGroups[(string)GroupComboBox.SelectedItem];
			SelectAllCheckBox.IsChecked = false;
			foreach (IQMacro macro in MacroGroup.Values)
			{
				addMacro(macro);
			}
		}

		#region INotifyPropertyChanged Members

		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged(string name)
		{
			// Copying the handler to a local first means the null check and the call use the same
			// delegate.
			PropertyChangedEventHandler handler = PropertyChanged;
			if (handler != null)
			{
				handler(this, new PropertyChangedEventArgs(name));
			}
		}

		#endregion

	}
}
