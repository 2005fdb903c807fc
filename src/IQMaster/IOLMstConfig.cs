/*
 * Holds a configuration of the master and moves it to and from the master through read and write.
 * Both methods handle the same parameters in the same order. They also use the same encodings:
 * integers high byte first, times in tenths of a millisecond, flags as 255 or 0, and the serial
 * number as a length byte followed by one byte per character. Clone returns a shallow copy, and
 * because the fields are value types or a string, changing the copy leaves the original unchanged.
 * clearDS works on its own and writes only the data storage state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using IQComm;

namespace IQMaster
{
    public class IOLMstConfig : ICloneable
    {
        public double CycleTimeOperateMS;
        public double RestOfCycleTimeMS;
        /// <summary>
        /// Keeps 0x11 until read replaces it, and write sends whatever value is held.
        /// </summary>
        public byte RevisionID = 0x11;
        public InspectionLevel InspectLevel;
        public UInt16 VendorID;
        public UInt32 DeviceID;
        public string DeviceSernum = "";
        public DSActivState DSActivState;
        public bool DownloadEnable;
        public bool UploadEnable;

        /// <summary>
        /// Writes Cleared and then restores the state read first, so the data storage setting ends
        /// as before while passing through Cleared; the order of the two writes matters.
        /// </summary>
        public static void clearDS(IQCommunication IQComm)
        {
            List<byte> data = IQComm.readIQCommPar(IQPar.IQParDSActivState);
            DSActivState dsActiveVal = (DSActivState)data[0];
            data = new List<byte>();
            data.Add((byte)DSActivState.Cleared);
            IQComm.writeIQCommPar(IQPar.IQParDSActivState, data);
            data = new List<byte>();
            data.Add((byte)dsActiveVal);
            IQComm.writeIQCommPar(IQPar.IQParDSActivState, data);
        }

        internal void read(IQComm.IQCommunication IQComm)
        {
            List<byte> data = IQComm.readIQCommPar(IQPar.IQParConfigCycleTimeOperate);
            // Same encoding that write uses below: 0x00, 0x64 gives 100, so 10.0 ms.
            CycleTimeOperateMS = (double)(data[0] * 256 + data[1]) / 10.0;
            data = IQComm.readIQCommPar(IQPar.IQParConfigRestOfCycleTime);
            RestOfCycleTimeMS = (double)(data[0] * 256 + data[1]) / 10.0;
            data = IQComm.readIQCommPar(IQPar.IQParConfigRevisionID);
            RevisionID = data[0];
            data = IQComm.readIQCommPar(IQPar.IQParInspectionLevel);
            InspectLevel = (InspectionLevel)data[0];
            data = IQComm.readIQCommPar(IQPar.IQParDeviceVendorID);
            VendorID = (UInt16)(data[0] * 256 + data[1]);
            data = IQComm.readIQCommPar(IQPar.IQParDeviceID);
            DeviceID = (UInt32)(data[0] * 256 * 256 + data[1] * 256 + data[2]);
            data = IQComm.readIQCommPar(IQPar.IQParDeviceSernum);
            // The reply begins with a length byte; once it is removed, characters are indexed from
            // 0. Reading stops at that length or at the first zero byte, whichever comes first,
            // and each byte becomes the char with the same code.
            byte sernumLength = data[0];
            data.RemoveAt(0);
            StringBuilder sernum = new StringBuilder();
            for (int i = 0; i < sernumLength; i++)
            {
                if (data[i] == 0)
                    break;
                sernum.Append((char)data[i]);
            }
            DeviceSernum = sernum.ToString();
            data = IQComm.readIQCommPar(IQPar.IQParDSActivState);
            this.DSActivState = (DSActivState)data[0];
            data = IQComm.readIQCommPar(IQPar.IQParDSDownloadEnable);
            DownloadEnable = (data[0] == 255);
            data = IQComm.readIQCommPar(IQPar.IQParDSUploadEnable);
            UploadEnable = (data[0] == 255);
        }

        internal void write(IQComm.IQCommunication IQComm)
        {
            List<byte> data = new List<byte>();
            // Rounds to 0.1 ms, scales to tenths and splits the result into a high and a low byte:
            // 30.0 ms gives 300, then 300 / 256 = 1.17 is cast down to 1, and 300 % 256 = 44.
            data.Add((byte)((Math.Round(CycleTimeOperateMS, 1) * 10.0) / 256.0));
            data.Add((byte)((Math.Round(CycleTimeOperateMS, 1) * 10.0) % 256.0));
            IQComm.writeIQCommPar(IQPar.IQParConfigCycleTimeOperate, data);
            data = new List<byte>();
            data.Add((byte)((Math.Round(RestOfCycleTimeMS, 1) * 10.0) / 256.0));
            data.Add((byte)((Math.Round(RestOfCycleTimeMS, 1) * 10.0) % 256.0));
            IQComm.writeIQCommPar(IQPar.IQParConfigRestOfCycleTime, data);
            data = new List<byte>();
            data.Add(RevisionID);
            IQComm.writeIQCommPar(IQPar.IQParConfigRevisionID, data);
            data = new List<byte>();
            data.Add((byte)InspectLevel);
            IQComm.writeIQCommPar(IQPar.IQParInspectionLevel, data);
            data = new List<byte>();
            data.Add((byte)(VendorID / 256));
            data.Add((byte)(VendorID % 256));
            IQComm.writeIQCommPar(IQPar.IQParDeviceVendorID, data);
            data = new List<byte>();
            // Splits the ID into three bytes, high first, which mirrors the three-byte decoding in
            // read.
            data.Add((byte)(DeviceID / (256 * 256)));
            data.Add((byte)(DeviceID % (256 * 256) / 256));
            data.Add((byte)(DeviceID % (256 * 256) % 256));
            IQComm.writeIQCommPar(IQPar.IQParDeviceID, data);
            data = new List<byte>();
            // Sends the character count and then each char cast to a byte, which keeps only its
            // low 8 bits; no zero byte is added at the end.
            data.Add((byte)DeviceSernum.Length);
            foreach (char c in DeviceSernum)
                data.Add((byte)c);
            IQComm.writeIQCommPar(IQPar.IQParDeviceSernum, data);
            data = new List<byte>();
            data.Add((byte)DSActivState);
            IQComm.writeIQCommPar(IQPar.IQParDSActivState, data);
            data = new List<byte>();
            // Sends 255 or 0, since read treats only 255 as true.
            data.Add((byte)(DownloadEnable ? 255 : 0));
            IQComm.writeIQCommPar(IQPar.IQParDSDownloadEnable, data);
            data = new List<byte>();
            data.Add((byte)(UploadEnable ? 255 : 0));
            IQComm.writeIQCommPar(IQPar.IQParDSUploadEnable, data);
        }

        public object Clone()
        {
            // Shallow copy; every field is a value type or an immutable string, so the copy shares
            // nothing that can change.
            return this.MemberwiseClone();
        }
    }
}
