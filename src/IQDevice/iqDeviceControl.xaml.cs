/*
 * Hosts the device-simulation tab: it binds one IQDevice model to the view and routes button
 * clicks to that model's upload, download, process data, event and ISDU operations. The ISDU list
 * is shown as a two-level tree that is rebuilt from the model after every change, and each tree
 * node carries its model object in DataContext, which the add, edit and remove handlers read back.
 * Loading a configuration replaces the model through SetModel, so handlers must always go through
 * the IQDevice field rather than keep their own reference.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Collections.Generic;
using System.Linq;

using IQTool;
using IQComm;

namespace IQDevice
{
    public partial class IQDeviceControl : UserControl, IQTabIface
    {
        /// <summary>
        /// Captured once in the constructor and restored after each blocking device call that
        /// switches to the wait cursor.
        /// </summary>
        private Cursor def_cursor;
        private Window owner;
        /// <summary>
        /// Replaced whenever SetModel runs, such as after a configuration load.
        /// </summary>
        private IQDevice IQDevice = new IQDevice();

        public IQDeviceControl()
        {
            InitializeComponent();
            def_cursor = Cursor;

            // The event code editor holds exactly two bytes, matching the UInt16Data read when an
            // event is sent.
            EventCodeControl.Data.FixedByteLength = 2;
            EventTypeComboBox.ItemsSource = new IOLEventType[] {IOLEventType.Notification, IOLEventType.Warning, IOLEventType.Error};
            EventTypeComboBox.SelectedItem = IOLEventType.Notification;
            EventModeComboBox.ItemsSource = new IOLEventMode[] {IOLEventMode.SingleShot, IOLEventMode.Appears, IOLEventMode.Disappears};
            EventModeComboBox.SelectedItem = IOLEventMode.SingleShot;
            EventCodeControl.Types = new IOLDataType[] { IOLDataType.hex, IOLDataType.uint16 };
            // Two zero bytes, so the initial event code is 0.
            EventCodeControl.Data.HexArrData = new List<byte>() { 0x00, 0x00 };


            // Entering data in the PDIn editor pushes it the same way as the button does; the
            // handler ignores its arguments, so null is passed.
            PDInDataControl.DataEntered += delegate() { setPDInButton_Click(this, null); };


            // Runs after the event controls are set up; SetModel gives the indicator to the model.
            SetModel(IQDevice);
        }

        public void SetOwner(Window _owner) { owner = _owner; }
        public IQTabModelIface GetModel() { return IQDevice; }

        
        /// <summary>
        /// Swaps in a new device model: rebinding DataContext, rebuilding the tree, pointing both
        /// process data editors at the new model's buffers and giving it the IO-Link indicator.
        /// Without the editor rebinding they would keep editing the previous model's data.
        /// </summary>
        private void SetModel(IQDevice _IQDevice)
        {
            IQDevice = _IQDevice;
            DataContext = IQDevice;
            UpdateISDUTreeView();

            PDInDataControl.Data  = IQDevice.PDIn;
            PDOutDataControl.Data = IQDevice.PDOut;
            IQDevice.setIOLinkCommIndicator(IOLinkIndControl);

            IQDevice.UpdateView();
        }

        /// <summary>
        /// Clears and rebuilds the whole tree from ISDUList, so any new, edited or removed entry
        /// appears only after this runs.
        /// </summary>
        private void UpdateISDUTreeView()
        {
            ISDUTreeView.Items.Clear();

            foreach (var index in IQDevice.ISDUList.ISDUIndices)
            {
                TreeViewItem indexItem = new TreeViewItem() { Header = index.ToString() };
                indexItem.DataContext = index;
                foreach (var subIndex in index.ISDUSubIndices)
                {
                    TreeViewItem subIndexItem = new TreeViewItem() { Header = subIndex.ToString() };
                    subIndexItem.DataContext = subIndex;
                    indexItem.Items.Add(subIndexItem);
                }
                ISDUTreeView.Items.Add(indexItem);
                // Set before the handlers below are attached, so restoring the stored state does
                // not write back to the index. The handlers then keep index.IsExpanded current,
                // and the next rebuild reopens the same nodes.
                indexItem.IsExpanded = index.IsExpanded;

                indexItem.Expanded  += delegate(object s, RoutedEventArgs e1) { index.IsExpanded = true;  };
                indexItem.Collapsed += delegate(object s, RoutedEventArgs e1) { index.IsExpanded = false; };
            }
        }


        #region Left panel events

        private void DeviceConfigButton_Click(object sender, RoutedEventArgs e)
        {
            new DeviceConfigWindow(this.IQDevice) { Owner = owner }.ShowDialog();
        }

        private void AddNewISDUButton_Click(object sender, RoutedEventArgs e)
        {
            // With no selection, a blank subindex is offered for adding.
            ISDUSubIndex ISDUSI = new ISDUSubIndex();

            if (ISDUTreeView.SelectedItem != null)
            {
                object selectedISDU = ((TreeViewItem)ISDUTreeView.SelectedValue).DataContext;
                if (selectedISDU is ISDUIndex) ISDUSI.Index = ((ISDUIndex)selectedISDU).Index;
                // A selected subindex is cloned so that the add window edits a copy and not the
                // entry already in the list.
                if (selectedISDU is ISDUSubIndex) ISDUSI = (ISDUSubIndex)((ISDUSubIndex)selectedISDU).Clone();
            }
            ISDUWindow ISDUWindow = new ISDUWindow(IQDevice.ISDUList, ISDUSI, ISDUAction.AddNew, IQDevice.IQCommDev.IQComm);
            // The window is modeless and may change the list, so the tree is rebuilt when it
            // closes.
            ISDUWindow.Closed += delegate(object s, EventArgs e1) { UpdateISDUTreeView(); };
            ISDUWindow.Owner = owner; ISDUWindow.Show();
        }

        private void EditISDUButton_Click(object sender, RoutedEventArgs e)
        {
            if (ISDUTreeView.SelectedItem == null) return;

            // Only subindex nodes can be edited; a selected index node is ignored. Unlike adding,
            // the live entry is passed, not a clone.
            object selectedISDU = ((TreeViewItem)ISDUTreeView.SelectedValue).DataContext;
            if (selectedISDU is ISDUSubIndex)
            {
                ISDUSubIndex ISDUSI = (ISDUSubIndex)selectedISDU;
                ISDUWindow ISDUWindow = new ISDUWindow(IQDevice.ISDUList, ISDUSI, ISDUAction.Edit, IQDevice.IQCommDev.IQComm);
                ISDUWindow.Closed += delegate(object s, EventArgs e1) { UpdateISDUTreeView(); };
                ISDUWindow.Owner = owner; ISDUWindow.Show();
            }
        }

        private void RemoveISDUButton_Click(object sender, RoutedEventArgs e)
        {
            if (ISDUTreeView.SelectedItem == null) return;
            // Index 0 means nothing was chosen, and the removal below is skipped. Subindex stays 0
            // when a whole index node is selected.
            UInt16 index = 0; byte subIndex = 0;
            object selectedISDU = ((TreeViewItem)ISDUTreeView.SelectedValue).DataContext;
            if (selectedISDU is ISDUIndex)
            {
                ISDUIndex currISDUIndex = (ISDUIndex)selectedISDU;
                index = currISDUIndex.Index;
            }
            if (selectedISDU is ISDUSubIndex)
            {
                ISDUSubIndex currSubIndex = (ISDUSubIndex)selectedISDU;
                index = currSubIndex.Index; subIndex = currSubIndex.SubIndex;
            }
            try { if (index != 0) IQDevice.ISDUList.RemoveISDU(index, subIndex, true); }
            catch (Exception e1) { MessageBox.Show(owner, "Can not perform ISDU action: " + e1.Message, "Erorr", MessageBoxButton.OK, MessageBoxImage.Error);}

            ((TreeViewItem)ISDUTreeView.SelectedItem).IsSelected = false;
            // Rebuilt even when removal failed, so the tree matches the list.
            UpdateISDUTreeView();
        }

        private void RemoveAllISDUButton_Click(object sender, RoutedEventArgs e)
        {
            // Clears the list without asking for confirmation.
            IQDevice.ISDUList.RemoveAll();
            UpdateISDUTreeView();
        }

        private void LoadConfigButton_Click(object sender, RoutedEventArgs e)
        {
            SaveLoadConfigWindow loadWindow = new SaveLoadConfigWindow(false, null);
            // The window is modeless, so its result is read on close; a null device means nothing
            // was loaded. The old model is disconnected first, and the current logger is handed over
            // so the log carries on across the model swap.
            loadWindow.Closed += delegate(object s, EventArgs e1)
                {
                    if (loadWindow.IQDevice != null)
                    {
                        IQDevice.Disconnect();
                        loadWindow.IQDevice.Logger = IQDevice.Logger;
                        SetModel(loadWindow.IQDevice);
                        IQDevice.Logger.logString("New configuration is loaded from file: " + loadWindow.SaveLoadPath);
                    }
                };
            loadWindow.Owner = owner; loadWindow.Show();
        }
        private void SaveConfigButton_Click(object sender, RoutedEventArgs e)
        {
            SaveLoadConfigWindow configWindow = new SaveLoadConfigWindow(true, IQDevice);
            // The window is modeless, so the save is logged on close; the path stays null when
            // nothing was saved.
            configWindow.Closed += delegate(object s, EventArgs e1)
                {
                    if (configWindow.SaveLoadPath != null) IQDevice.Logger.logString("New configuration is saved to file: " + configWindow.SaveLoadPath);
                };
            configWindow.Owner = owner; configWindow.Show();
        }

        #endregion

        #region Right panel events

        private void comLogTextBox_TextChanged(Object sender, TextChangedEventArgs e)
        {
            // Auto-scrolls only when the view is within the last 10% of its scrollable height. For
            // example, with ScrollableHeight 500, an offset of 460 (above 450) follows new text,
            // while an offset of 300 stays where the user is reading.
            if (comLogScroll.VerticalOffset > (0.9*comLogScroll.ScrollableHeight))
                comLogScroll.ScrollToEnd();
    
        }

        private void setPDInButton_Click(object sender, RoutedEventArgs e) 
        {
            // The call runs on the UI thread, so the wait cursor shows for as long as it blocks.
            Cursor = Cursors.Wait;
            IQDevice.setPDIn();
            Cursor = def_cursor;
        }

        private void SendEventButton_Click(object sender, RoutedEventArgs e) 
        {
            Cursor = Cursors.Wait;

            // Instance and source are fixed; only type, mode and code come from the controls.
            IOLEvent evt = new IOLEvent();
            evt.Instance = IOLEventInstance.Application;
            evt.Source   = IOLEventSource.Remote;
            evt.Type = (IOLEventType)EventTypeComboBox.SelectedItem;
            evt.Mode = (IOLEventMode)EventModeComboBox.SelectedItem;
            // Read as UInt16 from the two-byte buffer set up in the constructor.
            evt.Code = EventCodeControl.Data.UInt16Data;

            IQDevice.sendEvent(evt);

            Cursor = def_cursor;
        }

        private void UploadButton_Click(object sender, RoutedEventArgs e)
        {
            Cursor = Cursors.Wait;
            IQDevice.Upload();
            // Rebuilt so the tree shows the ISDU list as it stands after the upload.
            UpdateISDUTreeView();
            Cursor = def_cursor;
        }
        private void DownloadButton_Click(object sender, RoutedEventArgs e)
        {
            Cursor = Cursors.Wait;
            IQDevice.Download();
            Cursor = def_cursor;
        }

        private void saveLogButton_Click(object sender, RoutedEventArgs e)
        {
            // Any exception while saving is reported only as a generic message box.
            try { IQDevice.Logger.saveToFile(); } catch { MessageBox.Show("Can not save log file", "Error", MessageBoxButton.OK, MessageBoxImage.Error); }   
        }
        private void clearLogButton_Click(object sender, RoutedEventArgs e)
        {
            IQDevice.Logger.clear();
        }

        #endregion


    }
}
