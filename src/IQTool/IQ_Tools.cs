namespace IQTool
{
    using IQComm;
    using IQDevice;
    using IQMaster;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;

    /// <summary>
    /// Register IQMacro Actions used to activate Tools methods in specified order
    /// </summary>
    public interface IQActionPerformer
    {
        /// <summary>
        /// Begins recording actions under the given name. StopWriteMacro returns the recorded
        /// IQMacro.
        /// </summary>
        void StartWriteMacro(string name);
        /// <summary>
        /// Adds a pause of up to 65535 ms, the range of UInt16.
        /// </summary>
        void AddDelayMS(UInt16 delay_ms);
        IQMacro StopWriteMacro();
        void PerformAction(IQAction action);
        event ActionPerformedHandler ActionPerformed;
        void ClearActionPerformed();
        /// <summary>
        /// When running scripts having <c>surveyor.log()</c> output debug messages into the tools' log field
        /// </summary>
        /// <param name="line"></param>
        void LogLine(string line);
    }
    /// <summary>
    /// Gets the name of the action that was performed.
    /// </summary>
    public delegate void ActionPerformedHandler(string actionName);

    /// <summary>
    /// Delegate used to update a progress bar dependency property
    /// </summary>
    delegate void UpdateProgressBarDelegate(System.Windows.DependencyProperty dp, Object value);

    /// <summary>
    /// Enumeration defining all types of IO Link Data Types used in this APP.
    /// <para>Attribute attached to each constant defines default value for payload data of user defined IQComm command by Data Type</para>
    /// </summary>
    public enum IOLDataType
    {
        /// <summary>
        /// In the Data Dictionary Sheet of the drivers file means an empty cell.
        /// <para>If <c>Data Type</c> not specified; var can contain a pair of Data Type and default value as 'byte[]{IOLDataType, value,...}' or a single 'valtype' value.</para>
        /// </summary>
        hexar,
        /// <summary>
        /// In the Data Dictionary Sheet of the drivers file means an index of hexarr list and use pair of IOLDataType.hexar and hex initial values.
        /// </summary>
        arr,
        /// <summary>
        /// Data defined by initial value and separated by byte boundary
        /// </summary>
        hex,
        /// <summary>
        /// String, initial value has double quotes -> "string"
        /// </summary>
        str,
        /// <summary>
        /// Binary data, initial value separated by spaces -> 0 0 0 0 0 0 1 0 0
        /// </summary>
        bin,
        /// <summary>
        /// Signed 8 bit value
        /// </summary>
        int8,
        /// <summary>
        /// Unsigned 8 bit value
        /// </summary>
        uint8,
        /// <summary>
        /// Signed 16 bit value
        /// </summary>
        int16,
        /// <summary>
        /// Unsigned 16 bit value
        /// </summary>
        uint16,
        /// <summary>
        /// Signed 32 bit value
        /// </summary>
        int32,
        /// <summary>
        /// Unsigned 32 bit value
        /// </summary>
        uint32,
        /// <summary>
        /// Signed 64 bit value
        /// </summary>
        int64,
        /// <summary>
        /// Unsigned 64 bit value
        /// </summary>
        uint64,
        /// <summary>
        /// Boolean value
        /// </summary>
        Bool
    }

    /// <summary>
    /// Enumeration defining current IO-Link mode of the sensor
    /// </summary>
    public enum IOLinkIndMode
    {
        /// <summary>
        /// Inactive is 0, so it is the default value of this enum.
        /// </summary>
        Inactive,
        Active,
        NoIndication
    }

    /// <summary>
    /// Signalling IO-Link States of the sensor
    /// </summary>
    public interface IOLinkIndicatorIface
    {
        /// <summary>
        /// Currently only Active/Inactive supported
        /// </summary>
        void setIndicationMode(IOLinkIndMode mode);
    }

    /// <summary>
    /// Custom type definition to avoid using weired .NET built-in Func delegates
    /// </summary>
    public delegate T2 Conversion<T1, T2>(T1 from);
}
