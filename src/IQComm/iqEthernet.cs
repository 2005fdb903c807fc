/*
 * Finds iqInterface boxes on the local IPv4 networks by UDP broadcast and exchanges
 * length-prefixed frames with one of them over TCP. findIQInterfaces and the auto mode of connect
 * both walk nextFoundIQInterface, which runs sendUdpBroadcast once for each usable local address
 * and yields each reply as it arrives. connect opens a TcpClient, starts the asynchronous read
 * chain in tcpRecvCallBack, and only then runs the caller's connect action. tcpRecvCallBack shares
 * tcp, isFirstByte, firstByte, recvBuffer and moreToRecv with connect and disconnect. Each
 * completed frame goes to the MessageReceivedHandler given to connect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace IQComm
{
    /// <summary>
    /// Result of one discovery reply. sendUdpBroadcast fills in the endpoint and MAC, and
    /// nextFoundIQInterface adds the local address and the name of the adapter the reply came
    /// through.
    /// </summary>
    public sealed class IQEthernetConnectionInfo
    {
        public IPEndPoint iqInterfaceIPEndPoint = null;
        public PhysicalAddress iqMacAddr = null;
        public IPAddress PCLocalIP = null;
        public string NetworkName = null;
    }

    public sealed class IQEthernet : IQCommIface
    {
        private const int BroadcastPort = 30718;
        /// <summary>
        /// Payload sent unchanged in every discovery broadcast to BroadcastPort.
        /// </summary>
        static readonly byte[] BroadcastMessage = { 0, 1, 0, 246 };

        /// <summary>
        /// Endpoint that connect uses. In auto mode it is null until connect copies one in from a
        /// discovery reply.
        /// </summary>
        private IPEndPoint iqIPEndPoint = null;
        public IPEndPoint iqInterfaceIPEndPoint { get { return iqIPEndPoint; } }

        /// <summary>
        /// Sends one discovery broadcast from the given local address and yields one connection
        /// info per reply. It stops when a receive fails, which includes 200 ms passing with no
        /// further reply. Binding to port 0 lets the OS choose a free port, and replies arrive on
        /// that port. If binding or sending throws a SocketException, the sequence is empty.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<IQEthernetConnectionInfo> sendUdpBroadcast(IPAddress pcLocalIPAddr)
        {
            UdpClient udpClient = null;
            IPEndPoint broadcastIPEndPoint = new IPEndPoint(IPAddress.Broadcast, BroadcastPort);
            try
            {
                udpClient = new UdpClient(new IPEndPoint(pcLocalIPAddr, 0));
                udpClient.Client.ReceiveTimeout = 200; // in ms
                udpClient.Send(BroadcastMessage, BroadcastMessage.Length, broadcastIPEndPoint);
            }
            catch (SocketException)
            {
                if (udpClient != null) { udpClient.Close(); }
                yield break;
            }
            // Each reply is yielded as it arrives. A caller that stops early disposes the
            // enumerator, which closes the socket in the finally block.
            try
            {
                while (true)
                {
                    IPEndPoint respondedIPEndPoint = new IPEndPoint(IPAddress.Any, 0);
                    byte[] rspBytes;
                    try
                    {
                        rspBytes = udpClient.Receive(ref respondedIPEndPoint);
                    }
                    catch (SocketException)
                    {
                        if (udpClient != null) { udpClient.Close(); }
                        break;
                    }

                    IQEthernetConnectionInfo foundEthernetConnection = new IQEthernetConnectionInfo();
                    foundEthernetConnection.iqInterfaceIPEndPoint = respondedIPEndPoint;
                    // Every reply is given port 10001 for the later TCP connection, whatever port
                    // the reply came from.
                    foundEthernetConnection.iqInterfaceIPEndPoint.Port = 10001;
                    // The MAC address is the six bytes at offset 24 of the reply.
                    foundEthernetConnection.iqMacAddr = new PhysicalAddress(new List<byte>(rspBytes).GetRange(24, 6).ToArray());

                    yield return foundEthernetConnection;
                }
            }
            finally
            {
                udpClient.Close();
            }
        }

        /// <summary>
        /// Covers each adapter that is up and not loopback, and each non-loopback IPv4 address on
        /// it. A box that answers on two local addresses is yielded twice. The search is lazy, so a
        /// caller that stops at the first reply never broadcasts on the remaining adapters.
        /// </summary>
        private static IEnumerable<IQEthernetConnectionInfo> nextFoundIQInterface()
        {
            foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                    networkInterface.OperationalStatus != OperationalStatus.Up)
                {
                    continue;
                }
                foreach (UnicastIPAddressInformation info in networkInterface.GetIPProperties().UnicastAddresses)
                {
                    if (info.Address.AddressFamily != AddressFamily.InterNetwork ||
                        IPAddress.IsLoopback(info.Address))
                    {
                        continue;
                    }
                    foreach (IQEthernetConnectionInfo foundConnectionInfo in sendUdpBroadcast(info.Address))
                    {
                        foundConnectionInfo.PCLocalIP = info.Address;
                        foundConnectionInfo.NetworkName = networkInterface.Name;
                        yield return foundConnectionInfo;
                    }
                }
            }
        }

        /// <summary>
        /// Drains the whole search into a list, so it waits out the receive timeout once for every
        /// usable local address.
        /// </summary>
        public static List<IQEthernetConnectionInfo> findIQInterfaces()
        {
            // search in all Ethernet interfaces - by UDP broadcast
            return new List<IQEthernetConnectionInfo>(nextFoundIQInterface());
        }

        /// <summary>
        /// A null endpoint leaves isAuto true, so connect searches the LANs. Otherwise a new
        /// endpoint with the same address and port is kept and used directly.
        /// </summary>
        public IQEthernet(IPEndPoint _iqInterfaceIPEndPoint)
        {
            if(_iqInterfaceIPEndPoint != null)
            {
                this.iqIPEndPoint = new IPEndPoint(_iqInterfaceIPEndPoint.Address, _iqInterfaceIPEndPoint.Port);
                isAuto = false;
            }
        }

        private TcpClient tcp = null;

        private bool isAuto = true;

        private MessageReceivedHandler messageReceived = null;

        /// <summary>
        /// True while the next read is the one-byte length of a frame, and false while the frame
        /// body is being read.
        /// </summary>
        private bool isFirstByte = true;

        private byte[] firstByte = new byte[1];

        /// <summary>
        /// Current frame: the length byte at index 0, followed by that many body bytes.
        /// </summary>
        private byte[] recvBuffer = null;

        /// <summary>
        /// Number of body bytes still missing from the current frame.
        /// </summary>
        private int moreToRecv;

        /// <summary>
        /// Returns the endpoint as text on success. On any failure it throws IQCommException, after
        /// disconnect has released the client.
        /// </summary>
        public string connect(Func<bool> tryConnectAction, MessageReceivedHandler MessageReceived)
        {
            string retStr;
            // auto search iqInterface in Ethernets
            if (isAuto)
            {
                // Each box that is found is tried in turn through a recursive call with isAuto
                // cleared. A box that fails is skipped and the next one is tried. The finally
                // block sets isAuto back to true even after a success, so the next connect
                // searches again instead of reusing iqIPEndPoint.
                foreach (IQEthernetConnectionInfo curFoundIface in IQEthernet.nextFoundIQInterface())
                {
                    try
                    {
                        iqIPEndPoint = curFoundIface.iqInterfaceIPEndPoint;
                        isAuto = false;
                        retStr = this.connect(tryConnectAction, MessageReceived);
                        return retStr;
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        isAuto = true;
                    }
                }// for each found iface
                // Reached when no box replied, or when every box that was found failed to connect.
                throw new IQCommException("iqInterface is not found in LANs (Ethernet), check settings");
            }// if is auto

            // connect to iqInterface with set IP address
            try
            {
                tcp = new TcpClient();
                // These timeouts bound synchronous calls such as the Write in send. The read chain
                // uses BeginRead, which they do not bound.
                tcp.ReceiveTimeout = 1000;
                tcp.SendTimeout = 1000;
                tcp.Connect(iqIPEndPoint);

                messageReceived = MessageReceived;

                isFirstByte = true;

                // The read chain starts before tryConnectAction runs, so frames the box sends in
                // answer to that action already reach messageReceived.
                tcp.GetStream().BeginRead(this.firstByte, 0, 1, tcpRecvCallBack, tcp.GetStream());

                if (tryConnectAction != null && !tryConnectAction())
                {
                    throw new IQCommException("connect action failed");
                }

                retStr = iqIPEndPoint.ToString();
            }
            catch (Exception E)
            {
                // Closes the half-built client so IsConnected is false before the error is thrown.
                disconnect();
                throw new IQCommException("Can not connect to " + iqIPEndPoint.ToString() + " - " + E.Message);
            }

            return retStr;
        }

        /// <summary>
        /// Also works when tcp is null; in that case it only resets the receive state and the
        /// handler. An open connection is shut down in both directions, closed, and followed by a
        /// 100 ms pause.
        /// </summary>
        public void disconnect()
        {
            if (IsConnected)
            {
                tcp.Client.Shutdown(SocketShutdown.Both);
                tcp.Close();
                Thread.Sleep(100);
            }
            else if (tcp != null)
            {
                // A client that never connected, or whose connection ended, still holds a socket.
                tcp.Close();
            }
            isFirstByte = true;
            // With tcp null, a read that is still pending returns at the IsConnected check in
            // tcpRecvCallBack.
            tcp = null;
            messageReceived = null;
        }

        public bool IsConnected
        {
            get { return tcp != null && tcp.Connected; }
        }

        /// <summary>
        /// Writes the bytes as given in one synchronous call bounded by the 1000 ms SendTimeout. No
        /// length byte is added here.
        /// </summary>
        public void send(List<byte> message)
        {
            if (!IsConnected) throw new IQCommException("No connection");

            tcp.GetStream().Write(message.ToArray(), 0, message.Count);
        }

        /// <summary>
        /// Each call completes one BeginRead and starts the next. For a first byte of 5, recvBuffer
        /// gets 6 bytes and 5 more are requested into indices 1 to 5. If only 3 arrive, moreToRecv
        /// drops to 2 and the next read starts at offset 1 + 5 - 2 = 4. A complete body hands the
        /// whole buffer, length byte included, to messageReceived.
        /// </summary>
        public void tcpRecvCallBack(IAsyncResult ar)
        {
            // After disconnect, tcp is null and the pending read ends here without EndRead.
            if (!IsConnected) return;
            try
            {
                int numberOfBytesRead = tcp.GetStream().EndRead(ar);

                if (isFirstByte)
                {
                    // A zero-byte read means the box closed the stream, so the connection is closed
                    // too and IsConnected turns false.
                    if (numberOfBytesRead == 1) // first byte in package
                    {
                        recvBuffer = new byte[firstByte[0] + 1];

                        recvBuffer[0] = firstByte[0];

                        isFirstByte = false;

                        moreToRecv = firstByte[0];

                        tcp.GetStream().BeginRead(recvBuffer, 1, moreToRecv, tcpRecvCallBack, tcp.GetStream());
                    }
                    else
                    {
                        tcp.Close();
                    }
                }
                else
                {
                    // The full-frame check comes before the zero-byte check, so a read that
                    // exactly fills the missing count always delivers the frame.
                    if (numberOfBytesRead == moreToRecv)
                    {
                        // The handler runs on the read callback thread, and the next frame is not
                        // read until it returns.
                        if (messageReceived != null) { messageReceived(new List<byte>(recvBuffer)); }
                        isFirstByte = true;
                        tcp.GetStream().BeginRead(this.firstByte, 0, 1, tcpRecvCallBack, tcp.GetStream());
                    }
                    else if (numberOfBytesRead == 0) // the box closed the stream within a frame
                    {
                        tcp.Close();
                    }
                    else // less bytes even if it should be more of them
                    {
                        moreToRecv -= numberOfBytesRead;
                        tcp.GetStream().BeginRead(recvBuffer, 1 + firstByte[0] - moreToRecv, moreToRecv, tcpRecvCallBack, tcp.GetStream());
                    }
                }
            }
            catch
            {
                // A reset connection or a failing handler ends reception, so the connection is
                // closed and IsConnected turns false instead of the reads silently stopping.
                ((NetworkStream)ar.AsyncState).Close();
            }
        }
    }
}
