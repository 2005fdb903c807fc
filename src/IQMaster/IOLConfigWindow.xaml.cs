/*
 * A dialog that edits a copy of the master configuration held by communicator.IQCommMst.Config.
 * The constructor clones that configuration into iolConfig and fills the controls from it. On OK,
 * each field is parsed and checked in a fixed order and written into the copy, and the first bad
 * field shows an error and stops. Only after every check passes is the whole copy assigned back to
 * IQCommMst.Config and the window closed. Cancel closes without assigning anything, while the
 * clear button acts on the device immediately, whatever OK or Cancel does later.
 */
using System;
using System.Windows;
using System.Windows.Media.Imaging;
using IQComm;

namespace IQMaster
{
    /// <summary>
    /// Interaction logic for IOLConfigWindow.xaml
    /// </summary>
    public partial class IOLConfigWindow
    {
        const int minCycleTime = 4;
        const int maxCycleTime = 1328;
        IQMaster communicator;

        public IOLMstConfig iolConfig;

        public IOLConfigWindow(IQMaster _communicator)
        {
            InitializeComponent();
           
            Uri iconUri = new Uri("pack://application:,,,/icon.ico", UriKind.RelativeOrAbsolute);
            this.Icon = BitmapFrame.Create(iconUri);

            // The inspection level list offers every enum value, but the activation state list
            // offers only Disabled and Enabled.
            InspectionLevelComboBox.ItemsSource = Enum.GetValues(typeof(InspectionLevel));
            DSActivStateComboBox.ItemsSource = new[] { DSActivState.Disabled, DSActivState.Enabled };

            communicator = _communicator;
            try
            {
                // If Clone throws, the error is shown and iolConfig keeps this default object, so
                // the controls show default values instead of the device's.
                iolConfig = new IOLMstConfig();
                iolConfig = (IOLMstConfig)communicator.IQCommMst.Config.Clone();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }

            ConfigCycleTimeOperateTextBox.Text = iolConfig.CycleTimeOperateMS.ToString();
            ConfigRestOfCycleTimeTextBox.Text = iolConfig.RestOfCycleTimeMS.ToString();
            // RevisionID is shown as two nibbles, high then low: 0x11 (17) gives 17/16 = 1 and
            // 17%16 = 1, shown as "1.1", and 0x10 gives "1.0".
            ConfigRevisionIDTextBox.Text = (iolConfig.RevisionID / 16).ToString() + "." + (iolConfig.RevisionID % 16).ToString();
            InspectionLevelComboBox.SelectedItem = iolConfig.InspectLevel;
            DeviceVendorIDTextBox.Text = iolConfig.VendorID.ToString();
            DeviceIDTextBox.Text = iolConfig.DeviceID.ToString();
            DeviceSernumTextBox.Text = iolConfig.DeviceSernum;
            DSActivStateComboBox.SelectedItem = iolConfig.DSActivState;
            DSDownloadEnableCheckBox.IsChecked = iolConfig.DownloadEnable;
            DSUploadEnableCheckBox.IsChecked = iolConfig.UploadEnable;
        }

        /// <summary>
        /// Clears data storage through the static call at once; it does not touch iolConfig and is
        /// not undone by Cancel.
        /// </summary>
        private void clearDSButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                IOLMstConfig.clearDS(communicator.IQCommMst.IQComm);
                MessageBox.Show(this, "Data storage has been successfully cleared.", "Info", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Fields written into iolConfig before a failing check stay written in the copy, but the
        /// live configuration is changed only by the assignment at the end.
        /// </summary>
        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                iolConfig.CycleTimeOperateMS = double.Parse(ConfigCycleTimeOperateTextBox.Text);
            }
            catch
            {
                MessageBox.Show(this, "Wrong Cycle Time Operate.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            try
            {
                iolConfig.RestOfCycleTimeMS = double.Parse(ConfigRestOfCycleTimeTextBox.Text);
            }
            catch
            {
                MessageBox.Show(this, "Wrong Rest of Cycle Time.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            // Exactly one dot is required: "1.1" splits into two parts and passes, while "1" or
            // "1.1.0" is refused.
            string[] revisionIDStrings = ConfigRevisionIDTextBox.Text.Split('.');
            if (revisionIDStrings.Length != 2)
            {
                MessageBox.Show(this, "Revision ID should have two figures: X.X", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            try
            {
                int revM = int.Parse(revisionIDStrings[0]);
                int revm = int.Parse(revisionIDStrings[1]);
                if (revM > 15 || revm > 15)
                {
                    MessageBox.Show(this, "Revision figures should be less than 16.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }
                // The two figures are packed back as high and low nibble, so "1.1" becomes 1*16+1
                // = 0x11.
                iolConfig.RevisionID = (byte)((revM * 16) + revm);

                // Any packed value other than 0x10 or 0x11 is refused, so only "1.0" and "1.1" get
                // past this point.
                if (iolConfig.RevisionID != 0x10 && iolConfig.RevisionID != 0x11)
                {
                    MessageBox.Show(this, "Revision ID can be only 1.0 or 1.1.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }
            }
            catch
            {
                MessageBox.Show(this, "Wrong Revision ID.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            iolConfig.InspectLevel = (InspectionLevel)InspectionLevelComboBox.SelectedItem;
            // Rejects the NoCheck level unless the revision is 1.1; with 1.0 and NoCheck the
            // dialog stays open.
            if (iolConfig.RevisionID != 0x11 &&
                iolConfig.InspectLevel == InspectionLevel.NoCheck)
            {
                MessageBox.Show(this, "Revision ID can be only 1.1, if Inspection Level is 'NoCheck'", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            try
            {
                // Values above 65535, negative values and non-numeric text throw and are caught as
                // a wrong Vendor ID.
                iolConfig.VendorID = Convert.ToUInt16(DeviceVendorIDTextBox.Text);
            }
            catch
            {
                MessageBox.Show(this, "Wrong Vendor ID.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            try
            {
                iolConfig.DeviceID = Convert.ToUInt32(DeviceIDTextBox.Text);
                // The Device ID has 24 bits, so 0x1000000 and larger values are refused.
                if (iolConfig.DeviceID >= 0x1000000) 
                {
                    // The limit appears in decimal in the message, as 16777216.
                    MessageBox.Show(this, "Wrong Device ID. It should be less than " + 0x1000000, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }
            }
            catch
            {
                MessageBox.Show(this, "Wrong Device ID.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            iolConfig.DeviceSernum = DeviceSernumTextBox.Text;
            iolConfig.DSActivState = (DSActivState)DSActivStateComboBox.SelectedItem;
            // IsChecked is a nullable bool, cast to bool here.
            iolConfig.DownloadEnable = (bool)DSDownloadEnableCheckBox.IsChecked;
            iolConfig.UploadEnable = (bool)DSUploadEnableCheckBox.IsChecked;

            try
            {
                // If the setter throws, the error is shown and the window stays open with the
                // user's entries so they can be changed and OK pressed again.
                communicator.IQCommMst.Config = iolConfig;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
