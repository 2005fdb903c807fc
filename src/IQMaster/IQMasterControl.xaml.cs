/*
 * Master tab view that binds to its own IQMaster model and hands that model out through GetModel.
 * Its buttons open configuration and device-properties dialogs owned by the window given to
 * SetOwner.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using IQTool;

namespace IQMaster
{
    public partial class IQMasterControl : UserControl, IQTabIface
    {
        private Window owner;
        private IQMaster IQMaster = new IQMaster();

        public IQMasterControl()
        {
            InitializeComponent();
            DataContext = IQMaster;
        }

        public void SetOwner(Window _owner) { owner = _owner; }
        public IQTabModelIface GetModel() { return IQMaster; }

        private void ConfigButton_Click(object sender, RoutedEventArgs e)
        {
            new IOLConfigWindow(IQMaster) { Owner = owner }.ShowDialog();
        }

        private void DevicePropertiesButton_Click(object sender, RoutedEventArgs e)
        {
            IOLDeviceProperties deviceProperties;
            // The box is read before the window opens, so a read that throws only shows its
            // message, and no window opens.
            try { deviceProperties = IQMaster.IQCommMst.DeviceProperties; }
            catch (Exception ex) { MessageBox.Show(owner, ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error); return; }
            new DevicePropertiesWindow(deviceProperties) { Owner = owner }.ShowDialog();
        }
    }
}
