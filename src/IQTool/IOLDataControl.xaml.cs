/*
 * A WPF control that edits one IOLData value as text in a chosen display type and offers a popup
 * of matching entries from its DataList. Each key press other than Return writes the text and
 * selected type into the data, marks bad input red, and filters the popup list; Return raises
 * DataEntered and closes the popup. The data's Changed event queues a refresh that copies its
 * enabled, read-only and text state back into the box. The Data setter moves that subscription to
 * the new object, so the control tracks only the current data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using IQDevice;

namespace IQTool
{
  public partial class IOLDataControl: UserControl
  {
    private IOLData iolData = new IOLData();
    /// <summary>
    /// Kept in a field so the same delegate instance can be unsubscribed when Data is replaced.
    /// </summary>
    private Action DataChangedHandler;

    public event Action DataEntered;

    private Brush DefaultBrush;

    public IOLDataControl()
    {
      InitializeComponent();
      DefaultBrush = DataTextBox.Foreground;
      TypeComboBox.ItemsSource = Enum.GetValues(typeof(IOLDataType));
      TypeComboBox.SelectedItem = IOLDataType.hexar;

      DataChangedHandler = () =>
      {
        UpdateText();
      };
      iolData.Changed += DataChangedHandler;
      UpdateText();
    }

    public IOLData Data
    {
      get { return iolData; }
      set
      {
        iolData.Changed -= DataChangedHandler;
        iolData = value;
        iolData.Changed += DataChangedHandler;
        UpdateText();
      }
    }

    public IOLDataType[] Types
    {
      get { return (IOLDataType[])TypeComboBox.ItemsSource; }
      set
      {
        // With fewer than two types there is nothing to choose, so the combo box is hidden; the
        // first type is selected before the item source is swapped.
        if (value.Length < 2)
        {
          TypeComboBox.Visibility = Visibility.Collapsed;
        }
        if (value.Length != 0)
        {
          TypeComboBox.SelectedItem = value[0];
        }
        TypeComboBox.ItemsSource = value;
      }
    }

    private void DataTextBox_GotFocus(object sender, RoutedEventArgs e)
    {
      DataTextBox.SelectAll();
      UpdateDataList();
    }

    private void DataTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
      DataListPopup.IsOpen = false;
    }

    private void DataTextBox_KeyUp(object sender, KeyEventArgs e)
    {
      DataListPopup.IsOpen = true;
      if (e.Key == Key.Return)
      {   // Return
        if (DataEntered != null)
        {
          DataEntered();
        }
        DataListPopup.IsOpen = false;
      }
      else
      {
        // The text and the selected type are pushed into the data, and IsError is checked again
        // afterwards.
        iolData.Type = (IOLDataType)TypeComboBox.SelectedItem;
        iolData.StringData = DataTextBox.Text;
        CheckAndShowInputError("Wrong input value");
        UpdateDataList();
      }
    }

    private void TypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      UpdateText();
    }

    private void DataListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      if (DataListBox.SelectedItem is IOLData)
      {
        // The selected entry's text is copied, then OnChanged is raised so the Changed handler
        // refreshes the box.
        iolData.StringData = ((IOLData)DataListBox.SelectedItem).StringData;
        iolData.OnChanged();
      }
    }

    private void CheckAndShowInputError(string error)
    {
      // Red on error; otherwise the default foreground when enabled, or grey when disabled.
      DataTextBox.Foreground = (iolData.IsError) ? Brushes.Red : (DataTextBox.IsEnabled) ? DefaultBrush : (Brush)new BrushConverter().ConvertFrom("#FFAAAAAA");
      DataTextBox.ToolTip = (iolData.IsError) ? error : null;
    }

    private void UpdateDataList()
    {
      // Every listed entry takes the current type before its StringData is compared with the typed
      // text.
      iolData.DataList.ForEach(data =>
      {
        data.Type = (IOLDataType)TypeComboBox.SelectedItem;
      });

      List<IOLData> itemSource;
      if (DataTextBox.Text == "")
      {
        itemSource = iolData.DataList;
      }
      else
      {
        itemSource = iolData.DataList.FindAll(data => data.StringData.Contains(DataTextBox.Text));
      }
      // The popup opens only when more than one entry matches; for example, if three entries are
      // listed and the text matches one, it closes.
      if (itemSource.Count <= 1)
      {
        DataListPopup.IsOpen = false;
      }
      else
      {
        DataListPopup.IsOpen = true;
      }
      // Clearing the source first makes the list box rebind even when the same list instance is
      // assigned again.
      DataListBox.ItemsSource = null;
      DataListBox.ItemsSource = itemSource;
    }

    private void UpdateText()
    {
      // Runs on the UI thread at background priority, after pending higher-priority dispatcher
      // work.
      Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
      {
        DataTextBox.IsReadOnly = iolData.IsReadonly;
        DataTextBox.IsEnabled = iolData.IsEnabled;
        TypeComboBox.IsEnabled = iolData.IsEnabled;

        iolData.Type = (IOLDataType)TypeComboBox.SelectedItem;
        string text = iolData.StringData;
        // On error the box keeps its current text, and only the colour and tooltip change.
        if (!iolData.IsError)
        {
          DataTextBox.Text = text;
        }
        CheckAndShowInputError($"can not show as {TypeComboBox.SelectedItem}");
      }));
    }
  }
}
