using System;
using System.Net;
using IQComm;
using IQInterfaceStandIn;

namespace IQTool.Tests
{
    /// <summary>
    /// Base of the tests that talk to the box stand-in, started on a free loopback port.
    /// </summary>
    public class BoxTest : IDisposable
    {
        protected readonly IQInterfaceBox Box = new IQInterfaceBox();
        protected readonly int Port;

        public BoxTest()
        {
            Port = Box.StartTcp(0);
        }

        protected IQCommunication NewComm()
        {
            return new IQCommunication(new IQEthernet(new IPEndPoint(IPAddress.Loopback, Port)), new IQCommSettings());
        }

        public void Dispose()
        {
            Box.Stop();
        }
    }
}
