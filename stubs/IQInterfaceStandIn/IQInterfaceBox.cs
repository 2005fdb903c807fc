// IQInterfaceBox: a plain stand-in for the iqInterface box, so that the project's code can run
// without the hardware. The box is a device and is not rebuilt here: this class only keeps the
// state that its commands set (IQ parameters, power byte, master and device status, process data,
// OD data, events, OD requests, ISDU storage, direct mode octets, flash buffers) and answers each
// command from that state. It serves the frames of IQCommunication over TCP on Address (127.0.0.1
// unless set) or on a serial line (a socat pty) and answers the UDP discovery request on Address.
// It refuses every upgrade code (0x1205): that check is the box's and stays in force.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using IQComm;
using IQTool;

namespace IQInterfaceStandIn
{
    public class IQInterfaceBox
    {
        /// <summary>The serial line settings: 115200 baud, 8 data bits, no parity, one stop bit</summary>
        public const int SerialBaudRate = 115200;
        public const int DiscoveryPort = 30718;

        public List<KeyValuePair<IQPar, List<byte>>> ParWrites = new List<KeyValuePair<IQPar, List<byte>>>();
        public List<byte> DevicePDIn = new List<byte>();
        public bool DevicePDInInvalid = true;
        public List<List<byte>> Events = new List<List<byte>>();
        public List<List<byte>> ISDUs = new List<List<byte>>();
        public List<byte> MasterPDOut = new List<byte>();
        public IQMstState MasterState = IQMstState.Inactive;
        public List<byte> MasterPDIn = new List<byte> { 0x01, 0x02 };
        public Dictionary<int, List<byte>> DeviceParams = new Dictionary<int, List<byte>>();
        public Dictionary<int, List<byte>> FlashBlocks = new Dictionary<int, List<byte>>();
        public byte Power;
        public List<byte> DirectMode = new List<byte>();
        /// <summary>The local address that the TCP listener and the discovery socket bind</summary>
        public IPAddress Address = IPAddress.Loopback;

        private readonly object sync = new object();
        private readonly Dictionary<IQPar, List<byte>> pars = new Dictionary<IQPar, List<byte>>();
        private IQDevState deviceState = IQDevState.Inactive;
        private List<byte> pdOutFromMaster = null;
        private readonly List<List<byte>> odRequests = new List<List<byte>>();
        private List<byte> odWriteResult, odReadResult;
        private readonly byte[] flashBuffer = new byte[FlashData.FLASH_DATA_BUFFER_SIZE_AS_BYTES];

        private volatile bool running;
        private TcpListener listener;
        private TcpClient client;
        private SerialPort serial;
        private UdpClient udp;

        /// <summary>An error answer: the 16-bit code goes back instead of data</summary>
        private class BoxError : Exception
        {
            public readonly ushort Code;
            public BoxError(ushort code) { Code = code; }
        }

        public IQInterfaceBox()
        {
            pars[IQPar.IQParIQIOperMode] = new List<byte> { (byte)IQOperMode.IOLMaster };
            pars[IQPar.IQParBootVersion] = new List<byte> { 1, 2, 0, 3 };
            pars[IQPar.IQParApplVersion] = new List<byte> { 1, 4, 0, 2 };
            // hardware revision 2.1, serial number 20150810, USB, Ethernet, master, device and monitor, customer "01"
            pars[IQPar.IQParProductInfo] = new List<byte> { 2, 1, 0, 0, 0, 0, 0x01, 0x33, 0x7A, 0x1A, 0x76, 0, (byte)'0', (byte)'1' };
            pars[IQPar.IQParMstStackVersion] = Ascii("IOL master stack V1.1.3");
            pars[IQPar.IQParDevStackVersion] = Ascii("IOL device stack V1.1.2");
            // master port configuration (IOLMstConfig): 0.1 ms units big-endian, ids big-endian,
            // serial number as length then characters, flags as 255/0
            pars[IQPar.IQParConfigCycleTimeOperate] = new List<byte> { 0, 20 };
            pars[IQPar.IQParConfigRestOfCycleTime] = new List<byte> { 0, 10 };
            pars[IQPar.IQParConfigRevisionID] = new List<byte> { 0x11 };
            pars[IQPar.IQParInspectionLevel] = new List<byte> { 1 };
            pars[IQPar.IQParDeviceVendorID] = new List<byte> { 0x04, 0xD2 };
            pars[IQPar.IQParDeviceID] = new List<byte> { 0x01, 0x02, 0x03 };
            pars[IQPar.IQParDeviceSernum] = new List<byte> { 6 }.Concat(Ascii("SN0042")).ToList();
            pars[IQPar.IQParDSActivState] = new List<byte> { 0 };
            pars[IQPar.IQParDSDownloadEnable] = new List<byte> { 255 };
            pars[IQPar.IQParDSUploadEnable] = new List<byte> { 0 };
            // the connected device (IOLDeviceProperties)
            pars[IQPar.IQParMasterCycleTime] = new List<byte> { 0, 20 };
            pars[IQPar.IQParMinCycleTime] = new List<byte> { 0, 10 };
            pars[IQPar.IQParIsSIOSupported] = new List<byte> { 255 };
            pars[IQPar.IQParODLengthPreoperate] = new List<byte> { 8 };
            pars[IQPar.IQParODLengthOperate] = new List<byte> { 2 };
            pars[IQPar.IQParFrameTypeOperate] = new List<byte> { 2 };
            pars[IQPar.IQParIsISDUSupported] = new List<byte> { 255 };
            pars[IQPar.IQParRealRevisionID] = new List<byte> { 0x11 };
            pars[IQPar.IQParPDInLength] = new List<byte> { 255, 2 };
            pars[IQPar.IQParPDOutLength] = new List<byte> { 0, 8 };
            pars[IQPar.IQParIsInterleaveMode] = new List<byte> { 0 };
            pars[IQPar.IQParRealDeviceVendorID] = new List<byte> { 0x04, 0xD2 };
            pars[IQPar.IQParRealDeviceID] = new List<byte> { 0x01, 0x02, 0x03 };
            pars[IQPar.IQParRealDeviceFunctionID] = new List<byte> { 0x00, 0x01 };
            pars[IQPar.IQParRealConnectionBaudrate] = new List<byte> { (byte)IOLCommBaudrate.COM2 };
            // the emulated device: direct parameter page 1 (3.0 ms, ISDU, revision 1.1, PD In 2 bytes,
            // PD Out 8 bits, vendor, device and function ids) and the COM2 baud rate
            pars[IQPar.IQParGenDevDirPage] = new List<byte> { 0x1E, 0x01, 0x11, 0x81, 0x08, 0x04, 0xD2, 0x01, 0x02, 0x03, 0x00, 0x01 };
            pars[IQPar.IQParGenDevSupportedBaudrate] = new List<byte> { 1 };
            // OD map of the connected device: vendor name, product name, serial number
            DeviceParams[0x10 * 256] = Ascii("Vendor");
            DeviceParams[0x12 * 256] = Ascii("Sensor");
            DeviceParams[0x15 * 256] = Ascii("SN0042");
        }

        private static List<byte> Ascii(string text)
        {
            return Encoding.ASCII.GetBytes(text).ToList();
        }

        #region state for tests

        public List<byte> GetPar(IQPar par)
        {
            lock (sync) return pars.ContainsKey(par) ? new List<byte>(pars[par]) : null;
        }

        public void SetPar(IQPar par, List<byte> value)
        {
            lock (sync) pars[par] = new List<byte>(value);
        }

        public void SetDeviceState(IQDevState state)
        {
            lock (sync) deviceState = state;
        }

        /// <summary>
        /// Queues a master request to the emulated device as GetODReq gives it; for WriteErr and
        /// ReadErr, data starts with the 2-byte error code. A Write also lands in ISDU storage.
        /// </summary>
        public void QueueODRequest(IQODReqType type, ushort index, byte subIndex, List<byte> data)
        {
            lock (sync)
            {
                odRequests.Add(new List<byte> { (byte)type, (byte)(index & 0xff), (byte)(index >> 8), subIndex }.Concat(data).ToList());
                List<byte> isdu = FindISDU(index, subIndex);
                if (type == IQODReqType.Write && isdu != null)
                {
                    isdu.RemoveRange(5, isdu.Count - 5);
                    isdu.AddRange(data);
                }
            }
        }

        public void SetPDOutFromMaster(List<byte> pdOut)
        {
            lock (sync) pdOutFromMaster = new List<byte>(pdOut);
        }

        #endregion

        #region frames

        /// <summary>
        /// The 6-bit check of a frame: start from 0x52, XOR in the channel bits and every byte
        /// after the channel byte, then fold the 8 bits into 6: bit 5 is the parity of the odd bits,
        /// bit 4 of the even bits, bits 3..0 the parities of the pairs 7/6, 5/4, 3/2 and 1/0.
        /// </summary>
        private static byte Checksum(IList<byte> frame)
        {
            int c = 0x52 ^ (frame[1] & 0xc0);
            for (int i = 2; i <= frame[0]; i++) c ^= frame[i];
            Func<int, int> bit = n => (c >> n) & 1;
            return (byte)((bit(7) ^ bit(5) ^ bit(3) ^ bit(1)) << 5 | (bit(6) ^ bit(4) ^ bit(2) ^ bit(0)) << 4
                | (bit(7) ^ bit(6)) << 3 | (bit(5) ^ bit(4)) << 2 | (bit(3) ^ bit(2)) << 1 | (bit(1) ^ bit(0)));
        }

        private static List<byte> Frame(int channel, byte command, List<byte> data)
        {
            List<byte> frame = new List<byte> { (byte)(data.Count + 2), (byte)channel, (byte)(command | 0x80) };
            frame.AddRange(data);
            frame[1] |= Checksum(frame);
            return frame;
        }

        /// <summary>Answers one request frame (length byte, channel and checksum, command, data)</summary>
        private List<byte> Answer(List<byte> frame)
        {
            int channel = frame[1] & 0xc0;
            byte command = frame[2];
            List<byte> data = frame.GetRange(3, frame.Count - 3);
            try
            {
                if ((frame[1] & 0x3f) != Checksum(frame)) throw new BoxError(0x1203);
                List<byte> answer;
                lock (sync)
                {
                    if (channel == (int)IQCommChannel.IOLink) answer = IOLink(command, data);
                    else if (channel == (int)IQCommChannel.Error) throw new BoxError(0x1206);
                    else answer = Boot(command, data);
                }
                return Frame(channel, command, answer);
            }
            catch (BoxError e)
            {
                return Frame(0, command, new List<byte> { (byte)(e.Code >> 8), (byte)e.Code });
            }
            catch (ArgumentException)
            {
                // a request too short for its command
                return Frame(0, command, new List<byte> { 0x12, 0x05 });
            }
        }

        private static int Key(List<byte> data)
        {
            return (data[1] << 8 | data[0]) * 256 + data[2];
        }

        private List<byte> FindISDU(int index, int subIndex)
        {
            return ISDUs.FirstOrDefault(i => (i[1] << 8 | i[0]) == index && i[2] == subIndex);
        }

        private List<byte> FindISDU(List<byte> data)
        {
            List<byte> isdu = FindISDU(data[1] << 8 | data[0], data[2]);
            if (isdu == null) throw new BoxError(0x1705);
            return isdu;
        }

        private static List<byte> TakeFirst(List<List<byte>> queue, ushort errorWhenEmpty)
        {
            if (queue.Count == 0) throw new BoxError(errorWhenEmpty);
            List<byte> first = queue[0];
            queue.RemoveAt(0);
            return first;
        }

        private List<byte> IOLink(byte command, List<byte> data)
        {
            List<byte> none = new List<byte>();
            switch ((IQCommand)command)
            {
                case IQCommand.WriteIQPar:
                    IQPar par = (IQPar)data[0];
                    if (!pars.ContainsKey(par)) throw new BoxError(0x1501);
                    pars[par] = data.GetRange(1, data.Count - 1);
                    ParWrites.Add(new KeyValuePair<IQPar, List<byte>>(par, new List<byte>(pars[par])));
                    return none;
                case IQCommand.ReadIQPar:
                    if (!pars.ContainsKey((IQPar)data[0])) throw new BoxError(0x1501);
                    return new List<byte>(pars[(IQPar)data[0]]);
                case IQCommand.SetOperMode:
                    // the mode codes equal the state codes, except Auto, which ends in Operate here
                    if (data[0] > (byte)IQMstMode.Operate) throw new BoxError(0x1205);
                    MasterState = data[0] == (byte)IQMstMode.Auto ? IQMstState.Operate : (IQMstState)data[0];
                    return none;
                case IQCommand.GetMstStatus:
                    return new List<byte> { (byte)((int)MasterState | (Events.Count > 0 ? 0x20 : 0)) }.Concat(MasterPDIn).ToList();
                case IQCommand.SetPDOut:
                    MasterPDOut = data;
                    return none;
                case IQCommand.ODWriteReq:
                    DeviceParams[Key(data)] = data.GetRange(3, data.Count - 3);
                    odWriteResult = new List<byte> { 0 };
                    return none;
                case IQCommand.ODWriteRsp:
                    if (odWriteResult == null) throw new BoxError(0x1601);
                    return odWriteResult;
                case IQCommand.ODReadReq:
                    odReadResult = DeviceParams.ContainsKey(Key(data))
                        ? new List<byte> { 0 }.Concat(DeviceParams[Key(data)]).ToList()
                        : new List<byte> { 0x80, 0x11 };
                    return none;
                case IQCommand.ODReadRsp:
                    if (odReadResult == null) throw new BoxError(0x1601);
                    return odReadResult;
                case IQCommand.GetEvent:
                    return TakeFirst(Events, 0x1601);
                case IQCommand.SendEvent:
                    Events.Add(data);
                    return none;
                case IQCommand.GetDevStatus:
                    int status = (int)deviceState | (pdOutFromMaster == null ? 0x08 : 0) | (DevicePDInInvalid ? 0x10 : 0)
                        | (odRequests.Count > 0 ? 0x40 : 0);
                    return new List<byte> { (byte)status }.Concat(pdOutFromMaster ?? none).ToList();
                case IQCommand.SetPDIn:
                    DevicePDInInvalid = data[0] == 1;
                    DevicePDIn = data.GetRange(1, data.Count - 1);
                    return none;
                case IQCommand.GetODReq:
                    return TakeFirst(odRequests, 0x1701);
                case IQCommand.AddISDU:
                    if (data.Count < 5) throw new BoxError(0x1702);
                    if (data.Count - 5 > data[4]) throw new BoxError(0x170b);
                    List<byte> old = FindISDU(data[1] << 8 | data[0], data[2]);
                    if (old != null) ISDUs[ISDUs.IndexOf(old)] = data;
                    else ISDUs.Add(data);
                    return none;
                case IQCommand.RemoveISDU:
                    ISDUs.Remove(FindISDU(data));
                    return none;
                case IQCommand.RemoveAllISDU:
                    ISDUs.Clear();
                    return none;
                case IQCommand.GetISDU:
                    int address = data[1] << 8 | data[0];
                    if (address >= ISDUs.Count) throw new BoxError(0x1705);
                    return new List<byte>(ISDUs[address]);
                case IQCommand.GetISDUVal:
                    return FindISDU(data).Skip(5).ToList();
                case IQCommand.SetISDUVal:
                    List<byte> isdu = FindISDU(data);
                    if (data.Count - 3 > isdu[4]) throw new BoxError(0x170b);
                    isdu.RemoveRange(5, isdu.Count - 5);
                    isdu.AddRange(data.GetRange(3, data.Count - 3));
                    return none;
                case IQCommand.WriteDM:
                    DirectMode = data;
                    return none;
                case IQCommand.ReadDM:
                    return new List<byte>(DirectMode);
                default:
                    throw new BoxError(0x1204);
            }
        }

        /// <summary>IQInterface and IQMonitor channels: the power byte and the boot commands</summary>
        private List<byte> Boot(byte command, List<byte> data)
        {
            List<byte> none = new List<byte>();
            if (command == 0x7f)
            {
                if (data[0] == 0x02) return new List<byte> { Power };
                if (data[0] == 0x01) { Power = data[3]; return none; }
                throw new BoxError(0x1205);
            }
            switch ((IQCommandBoot)command)
            {
                case IQCommandBoot.ENTER_BOOT:
                case IQCommandBoot.EXIT_BOOT:
                case IQCommandBoot.ENTER_SF_MODE:
                case IQCommandBoot.INIT_SF_MODE:
                case IQCommandBoot.LEAVE_SF_MODE:
                case IQCommandBoot.INVERT_BOOTFLAG:
                case IQCommandBoot.RESET:
                case IQCommandBoot.VERIFY_FLASH:
                    return none;
                case IQCommandBoot.UPGRADE_MODES:
                    // the upgrade check is the box's: every code is refused
                    throw new BoxError(0x1205);
                case IQCommandBoot.ERASE_FLASH:
                    FlashBlocks.Remove(data[0]);
                    return none;
                case IQCommandBoot.SEND_FLASH_BUFFER:
                    int page = data[0];
                    if (data.Count != 1 + FlashData.FLASH_DATA_PAGE_SIZE_AS_BYTES || page >= FlashData.FLASH_DATA_BUFFER_SIZE_AS_PAGES) throw new BoxError(0x1205);
                    data.CopyTo(1, flashBuffer, page * FlashData.FLASH_DATA_PAGE_SIZE_AS_BYTES, FlashData.FLASH_DATA_PAGE_SIZE_AS_BYTES);
                    return none;
                case IQCommandBoot.WRITE_FLASH_BUFFER:
                    FlashAddress addr = new FlashAddress(BitConverter.ToUInt32(data.ToArray(), 1));
                    // FlashBlock computes the CRC-16 of its buffers; the received buffer is the first one
                    List<byte> blockBytes = flashBuffer.Concat(new byte[(FlashData.FLASH_BLOCK_SIZE_AS_BUFFERS - 1) * flashBuffer.Length]).ToList();
                    if (new FlashBlock(blockBytes, 0).Buffers[0].CRC != BitConverter.ToUInt16(data.ToArray(), 5)) throw new BoxError(0x1301);
                    if (!FlashBlocks.ContainsKey((int)addr.BlockAddr))
                        FlashBlocks[(int)addr.BlockAddr] = Enumerable.Repeat((byte)0xff, FlashData.FLASH_BLOCK_SIZE_AS_BUFFERS * flashBuffer.Length).ToList();
                    List<byte> block = FlashBlocks[(int)addr.BlockAddr];
                    int at = (int)addr.BufferAddr * flashBuffer.Length;
                    block.RemoveRange(at, flashBuffer.Length);
                    block.InsertRange(at, flashBuffer);
                    return none;
                default:
                    throw new BoxError(0x1204);
            }
        }

        #endregion

        #region transport

        /// <summary>Listens on Address:port (0 = a free port) and returns the port</summary>
        public int StartTcp(int port)
        {
            running = true;
            listener = new TcpListener(Address, port);
            listener.Start();
            Background(() =>
            {
                while (running)
                {
                    TcpClient next = listener.AcceptTcpClient();
                    // one client at a time: a new connection replaces the old one
                    lock (sync)
                    {
                        if (client != null) client.Close();
                        client = next;
                    }
                    Background(() => Serve(next.GetStream()));
                }
            });
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        /// <summary>Serves frames on a serial device (115200 8N1)</summary>
        public void StartSerial(string path)
        {
            running = true;
            serial = new SerialPort(path, SerialBaudRate, Parity.None, 8, StopBits.One);
            serial.ReadTimeout = 200;
            serial.Open();
            Background(() => Serve(serial.BaseStream));
        }

        /// <summary>Answers the discovery request {0,1,0,246} on UDP 30718 of Address with 30 bytes, MAC in 24-29</summary>
        public void StartDiscovery()
        {
            running = true;
            udp = new UdpClient(new IPEndPoint(Address, DiscoveryPort));
            Background(() =>
            {
                while (running)
                {
                    IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] request = udp.Receive(ref from);
                    if (!request.SequenceEqual(new byte[] { 0, 1, 0, 246 })) continue;
                    byte[] reply = new byte[30];
                    new byte[] { 0x02, 0x00, 0x00, 0x00, 0x00, 0x01 }.CopyTo(reply, 24);
                    udp.Send(reply, reply.Length, from);
                }
            });
        }

        public void Stop()
        {
            running = false;
            lock (sync)
            {
                if (listener != null) listener.Stop();
                if (client != null) client.Close();
                if (serial != null) serial.Close();
                if (udp != null) udp.Close();
                listener = null; client = null; serial = null; udp = null;
            }
        }

        private static void Background(Action action)
        {
            // a closed socket or port ends its thread
            new Thread(() => { try { action(); } catch (Exception) { } }) { IsBackground = true }.Start();
        }

        /// <summary>Reads frames (length byte N, then N bytes) and writes each answer back</summary>
        private void Serve(Stream stream)
        {
            while (running)
            {
                List<byte> frame = Read(stream, 1);
                frame.AddRange(Read(stream, frame[0]));
                if (frame.Count < 3) continue;
                byte[] answer = Answer(frame).ToArray();
                stream.Write(answer, 0, answer.Length);
                stream.Flush();
            }
        }

        private List<byte> Read(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            for (int got = 0; got < count;)
            {
                int n;
                try { n = stream.Read(buffer, got, count - got); }
                catch (TimeoutException) { if (running) continue; throw; }
                if (n <= 0) throw new IOException("closed");
                got += n;
            }
            return buffer.ToList();
        }

        #endregion
    }
}
