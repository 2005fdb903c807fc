/*
 * Holds the properties of the connected device as reported by the master. read fills them with one
 * readIQCommPar call per property, in a fixed order, and decodes each reply by hand. Multi-byte
 * numbers arrive high byte first, and flags are true only when the first byte is 255. Process data
 * lengths are kept both as reported, in bits or bytes, and as a whole byte count produced by
 * pdBitToBytes.
 */
using System;
using System.Collections.Generic;
using IQComm;

namespace IQMaster
{
    public class IOLDeviceProperties
    {
        public double MasterCycleTimeMS;
        public double MinCycleTimeMS;
        public bool IsSIOSupported;
        public byte ODLengthPreoperate;
        public byte FrameTypeOperate;
        public byte ODLengthOperate;
        public bool IsISDUSupported;
        public byte RealRevisionID;
        public bool IsPDInBytes;
        public byte PDInLength;
        public byte PDInLengthBytes;
        public bool IsPDOutBytes;
        public byte PDOutLength;
        public byte PDOutLengthBytes;
        public bool IsInterleaveMode;
        public UInt16 RealDeviceVendorID;
        public UInt32 RealDeviceID;
        public UInt16 RealDeviceFunctionID;
        public IQComm.IOLCommBaudrate RealConnectionBaudrate;

        /// <summary>
        /// Shows the length with its reported unit, such as "12 bits", not the rounded byte count.
        /// </summary>
        public string PDInLengthStr { get { return PDInLength + (IsPDInBytes ? " bytes" : " bits"); } }
        public string PDOutLengthStr { get { return PDOutLength + (IsPDOutBytes ? " bytes" : " bits"); } }

        internal void read(IQComm.IQCommunication IQComm)
        {
            List<byte> data = IQComm.readIQCommPar(IQPar.IQParMasterCycleTime);
            // Two bytes, high first, counting tenths of a millisecond: 0x01, 0x2C gives 300, so
            // 30.0 ms.
            MasterCycleTimeMS = (double)(data[0] * 256 + data[1]) / 10.0;
            data = IQComm.readIQCommPar(IQPar.IQParMinCycleTime);
            MinCycleTimeMS = (double)(data[0] * 256 + data[1]) / 10.0;
            data = IQComm.readIQCommPar(IQPar.IQParIsSIOSupported);
            // Only 255 counts as true, so any other value, even 1, reads as false.
            IsSIOSupported = (data[0] == 255);
            data = IQComm.readIQCommPar(IQPar.IQParODLengthPreoperate);
            ODLengthPreoperate = data[0];
            data = IQComm.readIQCommPar(IQPar.IQParODLengthOperate);
            ODLengthOperate = data[0];
            data = IQComm.readIQCommPar(IQPar.IQParFrameTypeOperate);
            FrameTypeOperate = data[0];
            data = IQComm.readIQCommPar(IQPar.IQParIsISDUSupported);
            IsISDUSupported = (data[0] == 255);
            data = IQComm.readIQCommPar(IQPar.IQParRealRevisionID);
            RealRevisionID = data[0];
            data = IQComm.readIQCommPar(IQPar.IQParPDInLength);
            // The first byte picks the unit (255 means bytes, anything else bits) and the second
            // holds the length, so PDInLengthBytes is a byte count either way.
            IsPDInBytes = (data[0] == 255);
            PDInLength = data[1];
            PDInLengthBytes = IsPDInBytes ? PDInLength : pdBitToBytes(PDInLength);
            data = IQComm.readIQCommPar(IQPar.IQParPDOutLength);
            IsPDOutBytes = (data[0] == 255);
            PDOutLength = data[1];
            PDOutLengthBytes = IsPDOutBytes ? PDOutLength : pdBitToBytes(PDOutLength);
            data = IQComm.readIQCommPar(IQPar.IQParIsInterleaveMode);
            IsInterleaveMode = (data[0] == 255);
            data = IQComm.readIQCommPar(IQPar.IQParRealDeviceVendorID);
            RealDeviceVendorID = (UInt16)(data[0] * 256 + data[1]);
            data = IQComm.readIQCommPar(IQPar.IQParRealDeviceID);
            // Three bytes, high first, so the ID fits in 24 bits: 0x01, 0x02, 0x03 gives 66051.
            RealDeviceID = (UInt32)(data[0] * 256 * 256 + data[1] * 256 + data[2]);
            data = IQComm.readIQCommPar(IQPar.IQParRealDeviceFunctionID);
            RealDeviceFunctionID = (UInt16)(data[0] * 256 + data[1]);
            data = IQComm.readIQCommPar(IQPar.IQParRealConnectionBaudrate);
            // Plain cast of the raw byte, so a value that matches no named member is kept without
            // error.
            RealConnectionBaudrate = (IOLCommBaudrate)data[0];
        }
        /// <summary>
        /// Rounds a bit count up to whole bytes: 12 gives 12 &gt;&gt; 3 = 1 with a remainder of 4,
        /// so 2; 16 gives exactly 2; 0 gives 0.
        /// </summary>
        private byte pdBitToBytes(byte bitNum)
        {
            byte ret = (byte)(bitNum >> 3);
            if ((bitNum - (ret << 3)) != 0)
                ret++;
            return ret;
        }
    }
}
