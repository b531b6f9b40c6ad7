/*
 * Defines the abstract views through which the host drives an instrument add-in.
 * InstrumentConnectAddInView is the entry point: it covers connection, settings and transforms,
 * and hands out the other views through its Get...Interface methods. Each view with host events
 * has a Register method that takes a host handler object. InstrumentModelingAddInViewWrapper
 * implements the model view: on first request it reads link transforms from a text file beside the
 * add-in assembly and caches them. The add-in then edits that same list in place and pushes it to
 * the host.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Threading;
using GARSALIA.Core;
using GARSALIA.Instruments.AddInFramework;
using GARSALIA.Logging;

namespace GARSALIA.Instruments.AddInView
{
    /// <summary>
    /// The view of an instrument add-in: connecting the instrument, its settings, and the
    /// interfaces for what else it can do.
    /// </summary>
    public abstract class InstrumentConnectAddInView : IGarsaliaMainHostView
    {
        /// <summary>
        /// Static, so every add-in view instance in the process writes through this one logger.
        /// </summary>
        private static readonly ILogIt logger = LogItFactory.Instance.GetLogger("InstrumentConnectAddInView");

        /// <summary>
        /// The dispatcher of the thread that created the add-in, the host's UI thread.
        /// </summary>
        protected Dispatcher MainDispatcher { get; } = Dispatcher.CurrentDispatcher;

        /// <summary>
        /// The host's folder, whose AddIns folder holds the add-ins. The host hands it over with
        /// the isolation safeguards.
        /// </summary>
        protected string AddInBaseDirectory { get; private set; } = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Only records the requested period in milliseconds; nothing is started or scheduled here.
        /// </summary>
        public void InitializeHeartbeat(int heartBeat)
        {
            // An add-in in the host's own process needs no heartbeat to show it is alive.
            logger.Debug("Heartbeat of " + heartBeat + " ms requested");
        }

        /// <summary>
        /// The id and addInDir are only logged. An empty dllDir keeps AddInBaseDirectory at the
        /// process's base directory, and any other value replaces it.
        /// </summary>
        public void InitializeIsolationSafeguards(int id, string dllDir = "", string addInDir = "")
        {
            logger.Debug($"Isolation level {id}, host directory {dllDir}, add-in directory {addInDir}");
            if (!string.IsNullOrEmpty(dllDir))
            {
                AddInBaseDirectory = dllDir;
            }
        }

        /// <summary>
        /// The abstract members below form the contract each add-in implements; this class supplies
        /// only the dispatcher, the base directory and the two initialization calls above.
        /// </summary>
        public abstract ConnectionAttributes GetConnectionParameters(string forThisModelID);
        public abstract List<ConnectionAttributes> GetDiscoverableConnectionParameters(string forThisModelID);
        public abstract UnitsProfile GetInstrumentUnitsProfile();
        /// <summary>
        /// Reports success as its return value; the add-in fills in the connection it actually made
        /// and a status through the out parameters.
        /// </summary>
        public abstract bool Connect(ConnectionAttributes inputConnectionAttributes, out ConnectionAttributes connectedConnectionAttributes, out StatusChangedEventArgs conStatus);
        public abstract bool Reinitialize();
        public abstract void RequestModelUpdate();
        public abstract bool Disconnect();
        public abstract void RegisterConnectionEventHandler(InstrumentConnectionHostEventHandlers handler);
        public abstract bool GetSystemInfo(out List<string> sysInfo);
        public abstract bool SetAutomationMode(bool on);
        public abstract bool HasSettingsToShow(out List<string> settingsNames);
        public abstract bool ShowSettings(string settingsName, out InstrumentAction results);
        public abstract void ApplyUIwithOkButton(InstrumentAction settings, bool closedWithOK);
        public abstract bool WriteToInstrumentUI(IUiDisplayUpdate instUIUpdate);
        public abstract bool InstrumentToWorld(NTransform instToWorld);
        public abstract bool InstrumentToWorking(NTransform instToWorking);
        public abstract bool MeasureScanPerimeters(InstrumentAction scanAction);
        public abstract bool HasHomeCommand();
        public abstract bool Home();
        public abstract ImageTransferWrapper GetBitmap();
        /// <summary>
        /// These Get...Interface methods return the capability views defined in this file, one
        /// method for each capability.
        /// </summary>
        public abstract ProbeAddInView GetProbingInterface();
        public abstract ScannerAddInView GetScanningInterface();
        public abstract DriveAddInView GetDrivingInterface();
        public abstract WeatherStationAddInView GetWeatherStationInterface();
        public abstract LevelAddInView GetLevelInterface();
        public abstract RemoteGuiAddInView GetRemoteGuiInterface();
        public abstract ModelAddInView GetModelingInterface();
        /// <summary>
        /// A WPF element belongs to the thread that creates it, so this element must be built and
        /// used on the thread behind MainDispatcher.
        /// </summary>
        public abstract System.Windows.FrameworkElement GetAddInUI();
    }

    public abstract class ProbeAddInView
    {
        /// <summary>
        /// Held for subclasses; nothing in this class reads or writes it.
        /// </summary>
        protected ActionProfiles acProfiles;

        public abstract string GetProbeName();
        public abstract double GetTipRad();
        public abstract bool GetCurrentTarget(out double radiusMM, out string name, out bool isTargetSelectable, out TargetAttributes targAtt);
        public abstract bool GetLastSelectedSelectableTarget(out double radiusMM, out string name, out TargetAttributes targAtt);
        public abstract SelectableTargets GetSelectableTargets();
        public abstract bool SelectTarget(string name);
        public abstract bool CanAcceptMeasureStopMeasureCommands();
        public abstract ProgrammableButtonSet GetProgrammableButtonSet();
        public abstract bool SetProgrammableButtonSet(ProgrammableButtonSet programmableButtonSet);
        public abstract ProgrammableButtonSet GetProgrammableRemoteButtonSet();
        public abstract bool SetRemoteProgrammableButtonSet(ProgrammableButtonSet programmableButtonSet);
        public abstract bool ProgrammableButtonsAreActive();
        public abstract ActionProfiles GetAcquisitionProfiles();
        public abstract bool SetAcquisitionProfiles(ActionProfiles acquisitionProfiles);
        public abstract string GetCurrentAcquisitionProfile();
        public abstract bool SetCurrentAcquisitionProfile(string acProfileName);
        public abstract bool InstrumentActionButtonPress(InstrumentAction profile, out InstrumentAction updatedProfile);
        public abstract bool Measure(string acquisitionName);
        public abstract bool StopMeasure(string acquisitionName);
        public abstract bool BeginMeasurementTriggerMode();
        public abstract bool EndMeasurementTriggerMode();
        public abstract bool QueryPosition(out InstrumentAction pos);
        public abstract bool HasGraphicViewCameraTransform();
        public abstract NTransform GetGraphicViewCameraTransform();
        public abstract void RegisterProbeEventHandler(ProbeHostEventHandlers handler);
    }

    public abstract class DriveAddInView
    {
        /// <summary>
        /// The drive and search actions are held for subclasses; nothing in this class reads or
        /// writes them.
        /// </summary>
        protected InstrumentAction driveToPoint;
        protected InstrumentAction targetSearch;

        public abstract void RegisterDriveEventHandler(DriveHostEventHandlers handler);
        public abstract bool IsPowerLockEnabled();
        public abstract bool HasVideoDrive();
        public abstract bool PopVideoDrive();
        public abstract bool CanDriveToPoint(out InstrumentAction driveToPointParams);
        public abstract bool SetDriveParameters(InstrumentAction driveToPointParameters);
        public abstract InstrumentAction GetDriveParameters();
        public abstract bool PrepareForDrivenMeasurement();
        public abstract bool DriveToPoint(InstrumentAction driveToPointParams, NVector3 driveToPoint);
        public abstract bool GetLastDrivenPoint(out NVector3 lastDrivenPoint);
        public abstract bool AbortDriveTo();
        public abstract bool CanDoTargetSearch(out InstrumentAction targetSearchParams);
        public abstract bool SetTargetSearchParameters(InstrumentAction targetSearchParams);
        public abstract InstrumentAction GetTargetSearchParameters();
        public abstract bool DoTargetSearch(InstrumentAction targetSearchParams);
        public abstract bool AbortTargetSearch();
        public abstract bool HasPowerLock(out string powerLockName);
        public abstract bool TogglePowerLock(bool powerLockOn);
        public abstract bool CanChangeFace(out string changeFaceName);
        public abstract bool ChangeFace();
    }

    public abstract class WeatherStationAddInView
    {
        public abstract bool Connect();
        public abstract bool ReadAndUpdateWeather();
        public abstract bool SetWeather(WeatherStationData weather);
        public abstract bool CanAcceptSetWeatherCommand();
        public abstract bool SendsWeatherChangedEvents();
        public abstract void RegisterWeatherEventHandler(WeatherHostEventHandlers handler);
    }

    public abstract class LevelAddInView
    {
        /// <summary>
        /// The level measure and monitor actions are held for subclasses; nothing in this class
        /// reads or writes them.
        /// </summary>
        protected InstrumentAction measureLevel;
        protected InstrumentAction monitorLevel;

        public abstract bool Connect();
        public abstract string GetLevelName();
        public abstract bool CanMeasureLevel(out InstrumentAction LevelMeasureParams);
        public abstract bool SetLevelMeasureParameters(InstrumentAction LevelMeasureParameters);
        public abstract InstrumentAction GetLevelMeasureParameters();
        public abstract bool MeasureLevel(InstrumentAction measureLevelParams);
        public abstract bool AbortMeasureLevel();
        public abstract bool CanMonitorLevel(out InstrumentAction LevelMonitorParams);
        public abstract bool SetLevelMonitorParameters(InstrumentAction LevelMonitorParameters);
        public abstract InstrumentAction GetLevelMonitorParameters();
        public abstract bool StartLevelMonitor(InstrumentAction monitorLevelParams);
        public abstract bool AbortLevelMonitor();
        public abstract bool HasLevelCompensation(string forThisModelID);
        public abstract bool IsLevelCompOn();
        public abstract bool ToggleLevelCompensation(bool on);
        public abstract bool SendsLevelChangedEvents();
        public abstract bool ReadLevel(out double levelX, out double levelY);
        public abstract void RegisterLevelEventHandler(LevelHostEventHandlers handler);
    }

    /// <summary>
    /// The instrument's model: a model file whose links the host draws, and the transforms of
    /// those links as the instrument moves.
    /// </summary>
    public abstract class ModelAddInView
    {
        /// <summary>
        /// GetLinkTransforms joins this name to the directory of the add-in's assembly.
        /// Path.Combine returns an absolute name unchanged, so an absolute path here is used as it
        /// stands.
        /// </summary>
        public abstract string GetModelFileName();
        public abstract IList<NTransform> GetLinkTransforms();
        public abstract void RegisterModelEventHandler(ModelHostEventHandlers handler);
    }

    /// <summary>
    /// Reads the links of the model file that lies beside the add-in's assembly, one link a line:
    /// its name, translation x y z and rotation x y z in degrees; '#' starts a comment. The add-in
    /// changes the link transforms in place and pushes them to the host.
    /// </summary>
    public abstract class InstrumentModelingAddInViewWrapper : ModelAddInView
    {
        private static readonly ILogIt logger = LogItFactory.Instance.GetLogger("InstrumentModelingAddInViewWrapper");
        /// <summary>
        /// Null until RegisterModelEventHandler runs; until then UpdateAndPushModelTransforms does
        /// nothing.
        /// </summary>
        private ModelHostEventHandlers _hostModelEventHandlers;
        /// <summary>
        /// Null until the first GetLinkTransforms call; after that, every call returns this same
        /// list.
        /// </summary>
        private List<NTransform> links;

        public override IList<NTransform> GetLinkTransforms()
        {
            // The result is cached whether or not the file existed. A missing file caches an empty
            // list, so a file added later is not read. If ReadModelFile throws, links stays null
            // and the next call tries again.
            if (links == null)
            {
                // CodeBase names where the assembly was installed, also when it runs from a shadow
                // copy.
                string assemblyFile = new Uri(GetType().Assembly.CodeBase).LocalPath;
                links = ReadModelFile(Path.Combine(Path.GetDirectoryName(assemblyFile), GetModelFileName()));
            }
            return links;
        }

        public override void RegisterModelEventHandler(ModelHostEventHandlers handler)
        {
            // Replaces any earlier handler; only one handler is kept.
            _hostModelEventHandlers = handler;
        }

        public void UpdateAndPushModelTransforms()
        {
            // Passes the cached list itself rather than a copy, so the host sees the transforms
            // the add-in changed in place.
            _hostModelEventHandlers?.OnModelTransformsChanged(GetLinkTransforms());
        }

        private static List<NTransform> ReadModelFile(string file)
        {
            var transforms = new List<NTransform>();
            // A missing file is not an error: it logs a warning and yields no links.
            if (!File.Exists(file))
            {
                logger.Warn("Model file not found: " + file);
                return transforms;
            }
            foreach (string line in File.ReadAllLines(file))
            {
                // Everything from the first '#' is dropped. Example: "arm 10 0 250.5 0 90 0 #
                // upper" keeps "arm 10 0 250.5 0 90 0".
                string content = line.Split('#')[0].Trim();
                if (content.Length == 0)
                {
                    continue;
                }
                // A null separator array splits on white space, and removing empty entries makes
                // runs of spaces or tabs count as a single gap.
                string[] fields = content.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                // Exactly seven fields are required, so a link name cannot contain white space,
                // and extra fields are rejected as well.
                if (fields.Length != 7)
                {
                    // One bad line aborts the whole read, and no partial list is returned or
                    // cached.
                    throw new FormatException($"{file}: a link needs a name and six numbers: '{line}'");
                }
                var value = new double[6];
                for (int i = 0; i < 6; i++)
                {
                    // InvariantCulture requires '.' as the decimal point whatever the machine's
                    // culture; text that is not a number throws FormatException here.
                    value[i] = double.Parse(fields[i + 1], CultureInfo.InvariantCulture);
                }
                // Fields five to seven are the rotation angles, so "arm 10 0 250.5 0 90 0" gives
                // rotation (0, 90, 0) and translation (10, 0, 250.5).
                var link = new NTransform(value[3], value[4], value[5]);
                var offset = new NVector3(value[0], value[1], value[2]);
                // SetTranslation copies the components, so the transform does not share offset.
                link.SetTranslation(ref offset);
                // Links keep the file's order of link lines; blank and comment-only lines take no
                // place in the list.
                transforms.Add(link);
            }
            return transforms;
        }
    }

    /// <summary>
    /// The interface of a scanner an instrument drives.
    /// </summary>
    public abstract class ScannerAddInView
    {
    }

    /// <summary>
    /// The interface of a remote control with its own user interface.
    /// </summary>
    public abstract class RemoteGuiAddInView
    {
    }
}
