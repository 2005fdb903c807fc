using System;
using System.Windows;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace IQDevice
{
    /// <summary>
    /// Asks for a file and saves the given device to it, or loads a device from it. After a load
    /// IQDevice holds the loaded model; it stays null when loading is cancelled or fails.
    /// SaveLoadPath is set only when the save or load succeeded.
    /// </summary>
    public partial class SaveLoadConfigWindow : Window
    {
        private bool isSave;

        public IQDevice IQDevice { get; private set; }
        public string SaveLoadPath { get; private set; }

        public SaveLoadConfigWindow(bool _isSave, IQDevice _IQDevice)
        {
            isSave = _isSave;
            IQDevice = _IQDevice;
            InitializeComponent();
            Icon = BitmapFrame.Create(new Uri("pack://application:,,,/icon.ico", UriKind.RelativeOrAbsolute));
            Title = isSave ? "Save configuration" : "Load configuration";
        }

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            FileDialog dialog = isSave ? (FileDialog)new SaveFileDialog() : new OpenFileDialog();
            dialog.Filter = "XML files (*.xml)|*.xml|All files (*.*)|*.*";
            if (dialog.ShowDialog(this) == true) PathTextBox.Text = dialog.FileName;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            string path = PathTextBox.Text;
            try
            {
                if (isSave) IQDevice.SaveToFile(path);
                else IQDevice = IQDevice.LoadFromFile(path);
            }
            catch (Exception exc)
            {
                MessageBox.Show(this, "Can not " + (isSave ? "save" : "load") + " configuration: " + exc.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            SaveLoadPath = path;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
