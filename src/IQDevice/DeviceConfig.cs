/*
 * Holds the emulated device's identity as properties and packs it into the 12-byte direct
 * parameter page with GetDirPage or unpacks it with SetDirPage. write and read move that page and
 * the supported baudrate to and from the box through IQCommunication, page first. Submit holds the
 * range checks; GetDirPage does no checks of its own. Clone gives a separate copy because every
 * property is a value type.
 */
using System;
using System.Collections.Generic;
using IQComm;

namespace IQDevice
{
    /// <summary>
    /// Identity of the emulated device: IO-Link direct parameter page 1 and the supported
    /// baudrate. Clone gives a full copy, since every property is a value type.
    /// </summary>
    public class DeviceConfig : ICloneable
    {
        /// <summary>
        /// CycTimeBase takes the top two bits of the MinCycTime byte and the multiplier the low
        /// six. For example, a base whose value is 1 with multiplier 10 gives (1&lt;&lt;6)|10 =
        /// 0x4A.
        /// </summary>
        public CycTimeBase CycTimeBase { get; set; }
        public byte CycTimeMultiplier { get; set; }
        public byte MSeqCapability { get; set; }
        public RevisionID RevisionID { get; set; } = RevisionID.V11;
        public byte PDInLength { get; set; }
        public PDLenUnit PDInLenUnit { get; set; }
        public byte PDOutLength { get; set; }
        public PDLenUnit PDOutLenUnit { get; set; }
        public UInt16 VendorID { get; set; }
        public UInt32 DeviceID { get; set; }
        public UInt16 FunctionID { get; set; }
        public IOLinkBaudrate Baudrate { get; set; }

        public object Clone()
        {
            return MemberwiseClone();
        }

        /// <summary>
        /// Throws when a value does not fit its field of the direct parameter page.
        /// </summary>
        public void Submit()
        {
            if (!isPDLengthValid(PDInLength, PDInLenUnit) || !isPDLengthValid(PDOutLength, PDOutLenUnit))
                throw new IQException("PD length must be 0 to 16 bits or 1 to 32 bytes");
            // 63 is the largest six-bit value, which is the multiplier's share of the MinCycTime
            // byte.
            if (CycTimeMultiplier > 63) throw new IQException("cycle time multiplier must be 0 to 63");
            // DeviceID is packed into three bytes, so 0xFFFFFF is the largest value that keeps all
            // its bits.
            if (DeviceID > 0xFFFFFF) throw new IQException("device ID must be up to 0xFFFFFF");
        }

        private static bool isPDLengthValid(byte length, PDLenUnit unit)
        {
            // A byte length is stored as length-1 in the low five bits, so 1 to 32 bytes fit. For
            // example, 32 bytes is sent as 0x80|31 = 0x9F.
            return unit == PDLenUnit.Bits ? length <= 16 : length >= 1 && length <= 32;
        }

        /// <summary>
        /// The 12 bytes in DirPar order; a byte length is sent as length-1 with bit 7 set.
        /// </summary>
        public List<byte> GetDirPage()
        {
            // Multi-byte IDs go high byte first. For example, VendorID 0x1234 gives 0x12 then
            // 0x34.
            return new List<byte>
            {
                (byte)(((int)CycTimeBase << 6) | CycTimeMultiplier), MSeqCapability, (byte)RevisionID,
                (byte)(PDInLenUnit == PDLenUnit.Bytes ? 0x80 | (PDInLength - 1) : PDInLength),
                (byte)(PDOutLenUnit == PDLenUnit.Bytes ? 0x80 | (PDOutLength - 1) : PDOutLength),
                (byte)(VendorID >> 8), (byte)VendorID,
                (byte)(DeviceID >> 16), (byte)(DeviceID >> 8), (byte)DeviceID,
                (byte)(FunctionID >> 8), (byte)FunctionID
            };
        }

        public void SetDirPage(List<byte> page)
        {
            // The page is indexed by DirPar positions, so a list shorter than the highest position
            // throws ArgumentOutOfRangeException.
            CycTimeBase = (CycTimeBase)(page[(int)DirPar.MinCycTime] >> 6);
            CycTimeMultiplier = (byte)(page[(int)DirPar.MinCycTime] & 0x3f);
            MSeqCapability = page[(int)DirPar.MseqCap];
            RevisionID = (RevisionID)page[(int)DirPar.RevID];
            PDInLenUnit = (page[(int)DirPar.PDIn] & 0x80) != 0 ? PDLenUnit.Bytes : PDLenUnit.Bits;
            // Only the low five bits are taken as the length, and a byte length gets its 1 back.
            // For example, 0x9F gives Bytes and 31+1 = 32, while 0x10 gives Bits and 16.
            PDInLength = (byte)((page[(int)DirPar.PDIn] & 0x1f) + (PDInLenUnit == PDLenUnit.Bytes ? 1 : 0));
            PDOutLenUnit = (page[(int)DirPar.PDOut] & 0x80) != 0 ? PDLenUnit.Bytes : PDLenUnit.Bits;
            PDOutLength = (byte)((page[(int)DirPar.PDOut] & 0x1f) + (PDOutLenUnit == PDLenUnit.Bytes ? 1 : 0));
            VendorID = (UInt16)((page[(int)DirPar.VenIDHi] << 8) | page[(int)DirPar.VenIDLo]);
            DeviceID = (UInt32)((page[(int)DirPar.DevIDHi] << 16) | (page[(int)DirPar.DevIDMid] << 8) | page[(int)DirPar.DevIDLo]);
            FunctionID = (UInt16)((page[(int)DirPar.FunIDHi] << 8) | page[(int)DirPar.FunIDLo]);
        }

        internal void write(IQCommunication IQComm)
        {
            // These are two separate transfers, so if the baudrate write fails the page has
            // already been written.
            IQComm.writeIQCommPar(IQPar.IQParGenDevDirPage, GetDirPage());
            IQComm.writeIQCommPar(IQPar.IQParGenDevSupportedBaudrate, new List<byte> { (byte)Baudrate });
        }

        internal void read(IQCommunication IQComm)
        {
            SetDirPage(IQComm.readIQCommPar(IQPar.IQParGenDevDirPage));
            // Only the first byte of the reply is used as the baudrate.
            Baudrate = (IOLinkBaudrate)IQComm.readIQCommPar(IQPar.IQParGenDevSupportedBaudrate)[0];
        }
    }
}
