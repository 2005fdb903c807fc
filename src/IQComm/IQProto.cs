namespace IQComm
{
    /// <summary>
    /// A list of iqComm Commands
    /// </summary>
    public enum IQCommand
    {
        WriteIQPar = 0x11, 
        ReadIQPar = 0x12,
        SwitchIOLPower = 0x13,

        SetOperMode = 0x21,
        GetMstStatus = 0x22,

        SetPDOut = 0x23,
        ODWriteReq = 0x24,

        /// <summary>
        /// Response codes sit next to their request codes.
        /// </summary>
        ODWriteRsp = 0x25,
        ODReadReq = 0x26,
        ODReadRsp = 0x27,
        GetEvent = 0x28,
        /// <summary>
        /// SendEvent is listed with the master commands though its value lies in the 0x3x range
        /// with the device commands.
        /// </summary>
        SendEvent = 0x34,


        GetDevStatus = 0x31,
        SetPDIn = 0x32,
        GetODReq = 0x33,

        AddISDU = 0x35,
        RemoveISDU = 0x36,
        RemoveAllISDU = 0x37,
        GetISDUVal = 0x38,
        SetISDUVal = 0x39,
        GetISDU = 0x3A,

        GetTrace = 0x42,

        WriteDM = 0x7d,
        /// <summary>
        /// ReadDM equals WriteDM with the top bit set.
        /// </summary>
        ReadDM = 0xfd
    }

    /// <summary>
    /// The state of an IOL Device
    /// </summary>
    public enum IQDevState
    {
        Inactive,
        SIO,
        Startup,
        Preoperate,
        Operate
    }

    /// <summary>
    /// The state of an IOL Master
    /// </summary>
    public enum IQMstState
    {
        Inactive,
        DO,
        DI,
        CheckFault,
        Preoperate,
        Operate
    }

    /// <summary>
    /// Determines the mode of an IOL master
    /// </summary>
    public enum IQMstMode
    { 
        Inactive,
        DO,
        DI,
        Auto,
        Preoperate,
        Operate
    }
    /// <summary>
    /// Overall Device Mode
    /// </summary>
    public enum IQOperMode
    {
        /// <summary>
        /// Boot through IOLMonitor take 0 to 3 implicitly, so inserting a member shifts every later
        /// value.
        /// </summary>
        Boot,
        IOLMaster,
        IOLDevice,
        IOLMonitor,
        /// <summary>
        /// DirectMode has an explicit value, so it keeps it even if the members above change.
        /// </summary>
        DirectMode = 0xfd
    }

    /// <summary>
    /// Types of Request Service calls to the device
    /// </summary>
    public enum IQODReqType
    {
        Write, WriteErr, Read, ReadErr
    }

}
