/*
 * Dialog for editing a device's configuration. The constructor clones the device's DeviceConfig
 * and binds the window to that clone. OK calls Submit on the clone and, only if that does not
 * throw, assigns it to the device and closes. Cancel closes without assigning anything.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace IQDevice
{
    public partial class DeviceConfigWindow : System.Windows.Window
    {
        private IQDevice iqdevice = null;
        private DeviceConfig deviceConfig = null;

        public DeviceConfigWindow(IQDevice _iqdevice)
        {
            iqdevice = _iqdevice;
            deviceConfig = (DeviceConfig)iqdevice.DeviceConfig.Clone();
            // The InitializeComponent() call is required for Windows Presentation Framework support.
            InitializeComponent();
            this.Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/icon.ico", UriKind.RelativeOrAbsolute));
            DataContext = deviceConfig;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            try { deviceConfig.Submit(); }
            catch (Exception exc)
            {
                // When Submit fails, the dialog stays open and the device keeps its previous
                // configuration object, so the user can correct the input and retry.
                MessageBox.Show(this, exc.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            iqdevice.DeviceConfig = deviceConfig;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

    }
}
