using System;
using System.Collections.Generic;
using System.Text;
using IQComm;
using IQTool;

namespace IQMaster
{
    /// <summary>
    /// Master-mode model of the master tab. It does not poll: the box is read and written only
    /// when a window asks through IQCommMst.
    /// </summary>
    public class IQMaster : IQTabModelIface
    {
        /// <summary>
        /// Never null; its IQComm stays null until the first Connect.
        /// </summary>
        public IQCommMst IQCommMst { get; private set; }
        public IQLogger Logger { get; private set; }
        public event Action Disconnected;

        public IQMaster()
        {
            Logger = new IQLogger();
            IQCommMst = new IQCommMst(Logger);
        }

        /// <summary>
        /// Connects and switches the box to master mode; any error is logged and gives false.
        /// </summary>
        public bool Connect(IQCommunication IQComm)
        {
            try
            {
                IQCommMst.IQComm = IQComm;
                IQComm.Connect();
                IQComm.writeIQCommPar(IQPar.IQParIQIOperMode, new List<byte>() { (byte)IQOperMode.IOLMaster });
                Logger.logString("Connected to " + IQComm.ConnectionName + " as IO-Link master");
                return true;
            }
            catch (Exception ex)
            {
                Logger.logString("Can not connect: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Does nothing before the first Connect.
        /// </summary>
        public void Disconnect()
        {
            if (IQCommMst.IQComm == null) return;
            IQCommMst.IQComm.Disconnect();
            Logger.logString("Disconnected");
            if (Disconnected != null) Disconnected();
        }

        public string GetStackVersion()
        {
            return Encoding.ASCII.GetString(IQCommMst.IQComm.readIQCommPar(IQPar.IQParMstStackVersion).ToArray());
        }
    }
}
