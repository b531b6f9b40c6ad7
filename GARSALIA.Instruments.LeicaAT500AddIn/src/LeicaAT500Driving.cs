/*
 * Gives the host application control of a laser tracker's motion: driving to a point, spiral
 * target search, power lock, face change and the overview camera. A drive takes a Cartesian point,
 * turns it into tracker angles and distance, starts an asynchronous move, and then blocks on
 * parent._posDoneResetEvent until that event is set. A target search polls eSearchWaiting until it
 * leaves NEW. The procWaitStatus fields and the parent's flags and reset events are the state
 * shared between the blocked caller and the code that releases it; the abort methods release it by
 * writing a FINISHED_CANCEL status and then setting the event. SetParent and
 * RegisterDriveEventHandler must run before any drive or search, because every path uses parent,
 * and completions are reported through _hostEventHandler.
 */
using LMF;
using LMF.Tracker;
using LMF.Tracker.BasicTypes.DoubleValue;
using LMF.Tracker.Connection;
using LMF.Tracker.ErrorHandling;
using GARSALIA.Core;
using GARSALIA.Instruments;
using GARSALIA.Instruments.AddInView;
using GARSALIA.Logging;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;

namespace GARSALIA.Instruments.LeicaAT500AddIn
{
    partial class LeicaAT500Driving : DriveAddInView
    {
        private static readonly ILogIt logger = LogItFactory.Instance.GetLogger("LeicaAT500Driving");

                                                                                    // Shared between driving and measurement
        public procWaitStatus eSearchWaiting    = procWaitStatus.FINISHED_SUCCESS;  // How did our wait to Search complete
        public procWaitStatus eDriveToWaiting   = procWaitStatus.FINISHED_SUCCESS;  // How did our wait to Drive To point complete
        public procWaitStatus eWaitingForTarget = procWaitStatus.FINISHED_SUCCESS;  // How did our wait for target to stabilize complete

        /// <summary>
        /// Spherical command of the most recent DriveToPoint, stored before the move is issued, so
        /// it is kept even when the move fails.
        /// </summary>
        NVectorSpheric lastDrivenSpheric = new NVectorSpheric();
        // Invalid until a drive has been made
        NVector3 lastDrivenPoint = new NVector3(double.NaN, double.NaN, double.NaN);
        /// <summary>
        /// Target of the last successful DriveToPoint; NaN until then. When the next DriveToPoint
        /// starts, this value becomes lastDrivenPoint.
        /// </summary>
        NVector3 currentDrivePoint = new NVector3(double.NaN, double.NaN, double.NaN);

        // Do some slow down here
        private void InsertDelay(int ms)
        {
            // Blocks the calling thread for about ms milliseconds: the timer fires Elapsed on a
            // thread-pool thread, which sets the event this thread waits on. System.Timers.Timer
            // rejects an interval of zero or less with an exception.
            AutoResetEvent waiter = new AutoResetEvent(false);
            System.Timers.Timer myTimer = new System.Timers.Timer(ms);
            myTimer.Elapsed += (sender, args) =>
            {
                waiter.Set();
            };
            myTimer.Start();
            waiter.WaitOne();
            myTimer.Dispose();
            waiter.Dispose();
        }


        /// <summary>
        /// Every completion callback in this class goes through this handler, so it must be
        /// registered before any drive or search starts, or the first completion call would
        /// dereference null.
        /// </summary>
        public override void RegisterDriveEventHandler(GARSALIA.Instruments.AddInView.DriveHostEventHandlers handler)
        {
            _hostEventHandler = handler;
        }
        /// <summary>
        /// Reads the setting from the tracker on each call rather than caching it; TkrDriveToPoint
        /// uses it to decide whether to show WAITING.
        /// </summary>
        public override bool IsPowerLockEnabled()
        {
            return LeicaMF.Tkr.PowerLock.UsePowerLock.Value;
        }
        private GARSALIA.Instruments.AddInView.DriveHostEventHandlers _hostEventHandler = null;
        private LeicaAT500AddIn parent;
        /// <summary>
        /// Both parameter builders run here because they depend on parent. The target-search
        /// builder reads parent's units profile and the tracker's current search limits, so
        /// LeicaMF.Tkr must already be usable at this point.
        /// </summary>
        public void SetParent(LeicaAT500AddIn _parent)
        {
            parent = _parent;
            CreateDriveParameters();
            CreateTargetSearchParameters();
        }

        /// <summary>
        /// Always true; the video drive is the overview camera dialog opened by PopVideoDrive.
        /// </summary>
        public override bool HasVideoDrive()
        {
            return true;
        }

        public override bool PopVideoDrive()
        {
            return ShowOVC();
        }

        /// <summary>
        /// Calls parent.GetProbingInterface() and discards its result before showing the dialog.
        /// Returns true only when the dialog call returned. Tracker errors are logged and shown on
        /// the HUD as NACK; any other exception is only logged.
        /// </summary>
        private bool ShowOVC()
        {
            try
            {
                parent.GetProbingInterface();
                LeicaMF.Tkr.OverviewCamera.Dialog.ShowTopmost();
                return true;
            }
            catch (LmfException e)
            {
                string summary = "Following Exceptions were thrown:\n\n";
                summary = summary + e.Number + " " + e.Title + "\n" + e.Message;
                logger.Debug(summary);
                // EXCEPTION -> HUD/STATUS MESSAGE
                parent.SendHUDStatusMsgwGenStatStrg(hudStatusType.NACK, summary, false);
                return false;
            }
            catch (Exception ex)
            {
                logger.Debug("ShowOVC Exception..." + ex.Message);
                return false;
            }
        }
        // BEGIN Drive to ========================================================
        private void CreateDriveParameters()
        {
            // Builds the drive action only once. Later calls keep the existing object and any
            // values written into it by SetDriveParameters.
            if (driveToPoint == null)
            {
                driveToPoint = new InstrumentAction(GARSALIA.Core.AcType.PROBING); // doesn't apply to instruments, same as probing
                driveToPoint.name = "Leica PositionTo";

                // DriveToPoint looks these two up by their exact names. A missing "Find Target"
                // fails every drive, and a missing "Wait for Target" silently defaults to false.
                ActionParamBool park = new ActionParamBool("Find Target", true);
                driveToPoint.parameters.Add(park);
                ActionParamBool wait = new ActionParamBool("Wait for Target", false);
                driveToPoint.parameters.Add(wait);
            }
        }
        /// <summary>
        /// Returns a new action, but its entries are the ActionParamBool objects held by
        /// driveToPoint rather than copies, so changing their values also changes the stored drive
        /// parameters.
        /// </summary>
        public override bool CanDriveToPoint(out InstrumentAction driveToPointParams)
        {
            CreateDriveParameters();

            driveToPointParams = new InstrumentAction(GARSALIA.Core.AcType.PROBING);
            driveToPointParams.name = driveToPoint.name;
            foreach (GARSALIA.Core.IActionParameter param in driveToPoint.parameters)
            {
                driveToPointParams.parameters.Add(param);
            }
            return true;
        }
        /// <summary>
        /// Copies each incoming value by name into the stored parameter of the same name through
        /// SetEqualTo. The stored list keeps its own objects and order.
        /// </summary>
        public override bool SetDriveParameters(InstrumentAction driveToPointParameters)
        {
            CreateTargetSearchParameters(); // make sure parameter objects exist

            driveToPoint.name = driveToPointParameters.name;
            foreach (GARSALIA.Core.IActionParameter param in driveToPointParameters.parameters)
            {
                driveToPoint.GetParameterByName(param.name).SetEqualTo(param);
            }

            return true;
        }
        public override InstrumentAction GetDriveParameters()
        {
            // Make sure all values are up to date before returning
            CreateDriveParameters();
            return driveToPoint;
        }
        /// <summary>
        /// Refuses while the scanner runs. Otherwise it switches the parent to the "Stationary"
        /// measurement profile and tells the probing interface, so its probe-type filters follow
        /// that profile. It returns false when the profile switch is refused.
        /// </summary>
        public override bool PrepareForDrivenMeasurement()
        {
            if (parent.scannerOn)
            {
                // can't drive to when scanner is on...
                parent.SendHUDStatusMsgwGenStatStrg(hudStatusType.MSG, "Cannot Auto-Meas While Scanner is Active", true);
                return false;
            }
            if (parent.SetActiveAcProfile("Stationary"))
            {
                LeicaAT500Probing probe = (parent.GetProbingInterface() as LeicaAT500Probing);
                probe?.OnMeasureProfileChange("Stationary"); // adjust probe type filters based on profile
                return true;
            }
            return false;
        }

        /// <summary>
        /// Flow: scanner check, read the lock options, convert XYZ to tracker angles, then
        /// TkrDriveToPoint, which blocks until the move ends. On each path that returns, the host
        /// receives one OnDriveToPointCompleted call, made either here or inside TkrDriveToPoint.
        /// The result is true only when eDriveToWaiting ends as FINISHED_SUCCESS.
        /// </summary>
        public override bool DriveToPoint(InstrumentAction driveToPointParams, NVector3 driveToPoint)
        {
            logger.Trace(">>>>>>>>>>>In DriveToPoint");

            if (parent.scannerOn)
            {
                // can't drive to when scanner is on...
                parent.SendHUDStatusMsgwGenStatStrg(hudStatusType.MSG, "Cannot Drive While scanner is Active", true);
                logger.Trace("<<<<<<<<<<<<calling OnDriveToPointCompleted 6");
                _hostEventHandler.OnDriveToPointCompleted(false);
                return false;
            }

            // Taken before this drive starts, so it holds the previous successful target. After
            // successful drives to A and then B, GetLastDrivenPoint reports A. After the very
            // first drive it still reports the NaN start value.
            lastDrivenPoint = currentDrivePoint;
            parent._lastCommandWasDrive = true;

            // A missing or non-bool "Find Target" yields null. That sets lockAfterDriveToPoint
            // false and then fails the drive at the null check below.
            ActionParamBool video = driveToPointParams.GetParameterByName("Find Target") as ActionParamBool;
            ActionParamBool wait = driveToPointParams.GetParameterByName("Wait for Target") as ActionParamBool;
            parent.lockAfterDriveToPoint = video?.value ?? false;
            parent.waitForLockAfterDriveToPoint = wait?.value ?? false;

            NVectorSpheric newDHV;
            try
            {
                // A zero-length point cannot be converted. This failure and the null check both
                // report completion to the host through FinishedDriveToPoint(false).
                if (!SetDriveDHVfromXYZ(driveToPoint, out newDHV))
                {
                    FinishedDriveToPoint(false);
                    return false;
                }
                if (video == null)
                {
                    FinishedDriveToPoint(false);
                    return false;
                }
            }
            catch (LmfException e)
            {
                logger.Trace("positionto done fail " + e.Title + "::" + e.Description + "::" + e.Solution);
                eDriveToWaiting = procWaitStatus.FINISHED_FAIL;
                FinishedDriveToPoint(false);
                return false;
            }
            catch (Exception e)
            {
                logger.Trace("DriveToPoint Exception..." + e.Message);
                FinishedDriveToPoint(false);
                return false;
            }

            // Ready to drive
            logger.Trace(">>>>>>>>>>>calling TkrDriveToPoint");
            lastDrivenSpheric = newDHV;
            // A false result means TkrDriveToPoint has already told the host the drive failed. A
            // true result means it has already reported the real outcome through
            // FinishedDriveToPoint. In both cases nothing more is reported here.
            if (!TkrDriveToPoint( false, newDHV))
            {
                return false;
            }
            logger.Trace(">>>>>>>>>>>TkrDriveToPoint returned");
            // eDriveToWaiting was written by whatever released the wait. FINISHED_CANCEL from an
            // abort, or a status left at NEW, both count as failure.
            bool drivingSucceed = (eDriveToWaiting == procWaitStatus.FINISHED_SUCCESS);

            if (drivingSucceed)
            {
                currentDrivePoint = driveToPoint;
            }
            // The beam marker is moved to the requested point whether or not the drive succeeded.
            NVectorSpheric newBeamPos = new NVectorSpheric(driveToPoint);
            parent.UpdateGraphicModel(newBeamPos);  // put provisional beam at attempted drive position for visual feedback in HUD
            logger.Trace(">>>>>>>>>returning from end of DriveToPoint eDriveToWaiting = " + eDriveToWaiting.ToString());

            return drivingSucceed;
        } // End DriveToPoint

        // This version only used by videodrive, so is a bit lighter, no power locks, etc..
        public bool DriveToScanPoint(NVector3 driveToPoint)
        {
            // A lighter drive for video picking. It never locks or waits for a target, it uses the
            // axis-swapped conversion, and it leaves lastDrivenPoint, currentDrivePoint,
            // lastDrivenSpheric and _lastCommandWasDrive unchanged.
            logger.Debug(">>>>>>>>>>>In DriveToPoint");

            if (parent.scannerOn)
            {
                // can't drive to when scanner is on...
                parent.SendHUDStatusMsgwGenStatStrg(hudStatusType.MSG, "Cannot Drive While scanner is Active", true);
                return false;
            }

            // Forcing both flags false makes TkrDriveToPoint always use PositionToAsync with lock
            // off, whatever the last DriveToPoint set.
            parent.lockAfterDriveToPoint = false;
            parent.waitForLockAfterDriveToPoint = false;
            NVectorSpheric newDHV;
            try
            {
                if (!SetScanPointDHVfromXYZ(driveToPoint, out newDHV))
                {
                    FinishedDriveToPoint(false);
                    return false;
                }
            }
            catch (LmfException e)
            {
                logger.Debug("positionto done fail " + e.Title + "::" + e.Description + "::" + e.Solution);
                eDriveToWaiting = procWaitStatus.FINISHED_FAIL;
                FinishedDriveToPoint(false);
                return false;
            }
            catch (Exception e)
            {
                logger.Debug("DriveToPoint Exception..." + e.Message);
                FinishedDriveToPoint(false);
                return false;
            }

            // Ready to drive
            if (!TkrDriveToPoint(false, newDHV))
            {
                return false;
            }
            bool drivingSucceed = (eDriveToWaiting == procWaitStatus.FINISHED_SUCCESS);
            NVectorSpheric newBeamPos = new NVectorSpheric(driveToPoint);
            parent.UpdateGraphicModel(newBeamPos);  // put provisional beam at attempted drive position for visual feedback in HUD

            return drivingSucceed;
        } // End DriveToScanPoint

        /// <summary>
        /// The out value is written even when false is returned, so callers must check the result
        /// before using the point.
        /// </summary>
        public override bool GetLastDrivenPoint(out NVector3 _lastDrivenPt)
        {
            _lastDrivenPt = lastDrivenPoint;
            if (!lastDrivenPoint.IsValid())
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Fills dhv from the Cartesian point, mirrors the horizontal angle and wraps both angles,
        /// working in degrees. Example: theta 90 becomes 270. Theta 0 becomes 360 and stays 360,
        /// because the loops only subtract above 360, so results lie in 0..360 inclusive. dhv is
        /// already filled when a zero-length point returns false.
        /// </summary>
        public bool SetDriveDHVfromXYZ(NVector3 xyz, out NVectorSpheric dhv)
        {
            dhv = new NVectorSpheric();
            dhv.SetCartesian(xyz);

            // Rejects the origin, which has no direction to drive to.
            if (xyz.Length() <= 0)
                return false;

            dhv.theta = 360.0 - dhv.theta; // Tracker drives to its horizontal angle measurements in reverse Leica starts at north = 0 moves east increases, WorkspaceMB is opposite

            while (dhv.theta > 360.0)
            {
                dhv.theta = dhv.theta - 360.0;
            }
            while (dhv.theta < 0.0)
            {
                dhv.theta = dhv.theta + 360.0;
            }
            // phi is wrapped into the same 0..360 range but is not mirrored.
            while (dhv.phi > 360.0)
            {
                dhv.phi = dhv.phi - 360.0;
            }
            while (dhv.phi < 0.0)
            {
                dhv.phi = dhv.phi + 360.0;
            }

            return true;
        }
        /// <summary>
        /// Same as SetDriveDHVfromXYZ, except that the length is checked before conversion and the
        /// point is first turned 90 degrees about z. A false return leaves dhv as a default vector.
        /// Each call logs three lines at Info level.
        /// </summary>
        private bool SetScanPointDHVfromXYZ(NVector3 xyz, out NVectorSpheric dhv)
        {
            dhv = new NVectorSpheric();

            if (xyz.Length() <= 0)
                return false;

            logger.Info("xyz in: " + xyz.ToString());
            // (x, y, z) becomes (y, -x, z). Example: (1, 0, 0) becomes (0, -1, 0) and (0, 1, 0)
            // becomes (1, 0, 0), after which the usual mirror and wrap apply.
            NVector3 adjusted = new NVector3(xyz.y, -xyz.x, xyz.z);
            dhv.SetCartesian(adjusted);
            logger.Info("xyz adjusted: " + adjusted.ToString());
            logger.Info("dhv from xyz: " + dhv?.ToString());
            dhv.theta = 360.0 - dhv.theta; // Tracker drives to its horizontal angle measurements in reverse Leica starts at north = 0 moves east increases, WorkspaceMB is opposite

            while (dhv.theta > 360.0)
            {
                dhv.theta = dhv.theta - 360.0;
            }
            while (dhv.theta < 0.0)
            {
                dhv.theta = dhv.theta + 360.0;
            }
            while (dhv.phi > 360.0)
            {
                dhv.phi = dhv.phi - 360.0;
            }
            while (dhv.phi < 0.0)
            {
                dhv.phi = dhv.phi + 360.0;
            }
            logger.Info("dhv after adjusting: " + dhv?.ToString());
            return true;
        }

        /// <summary>
        /// Issues an asynchronous absolute or relative move and blocks until
        /// parent._posDoneResetEvent is set. It then reports the outcome to the host and returns
        /// true. It returns false only when the command itself throws, after reporting failure to
        /// the host directly. Both callers in this class pass isRelative false.
        /// </summary>
        private bool TkrDriveToPoint(bool isRelative, NVectorSpheric position)
        {
            // Marking the drive NEW lets AbortDriveTo and AbortTargetSearch recognise a drive in
            // progress and release it.
            eDriveToWaiting = procWaitStatus.NEW;
            try
            {
                parent._posDoneReceived = false;
                parent._statusReadyReceived = false; // need this reset in case last time was in free drive
                // The flags and the event must be reset before the move is issued. A set left over
                // from an earlier move would make the WaitOne below return at once.
                parent._posDoneResetEvent.Reset();
                if(parent.lockAfterDriveToPoint && parent.lmfLockOnToken != null) // python says that LockOnTo type operations must be point lock and if no lock is on we would not have a token
                {
                    LeicaMF.Tkr.PositionToTargetAsync(parent.lmfLockOnToken, isRelative, position.theta, position.phi, position.r);
                }
                else
                { 
                    LeicaMF.Tkr.PositionToAsync(parent.lockAfterDriveToPoint, isRelative, position.theta, position.phi, position.r);
                }
                // HUD / STATUS MESSAGE
                parent.SendHUDStatusMsg(hudStatusType.DRIVING);
                // With power lock off, locking after the move needs the target to come into view,
                // so the HUD shows WAITING in addition to DRIVING.
                if (parent.lockAfterDriveToPoint && !IsPowerLockEnabled()) 
                {
                    // Inform that we are waiting to acquire
                    parent.SendHUDStatusMsg(hudStatusType.WAITING);
                }
                // The wait has no timeout and only ends when something sets the event. If it is
                // set without eDriveToWaiting changing from NEW, the drive is reported as failed.
                parent._posDoneResetEvent.WaitOne();

                FinishedDriveToPoint(eDriveToWaiting == procWaitStatus.FINISHED_SUCCESS);
                return true;
            }
            catch (LmfException e)
            {
                string summary = "Following Exceptions were thrown:\n\n";
                summary = summary + e.Number + " " + e.Title + "\n" + e.Message;
                logger.Debug("DriveToPoint Exception: " + summary);
                parent.SendHUDStatusMsgwGenStatStrg(hudStatusType.MSG, e.Message, true);
                // Both statuses are marked failed, so later abort calls will not try to cancel or
                // release this drive.
                eDriveToWaiting = procWaitStatus.FINISHED_FAIL;
                eWaitingForTarget = procWaitStatus.FINISHED_FAIL;
                logger.Trace("<<<<<<<<<<<<calling OnDriveToPointCompleted 7");
                _hostEventHandler.OnDriveToPointCompleted(false);
                return false;
            }
            catch (OperationCanceledException e)
            {
                logger.Debug("DriveToPoint Cancelled... " + e.Message);
                // EXCEPTION -> STATUS MESSAGE
                parent.SendHUDStatusMsgwGenStatStrg(hudStatusType.MSG, e.Message, true);
                // A cancellation is recorded as FINISHED_CANCEL for both waits. The host is told
                // the drive failed, and false stops the caller from reporting again.
                eDriveToWaiting = procWaitStatus.FINISHED_CANCEL;
                eWaitingForTarget = procWaitStatus.FINISHED_CANCEL;
                logger.Trace("<<<<<<<<<<<<calling OnDriveToPointCompleted 8");
                _hostEventHandler.OnDriveToPointCompleted(false);
                return false;
            }
        }   // End Tkr Drive to
        /// <summary>
        /// Logs the outcome and forwards it to the host. This is the only route by which a
        /// successful drive is reported.
        /// </summary>
        public void FinishedDriveToPoint(bool success)
        {
            logger.Trace("<<<<<<<<<<<<calling OnDriveToPointCompleted, success = " + success.ToString());
            _hostEventHandler.OnDriveToPointCompleted(success);
        }
        /// <summary>
        /// Stops any tracker motion, then releases any thread blocked in a drive or a stability
        /// wait. The HUD is reset to OK even when the stop throws. The return value only reflects
        /// whether the stop call succeeded.
        /// </summary>
        public override bool AbortDriveTo()
        {
            bool success = true;
            try
            {
                if(LeicaMF.Tkr != null)
                    LeicaMF.Tkr.StopMove();
            }
            catch (LmfException e)
            {
                string summary = "Following Exceptions were thrown:\n\n";
                summary = summary + e.Number + " " + e.Title + "\n" + e.Message;
                logger.Debug(summary);
                // EXCEPTION -> HUD/STATUS MESSAGE
                parent.SendHUDStatusMsgwGenStatStrg(hudStatusType.MSG, e.Message, true);
                success = false;
            }
            catch (Exception)
            {
                success = false;
            }
			parent.SendHUDStatusMsg(hudStatusType.OK);
            // The status is written before the event is set, so the thread woken in
            // TkrDriveToPoint reads FINISHED_CANCEL and reports failure.
            if (eDriveToWaiting == procWaitStatus.NEW)
            {
                eDriveToWaiting = procWaitStatus.FINISHED_CANCEL;
                parent._posDoneResetEvent.Set();
            }
            // Same release for the stability wait: stop it, mark it cancelled, then set the event
            // it waits on.
            if(eWaitingForTarget == procWaitStatus.NEW) // stop abort
            {
                parent.StopWaitForStable();  
                eWaitingForTarget = procWaitStatus.FINISHED_CANCEL;
                parent._statusReadyResetEvent.Set();
            }
            return success;
        }
        // END Drive to ==========================================================

        // BEGIN Target Search ===================================================
        public void FinishedTargetSearch(bool success)
        {
            // Only forwards the result to the host; eSearchWaiting is not changed here.
            logger.Debug(">>>>>>>>>>>Got FinishedTargetSearch event, success = " + success.ToString());
            _hostEventHandler.OnTargetSearchCompleted(success);
        }

        /// <summary>
        /// Built only once, as a PARK action. Each of the three ranged parameters is seeded with
        /// the tracker's current value, minimum and maximum, using lengths in the parent's units
        /// and the timeout in seconds. The names "approxDist", "searchRad" and "timeOut" must match
        /// the lookups in SetTargetSearchParameters.
        /// </summary>
        private void CreateTargetSearchParameters()
        {
            if (targetSearch == null)
            {
                targetSearch = new InstrumentAction(GARSALIA.Core.AcType.PARK);
                targetSearch.name = "Find Target";

                GARSALIA.Core.UnitOfLength.UnitType lengthUnits = parent.GetInstrumentUnitsProfile().LengthUnits;

                LengthActionParamRangedDouble param1 =  
                    new LengthActionParamRangedDouble("approxDist", lengthUnits, LeicaMF.Tkr.TargetSearch.ApproximateDistance.Value, LeicaMF.Tkr.TargetSearch.ApproximateDistance.MinValue, LeicaMF.Tkr.TargetSearch.ApproximateDistance.MaxValue, null);

            
                LengthActionParamRangedDouble param2 =
                    new LengthActionParamRangedDouble("searchRad", lengthUnits, LeicaMF.Tkr.TargetSearch.Radius.Value, LeicaMF.Tkr.TargetSearch.Radius.MinValue, LeicaMF.Tkr.TargetSearch.Radius.MaxValue, null);

                TimeActionParamRangedDouble param3 =
                    new TimeActionParamRangedDouble("timeOut", GARSALIA.Core.UnitOfTime.UnitType.SECONDS, LeicaMF.Tkr.TargetSearch.Timeout.Value, LeicaMF.Tkr.TargetSearch.Timeout.MinValue, LeicaMF.Tkr.TargetSearch.Timeout.MaxValue, null);
                targetSearch.parameters.Add(param1);
                targetSearch.parameters.Add(param2);
                targetSearch.parameters.Add(param3);
            }
        }
        // Interface methods
        public override bool CanDoTargetSearch(out InstrumentAction targetSearchParams)
        {
            CreateTargetSearchParameters(); // make sure objects exist

            // Like CanDriveToPoint: a new action whose parameter list holds the stored parameter
            // entries.
            targetSearchParams = new InstrumentAction(GARSALIA.Core.AcType.PARK);
            targetSearchParams.name = targetSearch.name;

            foreach (GARSALIA.Core.IActionParameter param in targetSearch.parameters)
            {
                targetSearchParams.parameters.Add(param);
            }
            return true;
        }
        /// <summary>
        /// Works in two phases. First it copies the incoming values into the stored parameters by
        /// name. Then it writes the three search settings to the tracker from the incoming action.
        /// Each write has its own try, so one failure is shown on the HUD without skipping the
        /// others, and the method returns true regardless.
        /// </summary>
        public override bool SetTargetSearchParameters(InstrumentAction targetSearchParams)
        {
            CreateTargetSearchParameters(); // make sure objects exist

            targetSearch.name = targetSearchParams.name;
            foreach (GARSALIA.Core.IActionParameter param in targetSearchParams.parameters)
            {
                targetSearch.GetParameterByName(param.name).SetEqualTo(param);
            }
            // A parameter that is absent or not a ranged double makes the cast return null, so
            // that tracker setting is left unchanged.
            GARSALIA.Core.IActionParamDoubleWithRange param1 = targetSearchParams.GetParameterByName("approxDist") as GARSALIA.Core.IActionParamDoubleWithRange;
            if (param1 != null)
            {
                try
                {
                    LeicaMF.Tkr.TargetSearch.ApproximateDistance.Value = param1.value;
                }
                catch (LmfException e)
                {
                    string summary = "Following Exceptions were thrown:\n\n";
                    summary = summary + e.Number + " " + e.Title + "\n" + e.Message;
                    logger.Debug(summary);
                    // EXCEPTION -> HUD/STATUS MESSAGE
                    parent.SendHUDStatusMsgwGenStatStrg(hudStatusType.MSG, e.Message, true);
                }
            }
            GARSALIA.Core.IActionParamDoubleWithRange param2 = targetSearchParams.GetParameterByName("searchRad") as GARSALIA.Core.IActionParamDoubleWithRange;
            if (param2 != null)
            {
                try
                {
                    LeicaMF.Tkr.TargetSearch.Radius.Value = param2.value;
                }
                catch (LmfException e)
                {
                    string summary = "Following Exceptions were thrown:\n\n";
                    summary = summary + e.Number + " " + e.Title + "\n" + e.Message;
                    logger.Debug(summary);
                    // EXCEPTION -> HUD/STATUS MESSAGE
                    parent.SendHUDStatusMsgwGenStatStrg(hudStatusType.MSG, e.Message, true);
                }
            }
            GARSALIA.Core.IActionParamDoubleWithRange param3 = targetSearchParams.GetParameterByName("timeOut") as GARSALIA.Core.IActionParamDoubleWithRange;
            if (param3 != null)
            {
                try
                {
                    LeicaMF.Tkr.TargetSearch.Timeout.Value = param3.value;
                }
                catch (LmfException e)
                {
                    string summary = "Following Exceptions were thrown:\n\n";
                    summary = summary + e.Number + " " + e.Title + "\n" + e.Message;
                    logger.Debug(summary);
                    // EXCEPTION -> HUD/STATUS MESSAGE
                    parent.SendHUDStatusMsgwGenStatStrg(hudStatusType.MSG, e.Message, true);
                }
            }

            return true;
        }
        public override InstrumentAction GetTargetSearchParameters()
        {
            CreateTargetSearchParameters();
            return targetSearch;
        }
        /// <summary>
        /// Applies the given settings, starts the tracker's search without waiting, and then polls
        /// every 100 ms until eSearchWaiting leaves NEW. The result is true only for
        /// FINISHED_SUCCESS; a cancel from AbortTargetSearch or a failed start returns false.
        /// </summary>
        public override bool DoTargetSearch(InstrumentAction targetSearchParams)
        {
            if (parent.scannerOn)
            {
                // can't search when scanner is on...
                parent.SendHUDStatusMsgwGenStatStrg(hudStatusType.MSG, "Cannot Search While scanner is Active", true);
                // On this early exit the host is notified directly, because no search is started
                // that could complete later.
                _hostEventHandler.OnTargetSearchCompleted(false);
                return false;
            }

            SetTargetSearchParameters(targetSearchParams);
            // HUD / STATUS MESSAGE
            parent.SendHUDStatusMsg(hudStatusType.WAITING); // race condition? the actual mode change doesn't take effect until the dll async start function kicks off

            logger.Debug("Getting ready to start a spiral search for " + LeicaMF.Tkr.TargetSearch.Timeout.Value + " milliseconds");
            eSearchWaiting = procWaitStatus.NEW;

            // From the moment we start, we just wait for the call back to happen or for us to give up.  Current ntwork protocol seems
            // to think we gave up when we get BUSY for a few seconds.
            try
            {
                RunTkrFindTarget();
            }
            catch (Exception)
            {
                throw;
            }

            // Polls every 100 ms until a search callback, AbortTargetSearch or a failed start in
            // FindTarget moves eSearchWaiting away from NEW.
            while (eSearchWaiting == procWaitStatus.NEW)
            {
                InsertDelay(100); // hold the drivepoint thread, we need the target search thread to get the events.
            }
            // When the search could not start, FindTarget has already set FINISHED_FAIL, so the
            // loop above ends on its first check and this returns false.
            return (eSearchWaiting == procWaitStatus.FINISHED_SUCCESS);
        }
        /// <summary>
        /// DoTargetSearch ignores this bool and reads eSearchWaiting instead.
        /// </summary>
        private bool RunTkrFindTarget()
        {
            try
            {
                return FindTarget();
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Resets the status to NEW and shows WAITING before starting. StartAsync returns without
        /// waiting for the search to finish. A failure to start is recorded as FINISHED_FAIL, which
        /// ends DoTargetSearch's polling loop.
        /// </summary>
        private bool FindTarget()
        {
            eSearchWaiting = procWaitStatus.NEW;
            parent.SendHUDStatusMsg(hudStatusType.WAITING); // race condition? the actual mode change doesn't take effect until the dll async start function kicks off
            try
            {
                LeicaMF.Tkr.TargetSearch.StartAsync();
            }
            catch (LmfException e)
            {
                string summary = "Following Exceptions were thrown:\n\n";
                summary = summary + e.Number + " " + e.Title + "\n" + e.Message;
                logger.Debug(summary);
                // The HUD is returned to NORMAL before the error message, undoing the WAITING
                // state set just above.
                parent.SendHUDStatusMsg(hudStatusType.NORMAL); 
                // EXCEPTION -> MESSAGE
                parent.SendHUDStatusMsgwGenStatStrg(hudStatusType.MSG, e.Message, true);
                eSearchWaiting = procWaitStatus.FINISHED_FAIL;
                return false;
            }
            catch (Exception)
            {
                // EXCEPTION -> MESSAGE
                parent.SendHUDStatusMsgwGenStatStrg(hudStatusType.MSG, "LMF Target Search Exception", true);
                eSearchWaiting = procWaitStatus.FINISHED_FAIL;
                return false;
            }
            return true;
        }   // End FindTarget
        /// <summary>
        /// Cancels a running search, and also releases any drive or stability wait still marked
        /// NEW, in the same order as AbortDriveTo: status first, then the event.
        /// </summary>
        public override bool AbortTargetSearch()
        {
            bool success = true;
            try
            {
                // uh, on a repeated cancel, this was null...
                if (LeicaMF.Tkr.TargetSearch != null)
                {
                    // The status is set before Stop, so DoTargetSearch's loop ends even if Stop
                    // throws. When TargetSearch is null, the status is left unchanged.
                    eSearchWaiting = procWaitStatus.FINISHED_CANCEL;
                    LeicaMF.Tkr.TargetSearch.Stop();
                }
            }
            catch (LmfException e)
            {
                string summary = "Following Exceptions were thrown:\n\n";
                summary = summary + e.Number + " " + e.Title + "\n" + e.Message;
                logger.Debug(summary);
                // EXCEPTION -> HUD/STATUS MESSAGE
                parent.SendHUDStatusMsgwGenStatStrg(hudStatusType.MSG, e.Message, true);
                success = false;
            }
            catch (Exception)
            {
                success = false;
            }
            parent.SendHUDStatusMsg(hudStatusType.OK);
            if(eDriveToWaiting == procWaitStatus.NEW)
            {
                eDriveToWaiting = procWaitStatus.FINISHED_CANCEL;
                parent._posDoneResetEvent.Set();
            }

            if (eWaitingForTarget == procWaitStatus.NEW) // stop abort
            {
                parent.StopWaitForStable();
                eWaitingForTarget = procWaitStatus.FINISHED_CANCEL;
                parent._statusReadyResetEvent.Set();
            }
            return success;
        }   // End AbortTargetSearch
        // END Target Search =====================================================

        // BEGIN Power Lock Toggle ===============================================
        public override bool HasPowerLock(out string powerLockName)
        {
            // Always offers the toggle, under the name "Power Lock", and logs the tracker's
            // current setting.
            powerLockName = "Power Lock";
            logger.Debug("PowerLock currently enabled = " + LeicaMF.Tkr.PowerLock.UsePowerLock.Value);
            return true;
        }
        /// <summary>
        /// Writes the setting and reads it back, returning whether the tracker kept the requested
        /// value. Tracker exceptions are not caught here and reach the caller.
        /// </summary>
        public override bool TogglePowerLock(bool powerLockOn)
        {
            LeicaMF.Tkr.PowerLock.UsePowerLock.Value = powerLockOn;
            return (LeicaMF.Tkr.PowerLock.UsePowerLock.Value == powerLockOn); // true if true
        }
        // END Power Lock Toggle =================================================

        // BEGIN Change Face
        public override bool CanChangeFace(out string changeFaceName)
        {
            changeFaceName = "Change Face";
            return true;
        }
        /// <summary>
        /// Shows FACECHANGE on the HUD and asks the tracker to change face. Tracker errors are
        /// shown on the HUD and return false.
        /// </summary>
        public override bool ChangeFace()
        {
            // HUD / STATUS MESSAGE
            parent.SendHUDStatusMsg(hudStatusType.FACECHANGE);

            bool success = true;
            try
            {
                LeicaMF.Tkr.Face.Change();
            }
            catch (LmfException e)
            {
                string summary = "Following Exceptions were thrown:\n\n";
                summary = summary + e.Number + " " + e.Title + "\n" + e.Message;
                logger.Debug(summary);
                // EXCEPTION -> HUD/STATUS MESSAGE
                parent.SendHUDStatusMsgwGenStatStrg(hudStatusType.MSG, e.Message, true);
                success = false;
            }
            catch (Exception)
            {
                success = false;
            }
            // Runs whether or not the face change succeeded, so the HUD beam state is refreshed
            // after every attempt.
            parent.UpdateHUDStatusBeamState(false);
            return success;
        }
        // END Change Face ==================================================
    } // End/EndOf LeicaAT500Driving
}// EndOf GARSALIA.Instruments.LeicaAT500AddIn
