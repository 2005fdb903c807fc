/*
 * Names numbered parameters for the IQ communication layer and declares a callback for received
 * byte messages. Only the first IQPar member has an explicit value, so every other value comes
 * from its position alone, counting up from 0. The Reserved entries fill the gaps so that each
 * named parameter lands on a fixed number.
 */
namespace IQComm
{
    using System.Collections.Generic;

    /// <summary>
    /// Each ReservedN name equals its own value: IQParReserved8 is 8 and IQParReserved135 is 135.
    /// This makes it quick to check that the count is intact. Inserting or deleting any member
    /// shifts every later value by one.
    /// </summary>
    public enum IQPar
    {
        IQParReserved0 = 0,
        /// <summary>
        /// Implicit numbering starts here: IQParIQIOperMode is 1 and IQParBootVersion is 2, through
        /// IQParIOLPower at 7.
        /// </summary>
        IQParIQIOperMode,
        IQParBootVersion,
        IQParApplVersion,
        IQParTimeStamp,
        IQParProductInfo,
        IQParFDSpeed,
        IQParIOLPower,
        IQParReserved8,
        IQParReserved9,
        IQParReserved10,
        IQParReserved11,
        IQParReserved12,
        IQParReserved13,
        IQParReserved14,
        IQParReserved15,
        /// <summary>
        /// IQParMstStackVersion is 16, directly after Reserved8 through Reserved15.
        /// </summary>
        IQParMstStackVersion,
        IQParReserved17,
        IQParReserved18,
        IQParReserved19,
        /// <summary>
        /// The configuration block starts at 20 with IQParConfigCycleTimeStartup and runs to
        /// IQParDeviceSernum at 29.
        /// </summary>
        IQParConfigCycleTimeStartup,
        IQParConfigCycleTimePreoperate,
        IQParConfigCycleTimeOperate,
        IQParConfigRestOfCycleTime,
        IQParConfigRevisionID,
        IQParInspectionLevel,
        IQParDeviceVendorID,
        IQParDeviceID,
        IQParDeviceFunctionID,
        IQParDeviceSernum,
        IQParReserved30,
        IQParReserved31,
        IQParReserved32,
        IQParReserved33,
        IQParReserved34,
        IQParReserved35,
        IQParReserved36,
        IQParReserved37,
        IQParReserved38,
        IQParReserved39,
        /// <summary>
        /// IQParMasterCycleTime is 40, and the entries through IQParRealConnectionBaudrate end at
        /// 55.
        /// </summary>
        IQParMasterCycleTime,
        IQParMinCycleTime,
        IQParIsSIOSupported,
        IQParODLengthPreoperate,
        IQParFrameTypeOperate,
        IQParODLengthOperate,
        IQParIsISDUSupported,
        IQParRealRevisionID,
        IQParPDInLength,
        IQParPDOutLength,
        IQParIsInterleaveMode,
        IQParRealDeviceVendorID,
        IQParRealDeviceID,
        IQParRealDeviceFunctionID,
        IQParRealDeviceSernum,
        IQParRealConnectionBaudrate,
        IQParReserved56,
        IQParReserved57,
        IQParReserved58,
        IQParReserved59,
        /// <summary>
        /// IQParDSActivState is 60 and IQParDSUploadEnable is 62.
        /// </summary>
        IQParDSActivState,
        IQParDSDownloadEnable,
        IQParDSUploadEnable,
        IQParReserved63,
        IQParReserved64,
        IQParReserved65,
        IQParReserved66,
        IQParReserved67,
        IQParReserved68,
        IQParReserved69,
        /// <summary>
        /// IQParEMCCounters is 70, and IQParEMCMstState is 72.
        /// </summary>
        IQParEMCCounters,
        IQParEMCCycleTime,
        IQParEMCMstState,
        IQParReserved73,
        IQParReserved74,
        IQParReserved75,
        IQParReserved76,
        IQParReserved77,
        IQParReserved78,
        IQParReserved79,
        IQParReserved80,
        IQParReserved81,
        IQParReserved82,
        IQParReserved83,
        IQParReserved84,
        IQParReserved85,
        IQParReserved86,
        IQParReserved87,
        IQParReserved88,
        IQParReserved89,
        IQParReserved90,
        IQParReserved91,
        IQParReserved92,
        IQParReserved93,
        IQParReserved94,
        IQParReserved95,
        IQParReserved96,
        IQParReserved97,
        IQParReserved98,
        IQParReserved99,
        IQParReserved100,
        IQParReserved101,
        IQParReserved102,
        IQParReserved103,
        IQParReserved104,
        IQParReserved105,
        IQParReserved106,
        IQParReserved107,
        IQParReserved108,
        IQParReserved109,
        IQParReserved110,
        IQParReserved111,
        IQParReserved112,
        IQParReserved113,
        IQParReserved114,
        IQParReserved115,
        IQParReserved116,
        IQParReserved117,
        IQParReserved118,
        IQParReserved119,
        IQParReserved120,
        IQParReserved121,
        IQParReserved122,
        IQParReserved123,
        IQParReserved124,
        IQParReserved125,
        IQParReserved126,
        IQParReserved127,
        /// <summary>
        /// IQParDevStackVersion is 128, right after Reserved127, and the GenDev entries take 129 to
        /// 134.
        /// </summary>
        IQParDevStackVersion,
        IQParGenDevDirPage,
        IQParGenDevSupportedBaudrate,
        IQParGenDevODRspMoment,
        IQParGenDevUploadReqFlag,
        IQParGenDevISDUSetLength,
        IQParGenDevMstCycTime,
        IQParReserved135
    }

    /// <summary>
    /// Callback that receives one message as a list of bytes.
    /// </summary>
    public delegate void MessageReceivedHandler(List<byte> message);
}
