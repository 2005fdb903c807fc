/*
 * Shows a read-only snapshot of one device's IO-Link properties. Each value is copied into a label
 * once, in the constructor, and the window does not refresh while it stays open.
 */
using System;
using System.Windows;
using System.Windows.Media.Imaging;

using IQComm;

namespace IQMaster
{
    public partial class DevicePropertiesWindow : Window
    {
        public DevicePropertiesWindow(IOLDeviceProperties _deviceProperties)
        {
            InitializeComponent();
            Icon = BitmapFrame.Create(new Uri("pack://application:,,,/icon.ico", UriKind.RelativeOrAbsolute));

            // Cycle times are shown with a " ms" unit appended.
            MasterCycleTimeLabel.Content = _deviceProperties.MasterCycleTimeMS + " ms";
            MinCycleTimeLabel.Content = _deviceProperties.MinCycleTimeMS + " ms";
            IsSIOSupportedLabel.Content = _deviceProperties.IsSIOSupported;
            ODLengthPreoperateLabel.Content = _deviceProperties.ODLengthPreoperate;
            FrameTypeOperateLabel.Content = _deviceProperties.FrameTypeOperate;
            ODLengthOperateLabel.Content = _deviceProperties.ODLengthOperate;
            IsISDUSupportedLabel.Content = _deviceProperties.IsISDUSupported;
            // The revision ID is split into its high and low hex digits. For example, 0x11 (17)
            // gives 17 / 16 = 1 and 17 % 16 = 1, so the label shows "1.1".
            RealRevisionIDLabel.Content = (_deviceProperties.RealRevisionID / 0x10).ToString() + "." + (_deviceProperties.RealRevisionID % 0x10).ToString();
            // The string forms supplied by the properties object are shown as they are.
            PDInLengthLabel.Content = _deviceProperties.PDInLengthStr;
            PDOutLengthLabel.Content = _deviceProperties.PDOutLengthStr;
            IsInterleaveModeLabel.Content = _deviceProperties.IsInterleaveMode;
            RealDeviceVendorIDLabel.Content = _deviceProperties.RealDeviceVendorID;
            RealDeviceIDLabel.Content = _deviceProperties.RealDeviceID;
            RealDeviceFunctionIDLabel.Content = _deviceProperties.RealDeviceFunctionID;
            RealConnectionBaudrateLabel.Content = _deviceProperties.RealConnectionBaudrate;
        }
    }
}
