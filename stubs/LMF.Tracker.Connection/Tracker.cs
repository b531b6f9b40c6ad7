// Stand-in for the Leica LMF tracker SDK (LMF.Tracker.Connection.dll) and its tracker simulator.
// There is no tracker here: every connection is to a simulated tracker, which holds its state
// (beam position, lock, targets, profiles, weather, inclination, power) and finishes what the
// add-in waits for by raising the SDK's completion events from a worker thread: positioning,
// target search, initialization, measurements and position updates. Values are kept in the
// units the add-in sets on connecting (degrees, millimeters, degrees Celsius, hectopascal,
// percent, milliseconds); the stand-in converts nothing. Only the members the add-in calls are
// here.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LMF.Tracker.BasicTypes.BoolValue;
using LMF.Tracker.BasicTypes.Collections;
using LMF.Tracker.BasicTypes.DoubleValue;
using LMF.Tracker.BasicTypes.EnumTypes;
using LMF.Tracker.Enums;
using LMF.Tracker.ErrorHandling;
using LMF.Tracker.Inclination;
using LMF.Tracker.MeasurementResults;
using LMF.Tracker.Measurements;
using LMF.Tracker.Meteo;
using LMF.Tracker.OVC;
using LMF.Tracker.Targets;
using LMF.Tracker.Triggers;
using LMF.Units;

namespace LMF.Tracker.Connection
{
    public class Connection
    {
        /// <summary>
        /// Connects the simulator named "&lt;model&gt;simulator" (for example "at500simulator"),
        /// or the simulated tracker that TrackerFinder reports at that address.
        /// </summary>
        public Tracker Connect(string address)
        {
            const string simulator = "simulator";
            if (address != null && address.EndsWith(simulator, StringComparison.OrdinalIgnoreCase))
            {
                string model = address.Substring(0, address.Length - simulator.Length).ToUpperInvariant();
                return Tracker.Create(model, model + " Simulator");
            }
            TrackerInfo found = new TrackerFinder().Trackers.FirstOrDefault(t => t.IPAddress == address);
            if (found == null)
            {
                throw new LmfException(10011, "Connection Error", "No tracker answers at " + address + ".", "Check the tracker's address and that it is switched on.");
            }
            return Tracker.Create(found.Type, found.Name);
        }
    }

    public class TrackerInfo
    {
        internal TrackerInfo(string name, string type, string ipAddress)
        {
            Name = name;
            Type = type;
            IPAddress = ipAddress;
        }

        public string Name { get; }
        public string Type { get; }
        public string IPAddress { get; }
    }

    public class TrackerInfoCollection : LmfCollection<TrackerInfo>
    {
    }

    /// <summary>
    /// Finds the trackers on the network; here, the one simulated tracker, which answers on this
    /// machine's loopback address.
    /// </summary>
    public class TrackerFinder
    {
        public TrackerFinder()
        {
            Trackers.Items.Add(new TrackerInfo("AT500 Simulator", "AT500", "127.0.0.1"));
        }

        public TrackerInfoCollection Trackers { get; } = new TrackerInfoCollection();
    }
}

namespace LMF.Tracker
{
    public class Tracker
    {
        private const int SimulatedMoveMilliseconds = 20;
        private readonly object sync = new object();
        private CancellationTokenSource moveCancel = new CancellationTokenSource();
        private bool locked = true;

        internal Tracker(string productName, string name)
        {
            ProductName = productName;
            Name = name;
            Measurement = new MeasurementSettings(this);
            Targets = new TargetCollection(this);
            TargetSearch = new TargetSearch(this);
            InclinationSensor = new InclinationSensor();
            Triggers = new TriggerCollection(Targets);
            Face = new Face(this);
        }

        internal static Tracker Create(string productName, string name)
        {
            switch (productName)
            {
                case "AT401":
                    return new AT401Tracker(name);
                case "AT402":
                    return new AT402Tracker(name);
                case "AT403":
                    return new AT403Tracker(name);
                case "AT901":
                    return new AT901Tracker(name);
                default:
                    return new Tracker(productName, name);
            }
        }

#pragma warning disable CS0067 // The simulated tracker sends no messages of its own.
        public event Action<Tracker, LmfError> ErrorArrived;
        public event Action<Tracker, LmfWarning> WarningArrived;
        public event Action<Tracker, LmfInformation> InformationArrived;
#pragma warning restore CS0067
        public event Action<Tracker, LmfException> InitializeFinished;
        public event Action<Tracker, Target, LmfException> PositionToFinished;
        public event Action<Tracker, Target, LmfException> PositionToTargetFinished;
        public event Action<Tracker, LmfException> Disconnected;

        public string ProductName { get; }
        public string Name { get; }
        public string InstalledFirmware { get; } = "2.1.0.1000";
        public string ExpectedFirmware { get; } = "2.1.0.1000";
        public bool IsCompatibleWithInstalledFirmware => InstalledFirmware.Substring(0, 3) == ExpectedFirmware.Substring(0, 3);
        internal bool IsConnected { get; private set; } = true;

        public MeasurementSettings Measurement { get; }
        public TargetCollection Targets { get; }
        public TargetSearch TargetSearch { get; }
        public MeteoStation MeteoStation { get; } = new MeteoStation();
        public InclinationSensor InclinationSensor { get; }
        public PowerSource PowerSource { get; } = new PowerSource();
        public OverviewCamera OverviewCamera { get; } = new OverviewCamera();
        /// <summary>
        /// Null: the simulated tracker has no quick release.
        /// </summary>
        public ReadOnlyBoolValue QuickRelease => null;
        public Settings Settings { get; } = new Settings();
        public Laser Laser { get; } = new Laser();
        public Face Face { get; }
        public PowerLock PowerLock { get; } = new PowerLock();
        public TriggerCollection Triggers { get; }

        // The beam: horizontal and vertical angle in degrees, distance in millimeters.
        internal double H { get; private set; } = 30;
        internal double V { get; private set; } = 90;
        internal double D { get; private set; } = 2500;

        internal bool Locked
        {
            get { lock (sync) { return locked; } }
        }

        public void Disconnect()
        {
            IsConnected = false;
            moveCancel.Cancel();
            Measurement.StopMeasurement();
            InclinationSensor.BubbleReadout.StopBubbleReadoutStream();
        }

        public void ShutDown()
        {
            Disconnect();
            Disconnected?.Invoke(this, null);
        }

        /// <summary>
        /// Writes the tracker's state to a log file in the temporary folder and returns its path.
        /// </summary>
        public string GenerateLFile()
        {
            string file = Path.Combine(Path.GetTempPath(), $"LFile_{Name.Replace(' ', '_')}_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
            File.WriteAllLines(file, new[]
            {
                "Tracker: " + Name + " (" + ProductName + "), firmware " + InstalledFirmware,
                $"Beam: H {H} V {V} D {D}, locked {Locked}, face {Face.Value}",
                "Status: " + Measurement.Status.Value + ", profile " + Measurement.Profiles.Selected.Name,
                "Target: " + Targets.Selected
            });
            return file;
        }

        public MeasurementResults.Measurement GetPrismPosition()
        {
            if (!Locked)
            {
                throw NotLocked();
            }
            return CurrentMeasurement();
        }

        public void InitializeAsync()
        {
            Task.Run(async () =>
            {
                await Task.Delay(SimulatedMoveMilliseconds);
                InitializeFinished?.Invoke(this, null);
            });
        }

        /// <summary>
        /// Moves the beam to horizontal angle, vertical angle and distance (or by them when
        /// isRelative); with searchTarget the tracker locks on the selected target there.
        /// </summary>
        public void PositionToAsync(bool searchTarget, bool isRelative, double horizontal, double vertical, double distance)
        {
            Move(searchTarget ? Targets.Selected : null, isRelative, horizontal, vertical, distance, (target, ex) => PositionToFinished?.Invoke(this, target, ex));
        }

        /// <summary>
        /// Moves like PositionToAsync and locks on the token's target, or the selected one.
        /// </summary>
        public void PositionToTargetAsync(LockOnToken token, bool isRelative, double horizontal, double vertical, double distance)
        {
            Move(token?.Target ?? Targets.Selected, isRelative, horizontal, vertical, distance, (target, ex) => PositionToTargetFinished?.Invoke(this, target, ex));
        }

        public void StopMove()
        {
            CancellationTokenSource cancel;
            lock (sync)
            {
                cancel = moveCancel;
                moveCancel = new CancellationTokenSource();
            }
            cancel.Cancel();
        }

        private void Move(Target lockOn, bool isRelative, double horizontal, double vertical, double distance, Action<Target, LmfException> finished)
        {
            CancellationToken token;
            lock (sync)
            {
                token = moveCancel.Token;
            }
            double h = isRelative ? H + horizontal : horizontal;
            double v = isRelative ? V + vertical : vertical;
            double d = isRelative ? D + distance : distance;
            Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(SimulatedMoveMilliseconds, token);
                }
                catch (OperationCanceledException)
                {
                    finished(null, new LmfException(2002, "Move stopped", "The move was stopped before it finished.", "Start the move again."));
                    return;
                }
                if (!IsConnected)
                {
                    finished(null, NotConnected());
                    return;
                }
                if (h < 0 || h > 360 || v < 0 || v > 360 || d < 0)
                {
                    finished(null, new LmfException(2001, "Position out of range", $"H {h} V {v} D {d} cannot be reached.", "Choose angles from 0 to 360 and a positive distance."));
                    return;
                }
                SetBeam(h, v, d, lockOn != null);
                finished(lockOn, null);
                ReportPosition();
            });
        }

        internal void SetBeam(double h, double v, double d, bool lockedOn)
        {
            lock (sync)
            {
                H = h;
                V = v;
                D = d;
                locked = lockedOn;
            }
            Measurement.Status.Update(lockedOn ? EMeasurementStatus.ReadyToMeasure : EMeasurementStatus.NotReady);
        }

        /// <summary>
        /// Tells of the locked target's position, as the tracker does whenever it moves.
        /// </summary>
        internal void ReportPosition()
        {
            if (Locked)
            {
                Targets.OnTargetPositionChanged(CurrentMeasurement());
            }
        }

        internal SingleShotMeasurement3D CurrentMeasurement()
        {
            MeteoStation.Current(out double temperature, out double pressure, out double humidity);
            return new SingleShotMeasurement3D(Measurement.Profiles.Selected.Name + " on " + Targets.Selected?.Name, DateTime.Now, H, V, D, temperature, pressure, humidity);
        }

        internal static LmfException NotConnected()
        {
            return new LmfException(2003, "Not connected", "The tracker is not connected.", "Connect the tracker.");
        }

        internal static LmfException NotLocked()
        {
            return new LmfException(3001, "No target locked", "The beam is not locked on a target.", "Lock the beam on a target.");
        }
    }

    public abstract class AT40xTracker : Tracker
    {
        internal AT40xTracker(string productName, string name) : base(productName, name)
        {
        }

        /// <summary>
        /// Puts the tracker to standby: its laser sleeps until wakeUpTime.
        /// </summary>
        public void GotoStandBy(DateTime wakeUpTime)
        {
            Laser.GoToSleep(wakeUpTime);
        }
    }

    public class AT401Tracker : AT40xTracker
    {
        internal AT401Tracker(string name) : base("AT401", name)
        {
        }
    }

    public class AT402Tracker : AT40xTracker
    {
        internal AT402Tracker(string name) : base("AT402", name)
        {
        }
    }

    public class AT403Tracker : AT40xTracker
    {
        internal AT403Tracker(string name) : base("AT403", name)
        {
        }
    }

    public class AT901Tracker : Tracker
    {
        internal AT901Tracker(string name) : base("AT901", name)
        {
        }

        /// <summary>
        /// Turns the beam to the bird bath, the home nest of the reflector, and locks on it.
        /// </summary>
        public void GoBirdBath()
        {
            SetBeam(0, 90, 150, Targets.Selected != null);
            ReportPosition();
        }
    }

    public class Laser
    {
        private Timer wakeUpTimer;

        public BoolValue IsOn { get; } = new BoolValue(true);
        public ReadOnlyBoolValue IsLaserWarmedUp { get; } = new ReadOnlyBoolValue(true);

        /// <summary>
        /// Switches the laser off until wakeUpTime.
        /// </summary>
        public void GoToSleep(DateTime wakeUpTime)
        {
            IsOn.Value = false;
            wakeUpTimer?.Dispose();
            long dueIn = Math.Max(0, (long)(wakeUpTime - DateTime.Now).TotalMilliseconds);
            wakeUpTimer = new Timer(state => IsOn.Value = true, null, dueIn, Timeout.Infinite);
        }
    }

    public class Face
    {
        private readonly Tracker tracker;

        internal Face(Tracker tracker)
        {
            this.tracker = tracker;
        }

        public EFace Value { get; private set; } = EFace.Face1;

        /// <summary>
        /// Turns the telescope over to the other face: the beam points the same way with the
        /// horizontal angle turned by 180 degrees and the vertical angle mirrored.
        /// </summary>
        public void Change()
        {
            if (!tracker.IsConnected)
            {
                throw Tracker.NotConnected();
            }
            Value = Value == EFace.Face1 ? EFace.Face2 : EFace.Face1;
            tracker.SetBeam((tracker.H + 180) % 360, 360 - tracker.V, tracker.D, tracker.Locked);
            tracker.ReportPosition();
        }
    }

    public class PowerLock
    {
        public BoolValue UsePowerLock { get; } = new BoolValue(false);
    }

    public class PowerStatus
    {
        internal PowerStatus(double level, EPowerSource runsOn)
        {
            Level = new ReadOnlyDoubleValue("Level", level);
            RunsOn = new ReadOnlyPowerSourceValue(runsOn);
        }

        public ReadOnlyDoubleValue Level { get; }
        public ReadOnlyPowerSourceValue RunsOn { get; }
    }

    /// <summary>
    /// The simulated sensor runs on its AC/DC connector; it has no separate controller supply.
    /// </summary>
    public class PowerSource
    {
        public PowerStatus ControllerPowerStatus => null;
        public PowerStatus SensorPowerStatus { get; } = new PowerStatus(100, EPowerSource.AC_DC_Connector);
    }

    public class UnitSettings
    {
        public ETemperatureUnit TemperatureUnit { get; set; }
        public EPressureUnit PressureUnit { get; set; }
        public EAngleUnit AngleUnit { get; set; }
        public ELengthUnit LengthUnit { get; set; }
        public EHumidityUnit HumidityUnit { get; set; }
        public ETimeUnit TimeUnit { get; set; }
        public EPercentUnit PercentUnit { get; set; }
    }

    public class Settings
    {
        public UnitSettings Units { get; } = new UnitSettings();
        public ECoordinateType CoordinateType { get; set; }
        public ERotationType RotationType { get; set; }
    }
}
