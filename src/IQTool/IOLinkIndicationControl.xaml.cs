/*
 * Blinks an indicator shape on a timer, following a mode set from outside. setIndicationMode
 * starts a 100 ms timer for any mode other than NoIndication, and on NoIndication it clears the
 * fill and stops and closes the timer. Each tick moves a counter through a 10-tick cycle under a
 * shared lock. In Active mode the shape is green for 9 ticks and clear for 1; in any other mode it
 * stays transparent. The fill is changed through the application dispatcher, because the timer
 * fires off the UI thread.
 */
using IQMaster;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Threading;
using System.Timers;
using System.Windows.Media.Animation;
using IQComm;

namespace IQTool
{
    public partial class IOLinkIndicationControl : UserControl, IOLinkIndicatorIface
    {
        /// <summary>
        /// Guards the mode, the counter and the timer against the caller's thread and the timer
        /// threads.
        /// </summary>
        private object SyncObj = new object();

        private const int IOLinkIndicationTimerTickMS = 100;
        private const int IOLinkShowIndicationPeriodTicks = 9;
        private const int IOLinkIndicationPeriodTicks = 10;

        System.Timers.Timer iolinkIndicatorTimer = null;
        ElapsedEventHandler iolinkIndicatorTimerHandler;
        int iolinkIndicatorTicks = 0;
        IOLinkIndMode iolinkIndMode;


        public IOLinkIndicationControl()
        {
            InitializeComponent();
        }
        public void setIndicationMode(IOLinkIndMode mode)
        {
            lock (SyncObj)
            {
                iolinkIndMode = mode;
                iolinkIndicatorTicks = 0;
                if (mode != IOLinkIndMode.NoIndication)
                {
                    // A running timer is kept when switching between modes that are not
                    // NoIndication; only the mode and the counter change.
                    if (iolinkIndicatorTimer == null)
                    {
                        iolinkIndicatorTimer = new System.Timers.Timer(IOLinkIndicationTimerTickMS);
                        iolinkIndicatorTimerHandler = new ElapsedEventHandler(OnIOLinkIndicatorTimerElapsedEvent);
                        iolinkIndicatorTimer.Elapsed += iolinkIndicatorTimerHandler;
                        iolinkIndicatorTimer.Enabled = true;
                    }
                    // Runs the first tick at once, while the lock is still held (Monitor locks are
                    // reentrant), so the counter, just reset to 0, shows the new mode without a
                    // 100 ms wait.
                    OnIOLinkIndicatorTimerElapsedEvent(this, null);
                }
                else
                {
                    setIOLinkIndicatorBrush(Brushes.Transparent);
                    if (iolinkIndicatorTimer != null)
                    {
                        iolinkIndicatorTimer.Enabled = false;
                        iolinkIndicatorTimer.Elapsed -= iolinkIndicatorTimerHandler;
                        iolinkIndicatorTimer.Close();
                        iolinkIndicatorTimer = null;
                    }
                }
            }
        }

        private void OnIOLinkIndicatorTimerElapsedEvent(Object source, ElapsedEventArgs e)
        {
            lock (SyncObj)
            {
                // The counter runs from 0 to 9: at 0 the fill goes green in Active mode, at 9 it
                // goes transparent, and at 10 it wraps to 0, giving 900 ms on and 100 ms off.
                if (iolinkIndicatorTicks == IOLinkIndicationPeriodTicks)
                    iolinkIndicatorTicks = 0;
                if (iolinkIndicatorTicks == 0)
                    setIOLinkIndicatorBrush((iolinkIndMode == IOLinkIndMode.Active) ? Brushes.Green : Brushes.Transparent);
                else if (iolinkIndicatorTicks == IOLinkShowIndicationPeriodTicks)
                    setIOLinkIndicatorBrush(Brushes.Transparent);
                iolinkIndicatorTicks++;
            }
        }
        private void setIOLinkIndicatorBrush(Brush brush)
        {
            // BeginInvoke queues the change at Background priority and returns at once, so the
            // timer thread does not wait on the UI thread while it holds the lock.
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() => { IOLinkIndControl.Fill = brush; }));
        }
    }
}
