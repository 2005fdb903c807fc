namespace IQTool
{
    using IQComm;
    using System;

    /// <summary>
    /// Gets a 16-bit error code together with its message text.
    /// </summary>
    public delegate void ErrRspHandler(UInt16 ErrCode, string ErrMessage);

    /// <summary>
    /// Defines members of IQ-Tool communication interfaces
    /// </summary>
    public interface IQTabIface
    {
        /// <summary>
        /// Return interface model
        /// </summary>
        IQTabModelIface GetModel();
        /// <summary>
        /// Save window for showing error dialog-boxes etc
        /// </summary>
        void SetOwner(System.Windows.Window window);
    }

    /// <summary>
    /// Defines members of IQ-Tool object model
    /// </summary>
    public interface IQTabModelIface
    {
        /// <summary>
        /// Initialize IQComm members and and activate event handlers
        /// </summary>
        bool Connect(IQCommunication IQComm);
        /// <summary>
        /// Close connection
        /// </summary>
        void Disconnect();
        /// <summary>
        /// Return current variant of IQ-Master stack
        /// </summary>
        string GetStackVersion();
        /// <summary>
        /// A handler for events of loss connectivity with IQComm module
        /// </summary>
        event System.Action Disconnected;
        IQLogger Logger { get; }
    }

    public enum CustomerSpecific
    {
        Empty,
        Trigger,
    }

    /// <summary>
    /// Values are single bits, so modes can be combined. For example, USB and Master give 2 | 16 =
    /// 18. Reserved3 and Reserved7 hold bits 3 and 7 open. Empty is 0 and means no bit is set.
    /// </summary>
    public enum SupportedMode
    {
        Empty = 0,
        RS232 = 1,
        USB = 2,
        Ethernet = 4,
        Reserved3 = 8,
        Master = 16,
        Device = 32,
        Monitor = 64,
        Reserved7 = 128
    }
}
