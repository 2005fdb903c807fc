using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using IQComm;
using IQTool;

namespace IQDevice
{
    /// <summary>
    /// Polls the box in device mode every StatusTimerTickMS on a timer thread: state changes and
    /// master requests are raised as events, PD Out from the master goes into PDOut. A failed
    /// status request stops the polling and raises Disconnected.
    /// </summary>
    public class IQCommDev
    {
        public IQCommunication IQComm;
        public IQDevState State;

        public event IQDevStateChangedHandler DevStateChanged;
        public event ODRequestHandler ODRequest;
        /// <summary>
        /// Gets the error text when a master request can not be read.
        /// </summary>
        public event Action<string> ODRequestFailed;
        public event Action Disconnected;

        private IOLData PDOut;
        private Timer timer;
        private object SyncObj = new object();

        public IQCommDev(IOLData _PDOut)
        {
            PDOut = _PDOut;
        }

        public void Start(IQCommunication _IQComm)
        {
            lock (SyncObj)
            {
                IQComm = _IQComm;
                State = IQDevState.Inactive;
                // One-shot, re-armed after each poll, so polls never overlap.
                timer = new Timer(poll, null, IQComm.StatusTimerTickMS, Timeout.Infinite);
            }
        }

        public void Stop()
        {
            lock (SyncObj)
            {
                if (timer != null) timer.Dispose();
                timer = null;
            }
        }

        private void poll(object o)
        {
            ushort errorCode;
            List<byte> pdOut = new List<byte>();
            IQDevStatus status;
            try { status = IQComm.getDevStatus(pdOut, out errorCode); }
            catch
            {
                lock (SyncObj)
                {
                    // A poll that ends after Stop is not a lost connection.
                    if (timer == null) return;
                    Stop();
                }
                if (Disconnected != null) Disconnected();
                return;
            }
            if (status.state != State)
            {
                IQDevState oldState = State;
                State = status.state;
                if (DevStateChanged != null) DevStateChanged(oldState, State);
            }
            if (!pdOut.SequenceEqual(PDOut.HexArrData))
            {
                PDOut.HexArrData = pdOut;
                PDOut.OnChanged();
            }
            if (status.isODReq)
            {
                try
                {
                    IQODRequest request = IQComm.getODRequest(out errorCode);
                    if (ODRequest != null) ODRequest(request);
                }
                catch (Exception e) { if (ODRequestFailed != null) ODRequestFailed(e.Message); }
            }
            lock (SyncObj)
            {
                if (timer != null) timer.Change(IQComm.StatusTimerTickMS, Timeout.Infinite);
            }
        }
    }
}
