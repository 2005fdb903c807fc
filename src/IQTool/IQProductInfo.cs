/*
 * Decodes the 14 product-info bytes into bindable properties. Each getter reads straight from a
 * private copy of the bytes, so nothing is cached. UpdateView makes a bound view re-read all of
 * them. IsEnabled is the only settable property and is kept apart from the bytes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;

namespace IQTool
{
    /// <summary>
    /// The iqInterface product info (IQParProductInfo): bytes 0-1 hardware revision (major, minor),
    /// 2-9 serial number most significant byte first, 10 SupportedMode bits, 11 CustomerSpecific,
    /// 12-13 customer number as two ASCII characters.
    /// </summary>
    public class IQProductInfo : INotifyPropertyChanged
    {
        private List<byte> data;
        private bool isEnabled = true;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Empty product info: every field is zero</summary>
        public IQProductInfo() : this(new List<byte>(new byte[14])) { }

        public IQProductInfo(List<byte> productInfo)
        {
            // The list is copied, so later changes to the caller's list do not show here. With
            // fewer than 14 bytes, the getters for the missing bytes throw.
            data = new List<byte>(productInfo);
        }

        public string HardwareRevision { get { return data[0] + "." + data[1]; } }

        public ulong SerialNumber
        {
            get
            {
                ulong sn = 0;
                // Builds the number from eight bytes, most significant first:
                // 0,0,0,0,0x01,0x33,0x7A,0x1A shifts to 0x01337A1A, which is 20150810.
                for (int i = 2; i < 10; i++) sn = (sn << 8) | data[i];
                return sn;
            }
        }

        private SupportedMode Modes { get { return (SupportedMode)data[10]; } }
        public bool RS232 { get { return (Modes & SupportedMode.RS232) != 0; } }
        public bool USB { get { return (Modes & SupportedMode.USB) != 0; } }
        public bool Ethernet { get { return (Modes & SupportedMode.Ethernet) != 0; } }
        public bool Master { get { return (Modes & SupportedMode.Master) != 0; } }
        public bool Device { get { return (Modes & SupportedMode.Device) != 0; } }
        public bool Monitor { get { return (Modes & SupportedMode.Monitor) != 0; } }
        /// <summary>
        /// Compares the whole of byte 11 for equality, unlike the mode flags above, which each test
        /// one bit of byte 10.
        /// </summary>
        public bool Trigger { get { return (CustomerSpecific)data[11] == CustomerSpecific.Trigger; } }

        public string CustomerNumber { get { return Encoding.ASCII.GetString(data.GetRange(12, 2).ToArray()); } }

        public bool IsEnabled
        {
            get { return isEnabled; }
            set { isEnabled = value; OnPropertyChanged("IsEnabled"); }
        }

        /// <summary>Tells the view that every property changed</summary>
        public void UpdateView()
        {
            // An empty property name tells WPF bindings that every property changed.
            OnPropertyChanged(String.Empty);
        }

        private void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(name));
        }
    }
}
