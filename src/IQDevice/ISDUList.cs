/*
 * Keeps the ISDUs as a two-level tree, with one ISDUIndex per index holding one ISDUSubIndex per
 * subindex. Both levels are re-sorted ascending after every add, and All flattens the tree in that
 * order, which is the order Download sends. ISDUSubIndex converts to and from the box's storage
 * byte form and announces changes under its text property names for bindings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
using IQTool;

namespace IQDevice
{
    /// <summary>
    /// The emulated device's ISDUs, grouped by index; indices are kept sorted.
    /// </summary>
    public class ISDUList
    {
        public List<ISDUIndex> ISDUIndices = new List<ISDUIndex>();

        /// <summary>
        /// Every subindex of every index, in tree order.
        /// </summary>
        [XmlIgnore] public IEnumerable<ISDUSubIndex> All { get { return ISDUIndices.SelectMany(i => i.ISDUSubIndices); } }

        public void AddISDU(ISDUSubIndex ISDUSI)
        {
            // A duplicate index.subindex throws before anything is added. For example, adding 16.1
            // and then 16.0 leaves index 16 with subindices 0, 1.
            ISDUIndex index = ISDUIndices.Find(i => i.Index == ISDUSI.Index);
            if (index == null)
            {
                index = new ISDUIndex() { Index = ISDUSI.Index };
                ISDUIndices.Add(index);
                // Sorting after each insert keeps the indices in ascending order.
                ISDUIndices.Sort((a, b) => a.Index.CompareTo(b.Index));
            }
            else if (index.ISDUSubIndices.Exists(s => s.SubIndex == ISDUSI.SubIndex))
                throw new IQException("ISDU " + ISDUSI.Index + "." + ISDUSI.SubIndex + " already exists");
            index.ISDUSubIndices.Add(ISDUSI);
            index.ISDUSubIndices.Sort((a, b) => a.SubIndex.CompareTo(b.SubIndex));
        }

        /// <summary>
        /// With wholeIndex and subIndex 0 the whole index goes; otherwise the one subindex, and an
        /// index left empty goes too.
        /// </summary>
        public void RemoveISDU(UInt16 index, byte subIndex, bool wholeIndex)
        {
            ISDUIndex ISDUIndex = ISDUIndices.Find(i => i.Index == index);
            // wholeIndex with a nonzero subIndex falls through and removes only that subindex.
            if (ISDUIndex != null && wholeIndex && subIndex == 0)
            {
                ISDUIndices.Remove(ISDUIndex);
                return;
            }
            // RemoveAll returns the number removed, so 0 means the subindex was not there.
            if (ISDUIndex == null || ISDUIndex.ISDUSubIndices.RemoveAll(s => s.SubIndex == subIndex) == 0)
                throw new IQException("ISDU " + index + "." + subIndex + " does not exist");
            // An index is never left without subindices.
            if (ISDUIndex.ISDUSubIndices.Count == 0) ISDUIndices.Remove(ISDUIndex);
        }

        public void RemoveAll()
        {
            ISDUIndices.Clear();
        }
    }

    public class ISDUIndex
    {
        public UInt16 Index;
        public List<ISDUSubIndex> ISDUSubIndices = new List<ISDUSubIndex>();
        /// <summary>
        /// A public field, so XmlSerializer saves it along with the index.
        /// </summary>
        public bool IsExpanded;

        public override string ToString()
        {
            return "Index " + Index;
        }
    }

    /// <summary>
    /// One ISDU; its storage form is index low and high byte, subindex, access bits (0 read,
    /// 1 write), maximum length, data.
    /// </summary>
    public class ISDUSubIndex : ICloneable, INotifyPropertyChanged
    {
        private UInt16 index;
        private byte subIndex;
        private List<byte> data = new List<byte>();

        /// <summary>
        /// The change is announced under the text property names that bindings use, not under Index
        /// or SubIndex.
        /// </summary>
        public UInt16 Index { get { return index; } set { index = value; OnPropertyChanged("IndexStr"); } }
        public byte SubIndex { get { return subIndex; } set { subIndex = value; OnPropertyChanged("SubindexStr"); } }
        public bool ReadAccess { get; set; } = true;
        public bool WriteAccess { get; set; } = true;
        /// <summary>
        /// Not saved directly; XmlSerializer stores the data through DataStr.
        /// </summary>
        [XmlIgnore] public List<byte> Data { get { return data; } set { data = value; OnPropertyChanged("DataStr"); } }
        /// <summary>
        /// Kept as text and parsed with byte.Parse in ToBytes and Submit, so a non-number or a
        /// value above 255 throws there.
        /// </summary>
        public string MaxLength { get; set; } = "0";
        [XmlIgnore] public ISDUAction Action { get; set; }

        [XmlIgnore] public string IndexStr { get { return Index.ToString(); } set { Index = UInt16.Parse(value); } }
        [XmlIgnore] public string SubindexStr { get { return SubIndex.ToString(); } set { SubIndex = byte.Parse(value); } }
        /// <summary>
        /// Hex bytes as "1A:2B"; a bad text throws.
        /// </summary>
        public string DataStr { get { return IOLData.ByteListToString(Data, IOLDataType.hexar); } set { Data = IOLData.StringToByteList(value, IOLDataType.hexar); } }

        public ISDUSubIndex() { }
        public ISDUSubIndex(List<byte> isdu)
        {
            // The index is little-endian, so bytes 0x10, 0x00 give 16. The list needs at least
            // five bytes, and access bits other than 0 and 1 are ignored.
            index = (UInt16)(isdu[0] | (isdu[1] << 8));
            subIndex = isdu[2];
            ReadAccess = (isdu[3] & 0x01) != 0;
            WriteAccess = (isdu[3] & 0x02) != 0;
            MaxLength = isdu[4].ToString();
            data = isdu.GetRange(5, isdu.Count - 5);
        }

        public List<byte> ToBytes()
        {
            // For example, index 16, subindex 1, read-only, MaxLength "4" and data AA gives 10 00
            // 01 01 04 AA.
            List<byte> isdu = new List<byte> { (byte)Index, (byte)(Index >> 8), SubIndex,
                (byte)((ReadAccess ? 0x01 : 0) | (WriteAccess ? 0x02 : 0)), byte.Parse(MaxLength) };
            isdu.AddRange(Data);
            return isdu;
        }

        public void Submit()
        {
            // For example, MaxLength "2" with three data bytes throws.
            if (Data.Count > byte.Parse(MaxLength)) throw new IQException("ISDU data is longer than its maximum length " + MaxLength);
        }

        public object Clone()
        {
            // The data list is copied so edits to the clone leave the original alone. Subscribers
            // are dropped so that the clone's changes do not reach the original's bindings, while
            // Action stays shared.
            ISDUSubIndex clone = (ISDUSubIndex)MemberwiseClone();
            clone.data = new List<byte>(data);
            clone.PropertyChanged = null;
            return clone;
        }

        public override string ToString()
        {
            return "Subindex " + SubIndex + ": " + DataStr;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(name));
        }
    }
}
