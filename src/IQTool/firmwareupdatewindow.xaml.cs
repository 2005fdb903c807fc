/*
 * Window that loads a combined firmware bin file, compares it with the versions read from the
 * device, and writes it to the iqInterface and then the iqMonitor channel. OpenButton_Click splits
 * the file into IQIntBytes and IQMonBytes and reads the versions in the bin. UpdateButton_Click
 * reads the device versions through getVersions, asks before any downgrade, sets UpdateBootloader
 * and starts UpdateWorker. Update runs both IQBoot writes on the worker thread and passes progress
 * to the UI through the dispatcher; UpdateComplete then resets the window through afterUpdate.
 * UpgradeButton_Click and ReadInfoButton_Click are separate actions that send a hex upgrade code
 * or read the product info, and both disconnect afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using System.Windows.Threading;

using System.ComponentModel;
using System.IO;

using IQComm;

namespace IQTool
{
    /// <summary>
    /// Interaction logic for FirmwareUpdateWindow.xaml
    /// </summary>

    public partial class FirmwareUpdateWindow : Window
    {
        /// <summary>
        /// Cursor restored after each wait cursor.
        /// </summary>
        private Cursor def_cursor = null;

        private IQCommunication iqcomm = null;

        /// <summary>
        /// Runs Update off the UI thread and calls UpdateComplete when Update ends or throws.
        /// </summary>
        BackgroundWorker UpdateWorker = null;

        //---
        byte[] IQIntBytes = null;
        /// <summary>
        /// The two halves of the selected file. They are set only from a file of the exact size,
        /// and cleared again when the magic numbers fail, which is what UpdateButton_Click checks.
        /// </summary>
        byte[] IQMonBytes = null;
        //---
        byte[] binBootVersion = null;
        /// <summary>
        /// Versions and software variant read from the iqInterface half of the bin file.
        /// </summary>
        byte[] binApplVersion = null;
        string binCustomerNumber = null;

        //---
        byte[] BootVersion = null;
        /// <summary>
        /// Versions and software variant read from the device by getVersions.
        /// </summary>
        byte[] ApplVersion = null;
        string CustomerNumber = null;

        /// <summary>
        /// True when any of the four bootloader version parts differs between bin file and device.
        /// It is passed to both IQBoot writes.
        /// </summary>
        bool UpdateBootloader = false;

        String FirmwareUpdatePath = "";

        public FirmwareUpdateWindow(IQCommunication _iqcomm)
        {
            iqcomm = _iqcomm;

            InitializeComponent();
            Icon = new System.Windows.Media.Imaging.BitmapImage(
                new Uri("pack://application:,,,/icon.ico", UriKind.RelativeOrAbsolute));
            def_cursor = this.Cursor;

            // to avoid possibility to change it
            IQProductInfoControl.IQProductInfo.IsEnabled = false;

            UpdateWorker = new BackgroundWorker();
            UpdateWorker.DoWork += new DoWorkEventHandler(Update);
            UpdateWorker.WorkerSupportsCancellation = true;
            UpdateWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(UpdateComplete);
        }

        private void OpenButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.FileName = "firmaware";
            dlg.DefaultExt = ".bin";
            dlg.Filter = "bin files (.bin)|*.bin";

            Nullable<bool> result = dlg.ShowDialog();

            byte[] fwBytes = null;
            List<byte> bl = null;

            if (!(result == true))
            {
                return;
            }

            // read bin firmwaer file
            try
            {
                fwBytes = File.ReadAllBytes(dlg.FileName);
                // The file must be exactly two images of FlashData.MaxHexByteSize bytes: the first
                // half for iqInterface, the second for iqMonitor. Any other size takes the same
                // path as a read error.
                if (fwBytes.Length != (FlashData.MaxHexByteSize * 2))
                {
                    // Thrown only to reach the catch below and its message.
                    throw new IndexOutOfRangeException();
                }

                bl = new List<byte>(fwBytes);

                IQIntBytes = bl.GetRange(0, FlashData.MaxHexByteSize).ToArray();
                IQMonBytes = bl.GetRange(FlashData.MaxHexByteSize, FlashData.MaxHexByteSize).ToArray();
            }
            catch
            {
                MessageBox.Show("Can not read bin file or it is too small", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // check IQ Magic Words
            if (!FlashData.checkBinMagicNumbers(IQIntBytes) ||
                !FlashData.checkBinMagicNumbers(IQMonBytes)) 
            {
                // The rejected image is dropped, so Update asks for a correct file again.
                IQIntBytes = null; IQMonBytes = null;
                MessageBox.Show("Wrong bin file magic numbers", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // get versions, CustomerNumber
            binBootVersion = FlashData.getBootVersion(IQIntBytes);
            binApplVersion = FlashData.getApplVersion(IQIntBytes);
            // The customer number bytes are shown as ASCII text.
            binCustomerNumber = Encoding.ASCII.GetString(FlashData.getCustomerNumber(IQIntBytes));
            // Each version is shown as four dot-separated bytes, taken from the iqInterface half
            // only.
            BinFileVersionLabel.Content = "Bin file has bootloader v" +
                        binBootVersion[0] + "." + binBootVersion[1] + "." + binBootVersion[2] + "." + binBootVersion[3] +
                        ", application v" +
                        binApplVersion[0] + "." + binApplVersion[1] + "." + binApplVersion[2] + "." + binApplVersion[3] +
                        " and software variant " + binCustomerNumber;

            FirmwareFileTextBox.Text = dlg.FileName;
            FirmwareUpdatePath = dlg.FileName; 
        }

        private void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            // Both halves must be present; OpenButton_Click clears them when a file is rejected
            // for its magic numbers.
            if (IQIntBytes == null || IQMonBytes == null)
            {
                MessageBox.Show("Correct firmware bin file is not selected", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // read current versions

            this.Cursor = Cursors.Wait;

            try
            {
                // getVersions is passed to Connect and fills BootVersion, ApplVersion and
                // CustomerNumber. If anything throws, the update doesn't start and the cursor is
                // restored in the finally block.
                iqcomm.Connect(getVersions);
                iqcomm.Disconnect();
            }
            catch (Exception E)
            {
                MessageBox.Show("Can not read current version: " + E.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            finally
            {
                this.Cursor = def_cursor;
            }

            // compare firmwares
            
            UpdateBootloader = false;
            for (int i=0; i<4; ++i) {

                // version in bin file is older than in device: the first part that differs decides
                if (binBootVersion[i] < BootVersion[i] && binBootVersion.Take(i).SequenceEqual(BootVersion.Take(i)))
                {
                    if (MessageBox.Show("Bin file has bootloader with old version. Are you sure to continue? (bin: v" + binBootVersion[0] + "." + binBootVersion[1] + "." + binBootVersion[2] + "." + binBootVersion[3] +
                                                                                    ", device: v" + BootVersion[0] + "." + BootVersion[1] + "." + BootVersion[2] + "." + BootVersion[3] + ")",
                                        "Warning", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    {
                        return;
                    }
                }

                // versions are different
                if (binBootVersion[i] != BootVersion[i])
                {
                    // Any differing part, older or newer, makes the bootloader part of the update.
                    UpdateBootloader = true;
                }

                // version in bin file is older than in device: the first part that differs decides
                if (binApplVersion[i] < ApplVersion[i] && binApplVersion.Take(i).SequenceEqual(ApplVersion.Take(i)))
                {
                    if (MessageBox.Show("Bin file has application with old version. Are you sure to continue? (bin: v" + binApplVersion[0] + "." + binApplVersion[1] + "." + binApplVersion[2] + "." + binApplVersion[3] +
                                                                                    ", device: v" + ApplVersion[0] + "." + ApplVersion[1] + "." + ApplVersion[2] + "." + ApplVersion[3] + ")",
                                        "Warning", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    {
                        return;
                    }
                }
            } // firmware comparing

            this.Cursor = Cursors.Wait;

            UpdateButton.IsEnabled = false;
            // The bar maximum covers the steps of one channel; Update restarts its progress count
            // for the second channel.
            UpdateProgressBar.Maximum = IQBoot.UpdateProgressSize;
            UpdateProgressBar.Value = 0;
            UpdateWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Always returns true, so a failure reaches the caller only as an exception from one of
        /// the reads.
        /// </summary>
        private bool getVersions()
        {
            ApplVersion = iqcomm.readIQCommPar(IQPar.IQParApplVersion).ToArray();
            BootVersion = iqcomm.readIQCommPar(IQPar.IQParBootVersion).ToArray();
            // The control's product info is replaced with the one read from the device.
            IQProductInfoControl.IQProductInfo = new IQProductInfo(iqcomm.readIQCommPar(IQPar.IQParProductInfo));
            // the new object is disabled too, as in the constructor
            IQProductInfoControl.IQProductInfo.IsEnabled = false;
            CustomerNumber = IQProductInfoControl.IQProductInfo.CustomerNumber;

            return true;
        }

        /// <summary>
        /// Runs on the worker thread, so every UI change goes through the dispatcher. The
        /// iqInterface image is written first and the connection closed, then the iqMonitor image
        /// is written. An exception from the first write skips the second and reaches
        /// UpdateComplete.
        /// </summary>
        private void Update(object sender, DoWorkEventArgs e)
        {
            //reset progress bar
            double value = 0;
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(
                 () =>
                 {
                     UpdateProgressBar.Value = 0;
                     Title = "Update iqInterface ...";
                 }));

            new IQBoot(iqcomm).updateFirmware(IQCommChannel.IQInterface, IQIntBytes, UpdateBootloader, delegate()
            {
                // Invoke waits until the UI thread has set the value, and ++value counts the
                // progress callbacks of this write.
                this.Dispatcher.Invoke(new UpdateProgressBarDelegate(UpdateProgressBar.SetValue), ProgressBar.ValueProperty, ++value);
            });
            iqcomm.Disconnect();

            //reset progress bar
            value = 0;
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(
                 () =>
                 {
                     Title = "Update iqMonitor ...";
                 }));

            try
            {
                new IQBoot(iqcomm).updateFirmware(IQCommChannel.IQMonitor, IQMonBytes, UpdateBootloader, delegate()
                {
                    this.Dispatcher.Invoke(new UpdateProgressBarDelegate(UpdateProgressBar.SetValue), ProgressBar.ValueProperty, ++value);
                });
            }
            catch (IQCommException E)
            {
                // ChNotSupportedErrCode from the iqMonitor step is treated as success, the same as in
                // UpgradeButton_Click. Every other error reaches UpdateComplete through e.Error.
                if (E.ErrCode != IQBoot.ChNotSupportedErrCode)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Checks the error first, then cancellation, then success. Every branch runs afterUpdate
        /// before its message box, and only success closes the window.
        /// </summary>
        private void UpdateComplete(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(
                 () =>
                 {
                     afterUpdate();
                     MessageBox.Show(this, "Can not update firmware: " + e.Error.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                 }));
            }
            else if (e.Cancelled)
            {
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(
                 () =>
                 {
                     afterUpdate();
                     MessageBox.Show(this, "Firmware update has been cancelled", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                 }));
            }
            else
            {
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(
                 () =>
                 {
                     afterUpdate();
                     MessageBox.Show(this, "Firmware update has been successfully completed", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                     Close();
                 }));
            }
        }

        /// <summary>
        /// Returns the window to its idle state so another attempt can start.
        /// </summary>
        private void afterUpdate()
        {
            iqcomm.Disconnect();

            UpdateButton.IsEnabled = true;

            UpdateProgressBar.Value = 0;

            Title = "Firmware Update";

            this.Cursor = def_cursor;

        }

        /// <summary>
        /// While the worker runs, this only requests cancellation and keeps the window open;
        /// otherwise it closes the window.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            if (UpdateWorker.IsBusy) {
                UpdateWorker.CancelAsync();
            } else {
                Close();
            }
        }

        /// <summary>
        /// Sends the same upgrade code to the iqInterface channel and then to the iqMonitor
        /// channel, disconnecting after each one. A failure on iqInterface ends the action before
        /// iqMonitor is tried.
        /// </summary>
        private void UpgradeButton_Click(object sender, RoutedEventArgs e)
        {
            if (UpgradeCodeTextBox.Text == "")
            {
                MessageBox.Show(this, "Upgrade code is empty", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            List<byte> upgradeCode = new List<byte>();
            // Each chunk from SplitToChunks(2) must parse as a hexadecimal byte; one bad chunk
            // rejects the whole code.
            string[] codeSplits = UpgradeCodeTextBox.Text.SplitToChunks(2);
            try
            {
                foreach (string s in codeSplits)
                {
                    upgradeCode.Add(byte.Parse(s, System.Globalization.NumberStyles.HexNumber));
                }
            }
            catch
            {
                MessageBox.Show(this, "Upgrade code is incorrect", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }


            this.Cursor = Cursors.Wait;

            try
            {
                // Any exception here shows the error and returns, but the finally block still
                // disconnects.
                new IQBoot(iqcomm).upgradeDevice(IQCommChannel.IQInterface, upgradeCode);
            }
            catch (Exception E)
            {
                MessageBox.Show(this, "Upgrade failed: " + E.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                this.Cursor = def_cursor;
                return;
            }
            finally
            {
                iqcomm.Disconnect();
            }

            try
            {
                new IQBoot(iqcomm).upgradeDevice(IQCommChannel.IQMonitor, upgradeCode);
                MessageBox.Show(this, "Device upgrade has been successfully completed", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                Close();
            }
            catch (Exception E)
            {
                // ChNotSupportedErrCode on iqMonitor is reported as a success, but the window is
                // left open in that case.
                if (E is IQCommException && ((IQCommException)E).ErrCode == IQBoot.ChNotSupportedErrCode)
                {
                    MessageBox.Show(this, "Device upgrade has been successfully completed", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show(this, "Upgrade failed: " + E.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            finally
            {
                iqcomm.Disconnect();
                this.Cursor = def_cursor;
            }
        }

        /// <summary>
        /// If the read fails, the control keeps its previous product info. Either way the object
        /// shown is disabled and the connection is closed.
        /// </summary>
        private void ReadInfoButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                iqcomm.Connect();
                IQProductInfoControl.IQProductInfo = new IQProductInfo(iqcomm.readIQCommPar(IQPar.IQParProductInfo));
            }
            catch (Exception E)
            {
                MessageBox.Show(this, "Can not read IQ comm parameter - Product Info: " + E.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            IQProductInfoControl.IQProductInfo.IsEnabled = false;
            iqcomm.Disconnect();
        }
    }
}
