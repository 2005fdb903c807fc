/*
 * Declares channel codes and a link contract; connect receives a connection-attempt callback plus
 * a message handler and returns a string.
 */
using System;
using System.Collections.Generic;

namespace IQComm
{
    /// <summary>
    /// Channel values use only the top two bits of a byte.
    /// </summary>
    public enum IQCommChannel
    {
        Error = 0x00,
        IOLink = 0x40,
        IQMonitor = 0x80,
        IQInterface = 0xc0
    }

    public interface IQCommIface
    {
        string connect(Func<bool> tryConnectAction, MessageReceivedHandler MessageReceived);
        void disconnect();
        bool IsConnected { get; }
        void send(List<byte> message);
    }
}
