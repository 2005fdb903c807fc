/*
 * Enumerations and callbacks for the master side. The enums number implicitly from 0, so NoCheck
 * and Enabled are 0, and Identical and Cleared are 2.
 */
namespace IQMaster
{
    using System.Collections.Generic;

    public enum InspectionLevel
    {
        NoCheck,
        TypeCompatibility,
        Identical
    }

    public enum DSActivState
    {
        Enabled,
        Disabled,
        Cleared
    }

    public delegate void ODReadRspHandler(List<byte> ODReadResult);
    public delegate void IOLinkEventHandler(IQComm.IOLEvent Event);
    public delegate void IQMstStateChangedHandler(IQComm.IQMstState oldState, IQComm.IQMstState newState);
}
