/*
 * Enumerations and callback types for the device side. Apart from RevisionID, the enums number
 * implicitly from 0, and CycTimeBase attaches display text through Description attributes.
 */
namespace IQDevice
{
    using System.ComponentModel;

    public enum DirPar
    {
        /// <summary>
        /// MinCycTime is 0 and FunIDLo is 11, one value per position in declaration order.
        /// </summary>
        MinCycTime,
        MseqCap,
        RevID,
        PDIn,
        PDOut,
        VenIDHi,
        VenIDLo,
        DevIDHi,
        DevIDMid,
        DevIDLo,
        FunIDHi,
        FunIDLo
    }

    public enum PDLenUnit
    {
        Bits,
        Bytes,
    }

    public enum IOLinkBaudrate
    {
        COM1,
        COM2,
        COM3,
    }

    public enum ISDUAction
    {
        AddNew,
        Edit,
    }

    public enum RevisionID
    {
        /// <summary>
        /// V11 follows implicitly as 0x11.
        /// </summary>
        V10 = 0x10,
        V11
    }

    [TypeConverter(typeof(EnumToStringUsingDescription))]
    public enum CycTimeBase
    {
        [Description("0,1 ms")]
        ms01,
        [Description("0,4 ms")]
        ms04,
        [Description("1,6 ms")]
        ms16,
    }

    public delegate void IQDevStateChangedHandler(IQComm.IQDevState oldState, IQComm.IQDevState newState);
    public delegate void ODRequestHandler(IQComm.IQODRequest ODRequest);
}
