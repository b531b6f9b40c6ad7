// Stand-in for the Leica LMF tracker SDK: measuring, its status and profiles, and the results.
// See Tracker.cs.
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LMF.Tracker.BasicTypes;
using LMF.Tracker.BasicTypes.BoolValue;
using LMF.Tracker.BasicTypes.Collections;
using LMF.Tracker.BasicTypes.DoubleValue;
using LMF.Tracker.Coordinates;
using LMF.Tracker.Enums;
using LMF.Tracker.ErrorHandling;
using LMF.Tracker.MeasurementResults;
using LMF.Tracker.MeasurementStatus;
using LMF.Tracker.Measurements.Profiles;

namespace LMF.Tracker.Coordinates
{
    /// <summary>
    /// A position as the tracker gives it: horizontal angle, vertical angle and distance.
    /// </summary>
    public class Position3D
    {
        internal Position3D(double coordinate1, double coordinate2, double coordinate3)
        {
            Coordinate1 = new ReadOnlyDoubleValue("H", coordinate1);
            Coordinate2 = new ReadOnlyDoubleValue("V", coordinate2);
            Coordinate3 = new ReadOnlyDoubleValue("D", coordinate3);
        }

        public ReadOnlyDoubleValue Coordinate1 { get; }
        public ReadOnlyDoubleValue Coordinate2 { get; }
        public ReadOnlyDoubleValue Coordinate3 { get; }
    }
}

namespace LMF.Tracker.MeasurementResults
{
    public class Measurement
    {
        public Measurement()
        {
        }

        internal Measurement(string info, DateTime timeStamp, double temperature, double pressure, double humidity)
        {
            Info = info;
            TimeStamp = timeStamp;
            Temperature = new ReadOnlyDoubleValue("Temperature", temperature);
            Pressure = new ReadOnlyDoubleValue("Pressure", pressure);
            Humidity = new ReadOnlyDoubleValue("Humidity", humidity);
        }

        public string Info { get; }
        public DateTime TimeStamp { get; }
        public ReadOnlyDoubleValue Temperature { get; }
        public ReadOnlyDoubleValue Pressure { get; }
        public ReadOnlyDoubleValue Humidity { get; }
    }

    public class SingleShotMeasurement3D : Measurement
    {
        internal SingleShotMeasurement3D(string info, DateTime timeStamp, double h, double v, double d, double temperature, double pressure, double humidity)
            : base(info, timeStamp, temperature, pressure, humidity)
        {
            Position = new Position3D(h, v, d);
        }

        public Position3D Position { get; }
    }

    public class SingleShotRotation
    {
        public ReadOnlyDoubleValue Value1 { get; }
        public ReadOnlyDoubleValue Value2 { get; }
        public ReadOnlyDoubleValue Value3 { get; }
    }

    /// <summary>
    /// A measurement of a six-degree-of-freedom probe: its position and its rotation.
    /// </summary>
    public class SingleShotMeasurement6D : SingleShotMeasurement3D
    {
        internal SingleShotMeasurement6D(string info, DateTime timeStamp, double h, double v, double d, SingleShotRotation rotation, double temperature, double pressure, double humidity)
            : base(info, timeStamp, h, v, d, temperature, pressure, humidity)
        {
            Rotation = rotation;
        }

        public SingleShotRotation Rotation { get; }
    }

    public class MeasurementCollection : LmfCollection<Measurement>
    {
    }

    /// <summary>
    /// A point of a custom trigger; unlike other results it is in meters and radians.
    /// </summary>
    public class TriggeredMeasurement
    {
        internal TriggeredMeasurement(string info, DateTime timeStamp, double h, double v, double d)
        {
            Info = info;
            TimeStamp = timeStamp;
            H = h;
            V = v;
            D = d;
        }

        public string Info { get; }
        public DateTime TimeStamp { get; }
        public double H { get; }
        public double V { get; }
        public double D { get; }
    }

    public class TriggeredMeasurementCollection : LmfCollection<TriggeredMeasurement>
    {
    }
}

namespace LMF.Tracker.MeasurementStatus
{
    /// <summary>
    /// Something that keeps the tracker from measuring, such as an initialization it needs.
    /// </summary>
    public class MeasurementPrecondition : LmfMessage
    {
        internal MeasurementPrecondition(int number, string title, string description, string solution) : base(number, title, description, solution)
        {
        }
    }

    /// <summary>
    /// Empty on the simulated tracker, which starts initialized and with its laser warm.
    /// </summary>
    public class MeasurementPreconditionCollection : LmfCollection<MeasurementPrecondition>
    {
#pragma warning disable CS0067 // The simulated tracker has no preconditions to change.
        public event Action<MeasurementPreconditionCollection> Changed;
#pragma warning restore CS0067
    }

    public class MeasurementStatusValue
    {
        private readonly object sync = new object();
        private EMeasurementStatus value = EMeasurementStatus.ReadyToMeasure;

        public EMeasurementStatus Value
        {
            get { lock (sync) { return value; } }
        }

        public MeasurementPreconditionCollection Preconditions { get; } = new MeasurementPreconditionCollection();
        public event Action<MeasurementStatusValue, EMeasurementStatus> Changed;

        internal void Update(EMeasurementStatus newValue)
        {
            lock (sync)
            {
                if (value == newValue)
                {
                    return;
                }
                value = newValue;
            }
            Changed?.Invoke(this, newValue);
        }
    }
}

namespace LMF.Tracker.Measurements.Profiles
{
    public class MeasurementProfile
    {
        private readonly MeasurementProfileCollection profiles;

        internal MeasurementProfile(MeasurementProfileCollection profiles, string name)
        {
            this.profiles = profiles;
            Name = name;
        }

        public string Name { get; }

        public void Select()
        {
            profiles.Selected = this;
        }
    }

    public class StationaryMeasurementProfile : MeasurementProfile
    {
        internal StationaryMeasurementProfile(MeasurementProfileCollection profiles) : base(profiles, "Stationary")
        {
        }

        public BoolValue TwoFace { get; } = new BoolValue(false);
        public EnumValue<EAccuracy> Accuracy { get; } = new EnumValue<EAccuracy>("Accuracy", EAccuracy.ACCURACY_NORMAL);
    }

    /// <summary>
    /// Measures a point every TimeSeparation milliseconds until stopped.
    /// </summary>
    public class ContinuousTimeProfile : MeasurementProfile
    {
        internal ContinuousTimeProfile(MeasurementProfileCollection profiles) : base(profiles, "Continuous Time")
        {
        }

        public DoubleValue TimeSeparation { get; } = new DoubleValue("Time Separation", 100, 1, 60000);
    }

    /// <summary>
    /// Measures a point each time the target has moved DistanceSeparation millimeters, until
    /// stopped.
    /// </summary>
    public class ContinuousDistanceProfile : MeasurementProfile
    {
        internal ContinuousDistanceProfile(MeasurementProfileCollection profiles) : base(profiles, "Continuous Distance")
        {
        }

        public DoubleValue DistanceSeparation { get; } = new DoubleValue("Distance Separation", 1, 0.1, 10000);
    }

    /// <summary>
    /// Measures on a trigger's clock; its points arrive through TriggeredMeasurementsArrived.
    /// </summary>
    public class CustomTriggerProfile : MeasurementProfile
    {
        internal CustomTriggerProfile(MeasurementProfileCollection profiles) : base(profiles, "Custom Trigger")
        {
        }

        public EnumValue<EClockSource> ClockSource { get; } = new EnumValue<EClockSource>("Clock Source", EClockSource.CLOCK_SOURCE_INTERN);
        public EnumValue<EStartStopActiveLevel> StartStopActiveLevel { get; } = new EnumValue<EStartStopActiveLevel>("Start/Stop Active Level", EStartStopActiveLevel.STARTSTOP_HIGH);
        public EnumValue<EStartStopSource> StartStopSource { get; } = new EnumValue<EStartStopSource>("Start/Stop Source", EStartStopSource.STARTSTOP_SOURCE_INTERN);
        public EnumValue<EClockTransmission> ClockTransmission { get; } = new EnumValue<EClockTransmission>("Clock Transmission", EClockTransmission.CLOCKTRANSMISSION_SINGLE_EVENT);
        public IntValue PacketRate { get; } = new IntValue("Packet Rate", 10, 1, 100);
        public DoubleValue MinimalTimeDelay { get; } = new DoubleValue("Minimal Time Delay", 1, 0.1, 1000);
        public event Action<CustomTriggerProfile, TriggeredMeasurementCollection> TriggeredMeasurementsArrived;

        internal void OnTriggered(TriggeredMeasurementCollection measurements)
        {
            TriggeredMeasurementsArrived?.Invoke(this, measurements);
        }
    }

    public class MeasurementProfileCollection : LmfCollection<MeasurementProfile>
    {
        internal MeasurementProfileCollection()
        {
            Items.Add(new StationaryMeasurementProfile(this));
            Items.Add(new ContinuousTimeProfile(this));
            Items.Add(new ContinuousDistanceProfile(this));
            Items.Add(new CustomTriggerProfile(this));
            Selected = Items[0];
        }

        public MeasurementProfile Selected { get; internal set; }
    }
}

namespace LMF.Tracker.Measurements
{
    /// <summary>
    /// Measuring with the selected profile; each result arrives through MeasurementArrived, and
    /// the status follows the measurement.
    /// </summary>
    public class MeasurementSettings
    {
        private const int SimulatedMeasureMilliseconds = 20;
        private readonly object sync = new object();
        private readonly Tracker tracker;
        private CancellationTokenSource measuring;

        internal MeasurementSettings(Tracker tracker)
        {
            this.tracker = tracker;
        }

        public MeasurementStatusValue Status { get; } = new MeasurementStatusValue();
        public MeasurementProfileCollection Profiles { get; } = new MeasurementProfileCollection();
        public ReadOnlyBoolValue MeasurementInProgress { get; } = new ReadOnlyBoolValue(false);
        public event Action<MeasurementSettings, MeasurementCollection, LmfException> MeasurementArrived;

        public void StartMeasurement()
        {
            if (!tracker.IsConnected)
            {
                throw Tracker.NotConnected();
            }
            if (!tracker.Locked)
            {
                throw Tracker.NotLocked();
            }
            var cancel = new CancellationTokenSource();
            lock (sync)
            {
                if (measuring != null)
                {
                    throw new LmfException(3002, "Measurement in progress", "A measurement is already running.", "Stop the measurement first.");
                }
                measuring = cancel;
            }
            MeasurementInProgress.Update(true);
            Status.Update(EMeasurementStatus.MeasurementInProgress);
            MeasurementProfile profile = Profiles.Selected;
            Task.Run(async () =>
            {
                try
                {
                    await Measure(profile, cancel.Token);
                }
                catch (OperationCanceledException)
                {
                }
                Finish(cancel);
            });
        }

        public void StopMeasurement()
        {
            CancellationTokenSource cancel;
            lock (sync)
            {
                cancel = measuring;
            }
            if (cancel != null)
            {
                cancel.Cancel();
                Finish(cancel);
            }
        }

        private async Task Measure(MeasurementProfile profile, CancellationToken token)
        {
            if (profile is ContinuousTimeProfile timeProfile)
            {
                while (true)
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(timeProfile.TimeSeparation.Value), token);
                    Send(token);
                }
            }
            if (profile is ContinuousDistanceProfile distanceProfile)
            {
                double[] last = null;
                while (true)
                {
                    double[] now = BeamXyz();
                    if (last == null || Math.Sqrt(now.Zip(last, (a, b) => (a - b) * (a - b)).Sum()) >= distanceProfile.DistanceSeparation.Value)
                    {
                        Send(token);
                        last = now;
                    }
                    await Task.Delay(SimulatedMeasureMilliseconds, token);
                }
            }
            await Task.Delay(SimulatedMeasureMilliseconds, token);
            if (profile is CustomTriggerProfile triggerProfile)
            {
                var points = new TriggeredMeasurementCollection();
                points.Items.Add(new TriggeredMeasurement("Custom Trigger", DateTime.Now, tracker.H * Math.PI / 180, tracker.V * Math.PI / 180, tracker.D / 1000));
                triggerProfile.OnTriggered(points);
                return;
            }
            Send(token);
        }

        private void Send(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            var results = new MeasurementCollection();
            results.Items.Add(tracker.CurrentMeasurement());
            MeasurementArrived?.Invoke(this, results, null);
        }

        private double[] BeamXyz()
        {
            double h = tracker.H * Math.PI / 180, v = tracker.V * Math.PI / 180;
            return new[] { tracker.D * Math.Sin(v) * Math.Cos(h), tracker.D * Math.Sin(v) * Math.Sin(h), tracker.D * Math.Cos(v) };
        }

        private void Finish(CancellationTokenSource cancel)
        {
            lock (sync)
            {
                if (measuring != cancel)
                {
                    return;
                }
                measuring = null;
            }
            MeasurementInProgress.Update(false);
            Status.Update(tracker.Locked ? EMeasurementStatus.ReadyToMeasure : EMeasurementStatus.NotReady);
        }
    }
}
