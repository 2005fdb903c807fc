/*
 * Ties the device tab together. Commands from the view (set PD In, send event, download, upload)
 * go through the IQCommunication held by IQCommDev; each is logged and, while a macro is being
 * written, recorded as an IQAction that PerformAction can replay by name. IQCommDev's events flow
 * back in: state changes update the indicator, master writes update ISDU data, and a lost link
 * disconnects and raises Disconnected. XmlSerializer saves only public read-write members not
 * marked XmlIgnore, so PD In travels as PDInStr.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using IQComm;
using IQTool;

namespace IQDevice
{
    /// <summary>
    /// Model of the device tab: the emulated device's configuration, ISDUs and process data, the
    /// connection with its polling, the log and macro recording. Saved to and loaded from XML with
    /// DeviceConfig, ISDUList, PD In and its validity.
    /// </summary>
    public class IQDevice : IQTabModelIface, IQActionPerformer, INotifyPropertyChanged
    {
        /// <summary>
        /// Replaced whole by the DeviceConfig setter and by Upload, and written out by Download.
        /// </summary>
        private DeviceConfig deviceConfig = new DeviceConfig();
        private bool isPDInValid = true;
        /// <summary>
        /// Stays empty until sendPDIn first succeeds in calling the box.
        /// </summary>
        private string pdInSent = "";
        private IQLogger logger = new IQLogger();
        private IOLinkIndicatorIface indicator;
        /// <summary>
        /// Null while no macro is being written, so recordAction then does nothing.
        /// </summary>
        private IQMacro macro;
        /// <summary>
        /// Kept so that a running delay is not collected before it fires.
        /// </summary>
        private Timer delayTimer;

        /// <summary>
        /// A public field, so XmlSerializer saves it; Upload replaces the whole object.
        /// </summary>
        public ISDUList ISDUList = new ISDUList();
        [XmlIgnore] public IOLData PDIn = new IOLData();
        [XmlIgnore] public IOLData PDOut = new IOLData();
        [XmlIgnore] public IQCommDev IQCommDev;

        public event Action Disconnected;
        public event ActionPerformedHandler ActionPerformed;
        public event PropertyChangedEventHandler PropertyChanged;

        public IQDevice()
        {
            // PDOut is shared with IQCommDev, which overwrites its data from polls. The handlers
            // below run on IQCommDev's timer callback, not on the thread that called Connect.
            IQCommDev = new IQCommDev(PDOut);
            IQCommDev.DevStateChanged += delegate(IQDevState oldState, IQDevState newState)
            {
                Logger.logString("Device state: " + oldState + " -> " + newState);
                showIndication();
            };
            IQCommDev.ODRequest += onODRequest;
            IQCommDev.ODRequestFailed += delegate(string error) { Logger.logString("Can not read master request: " + error); };
            IQCommDev.Disconnected += delegate()
            {
                // IQCommDev has already stopped its timer when this handler runs, so only the link
                // is closed here. It does not go through Disconnect, so "Disconnected" is not
                // logged.
                IQCommDev.IQComm.Disconnect();
                Logger.logString("Connection with iqInterface is lost");
                showIndication();
                if (Disconnected != null) Disconnected();
            };
        }

        /// <summary>
        /// Setting it writes the configuration to the box when connected.
        /// </summary>
        public DeviceConfig DeviceConfig
        {
            get { return deviceConfig; }
            set
            {
                // The value is stored and announced even while not connected. A failed write is
                // only logged, so the stored configuration can then differ from the box's.
                deviceConfig = value;
                OnPropertyChanged("DeviceConfig");
                if (IQCommDev.IQComm == null || !IQCommDev.IQComm.IsConnected) return;
                try
                {
                    deviceConfig.write(IQCommDev.IQComm);
                    Logger.logString("Device configuration is written");
                }
                catch (Exception e) { Logger.logString("Can not write device configuration: " + e.Message); }
            }
        }

        public bool IsPDInValid { get { return isPDInValid; } set { isPDInValid = value; OnPropertyChanged("IsPDInValid"); } }
        /// <summary>
        /// PD In as saved to XML, in IOLData's hexar form.
        /// </summary>
        public string PDInStr { get { return IOLData.ByteListToString(PDIn.HexArrData, IOLDataType.hexar); } set { PDIn.HexArrData = IOLData.StringToByteList(value, IOLDataType.hexar); } }
        /// <summary>
        /// The last PD In sent to the box.
        /// </summary>
        public string PDInSent { get { return pdInSent; } }
        [XmlIgnore] public IQLogger Logger { get { return logger; } set { logger = value; OnPropertyChanged("Logger"); } }

        private IQCommunication comm
        {
            get
            {
                // Only a missing IQComm is caught here; one that is set but disconnected is passed
                // on unchanged.
                if (IQCommDev.IQComm == null) throw new IQException("not connected");
                return IQCommDev.IQComm;
            }
        }

        #region IQTabModelIface

        public bool Connect(IQCommunication IQComm)
        {
            try
            {
                // The link is opened, the box is switched to device mode, and only then does
                // polling start.
                string name = IQComm.Connect();
                IQComm.writeIQCommPar(IQPar.IQParIQIOperMode, new List<byte> { (byte)IQOperMode.IOLDevice });
                IQCommDev.Start(IQComm);
                Logger.logString("Connected to " + name + " in device mode");
                showIndication();
                return true;
            }
            catch (Exception e)
            {
                // On any failure the link is closed again, including when the mode write fails
                // after a successful connect.
                IQComm.Disconnect();
                Logger.logString("Can not connect: " + e.Message);
                return false;
            }
        }

        public void Disconnect()
        {
            // Stopping first sets the timer to null, so a poll that fails because the link is
            // closing returns quietly instead of raising Disconnected.
            IQCommDev.Stop();
            if (IQCommDev.IQComm != null) IQCommDev.IQComm.Disconnect();
            Logger.logString("Disconnected");
            showIndication();
            if (Disconnected != null) Disconnected();
        }

        public string GetStackVersion()
        {
            // The reply bytes are decoded as ASCII, so any byte above 0x7F becomes '?'.
            return Encoding.ASCII.GetString(comm.readIQCommPar(IQPar.IQParDevStackVersion).ToArray());
        }

        #endregion

        /// <summary>
        /// Active while the device is in Operate, Inactive while connected otherwise, no indication
        /// while not connected.
        /// </summary>
        public void setIOLinkCommIndicator(IOLinkIndicatorIface _indicator)
        {
            indicator = _indicator;
            showIndication();
        }

        private void showIndication()
        {
            if (indicator == null) return;
            if (IQCommDev.IQComm == null || !IQCommDev.IQComm.IsConnected) indicator.setIndicationMode(IOLinkIndMode.NoIndication);
            else indicator.setIndicationMode(IQCommDev.State == IQDevState.Operate ? IOLinkIndMode.Active : IOLinkIndMode.Inactive);
        }

        /// <summary>
        /// Logs the request; a master write also updates that ISDU's data.
        /// </summary>
        private void onODRequest(IQODRequest request)
        {
            // WriteErr counts as both a write and an error, but only a plain Write changes stored
            // data.
            bool isWrite = request.Type == IQODReqType.Write || request.Type == IQODReqType.WriteErr;
            bool isError = request.Type == IQODReqType.WriteErr || request.Type == IQODReqType.ReadErr;
            Logger.logString("master " + (isWrite ? "writes " : "reads ") + request.Index + "." + request.SubIndex + ": "
                + (isError ? "error 0x" + String.Format("{0:X04}", request.Error) : IOLData.ByteListToString(request.Data, IOLDataType.hexar)));
            if (request.Type != IQODReqType.Write) return;
            // Only the first match on index and subindex is used; a write to an ISDU not in the
            // list is only logged.
            ISDUSubIndex ISDUSI = ISDUList.All.FirstOrDefault(s => s.Index == request.Index && s.SubIndex == request.SubIndex);
            if (ISDUSI != null) ISDUSI.Data = request.Data;
        }

        private void sendPDIn()
        {
            ushort errorCode;
            // The first argument is the inverse of IsPDInValid, and the returned error code is not
            // used.
            comm.setPDIn(!IsPDInValid, PDIn.HexArrData, out errorCode);
            // Built after the call returns, so the text only changes when the send did not throw.
            pdInSent = PDInStr + (IsPDInValid ? "" : " (invalid)");
            OnPropertyChanged("PDInSent");
        }

        public void setPDIn()
        {
            // The action is recorded before sending, so a failed send is still in the macro. Valid
            // is stored as 0xFF or 0x00, and PerformAction treats any nonzero byte as valid.
            recordAction("setPDIn", new IQActionArg("PDIn", IOLDataType.hexar, PDIn.HexArrData),
                new IQActionArg("Valid", IOLDataType.Bool, new List<byte> { (byte)(IsPDInValid ? 0xFF : 0x00) }));
            try
            {
                sendPDIn();
                Logger.logString("PD In is set: " + PDInSent);
            }
            catch (Exception e) { Logger.logString("Can not set PD In: " + e.Message); }
        }

        public void sendEvent(IOLEvent evt)
        {
            // Instance and Source are not recorded; a replay in PerformAction always uses
            // Application and Remote.
            recordAction("sendEvent", new IQActionArg("Type", IOLDataType.uint8, new List<byte> { (byte)evt.Type }),
                new IQActionArg("Mode", IOLDataType.uint8, new List<byte> { (byte)evt.Mode }),
                new IQActionArg("Code", new IOLData() { Type = IOLDataType.uint16, UInt16Data = evt.Code }));
            try
            {
                ushort errorCode;
                comm.sendEvent(evt, out errorCode);
                Logger.logString("Event is sent: " + evt);
            }
            catch (Exception e) { Logger.logString("Can not send event: " + e.Message); }
        }

        /// <summary>
        /// Configuration, then the ISDUs (after removing the box's), then PD In.
        /// </summary>
        public void Download()
        {
            // Recorded even when the download later fails or there is no connection.
            recordAction("Download");
            try
            {
                deviceConfig.write(comm);
                // The box's ISDUs are cleared before the list is added. A failure part way leaves
                // the box partly written and skips the later steps.
                comm.removeAllISDU();
                foreach (ISDUSubIndex ISDUSI in ISDUList.All) comm.addISDU(ISDUSI.ToBytes());
                sendPDIn();
                Logger.logString("Configuration is downloaded to the device");
            }
            catch (Exception e) { Logger.logString("Can not download configuration: " + e.Message); }
        }

        /// <summary>
        /// Reads the configuration and the ISDU storage from address 0 on, until the box answers
        /// that the ISDU does not exist (0x1705).
        /// </summary>
        public void Upload()
        {
            recordAction("Upload");
            try
            {
                // Results go into new objects that are assigned only after everything has been
                // read, so any failure leaves the model unchanged.
                DeviceConfig config = new DeviceConfig();
                config.read(comm);
                ISDUList list = new ISDUList();
                for (ushort address = 0; ; address++)
                {
                    List<byte> isdu;
                    try { isdu = comm.GetISDU(address); }
                    catch (IQCommException e) when (e.ErrCode == 0x1705) { break; }
                    // AddISDU throws for a repeated index.subindex, which ends the whole upload.
                    list.AddISDU(new ISDUSubIndex(isdu));
                }
                deviceConfig = config;
                ISDUList = list;
                // Only DeviceConfig is announced; bindings to ISDUList see the new list only after
                // a wider refresh such as UpdateView.
                OnPropertyChanged("DeviceConfig");
                Logger.logString("Configuration is uploaded from the device");
            }
            catch (Exception e) { Logger.logString("Can not upload configuration: " + e.Message); }
        }

        public void SaveToFile(string path)
        {
            // The saved members are DeviceConfig, ISDUList, IsPDInValid and PDInStr; PDInSent has
            // no setter and is not saved.
            XmlSerializer serializer = new XmlSerializer(typeof(IQDevice));
            using (TextWriter writer = new StreamWriter(path))
            {
                serializer.Serialize(writer, this);
            }
        }

        public static IQDevice LoadFromFile(string path)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(IQDevice));
            using (TextReader reader = new StreamReader(path))
            {
                // Deserializing runs the parameterless constructor, so the loaded object gets a
                // fresh, unconnected IQCommDev, and the DeviceConfig setter only stores the value.
                return (IQDevice)serializer.Deserialize(reader);
            }
        }

        public void UpdateView()
        {
            // A null name tells bindings that every property may have changed.
            OnPropertyChanged(null);
        }

        protected void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(name));
        }

        #region IQActionPerformer

        private void recordAction(string name, params IQActionArg[] args)
        {
            // The result of IQMacro's + operator replaces the current macro.
            if (macro != null) macro += new IQAction(name, args);
        }

        public void StartWriteMacro(string name)
        {
            // Starting a new recording discards any unfinished one.
            macro = new IQMacro(name);
        }

        public void AddDelayMS(UInt16 delay_ms)
        {
            // A delay is only recorded; it has no effect on the live device.
            recordAction("Delay", new IQActionArg("Delay", new IOLData() { Type = IOLDataType.uint16, UInt16Data = delay_ms }));
        }

        public IQMacro StopWriteMacro()
        {
            // Returns null if no recording was started.
            IQMacro result = macro;
            macro = null;
            return result;
        }

        /// <summary>
        /// Runs the action with the inputs from its args; a delay reports from a timer after its
        /// milliseconds, the others at once.
        /// </summary>
        public void PerformAction(IQAction action)
        {
            switch (action.Name)
            {
                case "setPDIn":
                    // The bytes are copied so that later edits to PDIn do not change the stored
                    // action.
                    PDIn.HexArrData = new List<byte>(action["PDIn"].Value);
                    IsPDInValid = action["Valid"].Value[0] != 0;
                    PDIn.OnChanged();
                    setPDIn();
                    break;
                case "sendEvent":
                    sendEvent(new IOLEvent() { Instance = IOLEventInstance.Application, Source = IOLEventSource.Remote,
                        Type = (IOLEventType)action["Type"].Value[0], Mode = (IOLEventMode)action["Mode"].Value[0],
                        Code = new IOLData() { HexArrData = action["Code"].Value }.UInt16Data });
                    break;
                case "Upload": Upload(); break;
                case "Download": Download(); break;
                case "Delay":
                    // The argument's bytes are read as a uint16 count of milliseconds, so 500
                    // reports after 500 ms. The early return skips the immediate report, and the
                    // next delay replaces this timer.
                    delayTimer = new Timer(o => onActionPerformed(action.Name), null, new IOLData() { HexArrData = action["Delay"].Value }.UInt16Data, Timeout.Infinite);
                    return;
            }
            // Other actions report once their method returns, even when it failed and only logged.
            // Unknown names report too.
            onActionPerformed(action.Name);
        }

        private void onActionPerformed(string actionName)
        {
            ActionPerformedHandler handler = ActionPerformed;
            if (handler != null) handler(actionName);
        }

        public void ClearActionPerformed()
        {
            // Removes every subscriber at once.
            ActionPerformed = null;
        }

        public void LogLine(string line)
        {
            Logger.logString(line);
        }

        #endregion
    }
}
