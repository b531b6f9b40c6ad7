/*
 * Connects the tracker's inclination sensor to the host's level interface. A level measurement
 * reads the current inclination to gravity once and turns its Y and X rotations into a transform
 * that holds only a rotation. That transform goes to the registered host handler, while HUD
 * messages and the parent's measuringLevel flag wrap the whole call. Monitoring starts and stops a
 * bubble readout stream; Connect hooks the stream's events, which reach the HUD as range warnings
 * or inclination text. The measure and monitor parameter sets are built on first use and kept, and
 * SetParent must run before the monitor set is built, because its threshold takes the parent's
 * angle units.
 */
using System;
using System.Linq;
using System.Threading;
using System.Timers;
using static GARSALIA.Instruments.LeicaAT500AddIn.LeicaMF;
using GARSALIA.Instruments.AddInView;
using GARSALIA.Core;
using GARSALIA.Logging;

namespace GARSALIA.Instruments.LeicaAT500AddIn
{
    internal class LeicaAT500Level : LevelAddInView
    {
        private static readonly ILogIt logger = GARSALIA.Logging.LogItFactory.Instance.GetLogger("LeicaATScannerLevel");
 
        /// <summary>
        /// Set by RegisterLevelEventHandler; it receives measured transforms and level-change
        /// notifications.
        /// </summary>
        private LevelHostEventHandlers _hostLevelEventHandlers = null;
        private LeicaAT500AddIn parent;
        /// <summary>
        /// Builds the measure parameter set at once, so measureLevel exists before the host asks
        /// for it.
        /// </summary>
        public void SetParent(LeicaAT500AddIn _parent) { parent = _parent; CreateLevelMeasureParameters(); }

        public override bool Connect()
        {
            // Removing the handler first means repeated Connect calls leave exactly one
            // subscription, because removing a handler that is not attached does nothing.
            Tkr.InclinationSensor.BubbleReadout.BubbleReadoutArrived -= OnBubbleReadoutArrived;
            Tkr.InclinationSensor.BubbleReadout.BubbleReadoutArrived += OnBubbleReadoutArrived;
            return true;
        }

        public override string GetLevelName()
        {
            return "Internal Inclination Sensor";
        }

        private void CreateLevelMeasureParameters()
        {
            // Built only once; later calls reuse the same action, so a name stored through
            // SetLevelMeasureParameters is kept.
            if (measureLevel == null)
            {
                measureLevel = new InstrumentAction(AcType.AT_LevelMeasure);
                measureLevel.name = "No Parameters Required";
            }
        }

        public override bool CanMeasureLevel(out InstrumentAction LevelMeasureParams)
        {
            CreateLevelMeasureParameters();
            
            // Gives the caller a fresh action whose name and parameter list are copied from the
            // stored set; measuring needs no parameters, so the list is normally empty.
            LevelMeasureParams = new InstrumentAction(AcType.AT_LevelMeasure);
            LevelMeasureParams.name = measureLevel.name;
            foreach (IActionParameter param in measureLevel.parameters)
                LevelMeasureParams.parameters.Add(param);

            return true;
        }

        public override bool SetLevelMeasureParameters(InstrumentAction LevelMeasureParameters)
        {
            CreateLevelMeasureParameters();
            measureLevel.name = LevelMeasureParameters.name;
            foreach (IActionParameter param in LevelMeasureParameters.parameters)
                measureLevel.GetParameterByName(param.name).SetEqualTo(param);
            return true;
        }

        public override InstrumentAction GetLevelMeasureParameters()
        {
            CreateLevelMeasureParameters();
            return measureLevel;
        }

        public override bool MeasureLevel(InstrumentAction measureLevelParams)
        {
            // The flag stays true for the whole measurement, and each of the four return paths
            // below clears it and resets the HUD.
            parent.measuringLevel = true;

            NTransform t = null;
            LMF.Tracker.Inclination.InclinationToGravity itg = new LMF.Tracker.Inclination.InclinationToGravity();

            parent.SendHUDStatusMsgwGenStatStrg(hudStatusType.LevelWait, "Measuring Level", false);
            try
            {
                itg = Tkr.InclinationSensor.GetInclinationToGravity();
            }
            catch (LMF.Tracker.ErrorHandling.LmfException e)
            {
                // The sensor's error text goes to the HUD as a level failure before the usual
                // cleanup.
                parent.SendHUDStatusMsgwGenStatStrg(hudStatusType.LevelFailed, e.Message, true);
                parent.SendHUDStatusMsg(hudStatusType.LevelAreaDone);
                parent.measuringLevel = false;
                parent.UpdateHUDStatusBeamState(false);
                return false;
            }
            // A null result ends the measurement quietly, with no error message, but with the same
            // cleanup.
            if (itg == null)
            {
                parent.SendHUDStatusMsg(hudStatusType.LevelAreaDone);
                parent.measuringLevel = false;
                parent.UpdateHUDStatusBeamState(false);
                return false;
            }

            
            double xAngle = 0.0, yAngle = 0.0;
            try
            {
                // Rotation about Y becomes the negated X angle and rotation about X becomes the Y
                // angle; for example, RotY 0.002 and RotX -0.001 give xAngle -0.002 and yAngle
                // -0.001. When any link in the chain is null, the ?? turns that angle into 0.0.
                var retAngle = -Tkr.InclinationSensor.CurrentInclinationToGravity?.InclinationRotY?.Value ?? 0.0;
                xAngle = retAngle;
                retAngle = Tkr.InclinationSensor.CurrentInclinationToGravity?.InclinationRotX?.Value ?? 0.0;
                yAngle = retAngle;

            }
            catch (LMF.Tracker.ErrorHandling.LmfException e)
            {
                string logMessage = "Measure Level Exception thrown:\n\n";
                logMessage += e.Number.ToString() + " " + e.Title + "\n" + e.Message;
                logger.Debug(logMessage);

                parent.SendHUDStatusMsgwGenStatStrg(hudStatusType.AsyncMoveCannotMove, e.Message, true);
                parent.SendHUDStatusMsg(hudStatusType.LevelAreaDone);
                parent.measuringLevel = false;
                parent.UpdateHUDStatusBeamState(false);
                return false;
            }


            // Third component is zero, so the transform carries only tip and tilt, with no
            // rotation about the vertical.
            NAngleVector tipTilt= new NAngleVector(xAngle, yAngle, 0);

            t = new NTransform();
            t.SetRotation(tipTilt);
            _hostLevelEventHandlers.OnLevelMeasurement(t);
            logger.Debug("Resulting gravity transform: " + t);

            parent.SendHUDStatusMsg(hudStatusType.LevelAreaDone);
            parent.measuringLevel = false;
            parent.UpdateHUDStatusBeamState(false);
            return true;
        }

        public override bool AbortMeasureLevel()
        {
            // A measurement cannot be aborted; it always reports false.
            return false;
        }

        private void CreateLevelMonitorParameters()
        {
            if (monitorLevel == null)
            {
                monitorLevel = new InstrumentAction(AcType.AT_LevelMonitor);
                // With no monitoring object, the action keeps only a name and no parameters, and
                // because monitorLevel is now set, later calls do not check again.
                if(Tkr.InclinationSensor.Monitoring == null)
                {
		            monitorLevel.name = "No Monitoring on This System";
                    return;
                }

                monitorLevel.name = "Leica Inclination Monitor Parameters";

                // Starts from the sensor's current interval and allows 1 ms up to 600000 ms (ten
                // minutes).
                TimeActionParamRangedDouble par = new TimeActionParamRangedDouble("IntervalMS", UnitOfTime.UnitType.MilliSec, 
                    Tkr.InclinationSensor.Monitoring.Interval.Value, 
                    1.0,
                    600000.0
                );
                monitorLevel.parameters.Add(par);

                // Starts from the sensor's current threshold and allows 0.00001 to 45, in the
                // parent's angle units.
                AngleActionParamRangedDouble threshold = new AngleActionParamRangedDouble("ThresholdDeg", parent.GetInstrumentUnitsProfile().AngleUnits,
                    Tkr.InclinationSensor.Monitoring.Threshold.Value,
                    0.00001,
                    45.0);
                monitorLevel.parameters.Add(threshold);
            }
        }

        public override bool CanMonitorLevel(out InstrumentAction LevelMonitorParams)
        {
            CreateLevelMonitorParameters();
            LevelMonitorParams = new InstrumentAction(AcType.AT_LevelMonitor);
            LevelMonitorParams.name = monitorLevel.name;
            foreach (IActionParameter param in monitorLevel.parameters)
                LevelMonitorParams.parameters.Add(param);
            return true;
        }

        public override bool SetLevelMonitorParameters(InstrumentAction LevelMonitorParameters)
        {
            //ok - set the settings back on the monitor
            CreateLevelMonitorParameters();
            // Only the stored action changes here; nothing is written back to the sensor in this
            // method.
            monitorLevel.name = LevelMonitorParameters.name;
            foreach (IActionParameter param in LevelMonitorParameters.parameters)
                monitorLevel.GetParameterByName(param.name).SetEqualTo(param);
            return true;                    
        }

        public override InstrumentAction GetLevelMonitorParameters()
        {
            CreateLevelMonitorParameters();
            return monitorLevel;
        }

        void OnBubbleReadoutArrived(LMF.Tracker.Inclination.InclinationBubbleReadout sender, LMF.Tracker.Inclination.BubbleReadoutArrivedEventArgs paramBubbleReadout)
        {
            // Valid range is tested before working range, so a reading outside both shows only the
            // valid-range warning.
            if (!paramBubbleReadout.InValidRange)
            {
                parent.SendHUDStatusMsgwGenStatStrg(hudStatusType.AsyncMoveCannotMove, "Level out of Valid Range", false);
                return;
            }

            if (!paramBubbleReadout.InWorkingRange)
            {
                parent.SendHUDStatusMsgwGenStatStrg(hudStatusType.AsyncMoveCannotMove, "Level out of Working Range", false);
                return;
            }

            parent.SendHUDStatusMsg(hudStatusType.LevelOffsetDone);
            // Only a reading inside both ranges clears the offset status and shows the L and T
            // inclinations on two lines.
            parent.SendHUDStatusMsgwGenStatStrg(hudStatusType.TxtMessageNoTone, "Inclination L " + paramBubbleReadout.InclinationL.ToString() + System.Environment.NewLine +
                                                                                    "Inclination T " + paramBubbleReadout.InclinationT.ToString(), false);
        }

        public override bool StartLevelMonitor(InstrumentAction monitorLevelParams)
        {
            try
            {
                // Readouts then arrive through OnBubbleReadoutArrived, which Connect subscribes.
                Tkr.InclinationSensor.BubbleReadout.StartBubbleReadoutStream();
                
            }
            catch (LMF.Tracker.ErrorHandling.LmfException e)
            {
                string logMessage = "StartBubbleReadoutStream Exception thrown:\n\n";
                logMessage += e.Number.ToString() + " " + e.Title + "\n" + e.Message;
                logger.Debug(logMessage);

                parent.SendHUDStatusMsgwGenStatStrg(hudStatusType.AsyncMoveCannotMove, e.Message, true);
                return false;
            }
            return true;
        }

        public override bool AbortLevelMonitor()
        {
            try
            {
                Tkr.InclinationSensor.BubbleReadout.StopBubbleReadoutStream();
                // Pauses 250 ms, shows the stopped message, then waits 1 s before clearing it, so
                // the message stays up about a second and the call blocks for about 1.25 s in all.
                InsertDelay(250);
                parent.SendHUDStatusMsgwGenStatStrg(hudStatusType.LevelStreamED, "Level Readout Stopped", false);
                InsertDelay(1000);
                parent.SendHUDStatusMsg(hudStatusType.LevelOffsetDone);
            }
            catch (LMF.Tracker.ErrorHandling.LmfException e)
            {
                string logMessage = "StopBubbleReadoutStream Exception thrown:\n\n";
                logMessage += e.Number.ToString() + " " + e.Title + "\n" + e.Message;
                logger.Debug(logMessage);

                parent.SendHUDStatusMsgwGenStatStrg(hudStatusType.AsyncMoveCannotMove, e.Message, true);
                return false;
            }
            return true;
        }

        public override bool HasLevelCompensation(string forThisModelID)
        {
            // True only for a non-empty model ID that contains "500": "AT500" gives true, while
            // "AT9" or null gives false.
            if(!string.IsNullOrEmpty(forThisModelID) && forThisModelID.Contains("500"))
                return true;
            return false;
        }

        public override bool IsLevelCompOn()
        {
            return Tkr.InclinationSensor.InclinedToGravity.Value;
        }

        public override bool ToggleLevelCompensation(bool on)
        {
            try
            {
                // IsLevelCompOn reads this same sensor property back.
                Tkr.InclinationSensor.InclinedToGravity.Value = on;
            }
            catch (LMF.Tracker.ErrorHandling.LmfException e)
            {
                string logMessage = "Toggle Level Compensation Exception thrown:\n\n";
                logMessage += e.Number.ToString() + " " + e.Title + "\n" + e.Message;
                logger.Debug(logMessage);

                parent.SendHUDStatusMsgwGenStatStrg(hudStatusType.AsyncMoveCannotMove, e.Message, true);
                return false;
            }

            return true;
        }

        public override bool SendsLevelChangedEvents()
        {
            return true;
        }

        public override bool ReadLevel(out double levelX, out double levelY)
        {
            // Direct reads are not supported; the method always returns false with both values
            // zero, and levels arrive through events instead.
            levelX = 0;
            levelY = 0;
            return false;
        }

        public override void RegisterLevelEventHandler(LevelHostEventHandlers handler)
        {
            // A later registration replaces the earlier handler.
            _hostLevelEventHandlers = handler;
        }

        public void OnLevelConditionsChanged(LevelData level)
        {
            // Changes are dropped until a handler is registered.
            if (_hostLevelEventHandlers != null)
                _hostLevelEventHandlers.OnLevelChanged(level);
        }

        /// <summary>
        /// Blocks the calling thread for about ms milliseconds: the timer's Elapsed callback runs
        /// on another thread and signals the event that WaitOne waits on.
        /// </summary>
        private void InsertDelay(int ms)
        {

            AutoResetEvent waiter = new AutoResetEvent(false);
            System.Timers.Timer delayTimer = new System.Timers.Timer(ms);
            delayTimer.Elapsed += delegate (object sender, ElapsedEventArgs args)
            {
                // When the timer expires, set the signal, causing the waiter thread to continue
                waiter.Set();
            };
            delayTimer.Start();
            waiter.WaitOne();   // wait for the Timer thread to tell us to continue.
            delayTimer.Dispose();
            waiter.Dispose();
        }
    } //end classLeicaAT500Level
}
