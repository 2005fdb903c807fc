/*
 * Wraps master-side reads and writes of the box through IQComm, which must be set before any
 * property is used. Each get builds a new object and fills it from the box. The Config setter
 * writes to the box first and logs only afterwards.
 */
using System;
using IQComm;
using IQTool;

namespace IQMaster
{
    /// <summary>
    /// Master calls on the box; each property access is a fresh read or write, and errors are
    /// thrown to the caller.
    /// </summary>
    public class IQCommMst
    {
        private IQLogger logger;
        public IQCommunication IQComm;

        public IQCommMst(IQLogger _logger)
        {
            logger = _logger;
        }

        public IOLMstConfig Config
        {
            get
            {
                // Edits to the returned object stay local until it is assigned back to Config.
                IOLMstConfig config = new IOLMstConfig();
                config.read(IQComm);
                return config;
            }
            set
            {
                value.write(IQComm);
                // Reached only when write returns, so a throwing write leaves no log line.
                logger.logString(String.Format("Master configuration written: cycle time {0} ms, rest of cycle time {1} ms, revision {2:X2}, inspection level {3}, vendor ID {4}, device ID {5}, serial number '{6}', data storage {7}, download {8}, upload {9}",
                    value.CycleTimeOperateMS, value.RestOfCycleTimeMS, value.RevisionID, value.InspectLevel, value.VendorID, value.DeviceID, value.DeviceSernum, value.DSActivState, value.DownloadEnable, value.UploadEnable));
            }
        }

        public IOLDeviceProperties DeviceProperties
        {
            get
            {
                IOLDeviceProperties properties = new IOLDeviceProperties();
                properties.read(IQComm);
                return properties;
            }
        }
    }
}
