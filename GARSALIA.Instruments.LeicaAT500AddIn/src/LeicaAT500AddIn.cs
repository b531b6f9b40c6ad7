/*
 * Connects the host program to an LMF laser tracker, real or simulated, and translates between the
 * two. Connect checks the tracker's product name against the requested model, subscribes to the
 * library's events and settles startup preconditions; Disconnect undoes those subscriptions. The
 * event handlers turn tracker status, target, tip, position, measurement, weather, inclination and
 * power events into HUD messages for the host and into calls on the probing, driving, weather,
 * level and modeling objects held in the delegation fields. Shared flags such as wasMeasuring,
 * isStable and stableLoopCheck tie those handlers to async waiter loops that restart measuring
 * after a beam break, a closed loop or target motion.
 */
using GARSALIA.Core;
using GARSALIA.Instruments.AddInView;
using GARSALIA.Instruments.AddInFramework;
using System;
using System.AddIn;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Timers;
using System.ComponentModel;
using LMF.Tracker;
using LMF.Tracker.Connection;
using LMF.Tracker.BasicTypes.BoolValue;
using LMF.Tracker.BasicTypes.Collections;
using LMF.Tracker.BasicTypes.DoubleValue;
using LMF.Tracker.BasicTypes.EnumTypes;
using LMF.Tracker.Enums;
using LMF.Tracker.ErrorHandling;
using LMF.Tracker.Inclination;
using LMF.Tracker.MeasurementResults;
using LMF.Tracker.MeasurementStatus;
using LMF.Tracker.Measurements;
using LMF.Tracker.Measurements.Profiles;
using LMF.Tracker.Meteo;
using LMF.Tracker.OVC;
using LMF.Tracker.Targets;
using LMF.Tracker.Targets.Probes.ActiveProbes;
using LMF.Tracker.Targets.Probes.ActiveProbes.Tips;
using LMF.Tracker.Targets.Probes.ActiveProbes.TMacs;
using LMF.Tracker.Targets.Probes.ActiveProbes.TProbes;
using LMF.Tracker.Targets.Reflectors;
using LMF.Tracker.Targets.Probes.PassiveProbes;
using LMF.Tracker.Targets.Probes.PassiveProbes.BProbes;
using LMF.Tracker.Targets.Probes.ActiveProbes.TScans;
using LMF.Units;
using GARSALIA.Logging;
using System.Diagnostics;
using TrackerPilot.WizardRemoteControl;
using LmfMeasurement = LMF.Tracker.MeasurementResults.Measurement;

namespace GARSALIA.Instruments.LeicaAT500AddIn {
    [AddIn("Leica AT500",
           Version = "1.0.0.0",
           Publisher = "Example Instruments Vendor",
           Description = "Leica AT500 Instrument Interface "
    )]


    public partial class LeicaAT500AddIn : InstrumentConnectAddInView {
        #region instance members
        /// <summary>
        /// Guards InitializeTracker against running twice. It is set just before InitializeAsync is
        /// started and cleared again by InitializationFinished, so a second request made while
        /// initialization is pending is dropped.
        /// </summary>
        private bool isInitializing = false;
        #region container members for delegations
        /// <summary>
        /// Delegation objects created together with the add-in. The Get...Interface methods hand
        /// these same instances to the host, and Connect wires each one back to this instance with
        /// SetParent. Modeling and probing get their parent before the library connection is tried;
        /// driving, weather and level get theirs only after it succeeds.
        /// </summary>
        private AddInView.ProbeAddInView _probing = new LeicaAT500Probing();
        private AddInView.DriveAddInView _driving = new LeicaAT500Driving();
        private AddInView.WeatherStationAddInView _weather = new LeicaAT500WeatherStation();
        private AddInView.LevelAddInView _level = new LeicaAT500Level();
        private AddInView.ModelAddInView _modeling = new LeicaAT500Modeling();
        #endregion container members for delegations
        /// <summary>
        /// Set by RegisterConnectionEventHandler. The Send... helpers skip sending while it is
        /// null, but ReadAndSendPowerSourceInfo, the position handler, the min-motion starter and
        /// the sleep and tracker-selection popups call it directly.
        /// </summary>
        private InstrumentConnectionHostEventHandlers _hostConnectEventHandlers = null;
        /// <summary>
        /// Signalled by PreconditionsOnChanged when the stabilizing precondition clears.
        /// InitializeTracker blocks on it while isLaserStabilized is false, so initialization waits
        /// for the laser.
        /// </summary>
        private readonly AutoResetEvent _isLaserStabilizedEvent = new AutoResetEvent(false);
        private bool isLaserStabilized = true;
        /// <summary>
        /// Signalled at the end of InitializationFinished whether initialization failed or not.
        /// WaitForInitialized blocks on it while isInitialized is false.
        /// </summary>
        private readonly AutoResetEvent _isInitEvent = new AutoResetEvent(false);
        /// <summary>
        /// Starts true and is cleared only when precondition 200004 is seen, either in Connect or
        /// in PreconditionsOnChanged. InitializationFinished then sets it from the outcome.
        /// </summary>
        private bool isInitialized = true;
        /// <summary>
        /// Cleared when measurements arrive and on ReadyToMeasure and NotReady status. While it is
        /// true, a not-initialized precondition does not start initialization.
        /// </summary>
        public bool measuringPoint = false;
        /// <summary>
        /// A signal that we in the middle of a multi-part measurement and suppress the following notifications.
        /// </summary>
        private bool wasMeasuring = false;
        /// <summary>
        /// While true, NotReady status does not send ScannerDetach, and an LMF error is shown as a
        /// notification that also ends the level readout and clears this flag.
        /// </summary>
        public bool measuringLevel = false;
        /// <summary>
        /// Set near the end of Connect or in WaitForInitialized, and cleared by a successful
        /// Disconnect and by OnDisconnected. StatusOnChanged and the position handler ignore
        /// events, and GetSystemInfo fails, while it is false.
        /// </summary>
        private bool isConnected = false;
        /// <summary>
        /// While true, StatusOnChanged, the position handler and the target handlers ignore events,
        /// Connect leaves the synchronization context alone and sends ScannerSelected instead of
        /// saving attributes, and OnDisconnected stays silent.
        /// </summary>
        public bool isSwitchingBetweenLMFandScanning = false;
        /// <summary>
        /// StatusOnChanged swallows exactly one status change while this is set and clears it.
        /// PreconditionsOnChanged also skips its disconnect-required message for 901-named trackers
        /// while it is set.
        /// </summary>
        public bool justCaughtBeamOnTScan = false;
        public bool justCaughtBeamOffTScan = false;
        public bool automationModeOn = false;
        /// <summary>
        /// While true, Change Face, laser toggle, sleep, shut down and wizard commands refuse to
        /// run, initialization is not started from preconditions, and OnDisconnected sends nothing.
        /// </summary>
        private bool isRunningScanner = false;
        /// <summary>
        /// Set for the span of a wizard run in ShowSettings. It makes OnDisconnected silent for the
        /// Disconnect done there and changes which HUD messages the reconnecting Connect sends.
        /// </summary>
        private bool isRunningTPWizard = false;
        /// <summary>
        /// Either flag makes Connect return false after the event handlers are already attached.
        /// </summary>
        private bool failedLASConnection = false;
        private bool failedTScanConnection = false;
        /// <summary>
        /// Set when Connect opens the simulator; target selection then forces automationModeOn to
        /// true.
        /// </summary>
        public bool isSimulating = false;
        /// <summary>
        /// One shared target description, rewritten by both target-selection handlers and passed to
        /// the probing interface with each tip change. GetCurrentTargetAttributes returns this same
        /// instance, so callers see later changes.
        /// </summary>
        private TargetAttributes currentTargetAttributes = new TargetAttributes();
        private string currentProbeTipInfo = "";
        /// <summary>
        /// Name of the last selected target. Targets_SelectedChanged compares the next selection
        /// against it to decide whether anything really changed.
        /// </summary>
        private string currentLMFTargetName = "";
        /// <summary>
        /// Lock-on token of the current or preselected target, replaced whenever a target is
        /// classified.
        /// </summary>
        public LockOnToken lmfLockOnToken = new LockOnToken();
        /// <summary>
        /// Set by CheckDriveWaitingAndSet when the drive wait leaves Waiting, and reset at the
        /// start of Connect so an old signal cannot complete a new drive.
        /// </summary>
        public readonly AutoResetEvent _posDoneResetEvent = new AutoResetEvent(false);
        /// <summary>
        /// Set by CheckPosDoneReadyCondition when a wait for a target completes.
        /// </summary>
        public readonly AutoResetEvent _statusReadyResetEvent = new AutoResetEvent(false);
        /// <summary>
        /// Raw distance and angles of the last position event, stored without the 360-minus flip
        /// applied to positions sent to the host.
        /// </summary>
        public NVectorSpheric lastUpdatedPositionSpheric = new NVectorSpheric();
        /// <summary>
        /// For trackers whose product name contains 40 or 90 and a drive with
        /// lockAfterDriveToPoint, both flags must be true before the drive counts as done:
        /// PositionToFinished sets the first, ReadyToMeasure status sets the second.
        /// </summary>
        public bool _posDoneReceived = false;
        public bool _statusReadyReceived = false;
        public bool _lastCommandWasDrive = false;
        /// <summary>
        /// First point of the loop being traced, stored by CheckLoopClosed. Clearing
        /// firstLoopPosSet makes the next point the new loop start; this happens when a loop closes
        /// and before every restarted measurement.
        /// </summary>
        private NVector3 firstPosForLoop;
        private bool firstLoopPosSet = false;
        /// <summary>
        /// Distance that decides in CheckLoopClosed whether a point is away from the loop's first
        /// point.
        /// </summary>
        public double loopVal = 6;
        /// <summary>
        /// Points counted away from the loop's first point since it was stored; a point back near
        /// the start closes the loop only when this is above zero.
        /// </summary>
        public int loopPtsTaken = 0;
        public bool loopCheckOn = false;
        /// <summary>
        /// Enables the min-motion comparison in the position handler. The min-motion waiter sets it
        /// once the tracker is ready and clears it when motion was seen.
        /// </summary>
        private bool checkMinMotion;
        /// <summary>
        /// Last point measured by ProcessLMFMeas; the min-motion check measures the distance of
        /// live positions from it.
        /// </summary>
        private NVector3 fixedPosForMotionCheck;
        /// <summary>
        /// Latest result of the min-motion comparison. The min-motion waiter finishes when it turns
        /// true and then resets it.
        /// </summary>
        private bool minMotionAchieved = false;
        /// <summary>
        /// Timer that stops a point scan after a loop closes; its handler disables it first, so it
        /// fires once per start.
        /// </summary>
        private System.Timers.Timer autoStopTimer = new System.Timers.Timer();
        /// <summary>
        /// Distance the target must move from the last measured point before a new loop may start;
        /// StartAutoStopTimer resets it to 50.
        /// </summary>
        private double minMotionDistance = 50;
        private bool justLockedOnHexScanner = false;
        /// <summary>
        /// Passed as the password argument of WizardRemoteControl.RunWizard.
        /// </summary>
        private const string TPPASSWORD = "j1";
        /// <summary>
        /// Attributes of the last connection. The wizard commands disconnect and later reconnect
        /// with them, and they supply the address the wizard uses.
        /// </summary>
        public ConnectionAttributes SavedConnectionAttributes = new ConnectionAttributes();
        /// <summary>
        /// Answer of the Select Tracker popup. ApplyUIwithOkButton writes tkrSelectedOK and
        /// selectedTracker before setting _selectTrackerWaiter, which PopTrackerSelection waits on.
        /// </summary>
        private bool tkrSelectedOK = false;
        private readonly AutoResetEvent _selectTrackerWaiter = new AutoResetEvent(false);
        private string selectedTracker = "";

        /// <summary>
        /// Reported by GetSystemInfo. Connect replaces it with the file version of the connection
        /// DLL, or with a fallback when that version string has three characters or fewer.
        /// </summary>
        private string lmfdllVersion = "1.7.0.3452";
        /// <summary>
        /// Path handed to WizardRemoteControl.RunWizard for both wizard kinds.
        /// </summary>
        private string pathToTrackerPilot = "";

        /// <summary>
        /// Created by Home to restart measuring after homing; its callback disposes it on the first
        /// run.
        /// </summary>
        private System.Threading.Timer _reMeasTimer;

        /// <summary>
        /// Smallest position change and rotation change for which the position handler forwards an
        /// update to the host; smaller changes are dropped.
        /// </summary>
        private static double pos3dUpdateTolerance = 0.0127;
        private static double rotationUpdateTolerance = 0.1;
        private static readonly ILogIt logger = LogItFactory.Instance.GetLogger("LeicaTrackerAddIn");

        /// <summary>
        /// Loop condition of the packet waiter. Clearing it ends the loop at the next 5 ms check.
        /// </summary>
        private bool measPacketSendLoopCheck;
        private bool minMotionLoopCheck;
        /// <summary>
        /// True from the start of a stable waiter until it is stopped; StopMeasurement only calls
        /// StopWaitForStable while it is set.
        /// </summary>
        public bool isWaitingForStable = false;
        /// <summary>
        /// Loop condition of both stable waiters. Clearing it ends them at their next check.
        /// </summary>
        private bool stableLoopCheck;
        /// <summary>
        /// Default stability window: the position may vary by stableSpace within stableTime
        /// seconds. Connect raises defaultStableSpace to 0.5 for product names containing 401, 402
        /// or 403.
        /// </summary>
        private double defaultStableSpace = .1;
        private double defaultStableTime = .5;
        /// <summary>
        /// Working values used by the position handler. Stable-point measuring may replace them
        /// with profile values; for products other than 401/402/403 they are reset to the defaults
        /// afterwards.
        /// </summary>
        private double stableSpace = .1;
        private double stableTime = .5;
        /// <summary>
        /// Set when an active probe replaces another while stable-point measuring. A later
        /// selection of a selectable target then calls Measure again.
        /// </summary>
        private bool needToRestartProbingMeas = false;
        /// <summary>
        /// Read by PositionToFinished and CheckPosDoneReadyCondition. Together they decide whether
        /// a drive completes on the position result alone or must also wait for ReadyToMeasure
        /// status.
        /// </summary>
        public bool lockAfterDriveToPoint = false;
        public bool waitForLockAfterDriveToPoint = false;
        /// <summary>
        /// Handshake between StatusOnChanged, ProcessLMFMeas and the packet waiter. A beam break
        /// during continuous or triggered measuring arms the first flag, the next processed packet
        /// then sets the second, and the waiter sends probing-stopped.
        /// </summary>
        private bool sendProbingStoppedAtEndOfNextPacket = false;
        private bool ptScanPacketSentAfterBeamBreak = false;

        /// <summary>
        /// Cancellation sources whose tokens the async waiters pass to Task.Delay. The Start...
        /// methods return early when a source is null. The min-motion source is cancelled by
        /// CancelWaitForMinMotion and replaced on the next start once it has been cancelled.
        /// </summary>
        private CancellationTokenSource waitForNextMeasPacketSend = new CancellationTokenSource();
        private CancellationTokenSource waitForMinMotionTokenSource = new CancellationTokenSource();
        private CancellationTokenSource waitForStableTokenSource = new CancellationTokenSource();

        #endregion
        #region instance methods
        /// <summary>
        /// Blocks the calling thread for about ms milliseconds: a System.Timers.Timer sets the
        /// event from a pool thread and this thread waits on it. The synchronous polling loops use
        /// it between checks.
        /// </summary>
        private void InsertDelay(int ms) {
            AutoResetEvent waiter = new AutoResetEvent(false);
            System.Timers.Timer delayTimer = new System.Timers.Timer(ms);
            delayTimer.Elapsed += (sender, args) =>
                                  {
                                      waiter.Set();
                                  };
            delayTimer.Start();
            waiter.WaitOne();
            delayTimer.Dispose();
            waiter.Dispose();
        }
        /// <summary>
        /// True while the scanner runs or while the add-in is switching between LMF and scanning.
        /// </summary>
        public bool scannerOn {
            get {
                return isRunningScanner || isSwitchingBetweenLMFandScanning;
            }
        }
        public Double GetPos3dUpdateTolerance() {
            return pos3dUpdateTolerance;
        }
        public Double GetRotationUpdateTolerance() {
            return rotationUpdateTolerance;
        }
        /// <summary>
        /// Written by the position handler and by
        /// CheckStableConditionWithoutBlockingTargetPositionChangedHandler from
        /// MeasurementUtilities.IsStable. The waiter loops also set it to true themselves, then
        /// wait for a position update to clear it.
        /// </summary>
        public bool isStable {
            get;
            private set;
        }
        #endregion

        #region InstrumentConnectAddInView
        /// <summary>
        /// Provides the connection parameters required to connect each instance of this add-in.
        /// This includes information on any/all instruments which may share an interface
        /// </summary>
        /// <param name="forThisModelID"></param>
        /// <returns>ConnectionParameters which contain all the parameters to connect to instruments</returns>
        public override ConnectionAttributes GetConnectionParameters(string forThisModelID) {
            // The model ID is copied first so DeSerialize can load values saved for that model.
            ConnectionAttributes returnValue = new ConnectionAttributes(); // fill it with all the info
            returnValue.modelID = forThisModelID;
            returnValue.hasConnectionParameters = true;

            // Connect calls Serialize after a successful connection. When DeSerialize fails, the
            // list becomes a single default IP-address parameter, because Connect and discovery
            // both read parameters[0] as an IPAddressConnectionParameter.
            if (!returnValue.DeSerialize()) {
                returnValue.parameters.Clear();
                ConnectionParameter tempParam = new IPAddressConnectionParameter("192.168.0.1");
                returnValue.parameters.Add(tempParam);
            }
            // Model IDs containing "901" are not offered discovery; every other ID, including null
            // or empty, is.
            if (!String.IsNullOrEmpty(forThisModelID) && forThisModelID.Contains("901")) {
                returnValue.canDiscoverParameters = false;
            } else {
                returnValue.canDiscoverParameters = true;
            }
            // The flags below are fixed for every model.
            returnValue.canAcceptReinitializeCommand = true;
            returnValue.okToConnectMultipleInstruments = true;
            returnValue.hasSimulator = true;
            // Only model IDs containing "40" advertise level compensation; Connect checks the
            // connected product again before toggling it.
            if (!String.IsNullOrEmpty(forThisModelID) && forThisModelID.Contains("40")) {
                returnValue.hasLevelComp = true;
            }
            return returnValue;
        }
        /// <summary>
        /// Provides a list of discoverable connection parameters.
        /// </summary>
        /// <param name="forThisModelID"></param>
        /// <returns></returns>
        public override List<ConnectionAttributes> GetDiscoverableConnectionParameters(string forThisModelID) {
            // Discover enumerates trackers through TrackerFinder. Only entries whose Type contains
            // AT500 are kept, each getting fresh default attributes with parameters[0]'s address
            // replaced by the found address.
            var returnValue = new List<ConnectionAttributes>();
            var connectedInstrumentInfo = Discover();
            // With no model ID every AT500 is returned; with one, the ID must also contain "500",
            // so a different model ID returns an empty list.
            if (String.IsNullOrEmpty(forThisModelID)) {
                foreach (TrackerInfo instrument in connectedInstrumentInfo) {
                    string instrumentModelString = "";
                    if (instrument.Type.Contains("AT500")) {
                        instrumentModelString = "Leica AT500 Laser Tracker";
                        logger.Debug(instrument.Name + " - " + instrument.Type + " - " + instrument.IPAddress);
                        // GetConnectionParameters is called with the fixed model string, so its
                        // saved or default list is reused and only the address changes.
                        var connectionParameter = GetConnectionParameters(instrumentModelString);
                        ((connectionParameter.parameters[0]) as IPAddressConnectionParameter).ipAddress = instrument.IPAddress;
                        returnValue.Add(connectionParameter);
                    }
                }
            } else {
                foreach (TrackerInfo instrument in connectedInstrumentInfo) {
                    string instrumentModelString = "";
                    if (instrument.Type.Contains("AT500") && forThisModelID.Contains("500")) {
                        instrumentModelString = "Leica AT500 Laser Tracker";
                        logger.Debug(instrument.Name + " - " + instrument.Type + " - " + instrument.IPAddress);
                        var connectionParameter = GetConnectionParameters(instrumentModelString);
                        ((connectionParameter.parameters[0]) as IPAddressConnectionParameter).ipAddress = instrument.IPAddress;
                        returnValue.Add(connectionParameter);
                    }
                }
            }
            return returnValue;
        }
        /// <summary>
        /// the units the instrument communicates in
        /// </summary>
        /// <returns></returns>
        public override UnitsProfile GetInstrumentUnitsProfile() {
            // Units reported to the host. They are independent of the Settings.Units values
            // Connect writes to the library.
            return new UnitsProfile {
                AngleUnits = UnitOfAngle.UnitType.NRadians,
                LengthUnits = UnitOfLength.UnitType.Millimeter,
                TemperatureUnits = UnitOfTemperature.UnitType.Celsius,
                PressureUnits = UnitOfPressure.UnitType.Pascal,
                TimeUnits = UnitOfTime.UnitType.Second
            };
        }
        /// <summary>
        /// The method which does the actual connect of an instrument. An instrument which is not connected via GUI
        /// can not be controlled by this interface even via the public API and will return an error from any calls
        /// to any other public interfaces
        /// </summary>
        /// <returns></returns>
        public override bool Connect(ConnectionAttributes inputConnectionAttributes, out ConnectionAttributes connectedConnectionAttributes, out StatusChangedEventArgs conStatus) {
            // The out values are created before anything else, so every return path, including
            // failures, hands back a populated object.
            connectedConnectionAttributes = new ConnectionAttributes(inputConnectionAttributes);
            conStatus = new StatusChangedEventArgs();
            // Only serves as the out target of IPAddress.TryParse.
            IPAddress testipaddress = new IPAddress(200);

            logger.Trace("Beginning to connect to Leica Tracker");
            // Skipped while switching to or from scanning and while reconnecting after a wizard.
            // Otherwise components that raise events through AsyncOperationManager post them to
            // MainDispatcher.
            if (!isSwitchingBetweenLMFandScanning && !isRunningTPWizard)
                AsyncOperationManager.SynchronizationContext = new DispatcherSynchronizationContext(MainDispatcher);
            // Clears any drive-completion signal left over from before this connection.
            _posDoneResetEvent.Reset();

            // The as-cast yields null when parameters[0] is not an IP parameter; the first
            // TryParse only logs, and the real check is repeated in the else-if below.
            var passedInIp = ((inputConnectionAttributes.parameters[0]) as IPAddressConnectionParameter);
            if (IPAddress.TryParse(passedInIp?.ipAddress, out testipaddress)) {
                logger.Trace("ip successfully parsed to " + testipaddress);
            } else {
                logger.Trace("ip could not be parsed!");
            }
            (_modeling as LeicaAT500Modeling).SetParent(this); // modelling needs to go first so it can create the models it needs
            ((LeicaAT500Probing)_probing).SetParent(this);

            // Simulator path: connects by name instead of address and marks isSimulating; the
            // attributes are saved in memory but not serialized.
            if (inputConnectionAttributes.runSimulator) {
                LeicaMF.Tkr = (new Connection()).Connect("at500simulator");
                isSimulating = true;
                SavedConnectionAttributes.SetEqualTo(inputConnectionAttributes);
            } else if (passedInIp != null && passedInIp.ipAddress != null && IPAddress.TryParse(passedInIp.ipAddress, out testipaddress)) {
                try {
                    logger.Trace("LMF try connection to ip " + passedInIp.ipAddress);
                    LeicaMF.Tkr = (new Connection()).Connect(passedInIp.ipAddress);
                } catch (LmfException connectException) {
                    string outmsg = "Following Exceptions were thrown:\n\n";
                    outmsg += connectException.Number.ToString() + " " + connectException.Title + "\n" + connectException.Message;
                    logger.Debug(outmsg);
                    conStatus.hudStat = hudStatusType.ErrorLog;
                    // Every LmfException fails the connect with its message. Number 10011
                    // additionally pauses 1.5 s after the HUD message and reports Disconnected
                    // instead of ErrorLog.
                    if (connectException.Number == 10011) {
                        SendHUDStatusMsgwGenStatStrg(hudStatusType.ErrorLog, $"{connectException.Title}{Environment.NewLine}{connectException.Message}{Environment.NewLine}{connectException.Solution}");
                        InsertDelay(1500);
                        conStatus.hudStat = hudStatusType.Disconnected;
                    } else {
                        SendHUDStatusMsgwGenStatStrg(hudStatusType.ErrorLog, $"{connectException.Title}{Environment.NewLine}{connectException.Message}{Environment.NewLine}{connectException.Solution}");
                    }
                    conStatus.generalStatusMsg = connectException.Message;
                    return false; // generic error return
                } catch (Exception) { // w/o this if connect get canceled via backouts, we crash
                    SendHUDStatusMsgwGenStatStrg(hudStatusType.ErrorLog, $"LMF Connect Exception");
                    logger.Debug("LMF Connect Exception");
                    conStatus.hudStat = hudStatusType.ErrorLog;
                    conStatus.generalStatusMsg = "LMF Connect Exception";
                    return false;
                }
                // Serialized only after the library connected, so the next DeSerialize in
                // GetConnectionParameters reads an address that worked.
                inputConnectionAttributes.Serialize(); //serialize connection information after connection succeeded
                SavedConnectionAttributes.SetEqualTo(inputConnectionAttributes);
            } else {
                // Neither simulator nor a usable address: the connect fails without a HUD message.
                conStatus.hudStat = hudStatusType.ErrorLog;
                return false;
            }

            // Model check on the digits of both names. Example: requested "Leica AT500 Laser
            // Tracker" gives 500 and product name "AT500" gives 500, so the requested ID is kept.
            // Different numbers report the connected model name, disconnect and fail.
            string InputDigits = new string(inputConnectionAttributes.modelID.ToArray().Where(char.IsDigit).ToArray());
            string ConnectedDigits = new string(LeicaMF.Tkr.ProductName.ToArray().Where(char.IsDigit).ToArray());
            int InputIDInt = 0;
            int ConnectedIDInt = 0;
            // If either name has no digits, TryParse of the empty string fails and any product
            // name containing "500" is accepted instead.
            bool valsOK = (int.TryParse(InputDigits, out InputIDInt) && int.TryParse(ConnectedDigits, out ConnectedIDInt));
            if (valsOK) {
                if (InputIDInt == ConnectedIDInt) {
                    connectedConnectionAttributes.modelID = inputConnectionAttributes.modelID;
                } else {
                    connectedConnectionAttributes.modelID = "Leica " + LeicaMF.Tkr.ProductName + " Laser Tracker";
                    conStatus.hudStat = hudStatusType.ErrorLog;
                    LeicaMF.Tkr.Disconnect();
                    return false;
                }
            } else if (LeicaMF.Tkr.ProductName.Contains("500")) {
                connectedConnectionAttributes.modelID = inputConnectionAttributes.modelID;
            } else {
                connectedConnectionAttributes.modelID = "Leica " + LeicaMF.Tkr.ProductName + " Laser Tracker";
                conStatus.hudStat = hudStatusType.ErrorLog;
                LeicaMF.Tkr.Disconnect();
                return false;
            }
            // DLL version lookup; a failure is only logged and does not stop the connect.
            try {
                logger.Trace("Leica is looking for : " + AddInBaseDirectory + @"\AddIns\LeicaAT500AddIn\LMF.Tracker.Connection.dll");
                FileVersionInfo lmfdllfvi = FileVersionInfo.GetVersionInfo(AddInBaseDirectory + @"\AddIns\LeicaAT500AddIn\LMF.Tracker.Connection.dll");
                lmfdllVersion = lmfdllfvi?.FileVersion ?? "";
                // A file version of three characters or fewer is replaced by the fixed fallback.
                if (lmfdllVersion == null || lmfdllVersion.Length <= 3) {
                    lmfdllVersion = "1.8.0.2250";
                }
                logger.Trace("File: " + lmfdllfvi?.FileDescription + "\n" + "Version number: " + lmfdllVersion);
            } catch (Exception exlmf) {
                logger.Trace("Leica is could not find LMF.Tracker.Connection.dll in " + AddInBaseDirectory + @"\AddIns\LeicaAT500AddIn\", exlmf);
            }

            // The remaining delegation objects get their parent only now, and the level object
            // opens its own connection.
            if (LeicaMF.Tkr != null) {
                ((LeicaAT500Driving)_driving).SetParent(this);
                ((LeicaAT500WeatherStation)_weather).SetParent(this);
                var _leveling = (LeicaAT500Level)_level;
                _leveling.SetParent(this);
                _leveling.Connect();

                // Each subscription here has a matching unsubscribe in Disconnect; add new ones in
                // both places.
                LeicaMF.Tkr.ErrorArrived += LMFTkrOnErrorArrived;
                LeicaMF.Tkr.InformationArrived += LMFTkrOnInformationArrived;
                LeicaMF.Tkr.WarningArrived += LMFTkrOnWarningArrived;
                LeicaMF.Tkr.Measurement.Status.Changed += StatusOnChanged;
                LeicaMF.Tkr.Measurement.Status.Preconditions.Changed += PreconditionsOnChanged;
                LeicaMF.Tkr.InitializeFinished += InitializationFinished;
                LeicaMF.Tkr.Measurement.MeasurementArrived += MeasurementArrived;
                LeicaMF.Tkr.Targets.SelectedChanged += Targets_SelectedChanged;
                LeicaMF.Tkr.Targets.PreSelectedChanged += Targets_PreSelectedChanged;
                LeicaMF.Tkr.Targets.ActiveTipChanged += Targets_TipChanged;
                LeicaMF.Tkr.Targets.TargetPositionChanged += TargetsOnTargetPositionChanged;
                LeicaMF.Tkr.PositionToFinished += PositionToFinished;
                LeicaMF.Tkr.PositionToTargetFinished += PositionToFinished;
                LeicaMF.Tkr.TargetSearch.Finished += TargetSearchFinished;
                LeicaMF.Tkr.MeteoStation.EnvironmentalValuesChanged += OnWeatherConditionsChanged;
                // Inclination monitoring, both power statuses and the quick release are subscribed
                // only when the library exposes them.
                if (LeicaMF.Tkr.InclinationSensor.Monitoring != null) {
                    LeicaMF.Tkr.InclinationSensor.Monitoring.InclinationChanged += OnInclinationChanged;
                }
                if (LeicaMF.Tkr.PowerSource.ControllerPowerStatus != null) {
                    LeicaMF.Tkr.PowerSource.ControllerPowerStatus.Level.Changed += OnControllerPowerSourceStatusChanged;
                    LeicaMF.Tkr.PowerSource.ControllerPowerStatus.RunsOn.Changed += OnControllerPowerSourceChanged;
                }
                if (LeicaMF.Tkr.PowerSource.SensorPowerStatus != null) {
                    LeicaMF.Tkr.PowerSource.SensorPowerStatus.Level.Changed += OnSensorPowerSourceStatusChanged;
                    LeicaMF.Tkr.PowerSource.SensorPowerStatus.RunsOn.Changed += OnSensorPowerSourceChanged;
                }
                LeicaMF.Tkr.OverviewCamera.WPFBitmapImageArrived += OnCameraImageArrived;
                if (LeicaMF.Tkr.QuickRelease != null) {
                    LeicaMF.Tkr.QuickRelease.Changed += OnQuickReleaseChanged;
                }
                LeicaMF.Tkr.Disconnected += OnDisconnected;

                // Handlers are called directly with the current values, so flags and HUD match the
                // tracker before any change event arrives.
                StatusOnChanged(null, LeicaMF.Tkr.Measurement.Status.Value);
                // With nothing selected, the preselected target is classified instead, so target
                // attributes and lock-on token are still filled in.
                if (LeicaMF.Tkr.Targets.Selected == null) {
                    // nothing selected on Connect - tease the vectors out of the preselected target
                    Targets_PreSelectedChanged(null, LeicaMF.Tkr.Targets.PreSelected);
                } else {
                    Targets_SelectedChanged(null, LeicaMF.Tkr.Targets.Selected);
                }
                logger.Debug("ConnectionAttributes modelID = " + connectedConnectionAttributes.modelID);
                ((LeicaAT500Probing)_probing).RegisterLeicaProbeEventHandler();

                // The position handlers treat angles as degrees (360 minus the horizontal angle,
                // elevation minus 90) and distances as millimetres, so these settings must stay in
                // step with that code.
                LeicaMF.Tkr.Settings.Units.TemperatureUnit = ETemperatureUnit.Celsius;
                LeicaMF.Tkr.Settings.Units.PressureUnit = EPressureUnit.Hectopascal;
                LeicaMF.Tkr.Settings.Units.AngleUnit = EAngleUnit.Degree;
                LeicaMF.Tkr.Settings.Units.LengthUnit = ELengthUnit.Millimeter;
                LeicaMF.Tkr.Settings.Units.HumidityUnit = EHumidityUnit.Percent;
                LeicaMF.Tkr.Settings.Units.TimeUnit = ETimeUnit.Millisecond;
                LeicaMF.Tkr.Settings.Units.PercentUnit = EPercentUnit.Percentage;
                LeicaMF.Tkr.Settings.CoordinateType = ECoordinateType.Spherical;
                LeicaMF.Tkr.Settings.RotationType = ERotationType.Euler;

                // check the lascompat failure condition
                if (failedLASConnection || failedTScanConnection) {
                    // Either lascompat failure flag fails the connect here, after the handlers are
                    // attached.
                    return false;
                }
                // Level compensation is toggled only when the product supports it and the
                // requested state differs from the current one.
                LeicaAT500Level leveling = (LeicaAT500Level)_level;
                if (leveling != null && leveling.HasLevelCompensation(LeicaMF.Tkr.ProductName) && connectedConnectionAttributes.setLevelCompOn != leveling.IsLevelCompOn()) {
                    leveling.ToggleLevelCompensation(inputConnectionAttributes.setLevelCompOn);
                }
                // Suppressed during scanner switching and wizard reconnects, which send their own
                // messages.
                if (!isSwitchingBetweenLMFandScanning && !isRunningTPWizard) {
                    SendHUDStatusMsg(hudStatusType.InitialConnected);
                }

                // Product names containing 401, 402 or 403 get a wider default stability space,
                // 0.5 instead of 0.1.
                if (LeicaMF.Tkr.ProductName.Contains("401") || LeicaMF.Tkr.ProductName.Contains("402") || LeicaMF.Tkr.ProductName.Contains("403")) {
                    defaultStableSpace = .5;  //default for xx1
                }

                // When the library reports firmware incompatibility, the version comparison picks
                // the message: installed firmware newer than expected asks for an interface
                // update, otherwise for a firmware update.
                if (LeicaMF.Tkr.IsCompatibleWithInstalledFirmware == false) {
                    string fwInstalled;
                    string fwExpected;
                    bool hotFixOnly;
                    if (InstalledFirmwareAIsNewerThanExpectedB(out fwInstalled, out fwExpected, out hotFixOnly)) {
                        SendHUDStatusMsgwGenStatStrg(hudStatusType.NotifyMajorFirmwareMismatch, $"Tracker Interface update recommended.{Environment.NewLine}Installed firmware v. {fwInstalled}{Environment.NewLine}Expected firmware v. {fwExpected}.x.xxxx{Environment.NewLine}{Environment.NewLine}You will need to update Inspire to the latest version.");
                    } else {
                        SendHUDStatusMsgwGenStatStrg(hudStatusType.NotifyMajorFirmwareMismatch, $"Tracker Firmware update recommended{Environment.NewLine}Installed firmware v. {fwInstalled}{Environment.NewLine}Expected firmware v. {fwExpected}.x.xxxx{Environment.NewLine}{Environment.NewLine}You will need to update this tracker's firmware to the latest version.");
                    }
                }

                // no WaitForInitialized if Laser is not warmed up
                if (LeicaMF.Tkr.Measurement.Status.Preconditions.Count == 0 && LeicaMF.Tkr?.Laser?.IsLaserWarmedUp?.Value != false) {
                    // Fast path: no preconditions and the laser not reported as cold (a missing
                    // warm-up value counts as warm). Connect returns true without waiting for
                    // initialization.
                    isConnected = true;
                    isInitialized = true;
                    conStatus.hudStat = hudStatusType.InitialConnected;
                    UpdateHUDStatusBeamState();
                    if (isSwitchingBetweenLMFandScanning) {
                        SendHUDStatusMsg(hudStatusType.ScannerSelected);
                    } else {
                        SavedConnectionAttributes.SetEqualTo(connectedConnectionAttributes);
                    }
                    logger.Info("No Preconditions, returning from Connect");
                    ReadAndSendWeatherInfo();
                    ReadAndSendPowerSourceInfo();
                    return true;
                }
                // Holds the last precondition text, used as the failure message if waiting for
                // initialization fails.
                string outmsg1 = "";
                // The first of the three handled precondition numbers ends Connect with success
                // while the tracker stays connected; the laser-stabilizing and initializing cases
                // are finished later by event handlers.
                foreach (MeasurementPrecondition precon in LeicaMF.Tkr.Measurement.Status.Preconditions) {
                    logger.Debug("Startup, " + precon.Title + "::" + precon.Description + "::" + precon.Solution);
                    // Number 200035 keeps the connection but tells the host a disconnect is
                    // required.
                    if (precon.Number == 200035) { // need to disconnect
                        outmsg1 = conStatus.generalStatusMsg = precon.Title + Environment.NewLine + precon.Description + Environment.NewLine + precon.Solution;
                        SendHUDStatusMsgwGenStatStrg(hudStatusType.ConnectedDisconnectRequired, outmsg1);
                        SavedConnectionAttributes.SetEqualTo(connectedConnectionAttributes);
                        ReadAndSendWeatherInfo();
                        ReadAndSendPowerSourceInfo();
                        isConnected = true;
                        return true;
                    } else if (precon.Number == 200018) { //need to stablize laser
                        outmsg1 = conStatus.generalStatusMsg = precon.Title + Environment.NewLine + precon.Description + Environment.NewLine + precon.Solution;
                        SendHUDStatusMsgwGenStatStrg(hudStatusType.ConnectedStabilizing, outmsg1, true);
                        isLaserStabilized = false;
                        logger.Debug("LLLLLLLL STABILIZING!! Connect Precons: " + outmsg1);
                        SavedConnectionAttributes.SetEqualTo(connectedConnectionAttributes);
                        ReadAndSendWeatherInfo();
                        ReadAndSendPowerSourceInfo();
                        isConnected = true;
                        return true;
                    } else if (precon.Number == 200004) { //need to init tracker
                        isInitialized = false;
                        if (!LeicaMF.Tkr.ProductName.Contains("960") && !LeicaMF.Tkr.ProductName.Contains("930")) {
                            CallInitTracker();
                        }
                        SavedConnectionAttributes.SetEqualTo(connectedConnectionAttributes);
                        ReadAndSendWeatherInfo();
                        ReadAndSendPowerSourceInfo();
                        isConnected = true;
                        return true;
                    }
                }
                // None of the three numbers matched: WaitForInitialized blocks only when a
                // not-initialized state was recorded, then the HUD follows the current measurement
                // status.
                string statStrg;
                if (WaitForInitialized(out statStrg)) {    //need to wait until LMF sets us as initialized
                    switch (LeicaMF.Tkr.Measurement.Status.Value) {
                        case EMeasurementStatus.ReadyToMeasure:
                            conStatus.hudStat = hudStatusType.ScannerAttach;
                            SendHUDStatusMsg(hudStatusType.ScannerAttach);
                            break;
                        case EMeasurementStatus.NotReady:
                            conStatus.hudStat = hudStatusType.ScannerDetach;
                            SendHUDStatusMsg(hudStatusType.ScannerDetach);
                            break;
                        default:
                            conStatus.hudStat = hudStatusType.None;
                            break;
                    }
                    conStatus.generalStatusMsg = statStrg;
                    SavedConnectionAttributes.SetEqualTo(connectedConnectionAttributes);
                    ReadAndSendWeatherInfo();
                    ReadAndSendPowerSourceInfo();
                    return true;
                } else {
                    conStatus.hudStat = hudStatusType.Disconnected;
                    conStatus.generalStatusMsg = string.IsNullOrWhiteSpace(outmsg1) ? statStrg : outmsg1;
                    return false;
                }
            }
            // Reached only when the library returned no tracker object.
            return false;
        }
        /// <summary>
        /// Reads installed and expected firmware and reports whether the installed one is newer,
        /// using the characters at index 0 and 2 as single-digit major and minor. Example: "2.3"
        /// against "2.1" gives true; "2.1" against "2.1" gives false. A read failure returns false,
        /// so Connect then shows the firmware update message.
        /// </summary>
        bool InstalledFirmwareAIsNewerThanExpectedB(out string fwA, out string fwB, out bool hotFixOnly) {
            hotFixOnly = false;
            fwA = "";
            fwB = "";
            try {
                fwA = LeicaMF.Tkr.InstalledFirmware;
                fwB = LeicaMF.Tkr.ExpectedFirmware;
            } catch (LmfException getFWVersexception) {
                string outmsg = "Following Exceptions were thrown:\n\n";
                outmsg += getFWVersexception.Number.ToString() + " " + getFWVersexception.Title + "\n" + getFWVersexception.Message;
                logger.Debug(outmsg);
                return false;
            } catch (Exception) {
                SendHUDStatusMsgwGenStatStrg(hudStatusType.ErrorLog, $"LMF Get F/W Version Exception");
                logger.Debug("LMF Get F/W Version Exception");
                return false;
            }
            // hotFixOnly is always left false.
            int ma_fwA = (int)char.GetNumericValue(fwA[0]); // major version of a
            int mi_fwA = (int)char.GetNumericValue(fwA[2]); // minor version of a
            int ma_fwB = (int)char.GetNumericValue(fwB[0]); // major version of b
            int mi_fwB = (int)char.GetNumericValue(fwB[2]); // minor version of b
            // a newer than b?
            if (ma_fwA > ma_fwB) {
                return true;
            } else if (ma_fwA == ma_fwB && mi_fwA > mi_fwB) {
                return true;
            } else {
                return false;
            }
        }
        /// <summary>
        /// Marks the add-in connected and, when not yet initialized, blocks until
        /// InitializationFinished signals _isInitEvent. It returns true in every case; statStrg is
        /// "Not Initialized" when initialization ended without success.
        /// </summary>
        bool WaitForInitialized(out string statStrg) {
            if (isSwitchingBetweenLMFandScanning || isRunningTPWizard) {
                SendHUDStatusMsg(hudStatusType.InitialConnected);
            }
            isConnected = true;
            if (!isInitialized) //need to wait until LMF sets us as initialized
            {
                logger.Debug("FinishConnection, have to wait for initialization to finish");
                _isInitEvent.WaitOne();
            }
            logger.Debug("FINISHED CONNECTION");
            // isInitialized is read again after the wait, because InitializationFinished sets it
            // false on an initialization exception.
            statStrg = isInitialized ? "" : "Not Initialized";
            return true;
        }
        /// <summary>
        /// Returns isInitialized as it stands once initialization has been started; the outcome of
        /// InitializeAsync arrives later through InitializationFinished.
        /// </summary>
        public override bool Reinitialize() {
            CallInitTracker();
            return isInitialized;
        }
        public override void RequestModelUpdate() {
        }
        /// <summary>
        /// InitializeTracker contains no await, so this call runs it to the end on the calling
        /// thread, including the wait for the laser to stabilize.
        /// </summary>
        async private void CallInitTracker() {
            await InitializeTracker();
        }
        /// <summary>
        /// Reads weather from the tracker and forwards it to the weather interface; returns false
        /// without sending when the meteo source is neither hardware nor manual.
        /// </summary>
        public bool ReadAndSendWeatherInfo() {
            WeatherStationData weatherMessage = new WeatherStationData();
            if (!ReadWeather(out weatherMessage)) { return false; }
            ((LeicaAT500WeatherStation)_weather).OnWeatherConditionsChanged(weatherMessage);
            return true;
        }
        /// <summary>
        /// Reports power for two parts. The controller is reported only for product names
        /// containing 960 or 930, the sensor only for names containing 500.
        /// </summary>
        void ReadAndSendPowerSourceInfo() {
            // Controller: a missing status returns early; AC/DC connector sends a PowerSource
            // built from null; battery pack sends LiPo with its level; extra battery is reported
            // as AC_DC with its level.
            if (LeicaMF.Tkr.ProductName.Contains("960") || LeicaMF.Tkr.ProductName.Contains("930")) {
                PowerObject ctrlPower = new PowerObject("Controller", PowerType.Unknown, 100);
                var ebat = LeicaMF.Tkr.PowerSource?.ControllerPowerStatus?.RunsOn.Value;
                if (ebat == null) {
                    return;
                }
                if (ebat == EPowerSource.AC_DC_Connector) {
                    ctrlPower = null;
                } else if (ebat == EPowerSource.LeicaBatteryPack) {
                    ctrlPower.SetType(PowerType.LeicaLiPo);
                    ctrlPower.SetPowerLevel(LeicaMF.Tkr.PowerSource.ControllerPowerStatus.Level.Value);
                } else if (ebat == EPowerSource.USB_EIS) {
                    ctrlPower.SetType(PowerType.USBEIS);
                } else if (ebat == EPowerSource.Extra_Battery) {
                    ctrlPower.SetType(PowerType.AC_DC);
                    ctrlPower.SetPowerLevel(LeicaMF.Tkr.PowerSource.ControllerPowerStatus.Level.Value);
                }
                PowerSource ctrlPowerMessage = new PowerSource(ctrlPower);
                _hostConnectEventHandlers.OnPowerSourceInfo(ctrlPowerMessage);
            }
            // Sensor part; it assumes SensorPowerStatus is present.
            if (LeicaMF.Tkr.ProductName.Contains("500")) {
                PowerObject sensorPower = new PowerObject("Sensor", PowerType.Unknown, 100);
                var ebat = LeicaMF.Tkr.PowerSource.SensorPowerStatus.RunsOn.Value;
                if (ebat == EPowerSource.LeicaBatteryPack) {
                    sensorPower.SetType(PowerType.LeicaLiPo);
                    sensorPower.SetPowerLevel(LeicaMF.Tkr.PowerSource.SensorPowerStatus.Level.Value);
                } else if (ebat == EPowerSource.USB_EIS) {
                    sensorPower.SetType(PowerType.USBEIS);
                } else if (ebat == EPowerSource.Extra_Battery) {
                    sensorPower.SetType(PowerType.AC_DC);
                    sensorPower.SetPowerLevel(LeicaMF.Tkr.PowerSource.SensorPowerStatus.Level.Value);
                } else if (ebat == EPowerSource.AC_DC_Connector) {
                    sensorPower.SetName("Sensor, Controller");
                    PowerSource sensorPowerMessage2 = new PowerSource(sensorPower);
                    _hostConnectEventHandlers.OnPowerSourceInfo(sensorPowerMessage2);
                    return; // need to break out because we already sent both trackers
                }
                PowerSource sensorPowerMessage = new PowerSource(sensorPower);
                _hostConnectEventHandlers.OnPowerSourceInfo(sensorPowerMessage);
            }
        }
        /// <summary>
        /// The SDK check is fixed to true, so the result depends only on the installed firmware.
        /// </summary>
        public bool TrackerFWandSDKVersionsAreAtLeast(int majorVersionIn, int minorVersionIn) {
            var fwSupportsRequest = VersionIsGreaterThanOrEqualTo(LeicaMF.Tkr.InstalledFirmware, majorVersionIn, minorVersionIn);
            var sdkSupportsRequest = true;
            return fwSupportsRequest & sdkSupportsRequest;
        }
        /// <summary>
        /// Same index 0 and 2 reading as the firmware comparison. Example: "2.3" against (2, 1) is
        /// true, against (2, 4) false, against (1, 9) true.
        /// </summary>
        bool VersionIsGreaterThanOrEqualTo(string installedVersion, int majorVersionIn, int minorVersionIn) {
            int ma_fw = (int)char.GetNumericValue(installedVersion[0]); // major version 
            int mi_fw = (int)char.GetNumericValue(installedVersion[2]); // minor version
            if (ma_fw > majorVersionIn) {
                return true;
            } else if (ma_fw == majorVersionIn && mi_fw >= minorVersionIn) {
                return true;
            } else {
                return false;
            }
        }
        /// <summary>
        /// Returns true at once when no tracker was ever connected.
        /// </summary>
        public override bool Disconnect() {
            if (LeicaMF.Tkr == null) {
                return true;
            }

            // Measurement, drive waits and waiters are stopped first, while the handlers that
            // report their end are still attached.
            StopMeasurement();

            // Unsubscribes in the same groups Connect subscribed; the optional subsystems are
            // null-checked the same way.
            LeicaMF.Tkr.ErrorArrived -= LMFTkrOnErrorArrived;
            LeicaMF.Tkr.InformationArrived -= LMFTkrOnInformationArrived;
            LeicaMF.Tkr.WarningArrived -= LMFTkrOnWarningArrived;

            ((LeicaAT500Probing)_probing)?.UnRegisterLeicaProbeEventHandler();

            LeicaMF.Tkr.Measurement.Status.Changed -= StatusOnChanged;
            LeicaMF.Tkr.Measurement.Status.Preconditions.Changed -= PreconditionsOnChanged;
            LeicaMF.Tkr.InitializeFinished -= InitializationFinished;
            LeicaMF.Tkr.Measurement.MeasurementArrived -= MeasurementArrived;
            LeicaMF.Tkr.Targets.SelectedChanged -= Targets_SelectedChanged;
            LeicaMF.Tkr.Targets.PreSelectedChanged -= Targets_PreSelectedChanged;
            LeicaMF.Tkr.Targets.ActiveTipChanged -= Targets_TipChanged;
            LeicaMF.Tkr.Targets.TargetPositionChanged -= TargetsOnTargetPositionChanged;
            LeicaMF.Tkr.PositionToFinished -= PositionToFinished;
            LeicaMF.Tkr.PositionToTargetFinished -= PositionToFinished;
            LeicaMF.Tkr.TargetSearch.Finished -= TargetSearchFinished;
            LeicaMF.Tkr.MeteoStation.EnvironmentalValuesChanged -= OnWeatherConditionsChanged;

            if (LeicaMF.Tkr.InclinationSensor.Monitoring != null) {
                LeicaMF.Tkr.InclinationSensor.Monitoring.InclinationChanged -= OnInclinationChanged;
            }
            if (LeicaMF.Tkr.PowerSource.ControllerPowerStatus != null) {
                LeicaMF.Tkr.PowerSource.ControllerPowerStatus.Level.Changed -= OnControllerPowerSourceStatusChanged;
                LeicaMF.Tkr.PowerSource.ControllerPowerStatus.RunsOn.Changed -= OnControllerPowerSourceChanged;
            }
            if (LeicaMF.Tkr.PowerSource.SensorPowerStatus != null) {
                LeicaMF.Tkr.PowerSource.SensorPowerStatus.Level.Changed -= OnSensorPowerSourceStatusChanged;
                LeicaMF.Tkr.PowerSource.SensorPowerStatus.RunsOn.Changed -= OnSensorPowerSourceChanged;
            }
            LeicaMF.Tkr.OverviewCamera.WPFBitmapImageArrived -= OnCameraImageArrived;
            if (LeicaMF.Tkr.QuickRelease != null) {
                LeicaMF.Tkr.QuickRelease.Changed -= OnQuickReleaseChanged;
            }

            // If the library disconnect throws, the method returns false with the handlers already
            // removed and isConnected still true.
            try {
                LeicaMF.Tkr.Disconnect();
            } catch (LmfException disconnectEx) {
                logger.Debug("exception Disconnecting: " + disconnectEx.Description);
                SendHUDStatusMsgwGenStatStrg(hudStatusType.ErrorLog, disconnectEx.Description, true);
                return false;
            } catch (Exception discEx) {
                logger.Debug("exception Disconnecting: ", discEx);
                SendHUDStatusMsgwGenStatStrg(hudStatusType.ErrorLog, discEx.Message, true);
                return false;
            }

            // Only a successful library disconnect clears isConnected here; OnDisconnected clears
            // it as well.
            isConnected = false;
            return true;
        }
        public void SendInstrumentName(string name) {
            if (_hostConnectEventHandlers != null) {
                var evtArgs = new StatusChangedEventArgs();
                evtArgs.instrumentName = name;
                _hostConnectEventHandlers.OnStatusChangedHandler(evtArgs);
                logger.Debug("AddIn Sending Instrument Name: " + name);
            }
        }
        /// <summary>
        /// Sends one status to the host. InitialConnected is followed by a second message,
        /// ScannerAttach or ScannerDetach, from the current measurement status.
        /// </summary>
        public void SendHUDStatusMsg(hudStatusType hudStatus) {
            logger.Info("SendHUDStatusMsg stat:" + hudStatus.ToString());
            if (_hostConnectEventHandlers != null) {
                var evtArgs = new StatusChangedEventArgs();
                evtArgs.hudStat = hudStatus;
                _hostConnectEventHandlers.OnStatusChangedHandler(evtArgs);
                // Other measurement statuses send no second message.
                if (hudStatus == hudStatusType.InitialConnected) { //this gets sent when connect occurs, so see if ready to measure or not
                    switch (LeicaMF.Tkr.Measurement.Status.Value) {
                        case EMeasurementStatus.ReadyToMeasure:
                            _hostConnectEventHandlers.OnStatusChangedHandler(new StatusChangedEventArgs { hudStat = hudStatusType.ScannerAttach });
                            break;
                        case EMeasurementStatus.NotReady:
                            evtArgs.hudStat = hudStatusType.ScannerDetach;
                            _hostConnectEventHandlers.OnStatusChangedHandler(new StatusChangedEventArgs { hudStat = hudStatusType.ScannerDetach });
                            break;
                    }
                }
            }
        }
        public void SendHUDStatusMsgwDbl(hudStatusType hudStatus, double value) {
            logger.Info("SendHUDStatusMsgwDbl stat:" + hudStatus.ToString() + " val:" + value.ToString());
            if (_hostConnectEventHandlers != null) {
                var evtArgs = new StatusChangedEventArgs();
                evtArgs.hudStat = hudStatus;
                evtArgs.value1 = value;
                _hostConnectEventHandlers.OnStatusChangedHandler(evtArgs);
            }
        }
        /// <summary>
        /// The message and status travel together in one event; nothing is sent while no host
        /// handler is registered.
        /// </summary>
        public void SendHUDStatusMsgwGenStatStrg(hudStatusType hudStatus, string genStat, bool preserveStatusState = false) {
            logger.Info("SendHUDStatusMsgwGenStatStrg stat:" + hudStatus.ToString() + " msg:" + genStat);
            if (_hostConnectEventHandlers != null) {
                var evtArgs = new StatusChangedEventArgs();
                evtArgs.hudStat = hudStatus;
                evtArgs.generalStatusMsg = genStat;
                _hostConnectEventHandlers.OnStatusChangedHandler(evtArgs);
            }
        }

        /// <summary>
        /// Maps the measurement status to one HUD status. Invalid sends nothing; with noMeasUpdate
        /// true, MeasurementInProgress sends nothing either.
        /// </summary>
        public void UpdateHUDStatusBeamState(bool noMeasUpdate = false) {
            // A null tracker makes the switch value null, which falls through to default and sends
            // None.
            switch (LeicaMF.Tkr?.Measurement.Status.Value) {
                case EMeasurementStatus.Invalid:
                    return;
                case EMeasurementStatus.ReadyToMeasure:
                    SendHUDStatusMsgwGenStatStrg(hudStatusType.ScannerAttach, "");
                    return;
                case EMeasurementStatus.MeasurementInProgress:
                    if (noMeasUpdate) { return; }
                    SendHUDStatusMsgwGenStatStrg(hudStatusType.PointsMeasuring, "");
                    return;
                case EMeasurementStatus.NotReady:
                    SendHUDStatusMsgwGenStatStrg(hudStatusType.ScannerDetach, "");
                    return;
                default:
                    SendHUDStatusMsgwGenStatStrg(hudStatusType.None, "");
                    return;
            }
        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="warning"></param>
        private void LMFTkrOnWarningArrived(LMF.Tracker.Tracker sender, LmfWarning warning) {
            // Every warning goes to the host with title, description and solution joined by line
            // breaks.
            logger.Info("WARNING Arrived number " + warning.Number.ToString() + " " + warning.Title);
            // Warning 113318 on product names containing 401, 402 or 403 is raised to a
            // notification instead of a log entry.
            if (warning.Number == 113318 && (LeicaMF.Tkr.ProductName.Contains("401") || LeicaMF.Tkr.ProductName.Contains("402") || LeicaMF.Tkr.ProductName.Contains("403"))) {
                SendHUDStatusMsgwGenStatStrg(hudStatusType.NotifyMajorFirmwareMismatch, warning.Title + Environment.NewLine + warning.Description + Environment.NewLine + warning.Solution);
            } else {
                SendHUDStatusMsgwGenStatStrg(hudStatusType.WarningLog, warning.Title + Environment.NewLine + warning.Description + Environment.NewLine + warning.Solution);
            }
        }
        /// <summary>
        /// This is the out of band communication from the Tracker
        /// </summary>
        /// <param name="sender">the tracker sending the information</param>
        /// <param name="info">the information message</param>
        private void LMFTkrOnInformationArrived(LMF.Tracker.Tracker sender, LmfInformation info) {
            // Information messages are only logged and forwarded; they change no state.
            logger.Info("Information Arrived: " + info.Title);
            SendHUDStatusMsgwGenStatStrg(hudStatusType.InformationLog, info.Title + Environment.NewLine + info.Description + Environment.NewLine + info.Solution);
        }
        /// <summary>
        /// and this is the error handling
        /// </summary>
        /// <param name="sender">the tracker sending the error</param>
        /// <param name="error">the error information</param>
        private void LMFTkrOnErrorArrived(LMF.Tracker.Tracker sender, LmfError error) {
            // Logged before any filtering, so even ignored errors appear in the log.
            logger.Debug("Error Arrived... " + error.Title + " - " + error.Description + " - " + error.Solution);
            // Error number 0 is ignored entirely, including the wasMeasuring notification below.
            if (error.Number == 0) {
                return;
            } else if (LeicaMF.Tkr.Targets.Selected is PassiveProbe) {
                if (LeicaMF.Tkr.Targets?.Selected is BProbePlus) {
                    SendHUDStatusMsgwGenStatStrg(hudStatusType.NotifyMajorFirmwareMismatch, error.Title + Environment.NewLine + error.Description + Environment.NewLine + error.Solution, true);
                } else {
                    SendHUDStatusMsgwGenStatStrg(hudStatusType.ErrorLog, error.Title + Environment.NewLine + error.Description + Environment.NewLine + error.Solution, true);
                }
            } else if (measuringLevel) {
                // During a level readout the error ends it: notification, measurement stopped,
                // flag cleared, beam state refreshed.
                SendHUDStatusMsgwGenStatStrg(hudStatusType.NotifyMajorFirmwareMismatch, error.Title + Environment.NewLine + error.Description + Environment.NewLine + error.Solution, true);
                SendHUDStatusMsg(hudStatusType.PointMeasurementStopped);
                measuringLevel = false;
                UpdateHUDStatusBeamState();
            } else {
                SendHUDStatusMsgwGenStatStrg(hudStatusType.ErrorLog, error.Title + Environment.NewLine + error.Description + Environment.NewLine + error.Solution, true);
            }
            // A measurement in progress is also reported stopped, though wasMeasuring itself stays
            // set.
            if (wasMeasuring) {
                SendHUDStatusMsg(hudStatusType.PointMeasurementStopped);
            }
        }
        /// <summary>
        /// provides the ability for the host to register as a listener for connection status messages this is the registration method
        /// </summary>
        /// <param name="handler"></param>
        public override void RegisterConnectionEventHandler(InstrumentConnectionHostEventHandlers handler) {
            _hostConnectEventHandlers = handler;
        }
        /// <summary>
        /// Get version info for host
        /// </summary>
        /// <param name="sysInfo">version string to return</param>
        /// <returns>true if successful; false otherwise</returns>
        public override bool GetSystemInfo(out List<string> sysInfo) {
            // Fails with a one-line explanation when not connected, without touching the library.
            if (!isConnected) {
                sysInfo = new List<string>();
                sysInfo.Add("GetSystemInfo failed - not connected");
                return false;
            }
            // Returns product name, tracker name and DLL version in that order; any exception
            // replaces the list with one failure line.
            try {
                sysInfo = new List<string>();
                sysInfo.Add(LeicaMF.Tkr.ProductName);
                sysInfo.Add(LeicaMF.Tkr.Name);
                sysInfo.Add("LMF version " + lmfdllVersion);
                return true;
            } catch (LmfException readTrkrSysInfoException) {
                logger.Debug("exception getting LMF sys info: " + readTrkrSysInfoException.Description);
                sysInfo = new List<string>();
                sysInfo.Add("GetSystemInfo failed - LmfException: " + readTrkrSysInfoException.Description);
                return false;
            } catch (Exception Ex) {
                logger.Debug("exception getting LMF sys info: ", Ex);
                sysInfo = new List<string>();
                sysInfo.Add("GetSystemInfo failed - Exception: " + Ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Set tracker to automation mode
        /// </summary>
        /// <param name="on">true if automation mode is on; false otherwise</param>
        /// <returns></returns>
        public override bool SetAutomationMode(bool on) {
            // Only stores the flag; other code reads automationModeOn.
            automationModeOn = on;
            return true;
        }
        /// <summary>
        /// the leica provides a number of internal settings - one is the generation of log files in diagnostics and zip files - these can be sent per op request
        /// </summary>
        /// <param name="settingsNames"></param>
        /// <returns></returns>
        public override bool HasSettingsToShow(out List<string> settingsNames) {
            // These names must match the strings tested in ShowSettings. The list always has
            // entries, so the method always returns true.
            settingsNames = new List<string>();
            settingsNames.Add("Generate L-File");
            settingsNames.Add("Change Face");
            // Product names containing "40" do not offer the laser toggle.
            if (!LeicaMF.Tkr.ProductName.Contains("40")) {
                settingsNames.Add("Toggle Laser On/Off");
            }
            settingsNames.Add("Sleep");
            settingsNames.Add("Shut Down");
            // This entry is a heading; ShowSettings has no branch for it and ends with false.
            settingsNames.Add("- Inclination Sensor -");
            settingsNames.Add("Start Level Readout");
            settingsNames.Add("Stop Level Readout");
            return (settingsNames.Count > 0);
        }
        /// <summary>
        /// Set an internal parameter of the Leica. Some settings are handled immediately, others (such as Sleep) are
        /// handled later through the UIwithOkButton hookup. Tracker Pilot wizards are run immediately.
        /// </summary>
        /// <param name="settingsName"></param>
        /// <param name="results"></param>
        /// <returns></returns>
        public override bool ShowSettings(string settingsName, out InstrumentAction results) {
            // Dispatches on the setting name. Names not matched here are compared with the names
            // of both wizard enums before the method gives up with false.
            results = new InstrumentAction(AcType.Settings);
            results.name = settingsName;

            // Generates an L-file and opens Explorer on the folder that holds it.
            if (settingsName == "Generate L-File") {
                SendHUDStatusMsgwGenStatStrg(hudStatusType.ToolBusy, "Generating Log File");
                try {
                    string fileName = LeicaMF.Tkr.GenerateLFile();
                    Process.Start("explorer.exe", Path.GetDirectoryName(fileName));
                } catch (LmfException generateLFileException) {
                    SendHUDStatusMsgwGenStatStrg(hudStatusType.ErrorLog, generateLFileException.Message);
                    return false;
                } catch (Exception) {
                    SendHUDStatusMsgwGenStatStrg(hudStatusType.ErrorLog, $"LMF Toggle Laser Exception");
                    return false;
                }
                SendHUDStatusMsg(hudStatusType.ScannerSelected);
                return true;
            } else if (settingsName == "Start Level Readout") {
                LeicaAT500Level leveling = (LeicaAT500Level)_level;
                InstrumentAction levelAct = new InstrumentAction(AcType.MeasureLevelNow);
                return leveling.StartLevelMonitor(levelAct);
            } else if (settingsName == "Stop Level Readout") {
                LeicaAT500Level leveling = (LeicaAT500Level)_level;
                return leveling.AbortLevelMonitor();
            } else if (settingsName == "- TP Wizard Commands -" || settingsName == "- TScan Operations -") {
                results.parameters.Add(new ActionParamString(settingsName + " is a command label.", false));
                return false;
            } else if (settingsName == "Change Face") {
                // Change Face, laser toggle, sleep, shut down and wizards all refuse to run while
                // the scanner is running.
                if (isRunningScanner) {
                    SendHUDStatusMsgwGenStatStrg(hudStatusType.InformationLog, "Can't change face while running scanner.");
                    results.parameters.Add(new ActionParamString("Can't change face while running scanner.", false));
                    return false;
                }
                LeicaAT500Driving iDrive = (LeicaAT500Driving)_driving;
                if (iDrive == null) {
                    results.parameters.Add(new ActionParamString("Change Face failed. No Drive interface.", false));
                    return false;
                }
                SendHUDStatusMsgwGenStatStrg(hudStatusType.ToolBusy, "Changing Face");
                bool result = false;
                // ChangeFace runs on MainDispatcher through Invoke, so this thread waits for its
                // result.
                MainDispatcher.Invoke(() => result = iDrive.ChangeFace());
                if (result == true) {
                    results.parameters.Add(new ActionParamString("Change Face succeeded", false));
                    SendHUDStatusMsg(hudStatusType.ScannerSelected);
                    return true;
                } else {
                    results.parameters.Add(new ActionParamString("Change Face failed", false));
                    SendHUDStatusMsg(hudStatusType.ScannerSelected);
                    return false;  //failed to change faces
                }
            } else if (settingsName == "Toggle Laser On/Off") {
                if (isRunningScanner) {
                    SendHUDStatusMsgwGenStatStrg(hudStatusType.InformationLog, "Can't toggle laser while running scanner.");
                    results.parameters.Add(new ActionParamString("Can't toggle laser while running scanner.", false));
                    return false;
                }
                try {
                    // Inverts the current laser state; library exceptions become error logs and
                    // false.
                    if (LeicaMF.Tkr.Laser.IsOn.Value) {
                        LeicaMF.Tkr.Laser.IsOn.Value = false;
                    } else {
                        LeicaMF.Tkr.Laser.IsOn.Value = true;
                    }
                    return true;
                } catch (LmfException toggleException) {
                    SendHUDStatusMsgwGenStatStrg(hudStatusType.ErrorLog, toggleException.Message);
                    return false;
                } catch (Exception) {
                    SendHUDStatusMsgwGenStatStrg(hudStatusType.ErrorLog, $"LMF Toggle Laser Exception");
                    return false;
                }
            } else if (settingsName == "Sleep") {
                if (isRunningScanner) {
                    SendHUDStatusMsgwGenStatStrg(hudStatusType.InformationLog, "Can't sleep tracker while running scanner.");
                    results.parameters.Add(new ActionParamString("Can't sleep tracker while running scanner.", false));
                    return false;
                }
                // Sleep only shows a popup with a wake-up time 16 hours ahead. ApplyUIwithOkButton
                // sends the command once the popup closes with OK, and this branch itself ends at
                // the method's final return false.
                InstrumentAction sleepAction = new InstrumentAction(AcType.Custom);
                sleepAction.name = "Leica Sleep";
                ActionParamDateTime wakeUpTime = new ActionParamDateTime("Wake Up Time", DateTime.Now.AddHours(16));
                sleepAction.parameters.Add(wakeUpTime);
                _hostConnectEventHandlers.OnPopUIwithOkButton(sleepAction, "Sleep");
            } else if (settingsName == "Shut Down") {
                if (isRunningScanner) {
                    SendHUDStatusMsgwGenStatStrg(hudStatusType.InformationLog, "Can't shut down tracker while running scanner.");
                    results.parameters.Add(new ActionParamString("Can't shut down tracker while running scanner.", false));
                    return false;
                }
                // Shut down is sent at once, with no popup.
                try {
                    LeicaMF.Tkr.ShutDown();
                    return true;
                } catch (LmfException shutDownException) {
                    SendHUDStatusMsgwGenStatStrg(hudStatusType.ErrorLog, shutDownException.Message);
                    return false;
                } catch (Exception) {
                    SendHUDStatusMsgwGenStatStrg(hudStatusType.ErrorLog, $"LMF ShutDown Exception");
                    return false;
                }
            } else {
                // Checking wizards: the add-in disconnects so the wizard can use the tracker at
                // the saved address, then reconnects with the saved attributes.
                foreach (var wiz in Enum.GetValues(typeof(ECheckWizardType))) {
                    if (wiz.ToString() == settingsName) {
                        if (isRunningScanner) {
                            SendHUDStatusMsgwGenStatStrg(hudStatusType.InformationLog, "Can't run TPWizard command while running scanner.");
                            results.parameters.Add(new ActionParamString("Can't run TPWizard command while running scanner.", false));
                            return false;
                        }
                        // Set before Disconnect so OnDisconnected stays silent and the later
                        // Connect sends its wizard-specific messages.
                        isRunningTPWizard = true;
                        Disconnect();
                        EWizardResult wizResult;
                        try {
                            var tgtIpAddr = (SavedConnectionAttributes.parameters[0] as IPAddressConnectionParameter);
                            // The address comes from SavedConnectionAttributes.parameters[0], so a
                            // prior connection must have saved one.
                            wizResult = WizardRemoteControl.RunWizard(pathToTrackerPilot, TPPASSWORD, tgtIpAddr.ipAddress, (ECheckWizardType)wiz);
                            PopulateTPWizardResults(settingsName, wizResult, out results);
                        } catch (LmfException tpWizResultException) {
                            isRunningTPWizard = false;
                            var outerr = "TP Wizard Exception thrown:\n\n";
                            outerr += tpWizResultException.Number.ToString() + " " + tpWizResultException.Title + "\n" + tpWizResultException.Message;
                            logger.Debug(outerr);
                            SendHUDStatusMsgwGenStatStrg(hudStatusType.ErrorLog, tpWizResultException.Message, true);
                            results.parameters.Add(new ActionParamString("Wizard Failed - Exception: " + tpWizResultException.Message, false));
                            return false;
                        }
                        SendHUDStatusMsgwGenStatStrg(hudStatusType.ToolBusy, "WAIT! Reconnecting to Tracker");
                        StatusChangedEventArgs conStatus = null;
                        // The field is passed as both input and out argument. Connect's first line
                        // therefore replaces the field with a copy, while
                        // inputConnectionAttributes keeps referring to the previous object.
                        bool reconnected = Connect(SavedConnectionAttributes, out SavedConnectionAttributes, out conStatus);
                        isRunningTPWizard = false;
                        SendHUDStatusMsg(hudStatusType.ScannerSelected);
                        return reconnected;
                    }
                }
                // Compensation wizards follow the same disconnect, run and reconnect sequence as
                // the checking wizards.
                foreach (var wiz in Enum.GetValues(typeof(ECompensationWizardType))) {
                    if (wiz.ToString() == settingsName) {
                        if (isRunningScanner) {
                            SendHUDStatusMsgwGenStatStrg(hudStatusType.InformationLog, "Can't run TPWizard command while running scanner.");
                            results.parameters.Add(new ActionParamString("Can't run TPWizard command while running scanner.", false));
                            return false;
                        }
                        isRunningTPWizard = true;
                        Disconnect();
                        EWizardResult wizResult;
                        try {
                            var tgtIpAddr = (SavedConnectionAttributes.parameters[0] as IPAddressConnectionParameter);
                            wizResult = WizardRemoteControl.RunWizard(pathToTrackerPilot, TPPASSWORD, tgtIpAddr.ipAddress, (ECompensationWizardType)wiz);
                            PopulateTPWizardResults(settingsName, wizResult, out results);
                        } catch (LmfException tpWizResultException) {
                            isRunningTPWizard = false;
                            var outerr = "TP Wizard Exception thrown:\n\n";
                            outerr += tpWizResultException.Number.ToString() + " " + tpWizResultException.Title + "\n" + tpWizResultException.Message;
                            logger.Debug(outerr);
                            SendHUDStatusMsgwGenStatStrg(hudStatusType.ErrorLog, tpWizResultException.Message, true);
                            results.parameters.Add(new ActionParamString("Wizard Failed - Exception: " + tpWizResultException.Message, false));
                            return false;
                        }
                        SendHUDStatusMsgwGenStatStrg(hudStatusType.ToolBusy, "WAIT! Reconnecting to Tracker");
                        StatusChangedEventArgs conStatus = null;
                        bool reconnected = Connect(SavedConnectionAttributes, out SavedConnectionAttributes, out conStatus);
                        isRunningTPWizard = false;
                        SendHUDStatusMsg(hudStatusType.ScannerSelected);
                        return reconnected;
                    }
                }
                // No wizard name matched.
                return false;
            }
            return false;
        }
        /// <summary>
        /// Shows the Select Tracker popup and blocks until ApplyUIwithOkButton answers. The result
        /// is true only when the popup closed with OK and a tracker was selected; the choice is
        /// left in selectedTracker.
        /// </summary>
        public bool PopTrackerSelection(InstrumentAction selectTracker) {
            // Reset first so an earlier answer cannot release this wait.
            _selectTrackerWaiter.Reset();
            _hostConnectEventHandlers.OnPopUIwithOkButton(selectTracker, "Select Tracker");
            _selectTrackerWaiter.WaitOne();
            return tkrSelectedOK;
        }
        /// <summary>
        /// Receives the closing of popups opened through OnPopUIwithOkButton; it dispatches on the
        /// action name set when the popup was opened.
        /// </summary>
        public override void ApplyUIwithOkButton(InstrumentAction settings, bool closedWithOK) {
            if (settings.name == "Leica Sleep") {
                // Cancelling the sleep popup does nothing.
                if (!closedWithOK) {
                    return;
                }
                ActionParamDateTime wakeUpTime = settings.GetParameterByName("Wake Up Time") as ActionParamDateTime;
                if (wakeUpTime != null) {
                    // Product names containing 401, 402 or 403 use the model-specific GotoStandBy,
                    // after a cast to that model's class. Every other tracker uses
                    // Laser.GoToSleep. All failures become error logs.
                    if (LeicaMF.Tkr.ProductName.Contains("401")) {
                        try {
                            var at401 = LeicaMF.Tkr as AT401Tracker;
                            if (at401 != null) {
                                at401.GotoStandBy(wakeUpTime.value);
                            } else {
                                SendHUDStatusMsgwGenStatStrg(hudStatusType.ErrorLog, $"LMF GotoStandBy - Failed to cast AT40x Tracker");
                            }
                        } catch (LmfException sleepException) {
                            SendHUDStatusMsgwGenStatStrg(hudStatusType.ErrorLog, sleepException.Message);
                        } catch (Exception) {
                            SendHUDStatusMsgwGenStatStrg(hudStatusType.ErrorLog, $"LMF GotoStandBy Exception");
                        }
                    } else if (LeicaMF.Tkr.ProductName.Contains("402")) {
                        try {
                            var at402 = LeicaMF.Tkr as AT402Tracker;
                            if (at402 != null) {
                                at402.GotoStandBy(wakeUpTime.value);
                            } else {
                                SendHUDStatusMsgwGenStatStrg(hudStatusType.ErrorLog, $"LMF GotoStandBy - Failed to cast AT40x Tracker");
                            }
                        } catch (LmfException sleepException) {
                            SendHUDStatusMsgwGenStatStrg(hudStatusType.ErrorLog, sleepException.Message);
                        } catch (Exception) {
                            SendHUDStatusMsgwGenStatStrg(hudStatusType.ErrorLog, $"LMF GotoStandBy Exception");
                        }
                    } else if (LeicaMF.Tkr.ProductName.Contains("403")) {
                        try {
                            var at403 = LeicaMF.Tkr as AT403Tracker;
                            if (at403 != null) {
                                at403.GotoStandBy(wakeUpTime.value);
                            } else {
                                SendHUDStatusMsgwGenStatStrg(hudStatusType.ErrorLog, $"LMF GotoStandBy - Failed to cast AT40x Tracker");
                            }
                        } catch (LmfException sleepException) {
                            SendHUDStatusMsgwGenStatStrg(hudStatusType.ErrorLog, sleepException.Message);
                        } catch (Exception) {
                            SendHUDStatusMsgwGenStatStrg(hudStatusType.ErrorLog, $"LMF GotoStandBy Exception");
                        }
                    } else {
                        try {
                            LeicaMF.Tkr.Laser.GoToSleep(wakeUpTime.value);
                        } catch (LmfException sleepException) {
                            SendHUDStatusMsgwGenStatStrg(hudStatusType.ErrorLog, sleepException.Message);
                        } catch (Exception) {
                            SendHUDStatusMsgwGenStatStrg(hudStatusType.ErrorLog, $"LMF Sleep Exception");
                        }
                    }
                }
                return;
            } else if (settings.name == "Select Tracker") {
                // Cancelling still sets the waiter, so PopTrackerSelection returns false instead
                // of waiting forever.
                if (!closedWithOK) {
                    tkrSelectedOK = false;
                    _selectTrackerWaiter.Set();
                    return;
                }
                // The lookup uses the parameter name with its trailing space, so the popped
                // action's parameter must be named exactly that.
                var selection = (settings.GetParameterByName("Tracker ") as ActionParamStringList)?.GetSelected();
                if (selection != null) {
                    tkrSelectedOK = true;
                    selectedTracker = selection.value;
                } else {
                    tkrSelectedOK = false;
                }
                _selectTrackerWaiter.Set();
            }
        }

        /// <summary>
        /// The instrument has no UI to write to, so every request reports false.
        /// </summary>
        public override bool WriteToInstrumentUI(IUiDisplayUpdate instUIUpdate) {
            return false;
        }
        public override bool InstrumentToWorld(NTransform instToWorld) {
            // Both transforms are only logged; the methods report success without applying them.
            logger.Info("instToWorld received: " + instToWorld);
            return true;
        }
        public override bool InstrumentToWorking(NTransform instToWorking) {
            logger.Info("instToWorking received: " + instToWorking);
            return true;
        }

        /// <summary>
        /// scanning of perimeters is not supported by this interface
        /// </summary>
        /// <param name="scanAction">the action object containing the scan settings</param>
        /// <returns>always false</returns>
        public override bool MeasureScanPerimeters(InstrumentAction scanAction) {
            // Always false.
            return false;
        }

        /// <summary>
        /// check to see if this interface can do Home command
        /// </summary>
        public override bool HasHomeCommand() {
            // Only product names containing 901 offer Home.
            if (LeicaMF.Tkr.ProductName.Contains("901")) {
                return true;
            } else
                return false;
        }
        /// <summary>
        /// Restarts measuring after homing. It disposes its one-shot timer, then polls isStable
        /// about every 10 ms, at most 300 times (about 3 s), and gives up early on NotReady.
        /// Measure is called only when stability was reached.
        /// </summary>
        private void ReMeasTimerCallback(Object state) {
            _reMeasTimer.Dispose();
            int escapeCounter = 300;
            int currentCounter = 0;
            while (!isStable) {
                InsertDelay(10);
                if (LeicaMF.Tkr.Measurement.Status.Value == EMeasurementStatus.NotReady) {
                    return;
                } else {
                    currentCounter++;
                    if (currentCounter >= escapeCounter) {
                        return;
                    }
                }
            }
            ((LeicaAT500Probing)_probing)?.Measure();
        }
        /// <summary>
        /// home command for the instrument
        /// </summary>
        public override bool Home() {
            // Homing is offered only for 901-named trackers; every other product returns false at
            // once.
            if (LeicaMF.Tkr.ProductName.Contains("901")) {
                try {
                    SendHUDStatusMsgwGenStatStrg(hudStatusType.ToolBusy, "Homing");
                    // Measuring is stopped first when stable-point measuring or any measurement
                    // was running, and restarted afterwards.
                    bool reMeas = ((LeicaAT500Probing)_probing).isStablePtMeasuring || wasMeasuring;
                    if (reMeas) {
                        StopMeasurement();
                    }
                    // GoBirdBath runs on MainDispatcher through Invoke, so this thread waits for
                    // it; a non-901 tracker object skips the call.
                    MainDispatcher.Invoke(() => {
                        (LeicaMF.Tkr as AT901Tracker)?.GoBirdBath();
                    });
                    if (reMeas) {
                        // First run after 2000 ms; the large period never comes into play, because
                        // the callback disposes the timer.
                        _reMeasTimer = new System.Threading.Timer(ReMeasTimerCallback, this, 2000, 1000000);  //give the tracker a little time to lock the bird bath before restarting measurements
                    }
                    SendHUDStatusMsg(hudStatusType.ScannerSelected);
                    return true;
                } catch (LmfException homeEx) {
                    SendHUDStatusMsg(hudStatusType.ScannerSelected);
                    SendHUDStatusMsgwGenStatStrg(hudStatusType.ErrorLog, homeEx.Title + Environment.NewLine + homeEx.Description + Environment.NewLine + homeEx.Solution, true);
                    logger.Debug(homeEx.Title + "::" + homeEx.Description + "::" + homeEx.Solution);
                    return false; // generic error return
                }
            } else {
                return false;
            }
        }
        /// <summary>
        /// Turns a wizard result into a single "Result" string parameter. Any result other than
        /// Passed is also sent to the HUD as information.
        /// </summary>
        public void PopulateTPWizardResults(string wizName, EWizardResult wizRes, out InstrumentAction saResults) {
            saResults = new InstrumentAction(AcType.Settings);
            saResults.name = wizName;

            ActionParamString wizStatus = new ActionParamString("Result", false);
            switch (wizRes) {
                case EWizardResult.Passed:
                    wizStatus.value = "Wizard Passed";
                    break;
                case EWizardResult.Invalid_Tracker_Pilot_Path:
                    wizStatus.value = "Path to Tracker Pilot Wrong. Ensure proper installation, and run once.";
                    break;
                case EWizardResult.Execution_Error:
                    wizStatus.value = "An error occurred while passing parameters to the TP Wizard dll.";
                    break;
                case EWizardResult.Invalid_Type:
                    wizStatus.value = "The specified wizard type is not supported.";
                    break;
                case EWizardResult.Not_Connected:
                    wizStatus.value = "Could not connect to the specified address.";
                    break;
                case EWizardResult.Tolerance_Exceeded:
                    wizStatus.value = "The measurements taken in the process are out of tolerance.";
                    break;
                case EWizardResult.User_Cancelled:
                    wizStatus.value = "The wizard process was canceled by the user.";
                    break;
                case EWizardResult.Unexpected_Exception:
                    wizStatus.value = "An unexpected exception occurred.";
                    break;
                case EWizardResult.Wizard_Impeded:
                    wizStatus.value = "An impediment is blocking the start of the wizard.";
                    break;
                default:
                    wizStatus.value = "TP Wizard failed for an unhandled reason.";
                    break;

            }
            saResults.parameters.Add(wizStatus);
            if (wizRes != EWizardResult.Passed) {
                SendHUDStatusMsgwGenStatStrg(hudStatusType.InformationLog, wizName + Environment.NewLine + wizStatus.value, true);
            }
        }
        /// <summary>
        /// returns a bitmap to show in the laser GUI
        /// </summary>
        /// <returns></returns>
        public override ImageTransferWrapper GetBitmap() {
            // No bitmap is provided.
            return null;
        }
        public override AddInView.ProbeAddInView GetProbingInterface() {
            return _probing;
        }
        public override AddInView.ScannerAddInView GetScanningInterface() {
            // There is no scanning interface, and no remote GUI interface either.
            return null;
        }
        public override AddInView.DriveAddInView GetDrivingInterface() {
            return _driving;
        }
        public override AddInView.WeatherStationAddInView GetWeatherStationInterface() {
            return _weather;
        }
        public override AddInView.LevelAddInView GetLevelInterface() {
            return _level;
        }
        public override AddInView.RemoteGuiAddInView GetRemoteGuiInterface() {
            return null;
        }
        public override AddInView.ModelAddInView GetModelingInterface() {
            return _modeling;
        }
        /// <summary>
        /// no add-in UI is provided
        /// </summary>
        /// <returns></returns>
        public override System.Windows.FrameworkElement GetAddInUI() {
            return null;
        }
        /// <summary>
        /// Switches the probing profile only to a name the probing interface already knows; unknown
        /// names return false and leave the profile unchanged.
        /// </summary>
        public bool SetActiveAcProfile(string acProfileName) {
            LeicaAT500Probing iProbe = (LeicaAT500Probing)_probing;
            if (!iProbe.GetAcquisitionProfiles().HasActionByName(acProfileName)) {
                return false;
            }
            iProbe.SetCurrentAcquisitionProfile(acProfileName);
            return true;
        }

        #endregion
        #region event handling
        /// <summary>
        /// handle the lmf preconditions being set and removed - covers external events such as laser needing to stabilize, laser needing to init or connection error initially or while attempting to measure
        /// </summary>
        /// <param name="sender">the preconditions</param>
        private void PreconditionsOnChanged(MeasurementPreconditionCollection sender) {
            // First pass: a stabilizing precondition (200018) marks the laser unstabilized, tells
            // the host and ends the handler, so the other preconditions are not looked at until it
            // clears.
            foreach (MeasurementPrecondition precon in sender) {
                logger.Debug("PreconditionsOnChanged: " + precon.Number.ToString() + "::" + precon.Title + "::" + precon.Description + "::" + precon.Solution);
                if (precon.Number == 200018) {
                    isLaserStabilized = false;
                    string stabilizingMessage = precon.Title + Environment.NewLine + precon.Description + Environment.NewLine + precon.Solution;
                    SendHUDStatusMsgwGenStatStrg(hudStatusType.ConnectedStabilizing, stabilizingMessage, true);
                    logger.Debug("PreconditionsOnChanged gotStabliizing, sending: " + stabilizingMessage);
                    return;
                }
            }
            // Stabilizing has cleared: the host is told once, and _isLaserStabilizedEvent releases
            // an InitializeTracker waiting on it.
            if (isLaserStabilized == false) {
                SendHUDStatusMsg(hudStatusType.LaserStabilized);
                logger.Info("PreconditionsOnChanged>>>>LASER STABILIZED");
                isLaserStabilized = true;
                _isLaserStabilizedEvent.Set();
            }
            // Collects the text of the preconditions to report; with several, the last one
            // processed wins.
            string statStrg = "";
            foreach (MeasurementPrecondition precon in sender) {
                // Precondition 200001 is skipped entirely.
                if (precon.Number != 200001) {
                    if (precon.Number == 200004) {
                        isInitialized = false;
                        logger.Info("NOT INITIALIZED PreconditionsOnChanged: " + precon.Title + "::" + precon.Description + "::" + precon.Solution);
                        // Initialization is started only when no point measurement or scan is
                        // running; otherwise the precondition text is reported instead.
                        if (!measuringPoint && !isRunningScanner) {
                            CallInitTracker();
                        } else {
                            statStrg = precon.Title + Environment.NewLine + precon.Description + Environment.NewLine + precon.Solution;
                        }
                    } else {
                        statStrg = precon.Title + Environment.NewLine + precon.Description + Environment.NewLine + precon.Solution;
                        logger.Debug("PreconditionsOnChanged: " + precon.Number.ToString() + "::" + precon.Title + "::" + precon.Description + "::" + precon.Solution);
                    }
                }
                logger.Debug("PreconditionsOnChanged: " + precon.Title + "::" + precon.Description + "::" + precon.Solution);
            }
            // Reported only while initialized and stabilized; a pending initialization or
            // stabilization has already produced its own messages.
            if (isInitialized && isLaserStabilized && statStrg.Length > 0) {
                logger.Debug("PreconditionsOnChanged isInitialized, sending: " + statStrg);
                // Suppressed for 901-named trackers while justCaughtBeamOnTScan is set.
                if (!justCaughtBeamOnTScan || !LeicaMF.Tkr.ProductName.Contains("901")) {
                    SendHUDStatusMsgwGenStatStrg(hudStatusType.ConnectedDisconnectRequired, statStrg);
                }
            }
        }
        private void InitializationFinished(Tracker sender, LmfException ex) {
            // Sent for both outcomes, before the result is checked.
            SendHUDStatusMsg(hudStatusType.ReInitedInitialized);
            isInitializing = false;
            // An exception leaves isInitialized false and asks the user to re-initialize.
            if (ex != null) {
                logger.Error("Tracker Initialization EXCEPTION: " + ex.Title + "::" + ex.Description + "::" + ex.Solution);
                SendHUDStatusMsgwGenStatStrg(hudStatusType.ErrorLog, ex.Title + Environment.NewLine + ex.Description + Environment.NewLine + ex.Solution + Environment.NewLine + "Please remedy and Re-Initialize", true);
                isInitialized = false;
            } else {
                logger.Info("Tracker Initialization FINISHED");
                isInitialized = true;
                switch (LeicaMF.Tkr.Measurement.Status.Value) {
                    case EMeasurementStatus.ReadyToMeasure:
                        SendHUDStatusMsg(hudStatusType.ScannerAttach);
                        break;
                    case EMeasurementStatus.NotReady:
                        SendHUDStatusMsg(hudStatusType.ScannerDetach);
                        break;
                }
                ReadAndSendWeatherInfo();
                ReadAndSendPowerSourceInfo();
            }
            // Set in both outcomes, so WaitForInitialized always resumes and then reads
            // isInitialized.
            _isInitEvent.Set();
        }
        /// <summary>
        /// Handles the event that measurements are arriving
        /// </summary>
        /// <param name="sender">the measurement settings object from LMF</param>
        /// <param name="measurements">the arrived measurements</param>
        /// <param name="exception">any exception reported with the measurements</param>
        private void MeasurementArrived(MeasurementSettings sender, MeasurementCollection measurements, LmfException exception) {
            // An exception is shown as a notification, with measurement stopped and scanner
            // detached; number 40103 or a title containing "Connection Error" also reports a
            // disconnection.
            if (exception != null) {
                SendHUDStatusMsgwGenStatStrg(hudStatusType.NotifyMajorFirmwareMismatch, "Measurement Exception" + Environment.NewLine + exception.Title + Environment.NewLine + exception.Description + Environment.NewLine + exception.Solution);
                SendHUDStatusMsg(hudStatusType.PointMeasurementStopped);
                SendHUDStatusMsg(hudStatusType.ScannerDetach);
                if (exception.Number == 40103 || exception.Title.Contains("Connection Error")) {
                    SendHUDStatusMsg(hudStatusType.Disconnection);
                }
            } else if (measurements.Count > 0) {
                ProcessLMFMeas(measurements);
            }
            // Cleared in every case, including an empty collection.
            measuringPoint = false;
        }
        /// <summary>
        /// Turns arrived measurements into one host Measurement, the way the position handler
        /// does, and hands it to the probing interface. Each point also becomes the fixed
        /// position for the min-motion check, and feeds the loop check when it is on.
        /// </summary>
        /// <param name="measurements">the arrived measurements</param>
        private void ProcessLMFMeas(MeasurementCollection measurements) {
            // Any count of arrivals becomes one host Measurement, so the probing interface
            // receives one call per arrival.
            LeicaAT500Probing iProbe = (LeicaAT500Probing)_probing;
            Measurement returnedMeas = new Measurement();
            // Approach point 12 mm in front for 401/402/403, 4 mm for every other product.
            double approachDist = LeicaMF.Tkr.ProductName.Contains("401") || LeicaMF.Tkr.ProductName.Contains("402") || LeicaMF.Tkr.ProductName.Contains("403") ? 12 : 4;
            foreach (LmfMeasurement lmfMeas in measurements) {
                // Only 3D single shots (6D ones included) are used; anything else is skipped.
                var meas = lmfMeas as SingleShotMeasurement3D;
                if (meas == null) {
                    continue;
                }
                // Spherical conversion as in the position handler: r is the distance, theta is 360
                // minus the horizontal angle, phi is the vertical angle. Example: a horizontal
                // angle of 30 gives theta 330.
                NVectorSpheric pos = new NVectorSpheric();
                pos.r = meas.Position.Coordinate3.Value;
                pos.theta = 360 - meas.Position.Coordinate1.Value;
                pos.phi = meas.Position.Coordinate2.Value;
                NVector3 xyz = pos.GetCartesian();
                NVector3 approachV = MeasurementUtilities.GetApproachVector(xyz, approachDist);
                // 6D shots carry a full transform, rotation adjusted by
                // Adjust6DMeasRotationAngles; plain 3D shots carry only the point. Both include
                // temperature, pressure and humidity.
                var meas6d = meas as SingleShotMeasurement6D;
                if (meas6d != null) {
                    NTransform probeTransform = new NTransform();
                    probeTransform.SetRotation(Adjust6DMeasRotationAngles(meas6d.Rotation.Value1.Value, meas6d.Rotation.Value2.Value, meas6d.Rotation.Value3.Value));
                    probeTransform.SetTranslation(ref xyz);
                    returnedMeas.Add6dProbeMeas(probeTransform, approachV, meas.TimeStamp, meas.Temperature.Value, meas.Pressure.Value, meas.Humidity.Value);
                } else {
                    returnedMeas.Add3dProbeMeas(xyz, approachV, meas.TimeStamp, meas.Temperature.Value, meas.Pressure.Value, meas.Humidity.Value);
                }
                returnedMeas.info.Add(meas.Info.ToString());
                // The last point of the batch becomes the reference for the min-motion check.
                fixedPosForMotionCheck = xyz;
                if (loopCheckOn) {
                    CheckLoopClosed(xyz);
                }
            }
            // Nothing is sent to probing when the probing object is missing; the beam-break flag
            // below is still set.
            iProbe?.OnMeasurement(returnedMeas);
            // The packet after a beam break closes the probing session: the waiter started in
            // StatusOnChanged sees this and sends probing-stopped.
            if (sendProbingStoppedAtEndOfNextPacket) {
                ptScanPacketSentAfterBeamBreak = true;
            }
        }
        /// <summary>
        /// A loop is closed when the target comes back within loopVal of the loop's first point
        /// after at least one point away from it; the auto-stop timer then ends the scan and
        /// waits for the target to move on before measuring the next loop.
        /// </summary>
        private void CheckLoopClosed(NVector3 xyz) {
            // The first point after a reset only becomes the loop start.
            if (!firstLoopPosSet) {
                firstPosForLoop = xyz;
                firstLoopPosSet = true;
                return;
            }
            // Example with loopVal 6: points reported as moved 6 from the start count up
            // loopPtsTaken. A later point back near the start, after at least one counted point,
            // closes the loop.
            if (MeasurementUtilities.MovedFromFixed3dBySetDistance(firstPosForLoop, xyz, loopVal)) {
                loopPtsTaken++;
            } else if (loopPtsTaken > 0) {
                logger.Debug("Loop closed after " + loopPtsTaken + " points");
                firstLoopPosSet = false;
                loopPtsTaken = 0;
                StartAutoStopTimer();
            }
        }
        public void ProcessTriggeredMeasurement(CustomTriggerProfile sender, TriggeredMeasurementCollection measurements) {
            // Handles triggered batches: all points become one host Measurement with 3D entries
            // only and a fixed 4 mm approach distance.
            LeicaAT500Probing iProbe = (LeicaAT500Probing)_probing;

            if (iProbe == null) {
                return;
            }
            if (measurements == null) {
                SendHUDStatusMsgwGenStatStrg(hudStatusType.ErrorLog, "Null Triggered Measurement Received");
                return;
            }
            // Only the first entry's Info is recorded for the whole batch.
            var tm = measurements[0];
            Measurement returnedMeas = new Measurement();
            returnedMeas.info.Add(tm.Info.ToString());
            logger.Debug("Triggered meas Info: " + tm.Info.ToString());
            for (int i = 0; i < measurements.Count; i++) {
                var trigMeas = measurements[i];
                if (trigMeas != null) {
                    NVectorSpheric spher = new NVectorSpheric();
                    // Distance times 1000, and both angles divided by pi/180 to turn radians into
                    // degrees. Example: D = 2.5, H = pi/2 gives r = 2500 and theta = 360 - 90 =
                    // 270.
                    spher.r = trigMeas.D * 1000;
                    spher.theta = 360 - trigMeas.H / 0.017453292519943295;
                    spher.phi = trigMeas.V / 0.017453292519943295;
                    NVector3 appV = MeasurementUtilities.GetApproachVector(spher.GetCartesian(), 4);
                    returnedMeas.Add3dProbeMeas(spher.GetCartesian(), appV, trigMeas.TimeStamp);
                }
            }
            // An empty batch sends nothing.
            if (measurements.Count > 0) {
                iProbe.OnMeasurement(returnedMeas);
            }
        }
        /// <summary>
        /// maps the rotation angles of a 6D measurement to the instrument transform
        /// </summary>
        private NAngleVector Adjust6DMeasRotationAngles(double esRotX, double esRotY, double esRotZ) {
            // Builds the probe rotation for the host from ZYX angles between two fixed offsets: a
            // -90 degree tip offset on the left and a pitch offset on the right. The pitch offset
            // is 90 degrees about the first axis, or 180 when the selected tip sits on a mount
            // numbered above 1.
            bool isSingleFace = false;
            if (LeicaMF.Tkr.Targets.Selected is ActiveProbe) {
                if ((LeicaMF.Tkr.Targets.Selected as ActiveProbe).Tips.Selected?.ConnectedToMount.Value > 1) {
                    isSingleFace = true;
                }
            }

            NTransform probeRotation = new NTransform();
            NAngleVector probeAngles = new NAngleVector(esRotX, esRotY, esRotZ);
            probeRotation.SetZYXRotation(probeAngles);
            NTransform tipPosOff = new NTransform(0, 0, -90); //-y-axis
            NTransform pitchOffset = new NTransform(90, 0, 0);
            if (isSingleFace) {
                NAngleVector pitch = new NAngleVector(180, 0, 0);
                pitchOffset.SetRotation(pitch);
            }
            // Order matters: tip offset, then measured rotation, then pitch offset; only the
            // rotation part is returned, so the transform translations play no role.
            NTransform totalRotation = tipPosOff * probeRotation * pitchOffset;
            return totalRotation.GetRotation();
        }
        /// <summary>
        /// reinitiates measurment after waiting for stable
        /// </summary>
        public void BeginWaitForStableAndRestartMeas() {
            // Alias kept for callers of the older name.
            StartWaitForStableAndRestartMeas();
        }
        /// <summary>
        /// Fire-and-forget start of the packet waiter; the loop flag is set before the null check.
        /// </summary>
        public async void StartWaitForNextMeasPacketSendAndSendProbingStopped() {
            measPacketSendLoopCheck = true;
            if (waitForNextMeasPacketSend == null) { return; } //fix for quickly opening, closing projects 
            await WaitForNextMeasPacketSendAndSendProbingStopped(waitForStableTokenSource.Token);
        }
        /// <summary>
        /// Clearing the loop flag ends the packet waiter at its next 5 ms check.
        /// </summary>
        public void StopWaitForMeasPacketSend() {
            measPacketSendLoopCheck = false;
            isWaitingForStable = false;
        }
        /// <summary>
        /// Polls every 5 ms for the packet that follows a beam break. Either that packet arrives or
        /// 200 polls (about 1 s) pass; in both cases OnProbingStopped is called once and both
        /// handshake flags are settled.
        /// </summary>
        async Task WaitForNextMeasPacketSendAndSendProbingStopped(CancellationToken ct) {
            LeicaAT500Probing iProbe = (LeicaAT500Probing)_probing;
            int iterations = 0;
            try {
                logger.Info(">>>>>>>>>>>>>>>>>entering loop WaitForNextMeasPacketSendAndSendProbingStopped");
                while (measPacketSendLoopCheck) {
                    // Timeout: probing is reported stopped even though no packet came.
                    if (iterations >= 200) {
                        sendProbingStoppedAtEndOfNextPacket = false;
                        iProbe.OnProbingStopped();
                        ptScanPacketSentAfterBeamBreak = true;
                        logger.Info("...from waiter, NO packet sent from pt processor after beam break");
                        measPacketSendLoopCheck = false;
                        break;
                    } else {
                        if (ptScanPacketSentAfterBeamBreak) {
                            sendProbingStoppedAtEndOfNextPacket = false;
                            iProbe.OnProbingStopped();
                            logger.Info("...from waiter, scan packet was sent after beam break");
                            measPacketSendLoopCheck = false;
                            break;
                        }
                        // Cancelling the token ends the loop through OperationCanceledException
                        // without calling OnProbingStopped.
                        await Task.Delay(5, ct);
                        iterations++;
                    }
                }
                logger.Info(">>>>>>>>>>>>>>>>>leaving loop WaitForNextMeasPacketSendAndSendProbingStopped");
            } catch (OperationCanceledException canex) {
                logger.Debug("WaitForNextMeasPacketSendAndSendProbingStopped Cancelled... " + canex.Message);
            } catch (Exception ex) {
                logger.Debug("WaitForNextMeasPacketSendAndSendProbingStopped Exception..." + ex.Message);
            }
        }

        /// <summary>
        /// Setup for stopping the scan at the end of an x,y scan when min movement is exceeded.
        /// </summary>
        public void StartAutoStopTimer() {
            // Resets the motion distance, so each loop needs 50 of movement before the next one.
            minMotionDistance = 50;
            // The handler is removed before being added so repeated starts never attach it twice.
            autoStopTimer.Elapsed -= OnAutoStopTimer;
            autoStopTimer.Elapsed += new ElapsedEventHandler(OnAutoStopTimer);
            // Fires 2.5 s after starting; the handler disables the timer, so it fires once.
            autoStopTimer.Interval = 2500;
            autoStopTimer.Enabled = true;
        }
        public void StopAutoStopTimer() {
            autoStopTimer.Enabled = false;
        }
        /// <summary>
        /// Runs on a timer thread. Nothing happens unless a measurement is still in progress; then
        /// the scan is stopped and the min-motion wait begins.
        /// </summary>
        private void OnAutoStopTimer(object sender, ElapsedEventArgs e) {
            StopAutoStopTimer();
            LeicaAT500Probing iProbe = (LeicaAT500Probing)_probing;
            if (iProbe != null) {
                if (LeicaMF.Tkr.Measurement.MeasurementInProgress.Value == true) {
                    StopMeasurement();
                    iProbe.OnPointScanStopped();
                    StartWaitForMinMotionTriggerAndThenWaitForStableAndRestartMeas();
                }
            }
        }
        /// <summary>
        /// Tells the host the collection is stable and to move to the next feature, resets the loop
        /// start, then waits for motion before restarting measurement.
        /// </summary>
        public async void StartWaitForMinMotionTriggerAndThenWaitForStableAndRestartMeas() {
            SendHUDStatusMsg(hudStatusType.ProbingDataCollectionStable);
            _hostConnectEventHandlers.OnNextFeature();
            firstLoopPosSet = false;
            minMotionLoopCheck = true;
            // A cancelled or missing token source is replaced, so a previous
            // CancelWaitForMinMotion does not end the new wait immediately.
            if (waitForMinMotionTokenSource == null) {
                waitForMinMotionTokenSource = new CancellationTokenSource();
            } else {
                if (waitForMinMotionTokenSource.IsCancellationRequested) {
                    waitForMinMotionTokenSource.Dispose();
                    waitForMinMotionTokenSource = new CancellationTokenSource();
                }
            }
            await WaitForMinMotionAndThenWaitForStableAndRestartMeas(waitForMinMotionTokenSource.Token);
        }
        /// <summary>
        /// Clearing the flag ends the min-motion loop normally, which still goes on to
        /// StartWaitForStableAndRestartMeas.
        /// </summary>
        public void StopWaitForMinMotion() {
            minMotionLoopCheck = false;
        }
        /// <summary>
        /// Cancelling ends the min-motion loop through OperationCanceledException, which skips the
        /// stable restart. Exceptions from Cancel are swallowed.
        /// </summary>
        public void CancelWaitForMinMotion() {
            if (waitForMinMotionTokenSource == null) { return; } //fix for quickly opening, closing projects 
            try {
                waitForMinMotionTokenSource.Cancel();
            } catch { }
        }
        /// <summary>
        /// Waits in 50 ms steps while a measurement runs or the tracker is not ready. Once ready,
        /// it enables the position handler's min-motion check and polls minMotionAchieved about
        /// every 100 ms.
        /// </summary>
        async Task WaitForMinMotionAndThenWaitForStableAndRestartMeas(CancellationToken ct) {
            LeicaAT500Probing iProbe = (LeicaAT500Probing)_probing;
            try {
                logger.Debug(">>>>>>>>>>>>>>>>>entering loop WaitForMinMotionAndThenWaitForStableAndRestartMeas");

                while (minMotionLoopCheck) {
                    // Each status branch re-reads the status from the library; no value is cached
                    // between checks.
                    if (LeicaMF.Tkr.Measurement.Status.Value == EMeasurementStatus.MeasurementInProgress) {
                        logger.Debug(">>>>>>>>>>>>>>>>>waiting for meas to finish WaitForMinMotionAndThenWaitForStableAndRestartMeas");
                        await Task.Delay(50, ct);
                        continue;
                    }
                    if (LeicaMF.Tkr.Measurement.Status.Value == EMeasurementStatus.NotReady) {
                        logger.Debug(">>>>>>>>>>>>>>>>>waiting for meas status to change from not ready WaitForMinMotionAndThenWaitForStableAndRestartMeas");
                        await Task.Delay(50, ct);
                        continue;
                    }
                    if (LeicaMF.Tkr.Measurement.Status.Value == EMeasurementStatus.ReadyToMeasure) {
                        if (minMotionLoopCheck == false) { break; }
                        if (LeicaMF.Tkr.Measurement.Status.Value != EMeasurementStatus.NotReady) {
                            await Task.Delay(50, ct);
                            // From here on, the position handler compares each live 3D position
                            // with fixedPosForMotionCheck.
                            checkMinMotion = true;

                            SendHUDStatusMsg(hudStatusType.ProbingDataCollectionStable);

                            if (minMotionLoopCheck == false) { break; }
                            await Task.Delay(50, ct);
                            // Motion seen: the flags are reset so the next wait starts clean.
                            if (minMotionAchieved) {
                                logger.Debug(" >>>>>>>>>>>>>>>>>minMotionAchieved loop DONE in WaitForMinMotionAndThenWaitForStableAndRestartMeas");
                                minMotionLoopCheck = false;
                                checkMinMotion = false;
                                minMotionAchieved = false;
                                break;
                            }
                        }
                    }
                }
                // Reached after any normal loop exit, including the flag being cleared from
                // outside; the stable waiter then takes over.
                logger.Debug(">>>>>>>>>>>>>>>>>WaitForMinMotion ending and calling BeginWaitForStableAndRestartMeas");
                StartWaitForStableAndRestartMeas();
            } catch (OperationCanceledException canex) {
                minMotionLoopCheck = false;
                checkMinMotion = false;
                minMotionAchieved = false;
                waitForMinMotionTokenSource.Dispose();
                logger.Debug("WaitForMinMotionAndThenWaitForStableAndRestartMeas Cancelled... " + canex.Message);
            } catch (Exception ex) {
                minMotionLoopCheck = false;
                checkMinMotion = false;
                minMotionAchieved = false;
                logger.Debug("WaitForMinMotionAndThenWaitForStableAndRestartMeas Exception..." + ex.Message);
            }
        }
        /// <summary>
        /// Fire-and-forget start of the main stable waiter; the loop flag is set before the null
        /// check.
        /// </summary>
        public async void StartWaitForStableAndRestartMeas() {
            stableLoopCheck = true;
            if (waitForStableTokenSource == null) { return; } //fix for quickly opening, closing projects     
            isWaitingForStable = true;
            await WaitForLock_Move_Stable_Then_Go(waitForStableTokenSource.Token);
        }
        /// <summary>
        /// Clearing both flags ends the stable waiters at their next check and lets StopMeasurement
        /// skip this call later.
        /// </summary>
        public void StopWaitForStable() {
            stableLoopCheck = false;
            isWaitingForStable = false;
        }
        /// <summary>
        /// One restart cycle: wait for ready, mark stable and wait for the position handler to
        /// report movement, wait for it to report stable again, then start a measurement.
        /// Stable-point measuring first holds stability for a profile time and then loops for the
        /// next point; otherwise one start ends the waiter.
        /// </summary>
        async Task WaitForLock_Move_Stable_Then_Go(CancellationToken ct) {
            LeicaAT500Probing iProbe = (LeicaAT500Probing)_probing;
            try {
                while (stableLoopCheck) {
                    if (LeicaMF.Tkr.Measurement.Status.Value == EMeasurementStatus.MeasurementInProgress) {
                        await Task.Delay(50, ct);
                        continue;
                    }
                    if (LeicaMF.Tkr.Measurement.Status.Value == EMeasurementStatus.NotReady) {
                        await Task.Delay(50, ct);
                        continue;
                    }
                    // States other than in progress, not ready and ready are re-checked at once,
                    // with no delay.
                    if (LeicaMF.Tkr.Measurement.Status.Value != EMeasurementStatus.ReadyToMeasure) { continue; }
                    if (stableLoopCheck == false) { break; }
                    if (LeicaMF.Tkr.Measurement.Status.Value == EMeasurementStatus.NotReady) { continue; }

                    SendHUDStatusMsg(hudStatusType.ProbingDataCollectionStable);
                    await Task.Delay(50, ct);
                    // Setting the flag true lets the position handler decide when the target
                    // starts moving; the inner loop waits for that.
                    isStable = true;
                    while (isStable) {
                        if (stableLoopCheck == false || LeicaMF.Tkr.Measurement.Status.Value == EMeasurementStatus.NotReady) { break; }
                        await Task.Delay(10, ct);
                    }
                    if (stableLoopCheck == false) { break; }
                    if (LeicaMF.Tkr.Measurement.Status.Value == EMeasurementStatus.NotReady) { continue; }

                    // The target moved: tell the host, then wait for the position handler to
                    // report stability again.
                    SendHUDStatusMsg(hudStatusType.ProbingDataCollectionContinuing);
                    while (!isStable) {
                        if (stableLoopCheck == false || LeicaMF.Tkr.Measurement.Status.Value == EMeasurementStatus.NotReady) { break; }
                        await Task.Delay(10, ct);
                    }
                    if (stableLoopCheck == false || LeicaMF.Tkr.Measurement.Status.Value != EMeasurementStatus.ReadyToMeasure) { continue; }

                    // The profile is read fresh, because it can change between cycles.
                    InstrumentAction currentProfile = iProbe?.GetAcquisitionProfiles()?.GetActionByName(iProbe?.GetCurrentAcquisitionProfile());  //must check this on every packet, don't cache it since the user can change any time
                    if (currentProfile != null && currentProfile.actionType == AcType.TriggerSactPtSpatterScan || currentProfile != null && currentProfile.actionType == AcType.TriggerSactPtCornerScan) {
                        iProbe?.OnPointScanStarted();
                    }
                    // Hold time from the "Stable Points" profile. Example: Stable Time 1.5 and
                    // Stable Space 0.2, both at or above the defaults (0.5 and 0.1), give a hold
                    // of 1500 - 500 = 1000 ms, because the position handler's own window already
                    // covers the default time.
                    if (iProbe?.isStablePtMeasuring == true) {
                        InstrumentAction stblAction = iProbe?.GetAcquisitionProfiles()?.GetActionByName("Stable Points");
                        var stableSpacePar = stblAction?.GetParameterByName("Stable Space") as IActionParamDoubleWithRange;
                        stableSpace = stableSpacePar != null ? stableSpacePar.value : defaultStableSpace;
                        var stableTimePar = stblAction?.GetParameterByName("Stable Time") as IActionParamDoubleWithRange;
                        stableTime = stableTimePar != null ? stableTimePar.value : defaultStableTime;
                        double origStabTimeV = stableTimePar != null ? stableTimePar.value : defaultStableTime;
                        double origStabTimeVms = origStabTimeV * 1000;
                        if (stableTime >= defaultStableTime && stableSpace >= defaultStableSpace) {
                            stableTime = stableTime - defaultStableTime;
                            origStabTimeVms = origStabTimeVms - (defaultStableTime * 1000);
                        }
                        Stopwatch stbleStopWtch = new Stopwatch();
                        stbleStopWtch.Start();
                        // The hold ends early if stability is lost, the loop is stopped or the
                        // tracker stops being ready.
                        while (isStable && stableLoopCheck && LeicaMF.Tkr.Measurement.Status.Value != EMeasurementStatus.NotReady && stbleStopWtch.ElapsedMilliseconds < origStabTimeVms) {

                            await Task.Delay(10, ct);
                        }
                        stbleStopWtch.Stop();
                        // Except for 401/402/403, the working window returns to the defaults after
                        // the hold.
                        if (LeicaMF.Tkr.ProductName.Contains("401") == false && LeicaMF.Tkr.ProductName.Contains("402") == false && LeicaMF.Tkr.ProductName.Contains("403") == false) {
                            stableSpace = defaultStableSpace;
                            stableTime = defaultStableTime;
                        }
                        stbleStopWtch = null;
                    }
                    // A new measurement starts a new loop.
                    firstLoopPosSet = false;
                    loopPtsTaken = 0;
                    LeicaMF.Tkr.Measurement.StartMeasurement();
                    // Only stable-point measuring keeps cycling.
                    if (!iProbe.isStablePtMeasuring) {
                        break;
                    }
                    await Task.Delay(50, ct);   //delay a tad to prevent problems with quick-setting flags which triggers not-ready prematurely
                }
            } catch (OperationCanceledException canex) {
                logger.Debug("MeasureStablePoint Cancelled... " + canex.Message);
            } catch (Exception ex) {
                logger.Debug("MeasureStablePoint Exception..." + ex.Message);
            }
        }
        /// <summary>
        /// This function allows for canceling the wait state if outside action is taken.  Wait state will capture first instance of 
        /// "Ready" from lmf's MeasurementStatus Preconditions and then the waiter will exit regardless of additional messages
        /// such as "Not Ready" which can occur within seconds or ms of ready status, when driving to a new point
        /// </summary>
        /// <param name="procWait"></param>
        public async void StartWaitForStableWhileNotAborted(procWaitStatus procWait) {
            // Like the main stable starter, but the wait ends after a single stable, moving,
            // stable cycle and takes a wait status from the caller.
            stableLoopCheck = true;
            if (waitForStableTokenSource == null) { return; } //fix for quickly opening, closing projects 
            isWaitingForStable = true;
            await WaitForStableWhileNotAborted(procWait, waitForStableTokenSource.Token);
        }
        async Task WaitForStableWhileNotAborted(procWaitStatus procWait, CancellationToken ct) {
            try {
                // This loop waits with InsertDelay, which blocks the thread, and checks stability
                // itself rather than relying on position events.
                while (procWait == procWaitStatus.Waiting) {
                    if (stableLoopCheck == false) { break; }
                    if (LeicaMF.Tkr.Measurement.Status.Value == EMeasurementStatus.MeasurementInProgress) {
                        InsertDelay(50);
                        continue;
                    }
                    if (LeicaMF.Tkr.Measurement.Status.Value == EMeasurementStatus.NotReady) {
                        InsertDelay(50);
                        continue;
                    }
                    // Same phases as the main waiter: mark stable, poll until movement, tell the
                    // host, then poll until stable again and leave.
                    if (LeicaMF.Tkr.Measurement.Status.Value == EMeasurementStatus.ReadyToMeasure) {
                        if (procWait == procWaitStatus.Aborted) { break; }
                        if (LeicaMF.Tkr.Measurement.Status.Value != EMeasurementStatus.NotReady) {
                            SendHUDStatusMsg(hudStatusType.ProbingDataCollectionStable);
                            InsertDelay(50);
                            isStable = true;
                            while (isStable) {
                                CheckStableConditionWithoutBlockingTargetPositionChangedHandler();
                                InsertDelay(10);
                                if (procWait != procWaitStatus.Waiting || stableLoopCheck == false || LeicaMF.Tkr.Measurement.Status.Value == EMeasurementStatus.NotReady) { break; }
                            }
                            if (procWait == procWaitStatus.Aborted) { break; }
                            if (LeicaMF.Tkr.Measurement.Status.Value != EMeasurementStatus.NotReady) {
                                SendHUDStatusMsg(hudStatusType.ProbingDataCollectionContinuing);
                                while (!isStable) {
                                    CheckStableConditionWithoutBlockingTargetPositionChangedHandler();
                                    InsertDelay(10);
                                    if (procWait == procWaitStatus.Aborted || stableLoopCheck == false || LeicaMF.Tkr.Measurement.Status.Value == EMeasurementStatus.NotReady) { break; }
                                }
                                break;
                            }
                        }
                    }
                }

            } catch (OperationCanceledException canex) {
                logger.Debug("MeasureStablePoint Cancelled... " + canex.Message);
            } catch (Exception ex) {
                logger.Debug("WaitForStableWhileNotAborted Exception..." + ex.Message);
            }
            // Sent on every exit, including cancellation and exceptions.
            SendHUDStatusMsg(hudStatusType.PointMeasurementStopped);
        }

        /// <summary>
        /// check to see if laser is stable
        /// </summary>
        private bool CheckStableConditionWithoutBlockingTargetPositionChangedHandler() {
            // Reads the prism position directly and updates isStable with the default window, not
            // the profile values. The result is false when no usable 3D position could be read,
            // and then isStable is left as it was.
            NVectorSpheric chk = new NVectorSpheric();

            LmfMeasurement position = new LmfMeasurement();
            try {
                // A library exception while reading is logged and treated like a missing position.
                position = LeicaMF.Tkr.GetPrismPosition();
                if (position == null) {
                    return false;
                }
            } catch (LmfException getPosEx) {
                logger.Debug("GetPrismPosition exception " + getPosEx.Title + "::" + getPosEx.Description + "::" + getPosEx.Solution);
                return false;
            }
            var pos = position as SingleShotMeasurement3D;
            if (pos == null) {
                return false;
            }
            chk.r = pos.Position.Coordinate3.Value;
            chk.theta = 360d - pos.Position.Coordinate1.Value;
            chk.phi = pos.Position.Coordinate2.Value;
            isStable = MeasurementUtilities.IsStable(chk.GetCartesian(), defaultStableSpace, defaultStableTime);
            return true;
        }
        /// <summary>
        /// handles the notifiction of a lock and get event from LMF
        /// </summary>
        /// <param name="position">the locked position</param>
        private async void TargetsOnTargetPositionChanged(Tracker sender, SingleShotMeasurement3D position) {
            // Ignored while disconnected or switching to scanning, and when no position came.
            if (position == null || !isConnected || isSwitchingBetweenLMFandScanning) {
                return;
            }

            // Converts the live position to host form, updates stability and the min-motion check,
            // and publishes an update to the host and the graphic model.
            LeicaAT500Probing probing = (LeicaAT500Probing)_probing;
            if (probing == null) {
                return;
            }
            Measurement probemsrmnt = new Measurement();

            NVectorSpheric pos = new NVectorSpheric();
            NVector3 approachV;
            // 6D positions also carry rotation, adjusted with the same offsets as measured 6D
            // points.
            var trkd = position as SingleShotMeasurement6D;
            if (trkd != null) {
                pos.r = trkd.Position.Coordinate3.Value;
                pos.theta = 360 - trkd.Position.Coordinate1.Value;
                pos.phi = trkd.Position.Coordinate2.Value;
                //just update the d h and v without rotations so we get a steadier reading
                lastUpdatedPositionSpheric.r = trkd.Position.Coordinate3.Value;
                lastUpdatedPositionSpheric.theta = trkd.Position.Coordinate1.Value;
                lastUpdatedPositionSpheric.phi = trkd.Position.Coordinate2.Value;

                // Stability is evaluated before the tolerance check, so every sample feeds it,
                // even ones not published.
                isStable = MeasurementUtilities.IsStable(pos.GetCartesian(), stableSpace, stableTime);

                SingleShotRotation rotation = trkd.Rotation;
                NVector3 rotationValues = new NVector3(rotation.Value1.Value, rotation.Value2.Value, rotation.Value3.Value);
                NAngleVector adjustedAngles = Adjust6DMeasRotationAngles(rotationValues.x, rotationValues.y, rotationValues.z);
                NTransform probeTransform = new NTransform();
                probeTransform.SetRotation(adjustedAngles);
                NVector3 probeOrigin = pos.GetCartesian();
                probeTransform.SetTranslation(ref probeOrigin);
                // Skipped when both the rotation and the position stay within their update
                // tolerances.
                if (!MeasurementUtilities.Moved3dBeyondTolerance(rotationValues, rotationUpdateTolerance) && !MeasurementUtilities.Moved3dBeyondTolerance(pos.GetCartesian(), pos3dUpdateTolerance)) {
                    return; // have to do this or the camera view and all observers go crazy
                }
                // Approach distance is 12 mm for 401/402/403 and 4 mm otherwise, as in
                // ProcessLMFMeas.
                if (LeicaMF.Tkr.ProductName.Contains("401") || LeicaMF.Tkr.ProductName.Contains("402") || LeicaMF.Tkr.ProductName.Contains("403")) {
                    approachV = MeasurementUtilities.GetApproachVector(pos.GetCartesian(), 12);
                } else {
                    approachV = MeasurementUtilities.GetApproachVector(pos.GetCartesian(), 4);     //4 mm in front of probe point
                }
                probemsrmnt.Add6dProbeMeas(probeTransform, approachV, trkd.TimeStamp, trkd.Temperature.Value, trkd.Pressure.Value, trkd.Humidity.Value);
            } else {
                pos.r = position.Position.Coordinate3.Value;
                pos.theta = 360 - position.Position.Coordinate1.Value;
                pos.phi = position.Position.Coordinate2.Value;
                //just update the d h and v without rotations so we get a steadier reading
                lastUpdatedPositionSpheric.r = position.Position.Coordinate3.Value;
                lastUpdatedPositionSpheric.theta = position.Position.Coordinate1.Value;
                lastUpdatedPositionSpheric.phi = position.Position.Coordinate2.Value;
                // Same stability update for 3D positions.
                isStable = MeasurementUtilities.IsStable(pos.GetCartesian(), stableSpace, stableTime);
                if (!MeasurementUtilities.Moved3dBeyondTolerance(pos.GetCartesian(), pos3dUpdateTolerance)) { //have to do this or the camera view and all observers go crazy
                    return;
                }
                if (LeicaMF.Tkr.ProductName.Contains("401") || LeicaMF.Tkr.ProductName.Contains("402") || LeicaMF.Tkr.ProductName.Contains("403")) {
                    approachV = MeasurementUtilities.GetApproachVector(pos.GetCartesian(), 12);
                } else {
                    approachV = MeasurementUtilities.GetApproachVector(pos.GetCartesian(), 4);     //4 mm in front of probe point
                }
                probemsrmnt.Add3dProbeMeas(pos.GetCartesian(), approachV, position.TimeStamp, position.Temperature.Value, position.Pressure.Value, position.Humidity.Value);
                // The min-motion check only runs for 3D positions; 6D updates never set
                // minMotionAchieved.
                if (checkMinMotion) {
                    minMotionAchieved = MeasurementUtilities.MovedFromFixed3dBySetDistance(fixedPosForMotionCheck, pos.GetCartesian(), minMotionDistance);
                    logger.Debug(">>>>>>>>>>>>>>>>>Checking minMotion: fixedPos=" + fixedPosForMotionCheck + " checkPos=" + pos.GetCartesian() + " minMotionAchieved=" + minMotionAchieved);
                }
            }
            probemsrmnt.info.Add(position.Info.ToString());

            // The host gets every published update; the graphic model follows with the same
            // spherical position.
            _hostConnectEventHandlers.OnUpdate(probemsrmnt);
            UpdateGraphicModel(pos);
        }
        public void UpdateGraphicModel(NVectorSpheric posDHV) {
            // Moves the model's joints to follow the beam: link 2 turns about Z by theta, link 3
            // about Y by phi minus 90. Example: phi 100 gives 10, halved to 5 for 901-named
            // trackers.
            LeicaAT500Modeling iModel = (LeicaAT500Modeling)_modeling;
            IList<NTransform> links = iModel.GetLinkTransforms();
            // Models with fewer than four links are left untouched.
            if (links.Count >= 4) {
                int j = 2;
                links[j++].SetRotationComponent(NAngleVector.Component.Z, posDHV.theta, false);
                if (LeicaMF.Tkr.ProductName.Contains("901")) {
                    links[j++].SetRotationComponent(NAngleVector.Component.Y, (posDHV.phi - 90) / 2, false);
                } else {
                    links[j++].SetRotationComponent(NAngleVector.Component.Y, (posDHV.phi - 90), false);
                }
                iModel.UpdateAndPushModelTransforms();
            }
        }
        /// <summary>
        /// This function is called when a new target has been selected to set the internal state of the instrument based upon what target has been selected.
        /// </summary>
        /// <param name="sender">the target selection object</param>
        /// <param name="target">the selected target</param>
        private void Targets_SelectedChanged(TargetCollection sender, Target target) {
            // Logs, then classifies the newly selected target and tells the probing interface its
            // radius and attributes.
            logger.Info("LMF- TARGET CHANGE! new target " + target?.ProductName + "current targ type " + currentTargetAttributes.targType.ToString());
            if (target == null) {
                return;
            }

            // newTarget is true when the name matches the previous selection.
            var newTarget = target.Name == currentLMFTargetName;
            currentLMFTargetName = target.Name;
            // Cleared until a tip change fills it in again.
            currentProbeTipInfo = ""; // blank it until the target and tip is selected

            if (isSimulating) {
                automationModeOn = true; // always on in simulator
            }

            // Selectable targets (reflectors, passive probes) and active probes are handled
            // separately.
            if (target.IsSelectable) {
                // Leaving a scanner-type target tells the host the scanner is deselected.
                if (currentTargetAttributes.targType == targetType.Scanner || currentTargetAttributes.targType == targetType.Scanner_MCAS6d || currentTargetAttributes.targType == targetType.Scanner3DCenter) {
                    SendHUDStatusMsg(hudStatusType.ScannerSelected);
                }
                // A repeated selection of the same name stops here, after clearing the hex-scanner
                // flag.
                justLockedOnHexScanner = false;
                if (newTarget) {
                    return;
                }
                currentTargetAttributes.targType = targetType.Reflector;
                LeicaAT500Probing iProbe = (LeicaAT500Probing)_probing;
                string currobjname = LeicaMF.Tkr.Targets.Selected.Name;
                // Radius default of 19.05 mm, replaced by the reflector's surface offset or the
                // probe ball radius.
                double radiusMM = 19.05;
                if (LeicaMF.Tkr.Targets.Selected is Reflector) {
                    Reflector curRef = LeicaMF.Tkr.Targets.Selected as Reflector;
                    // The reflector type is chosen from the target name; names matching none of
                    // the keywords stay Reflector.
                    radiusMM = curRef.SurfaceOffset.Value;
                    if (currobjname.Contains("RRR")) {
                        currentTargetAttributes.targType = targetType.RRR;
                    } else if (currobjname.Contains("TBR")) {
                        currentTargetAttributes.targType = targetType.TBR;
                    } else if (currobjname.Contains("Break")) {
                        currentTargetAttributes.targType = targetType.Brk;
                    } else if (currobjname.Contains("Mirror")) {
                        currentTargetAttributes.targType = targetType.Mirror;
                    } else if (currobjname.Contains("Cateye")) {
                        currentTargetAttributes.targType = targetType.Cateye;
                    } else if (currobjname.Contains("SCE")) {
                        currentTargetAttributes.targType = targetType.SCE;
                    }
                    lmfLockOnToken = curRef.GetLockOnToken();
                } else if (LeicaMF.Tkr.Targets.Selected is PassiveProbe) {
                    BProbePlus bpp = target as BProbePlus;
                    if (bpp?.TipCompensation != null) {
                        radiusMM = bpp.TipCompensation.BallRadius.Value;
                    } else {
                        radiusMM = 12.7;
                    }
                    currentTargetAttributes.targType = targetType.BpScan;
                    currobjname = target.ProductName + target.Name;
                    lmfLockOnToken = target.GetLockOnToken();
                    if (iProbe != null) {
                        iProbe.GetAcquisitionProfiles();
                    }
                    if (iProbe != null && iProbe.SetCurrentAcquisitionProfile("Stationary")) {
                        iProbe?.OnMeasureProfileChange("Stationary");
                    }
                }
                iProbe?.OnTipChange(radiusMM, currobjname, true, currentTargetAttributes);
                // Restarts stable-point measuring that an earlier active-probe change interrupted.
                if (needToRestartProbingMeas) {
                    iProbe.Measure();
                }
            } else if (target is ActiveProbe) {
                ActiveProbe aprobe = target as ActiveProbe;
                if (!newTarget) {
                    StopMeasurement();
                    if (((LeicaAT500Probing)_probing)?.isStablePtMeasuring == true) {
                        needToRestartProbingMeas = true;
                    }
                }
                // Leaving a scanner for a probe that is not TScan, LAS or an AS1 tip tells the
                // host the scanner is deselected.
                if (currentTargetAttributes.targType == targetType.Scanner || currentTargetAttributes.targType == targetType.Scanner_MCAS6d || currentTargetAttributes.targType == targetType.Scanner3DCenter) {
                    if ((aprobe is TScan) == false && (aprobe is LAS) == false && ((aprobe.Tips.Selected) is AS1) == false) {
                        SendHUDStatusMsg(hudStatusType.ScannerSelected);
                    }
                }
                // The probe type is taken from its class; a probe carrying an AS1 tip returns here
                // without further tip handling.
                lmfLockOnToken = aprobe.GetLockOnToken();
                if (aprobe is TProbe) {
                    currentTargetAttributes.targType = targetType.Tprobe;
                } else if (aprobe is TMacBasic) {
                    currentTargetAttributes.targType = targetType.Tmac;
                } else if (aprobe is TMacExtended) {
                    currentTargetAttributes.targType = targetType.Tmac_ext;
                } else if (aprobe is TMacFrame) {
                    currentTargetAttributes.targType = targetType.Tmac_frame;
                } else if (aprobe is TMacInspect) {
                    currentTargetAttributes.targType = targetType.Tmac_inspect;
                } else if (aprobe is TMacMultiface) {
                    currentTargetAttributes.targType = targetType.Tmac_multi;
                } else if (aprobe.Tips.Any(Tip => Tip is AS1)) {
                    if (aprobe.Tips.Selected == null) {
                        logger.Debug("AP21 with NO AS1 locked!!");
                        currentTargetAttributes.targType = targetType.NoScanner;
                        ((LeicaAT500Probing)_probing)?.OnTipChange(0, aprobe.Name, false, currentTargetAttributes);
                        InsertDelay(250); // data gets lost dealing with probe change and disables
                        SendHUDStatusMsgwGenStatStrg(hudStatusType.InformationLog, $"AP21 with NO Scanner Attached.{Environment.NewLine}AP21 has {aprobe.Tips.Count} 'tips' defined.");
                    }
                    return;
                }
                // A probe without tips still gets a tip change with zero radius.
                if (aprobe.Tips.Count <= 0) { //to make sure hasProbed is enabled
                    ((LeicaAT500Probing)_probing)?.OnTipChange(0, aprobe.Name, false, currentTargetAttributes);
                }
            }
        }
        private void Targets_PreSelectedChanged(TargetCollection sender, Target target) {
            // Classifies the preselected target only, setting its type, tooling flag and lock-on
            // token without telling the probing interface.
            logger.Debug("LMF- PRESELECTED TARGET CHANGE! " + target?.Name);

            // Ignored while switching to scanning.
            if (target == null || isSwitchingBetweenLMFandScanning) {
                logger.Debug("but isSwitchingBetweenLMFandScanning or null target, so forget about it");
                return;
            }
            // Reset before classification, so a target matching no branch ends as a
            // tooling-capable reflector.
            currentTargetAttributes.targType = targetType.Reflector;
            currentTargetAttributes.canAccommodateTooling = true;
            if (target.IsSelectable) {
                if (LeicaMF.Tkr.Targets.PreSelected == null) {
                    return;
                }
                string currobjname = LeicaMF.Tkr.Targets.PreSelected.Name;
                // The reflector type comes from the name keywords, as in Targets_SelectedChanged.
                if (LeicaMF.Tkr.Targets.PreSelected is Reflector) {
                    Reflector currReflector = LeicaMF.Tkr.Targets.PreSelected as Reflector;

                    if (currobjname.Contains("RRR")) {
                        currentTargetAttributes.targType = targetType.RRR;
                    } else if (currobjname.Contains("TBR")) {
                        currentTargetAttributes.targType = targetType.TBR;
                    } else if (currobjname.Contains("Break")) {
                        currentTargetAttributes.targType = targetType.Brk;
                    } else if (currobjname.Contains("Mirror")) {
                        currentTargetAttributes.targType = targetType.Mirror;
                    } else if (currobjname.Contains("Cateye")) {
                        currentTargetAttributes.targType = targetType.Cateye;
                    } else if (currobjname.Contains("SCE")) {
                        currentTargetAttributes.targType = targetType.SCE;
                    }
                    lmfLockOnToken = currReflector.GetLockOnToken();
                    return;
                } else if (LeicaMF.Tkr.Targets.PreSelected is PassiveProbe) {
                    currentTargetAttributes.targType = targetType.BpScan;
                    lmfLockOnToken = target.GetLockOnToken();
                    return;
                }
            } else if (target is ActiveProbe) {
                ActiveProbe aprobe = target as ActiveProbe;
                if (aprobe == null) {
                    return;
                }
                lmfLockOnToken = aprobe.GetLockOnToken();
                if (aprobe is TProbe) {
                    currentTargetAttributes.targType = targetType.Tprobe;
                } else if (aprobe is TMacBasic) {
                    currentTargetAttributes.targType = targetType.Tmac;
                } else if (aprobe is TMacExtended) {
                    currentTargetAttributes.targType = targetType.Tmac_ext;
                } else if (aprobe is TMacFrame) {
                    currentTargetAttributes.targType = targetType.Tmac_frame;
                } else if (aprobe is TMacInspect) {
                    currentTargetAttributes.targType = targetType.Tmac_inspect;
                } else if (aprobe is TMacMultiface) {
                    currentTargetAttributes.targType = targetType.Tmac_multi;
                } else if (aprobe.Tips.Any(Tip => Tip is AS1)) {
                    currentTargetAttributes.canAccommodateTooling = false;
                } else if (aprobe is LAS) {
                    currentTargetAttributes.canAccommodateTooling = false;
                } else if (aprobe is TScan) {
                    currentTargetAttributes.canAccommodateTooling = false;
                }
            }
        }

        /// <summary>
        /// The same instance the target handlers keep changing.
        /// </summary>
        public TargetAttributes GetCurrentTargetAttributes() {
            return currentTargetAttributes;
        }

        /// <summary>
        /// Reports the new tip to probing with half the ball diameter as radius. Example: diameter
        /// 6.35 gives radius 3.175.
        /// </summary>
        private void Targets_TipChanged(Tracker sender, Tip tip) {
            if (tip == null || isSwitchingBetweenLMFandScanning) {
                return;
            }
            logger.Debug("TIP CHANGE! " + tip.Name + tip.BallDiameter);
            // Stored text describing the tip; it is cleared again by the next target selection.
            currentProbeTipInfo = "Tip " + tip.Name + " Radius " + tip.BallDiameter + " mm S/N " + tip.SerialNumber + " Length " + tip.Length.Value + " At Mount " + tip.ConnectedToMount.Value;
            ((LeicaAT500Probing)_probing)?.OnTipChange(tip.BallDiameter.Value / 2, tip.Name, false, currentTargetAttributes);
        }
        /// <summary>
        /// event handler for result and exception conditions with the target lock and get methods
        /// </summary>
        /// <param name="sender">the tracker</param>
        /// <param name="foundTarget">the target which is being moved to or went to</param>
        /// <param name="ex">any exceptions that occurred</param>
        private void PositionToFinished(Tracker sender, Target foundTarget, LmfException ex) {
            // Nothing happens unless driving is this add-in's driving class.
            if (!(_driving is LeicaAT500Driving)) {
                return;
            }
            // Any error ends the drive wait as Failed, except the listed numbers while waiting for
            // lock, which count as Completed with a lock warning.
            if (ex != null) {
                if (waitForLockAfterDriveToPoint) {
                    if (ex.Number == 1840707 || ex.Number == 840707 || ex.Number == 380011 || ex.Number == 705) {
                        SendHUDStatusMsg(hudStatusType.ScannerLockWarning);
                        CheckDriveWaitingAndSet(procWaitStatus.Completed);
                        return;
                    }
                }
                SendHUDStatusMsgwGenStatStrg(hudStatusType.WarningLog, ex.Title + "::" + ex.Description + "::" + ex.Solution);
                CheckDriveWaitingAndSet(procWaitStatus.Failed);
                return;
            } else {
                // Records that the drive reached its target; CheckPosDoneReadyCondition reads this
                // later.
                _posDoneReceived = true;
                // For 40x/90x product names with lockAfterDriveToPoint and no lock wait,
                // completion also needs ReadyToMeasure. If it has not arrived yet,
                // CheckPosDoneReadyCondition completes the drive when it does.
                if (LeicaMF.Tkr.ProductName.Contains("40") || LeicaMF.Tkr.ProductName.Contains("90")) {
                    if (lockAfterDriveToPoint && !waitForLockAfterDriveToPoint) {
                        if (_statusReadyReceived) {
                            CheckDriveWaitingAndSet(procWaitStatus.Completed);
                            return;
                        }
                    } else {
                        CheckDriveWaitingAndSet(procWaitStatus.Completed);
                        return;
                    }
                } else {
                    // Other products complete on the position result alone.
                    CheckDriveWaitingAndSet(procWaitStatus.Completed);
                }
            }
        }
        private void CheckPosDoneReadyCondition() {
            // Runs on every ReadyToMeasure. It completes a pending wait for a target, and finishes
            // a drive whose position result arrived first.
            LeicaAT500Driving iDrive = (LeicaAT500Driving)_driving;
            if (iDrive.eWaitingForTarget == procWaitStatus.Waiting) {
                iDrive.eWaitingForTarget = procWaitStatus.Completed;
                SendHUDStatusMsg(hudStatusType.PointMeasurementStopped);
                _statusReadyResetEvent.Set();
            }
            // Same product and flag conditions as PositionToFinished, mirrored from the status
            // side.
            if (LeicaMF.Tkr.ProductName.Contains("40") || LeicaMF.Tkr.ProductName.Contains("90")) {
                if (lockAfterDriveToPoint && !waitForLockAfterDriveToPoint && _posDoneReceived) {
                    CheckDriveWaitingAndSet(procWaitStatus.Completed);
                }
            }
        }
        private void CheckDriveWaitingAndSet(procWaitStatus status) {
            // Changes the drive state only while it is Waiting, so a drive completes or fails only
            // once, and signals _posDoneResetEvent with it.
            LeicaAT500Driving iDrive = (LeicaAT500Driving)_driving;
            if (iDrive.eDriveToWaiting == procWaitStatus.Waiting) {
                iDrive.eDriveToWaiting = status;
                _posDoneResetEvent.Set();
            }
        }
        /// <summary>
        /// analog of the event handler but for the target search methods in LMF
        /// </summary>
        /// <param name="sender">the targetsearch object</param>
        /// <param name="foundTarget">the target which was found</param>
        /// <param name="ex">any exceptions which occurred in the find method</param>
        private void TargetSearchFinished(TargetSearch sender, Target foundTarget, LmfException ex) {
            // Passes the search result to driving as a wait state and a finished call, then
            // refreshes the HUD beam state in both cases.
            LeicaAT500Driving iDrive = (LeicaAT500Driving)_driving;
            if (iDrive == null) {
                return;
            }
            if (ex != null) {
                iDrive.eSearchWaiting = procWaitStatus.Failed;
                logger.Debug("targetsearch done fail " + ex.Title + "::" + ex.Description + "::" + ex.Solution);
                iDrive.FinishedTargetSearch(false);
            } else {
                logger.Debug("targetsearch completed");
                iDrive.eSearchWaiting = procWaitStatus.Completed;
                iDrive.FinishedTargetSearch(true);
            }
            UpdateHUDStatusBeamState();
        }

        /// <summary>
        /// change handler for the measurement status
        /// </summary>
        /// <param name="sender">the object sending us the notification</param>
        /// <param name="newValue">the new value</param>
        private void StatusOnChanged(MeasurementStatusValue sender, EMeasurementStatus newValue) {
            // Central status handler; ignored while disconnected or switching, and one status is
            // swallowed after justCaughtBeamOnTScan.
            logger.Trace("StatusOnChanged: " + newValue.ToString());
            if (!isConnected || isSwitchingBetweenLMFandScanning || justCaughtBeamOnTScan) {
                if (justCaughtBeamOnTScan) {
                    justCaughtBeamOnTScan = false;
                }
                return;
            }
            LeicaAT500Probing iProbe = (LeicaAT500Probing)_probing;
            LeicaAT500Driving iDrive = (LeicaAT500Driving)_driving;
            logger.Trace(">>>>>>>>StatusOnChanged(MeasurementStatusValue sender, EMeasurementStatus newValue): " + newValue.ToString());
            // ReadyToMeasure, MeasurementInProgress and NotReady drive wasMeasuring, probing start
            // and stop, and the restart waiters; Invalid is only reported.
            switch (newValue) {
                case EMeasurementStatus.ReadyToMeasure:
                    logger.Trace("StatusOnChanged ReadyToMeasure");
                    // Outside stable-point measuring, ready means attached, except right after a
                    // hex-scanner lock.
                    if (!iProbe.isStablePtMeasuring) {
                        if (!justLockedOnHexScanner) {
                            SendHUDStatusMsg(hudStatusType.ScannerAttach);
                        } else {
                            justLockedOnHexScanner = false;
                            logger.Info("just got an errant ReadyToMeasure status from LMF. LMF is not ReadyToMeasure when the beam is locked on to an RDS scanner");
                        }
                        // On 901-named trackers, a stationary measurement ending in ready is
                        // reported as stopped.
                        if (LeicaMF.Tkr.ProductName.Contains("901") && wasMeasuring && LeicaMF.Tkr.Measurement.Profiles.Selected.Name.Contains("Stationary")) {
                            wasMeasuring = false;
                            iProbe.OnProbingStopped();
                            SendHUDStatusMsg(hudStatusType.PointMeasurementStopped);
                            logger.Debug("901 WasMeasuring stationary pt. when ready status received.  Sent measureStopped");
                        }
                    } else if (wasMeasuring) {
                        SendHUDStatusMsg(hudStatusType.ProbingDataCollectionStable);
                    } else if (!justLockedOnHexScanner) {
                        SendHUDStatusMsg(hudStatusType.ScannerAttach);
                    }
                    measuringPoint = false;
                    // Sets the ready flag and checks whether a pending drive or target wait can
                    // now complete.
                    _statusReadyReceived = true;
                    CheckPosDoneReadyCondition();
                    break;
                case EMeasurementStatus.MeasurementInProgress:
                    // Start of a measurement: wasMeasuring marks a multi-part measurement until a
                    // stop or beam break clears it.
                    wasMeasuring = true;
                    iProbe.OnProbingStarted();
                    logger.Trace("status changed: EMeasurementStatus.MeasurementInProgress. send measuring state to ui");
                    SendHUDStatusMsg(hudStatusType.PointsMeasuring);
                    break;
                case EMeasurementStatus.Invalid:
                    SendHUDStatusMsgwGenStatStrg(hudStatusType.WarningLog, "Invalid Measurment Status Received");
                    break;
                case EMeasurementStatus.NotReady:
                    logger.Debug("StatusOnChanged NotReady");
                    // Beam lost during a stationary measurement: two-face profiles are changing
                    // face and only report stopping; others report stopped unless a stable waiter
                    // will restart.
                    if (wasMeasuring && LeicaMF.Tkr.Measurement.Profiles.Selected.Name.Contains("Stationary")) {
                        if (((LeicaMF.Tkr.Measurement.Profiles.Selected as StationaryMeasurementProfile)?.TwoFace.Value) == true) {//changing faces now, no need to put up wait screen
                            Face trackerFace = LeicaMF.Tkr.Face;
                            logger.Info("CHANGING FACE. Tracker in Face: " + trackerFace.Value.ToString());
                            SendHUDStatusMsg(hudStatusType.PointMeasurementStopping);
                            break;
                        } else {
                            if (!stableLoopCheck) {
                                wasMeasuring = false;
                                iProbe.OnProbingStopped();
                                SendHUDStatusMsg(hudStatusType.PointMeasurementStopped);
                                logger.Debug("WasMeasuring stationary pt. when beam was broken.  Sent measureStopped");
                            }
                        }
                    }
                    // Detach is not reported during level readouts or while a drive is waiting.
                    if (!measuringLevel && iDrive.eDriveToWaiting != procWaitStatus.Waiting) {
                        SendHUDStatusMsg(hudStatusType.ScannerDetach);
                    }
                    measuringPoint = false;
                    // Beam break during continuous or trigger profiles: arm the packet handshake,
                    // stop point scans, and start both the stable restart waiter and the packet
                    // waiter.
                    if (wasMeasuring) {
                        if (LeicaMF.Tkr.Measurement.Profiles.Selected.Name.Contains("Continuous") || LeicaMF.Tkr.Measurement.Profiles.Selected.Name.Contains("Trigger")) {
                            sendProbingStoppedAtEndOfNextPacket = true;
                            ptScanPacketSentAfterBeamBreak = false;  //packet arriving by callback sets this to true
                            wasMeasuring = false;
                            // The profile is read fresh here, because it can change at any time.
                            InstrumentAction currentProfile = iProbe.GetAcquisitionProfiles().GetActionByName(iProbe.GetCurrentAcquisitionProfile());  //must check this on every packet, don't cache it since the user can change any time
                            if (currentProfile.actionType == AcType.TriggerSactPtSpatterScan) {
                                IActionParamDoubleWithRange param = currentProfile.GetParameterByName("Separation") as IActionParamDoubleWithRange;
                                if (param != null) {
                                    logger.Debug(string.Format("Spat Scan Inc: value = {0}, min = {1}, max = {2}", param.value, param.MinRange, param.MaxRange));
                                }
                            }
                            if (currentProfile.actionType == AcType.TriggerSactPtSpatterScan || currentProfile.actionType == AcType.TriggerSactPtCornerScan) {
                                iProbe?.OnPointScanStopped();
                            }
                            StartWaitForStableAndRestartMeas();
                            StartWaitForNextMeasPacketSendAndSendProbingStopped();
                        }
                    }
                    break;
            }
        }
        /// <summary>
        /// read the weather from the instrument
        /// </summary>
        /// <param name="weather">the weather object to be filled in</param>
        /// <returns>true if successful; false otherwise</returns>
        public bool ReadWeather(out WeatherStationData weather) {
            // Fills weather from the tracker's current source. Hardware also supplies part
            // temperature when available; manual never does. Any other source returns false.
            weather = new WeatherStationData();
            weather.sourceName = LeicaMF.Tkr.MeteoStation.Source.Value.ToString();
            if (LeicaMF.Tkr.MeteoStation.Source.Value == EMeteoSource.Hardware) {
                weather.sourceType = WeatherStationData.weatherSourceType.Meter;
                weather.temperature.Value = LeicaMF.Tkr.MeteoStation.HardwareTemperature.Value;
                weather.pressure.Value = LeicaMF.Tkr.MeteoStation.HardwarePressure.Value;
                weather.humidity.Value = LeicaMF.Tkr.MeteoStation.HardwareHumidity.Value;
                // partTemperature is set to null when the sensor is unavailable, so callers must
                // null-check it.
                if (LeicaMF.Tkr.MeteoStation.ObjectTemperature.Available.Value) {
                    weather.partTemperature.Value = LeicaMF.Tkr.MeteoStation.ObjectTemperature.Value;
                } else {
                    weather.partTemperature = null;
                }
                return true;
            } else if (LeicaMF.Tkr.MeteoStation.Source.Value == EMeteoSource.Manual) {
                weather.sourceType = WeatherStationData.weatherSourceType.Manual;
                weather.temperature.Value = LeicaMF.Tkr.MeteoStation.ManualTemperature.Value;
                weather.pressure.Value = LeicaMF.Tkr.MeteoStation.ManualPressure.Value;
                weather.humidity.Value = LeicaMF.Tkr.MeteoStation.ManualHumidity.Value;
                weather.partTemperature = null;
                return true;
            } else {
                return false;
            }
        }
        /// <summary>
        ///set the weather for the instrument
        /// </summary>
        /// <param name="weather">the weather to be set in the instrument</param>
        /// <returns></returns>
        public bool SetWeather(WeatherStationData weather) {
            // Meter: switch the source to hardware, then re-read and forward the hardware values;
            // the passed values are replaced.
            if (weather.sourceType == WeatherStationData.weatherSourceType.Meter) {
                try {
                    LeicaMF.Tkr.MeteoStation.Source.Value = EMeteoSource.Hardware;
                } catch (LmfException setWeatherSourceException) {
                    SendHUDStatusMsgwGenStatStrg(hudStatusType.ErrorLog, setWeatherSourceException.Message);
                    return false;
                } catch (Exception) {
                    SendHUDStatusMsgwGenStatStrg(hudStatusType.ErrorLog, $"LMF Set Weather Source Exception");
                    return false;
                }

                if (ReadWeather(out weather)) {
                    ((LeicaAT500WeatherStation)_weather).OnWeatherConditionsChanged(weather);
                    return true;
                } else {
                    return false;
                }
            } else if (weather.sourceType == WeatherStationData.weatherSourceType.Manual) {
                // Manual: all three values are checked against the tracker's limits, and each
                // out-of-range value is reported before the call fails.
                bool boundsCheck = true;
                if (weather.temperature.Value > LeicaMF.Tkr.MeteoStation.ManualTemperature.MaxValue) {
                    SendHUDStatusMsgwGenStatStrg(hudStatusType.ErrorLog, $"LMF Set Weather - Temperature Value Exceeds Max Value " + LeicaMF.Tkr.MeteoStation.ManualTemperature.MaxValue);
                    boundsCheck = false;
                } else if (weather.temperature.Value < LeicaMF.Tkr.MeteoStation.ManualTemperature.MinValue) {
                    SendHUDStatusMsgwGenStatStrg(hudStatusType.ErrorLog, $"LMF Set Weather - Temperature Value Below Min Value " + LeicaMF.Tkr.MeteoStation.ManualTemperature.MinValue);
                    boundsCheck = false;
                }
                if (weather.pressure.Value > LeicaMF.Tkr.MeteoStation.ManualPressure.MaxValue) {
                    SendHUDStatusMsgwGenStatStrg(hudStatusType.ErrorLog, $"LMF Set Weather - Pressure Value Exceeds Max Value " + LeicaMF.Tkr.MeteoStation.ManualPressure.MaxValue);
                    boundsCheck = false;
                } else if (weather.pressure.Value < LeicaMF.Tkr.MeteoStation.ManualPressure.MinValue) {
                    SendHUDStatusMsgwGenStatStrg(hudStatusType.ErrorLog, $"LMF Set Weather - Pressure Value Below Min Value " + LeicaMF.Tkr.MeteoStation.ManualPressure.MinValue);
                    boundsCheck = false;
                }
                if (weather.humidity.Value > LeicaMF.Tkr.MeteoStation.ManualHumidity.MaxValue) {
                    SendHUDStatusMsgwGenStatStrg(hudStatusType.ErrorLog, $"LMF Set Weather - Humidity Value Exceeds Max Value " + LeicaMF.Tkr.MeteoStation.ManualHumidity.MaxValue);
                    boundsCheck = false;
                } else if (weather.humidity.Value < LeicaMF.Tkr.MeteoStation.ManualHumidity.MinValue) {
                    SendHUDStatusMsgwGenStatStrg(hudStatusType.ErrorLog, $"LMF Set Weather - Humidity Value Below Min Value " + LeicaMF.Tkr.MeteoStation.ManualHumidity.MinValue);
                    boundsCheck = false;
                }
                // Nothing is written when any value is out of range.
                if (boundsCheck == false) {
                    return false;
                }
                // Source first, then temperature, pressure and humidity; a failure returns false
                // with the earlier writes already applied.
                try {
                    LeicaMF.Tkr.MeteoStation.Source.Value = EMeteoSource.Manual;
                } catch (LmfException setManWeatherSourceException) {
                    SendHUDStatusMsgwGenStatStrg(hudStatusType.ErrorLog, setManWeatherSourceException.Message);
                    return false;
                } catch (Exception) {
                    SendHUDStatusMsgwGenStatStrg(hudStatusType.ErrorLog, $"LMF Set Weather Source Exception");
                    return false;
                }
                try {
                    LeicaMF.Tkr.MeteoStation.ManualTemperature.Value = weather.temperature.Value;
                } catch (LmfException setManTempException) {
                    SendHUDStatusMsgwGenStatStrg(hudStatusType.ErrorLog, setManTempException.Message);
                    return false;
                } catch (Exception) {
                    SendHUDStatusMsgwGenStatStrg(hudStatusType.ErrorLog, $"LMF Set Manual Temperature Exception");
                    return false;
                }
                try {
                    LeicaMF.Tkr.MeteoStation.ManualPressure.Value = weather.pressure.Value;
                } catch (LmfException setManPressException) {
                    SendHUDStatusMsgwGenStatStrg(hudStatusType.ErrorLog, setManPressException.Message);
                    return false;
                } catch (Exception) {
                    SendHUDStatusMsgwGenStatStrg(hudStatusType.ErrorLog, $"LMF Set Manual Pressure Exception");
                    return false;
                }
                try {
                    LeicaMF.Tkr.MeteoStation.ManualHumidity.Value = weather.humidity.Value;
                } catch (LmfException setManHumidException) {
                    SendHUDStatusMsgwGenStatStrg(hudStatusType.ErrorLog, setManHumidException.Message);
                    return false;
                } catch (Exception) {
                    SendHUDStatusMsgwGenStatStrg(hudStatusType.ErrorLog, $"LMF Set Manual Humidity Exception");
                    return false;
                }
                // Manual weather never carries part temperature.
                weather.partTemperature = null;
                LeicaAT500WeatherStation iWeather = (LeicaAT500WeatherStation)_weather;
                weather.sourceName = LeicaMF.Tkr.MeteoStation.Source.Value.ToString();
                iWeather.OnWeatherConditionsChanged(weather);
                return true;
            } else {
                return false;
            }
        }
        /// <summary>
        /// Handle the event that occurs when the weather changes
        /// </summary>
        private void OnWeatherConditionsChanged(MeteoStation sender, double temperature, double humidity, double pressure) {
            // Only hardware-sourced changes are forwarded; manual values reach the host through
            // SetWeather.
            if (sender.Source.Value == EMeteoSource.Hardware) {
                LeicaAT500WeatherStation iWeather = (LeicaAT500WeatherStation)_weather;
                logger.Debug("meteo label: " + sender.Source.Label);
                logger.Debug(string.Format("temp={0}, press={1}, hum={2}", temperature, pressure, humidity));
                if (iWeather != null) {
                    WeatherStationData weather = new WeatherStationData();
                    weather.sourceType = WeatherStationData.weatherSourceType.Meter;
                    weather.sourceName = sender.Source.Label;
                    weather.temperature.Value = temperature;
                    weather.pressure.Value = pressure;
                    weather.humidity.Value = humidity;
                    // Part temperature is included only when the sensor reports it available.
                    if (sender.ObjectTemperature.Available.Value) {
                        weather.partTemperature.Value = sender.ObjectTemperature.Value;
                    } else {
                        weather.partTemperature = null;
                    }
                    iWeather.OnWeatherConditionsChanged(weather);
                }
            }
        }
        /// <summary>
        /// Handle the event that occurs when the inclination changes
        /// </summary>
        private void OnInclinationChanged(InclinationMonitoring sender) {
            // Axes are swapped and one sign is flipped: levelX is minus the Y reading, levelY is
            // the X reading. Example: X = 0.01, Y = 0.02 gives levelX -0.02, levelY 0.01.
            LeicaAT500Level iLevel = (LeicaAT500Level)_level;
            LevelData level = new LevelData {
                isInternal = true,
                sourceName = sender.ToString(),
                levelX = -sender.Current.Y.Value,
                levelY = sender.Current.X.Value,
                thresholdExceeded = sender.ThresholdExceeded.Value,
                inRange = !sender.WorkingRangeExceeded.Value
            };
            // The level data is built before this check, and dropped when there is no level
            // object.
            if (iLevel == null) {
                return;
            }
            iLevel.OnLevelConditionsChanged(level);
        }
        /// <summary>
        /// All four power handlers only log and re-read the full power state.
        /// </summary>
        private void OnControllerPowerSourceStatusChanged(ReadOnlyDoubleValue sender, double newValue) {
            logger.Info("controller power source value = " + newValue.ToString());
            ReadAndSendPowerSourceInfo();
        }
        private void OnControllerPowerSourceChanged(ReadOnlyPowerSourceValue sender, EPowerSource newValue) {
            logger.Info("controller power source = " + newValue.ToString());
            ReadAndSendPowerSourceInfo();
        }
        private void OnSensorPowerSourceStatusChanged(ReadOnlyDoubleValue sender, double newValue) {
            logger.Info("sensor power source value = " + newValue.ToString());
            ReadAndSendPowerSourceInfo();
        }
        private void OnSensorPowerSourceChanged(ReadOnlyPowerSourceValue sender, EPowerSource newValue) {
            logger.Info("sensor power source = " + newValue.ToString());
            ReadAndSendPowerSourceInfo();
        }
        /// <summary>
        /// Camera images are received and ignored.
        /// </summary>
        private void OnCameraImageArrived(OverviewCamera sender, BitmapImage image, ATRCoordinateCollection atrCoordinates) {
        }
        /// <summary>
        /// Handle the quick release change notifications
        /// </summary>
        private void OnQuickReleaseChanged(ReadOnlyBoolValue sender, bool newValue) {
            // Only a closed quick release sends an empty information message.
            logger.Debug("QuickRelease closed = " + newValue.ToString());
            if (newValue) {
                SendHUDStatusMsgwGenStatStrg(hudStatusType.InformationLog, "");
            }
        }

        /// <summary>
        /// Marks the add-in disconnected; the host is told only when the disconnect was not caused
        /// by scanning, switching or a wizard run.
        /// </summary>
        private void OnDisconnected(Tracker sender, LmfException ex) {
            isConnected = false;
            logger.Debug("Leica LMF OnDisconnected");
            // Those modes disconnect on purpose and reconnect themselves.
            if (isSwitchingBetweenLMFandScanning || isRunningScanner || isRunningTPWizard) {
                return;
            } else {
                if (ex != null) {
                    SendHUDStatusMsgwGenStatStrg(hudStatusType.Disconnection, ex.Message, true);
                } else {
                    SendHUDStatusMsgwGenStatStrg(hudStatusType.Disconnection, "Tracker DISCONNECTED!", true);
                }
            }
        }
        #endregion
        #region utility methods
        /// <summary>
        /// Enumerates reachable trackers through the library's finder.
        /// </summary>
        private TrackerInfoCollection Discover() {
            TrackerFinder trkrFinder = new TrackerFinder();
            return trkrFinder.Trackers;
        }
        private async Task InitializeTracker() {
            // A second request while one is pending returns at once.
            if (isInitializing) {
                return;
            }
            isInitializing = true;
            // Blocks the calling thread until PreconditionsOnChanged reports the laser stabilized.
            if (isLaserStabilized == false) //need to wait until the laser is stable
            {
                logger.Debug("Need to call Initialize, but have to wait for laser stable...");
                _isLaserStabilizedEvent.WaitOne();
            }
            SendHUDStatusMsgwGenStatStrg(hudStatusType.ConnectedInitializing, "WAIT! Tracker Initializing...", true);
            logger.Debug("WAIT! Tracker Initializing...");
            // Started without awaiting; InitializationFinished reports the outcome and resets
            // isInitializing.
            LeicaMF.Tkr.InitializeAsync();
        }

        #endregion
        /// <summary>
        /// Stops everything in progress: the library measurement, the stable and min-motion
        /// waiters, the auto-stop timer and all three drive waits. Probing and the HUD are told it
        /// stopped.
        /// </summary>
        public void StopMeasurement() {
            // A library exception while stopping is only logged, so the rest of the cleanup still
            // runs.
            try {
                LeicaMF.Tkr.Measurement.StopMeasurement();
            } catch (LmfException stopMeasException) {
                logger.Debug(stopMeasException.Title + "::" + stopMeasException.Description + "::" + stopMeasException.Solution);
            }
            if (isWaitingForStable) {
                StopWaitForStable();
            }
            // All drive, target and search waits become Aborted, so their waiters stop waiting.
            LeicaAT500Driving iDrive = (LeicaAT500Driving)_driving;
            iDrive.eDriveToWaiting = procWaitStatus.Aborted;
            iDrive.eWaitingForTarget = procWaitStatus.Aborted;
            iDrive.eSearchWaiting = procWaitStatus.Aborted;
            StopWaitForMinMotion();
            StopAutoStopTimer();
            LeicaAT500Probing iProbe = (LeicaAT500Probing)_probing;

            // Probing-stopped is sent only when a measurement was in progress.
            if (wasMeasuring == true) {
                wasMeasuring = false;
                iProbe.OnProbingStopped();
            }
            SendHUDStatusMsg(hudStatusType.PointMeasurementStopped);
            // Point scans are stopped explicitly for spatter and corner scan profiles.
            InstrumentAction currentProfile = iProbe?.GetAcquisitionProfiles()?.GetActionByName(iProbe?.GetCurrentAcquisitionProfile());
            if (currentProfile != null && currentProfile.actionType == AcType.TriggerSactPtSpatterScan || currentProfile != null && currentProfile.actionType == AcType.TriggerSactPtCornerScan) {
                iProbe?.OnPointScanStopped();
            }
            // noMeasUpdate keeps a still-reported in-progress status from overwriting the stopped
            // message.
            UpdateHUDStatusBeamState(true);
        }
    }
}
