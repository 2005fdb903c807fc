using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;

namespace IQComm
{
    public sealed class IQComport : IQCommIface
    {
        /// <summary>
        /// The box's USB link runs at this fixed rate, 8 data bits, no parity, one stop bit.
        /// </summary>
        public const int BaudRate = 115200;

        private const string AutoComport = "auto";

        /// <summary>
        /// How long a wait for the first byte of a frame lasts before the reader looks again
        /// whether the port is still open.
        /// </summary>
        private const int FirstByteWaitMS = 100;

        /// <summary>
        /// "auto" first, then the ports of this machine.
        /// </summary>
        public static List<string> getComports()
        {
            List<string> comports = new List<string>() { AutoComport };
            comports.AddRange(SerialPort.GetPortNames());
            return comports;
        }

        private string comportName;
        private IQComportSettings settings;
        private SerialPort port = null;
        private Thread reader = null;
        private MessageReceivedHandler messageReceived = null;
        private int interbyteTimeoutMS;

        private string connectedComport = null;
        /// <summary>
        /// The port that answered the last connect
        /// </summary>
        public string ConnectedComport { get { return connectedComport; } }

        public IQComport(string comport, IQComportSettings _settings)
        {
            comportName = comport;
            settings = (IQComportSettings)_settings.Clone();
        }

        public string connect(Func<bool> tryConnectAction, MessageReceivedHandler MessageReceived)
        {
            if (comportName != AutoComport)
            {
                return connect(comportName, tryConnectAction, MessageReceived);
            }
            // auto: each port in turn until one passes the connect action
            foreach (string name in SerialPort.GetPortNames())
            {
                try
                {
                    return connect(name, tryConnectAction, MessageReceived);
                }
                catch (Exception)
                {
                }
            }
            throw new IQCommException("iqInterface is not found on comports");
        }

        private string connect(string name, Func<bool> tryConnectAction, MessageReceivedHandler MessageReceived)
        {
            try
            {
                port = new SerialPort(name, BaudRate, Parity.None, 8, StopBits.One);
                port.Open();
                messageReceived = MessageReceived;
                interbyteTimeoutMS = settings.ConnectInterbyteTimeoutMS;

                // The reader runs before tryConnectAction, so replies to its requests arrive
                // through messageReceived.
                reader = new Thread(readLoop) { IsBackground = true };
                reader.Start(port);

                if (tryConnectAction != null && !tryConnectAction())
                {
                    throw new IQCommException("connect action failed");
                }
                interbyteTimeoutMS = settings.InterbyteTimeoutMS;
                connectedComport = name;
            }
            catch (Exception E)
            {
                disconnect();
                throw new IQCommException("Can not connect to " + name + " - " + E.Message);
            }
            return name;
        }

        public void disconnect()
        {
            SerialPort closing = port;
            port = null;
            messageReceived = null;
            if (closing != null)
            {
                closing.Close();
            }
            if (reader != null && reader != Thread.CurrentThread)
            {
                reader.Join();
            }
            reader = null;
        }

        public bool IsConnected
        {
            get { return port != null && port.IsOpen; }
        }

        public void send(List<byte> message)
        {
            if (!IsConnected) throw new IQCommException("No connection");

            port.Write(message.ToArray(), 0, message.Count);
        }

        /// <summary>
        /// Reads frames of one length byte N followed by N bytes and hands all N+1 bytes on. A
        /// frame whose next byte does not come within the interbyte timeout is dropped.
        /// </summary>
        private void readLoop(object state)
        {
            SerialPort serial = (SerialPort)state;
            try
            {
                while (serial == port)
                {
                    serial.ReadTimeout = FirstByteWaitMS;
                    int length;
                    try
                    {
                        length = serial.ReadByte();
                    }
                    catch (TimeoutException)
                    {
                        continue;
                    }
                    byte[] frame = new byte[length + 1];
                    frame[0] = (byte)length;
                    serial.ReadTimeout = interbyteTimeoutMS;
                    try
                    {
                        for (int i = 1; i <= length; i++) frame[i] = (byte)serial.ReadByte();
                    }
                    catch (TimeoutException)
                    {
                        continue;
                    }
                    MessageReceivedHandler handler = messageReceived;
                    if (handler != null) { handler(new List<byte>(frame)); }
                }
            }
            catch
            {
                // A failing port or handler ends reception, so the port is closed and IsConnected
                // turns false instead of the reads silently stopping.
                serial.Close();
            }
        }
    }
}
