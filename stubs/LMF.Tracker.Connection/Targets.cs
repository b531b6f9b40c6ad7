// Stand-in for the Leica LMF tracker SDK: targets, target search and triggers. The simulated
// tracker knows three reflectors and a B-Probe, with the first reflector selected and locked.
// See Tracker.cs.
using System;
using System.Threading.Tasks;
using LMF.Tracker.BasicTypes;
using LMF.Tracker.BasicTypes.Collections;
using LMF.Tracker.BasicTypes.DoubleValue;
using LMF.Tracker.ErrorHandling;
using LMF.Tracker.MeasurementResults;
using LMF.Tracker.Targets.Probes.ActiveProbes;
using LMF.Tracker.Targets.Probes.ActiveProbes.Tips;
using LMF.Tracker.Targets.Probes.PassiveProbes.BProbes;
using LMF.Tracker.Targets.Reflectors;

namespace LMF.Tracker.Targets
{
    public class Target
    {
        internal Target(string name, string productName)
        {
            Name = name;
            ProductName = productName;
        }

        internal TargetCollection Collection { get; set; }
        public string Name { get; }
        public string ProductName { get; }

        /// <summary>
        /// Whether the user selects the target; active probes are recognized by the tracker.
        /// </summary>
        public virtual bool IsSelectable => true;

        public void Select()
        {
            Collection.Select(this);
        }

        public LockOnToken GetLockOnToken()
        {
            return new LockOnToken(this);
        }

        public override string ToString() => ProductName + Name;
    }

    /// <summary>
    /// Names the target a PositionToTarget locks on; an empty token stands for the selected one.
    /// </summary>
    public class LockOnToken
    {
        public LockOnToken()
        {
        }

        internal LockOnToken(Target target)
        {
            Target = target;
        }

        internal Target Target { get; }
    }

    public class TargetCollection : LmfCollection<Target>
    {
        private readonly Tracker tracker;

        internal TargetCollection(Tracker tracker)
        {
            this.tracker = tracker;
            Add(new Reflector("RRR 1.5in", 19.05));
            Add(new Reflector("RRR 0.5in", 6.35));
            Add(new Reflector("TBR 0.5in", 6.35));
            Add(new BProbePlus("BPP-1001", 1.5));
            Selected = Items[0];
            PreSelected = Items[0];
        }

        public Target Selected { get; private set; }
        public Target PreSelected { get; private set; }
        public event Action<TargetCollection, Target> SelectedChanged;
        public event Action<TargetCollection, Target> PreSelectedChanged;
        public event Action<Tracker, Tip> ActiveTipChanged;
        public event Action<Tracker, SingleShotMeasurement3D> TargetPositionChanged;

        private void Add(Target target)
        {
            target.Collection = this;
            Items.Add(target);
        }

        internal void Select(Target target)
        {
            PreSelected = target;
            PreSelectedChanged?.Invoke(this, target);
            Selected = target;
            SelectedChanged?.Invoke(this, target);
            if (target is ActiveProbe probe && probe.Tips.Selected != null)
            {
                ActiveTipChanged?.Invoke(tracker, probe.Tips.Selected);
            }
        }

        internal void OnTargetPositionChanged(SingleShotMeasurement3D position)
        {
            TargetPositionChanged?.Invoke(tracker, position);
        }
    }

    /// <summary>
    /// A spiral search for a target around the beam; the simulated target is always where the
    /// beam points, so a search finds the selected target and locks on it.
    /// </summary>
    public class TargetSearch
    {
        private readonly Tracker tracker;
        private volatile bool stopped;

        internal TargetSearch(Tracker tracker)
        {
            this.tracker = tracker;
        }

        public DoubleValue ApproximateDistance { get; } = new DoubleValue("Approximate Distance", 5000, 100, 50000);
        public DoubleValue Radius { get; } = new DoubleValue("Search Radius", 100, 10, 1000);
        public DoubleValue Timeout { get; } = new DoubleValue("Timeout", 10, 1, 60);
        public event Action<TargetSearch, Target, LmfException> Finished;

        /// <summary>
        /// Only the connection is checked here; ApproximateDistance, Radius and Timeout are never
        /// read, and after about 20 ms the search either fails or reports the selected target as
        /// found. A real tracker uses these settings to shape and bound its search.
        /// </summary>
        public void StartAsync()
        {
            if (!tracker.IsConnected)
            {
                throw Tracker.NotConnected();
            }
            stopped = false;
            Task.Run(async () =>
            {
                await Task.Delay(20);
                Target target = tracker.Targets.Selected;
                if (stopped)
                {
                    Finished?.Invoke(this, null, new LmfException(4002, "Target search stopped", "The search was stopped.", "Start the search again."));
                }
                else if (target == null)
                {
                    Finished?.Invoke(this, null, new LmfException(4001, "No target found", "No target was found in the search area.", "Select a target and place it in the beam."));
                }
                else
                {
                    // The beam stays at its current H, V and D and is only marked locked, so a
                    // search here never moves it, unlike a real search, which turns the beam onto
                    // the target it finds.
                    tracker.SetBeam(tracker.H, tracker.V, tracker.D, true);
                    Finished?.Invoke(this, target, null);
                    tracker.ReportPosition();
                }
            });
        }

        public void Stop()
        {
            stopped = true;
        }
    }
}

namespace LMF.Tracker.Targets.Reflectors
{
    public class Reflector : Target
    {
        internal Reflector(string name, double surfaceOffset) : base(name, "")
        {
            SurfaceOffset = new ReadOnlyDoubleValue("Surface Offset", surfaceOffset);
        }

        public ReadOnlyDoubleValue SurfaceOffset { get; }
    }
}

namespace LMF.Tracker.Targets.Probes.PassiveProbes
{
    public class PassiveProbe : Target
    {
        internal PassiveProbe(string name, string productName) : base(name, productName)
        {
        }
    }
}

namespace LMF.Tracker.Targets.Probes.PassiveProbes.BProbes
{
    public class TipCompensation
    {
        internal TipCompensation(double ballRadius)
        {
            BallRadius = new ReadOnlyDoubleValue("Ball Radius", ballRadius);
        }

        public ReadOnlyDoubleValue BallRadius { get; }
    }

    public class BProbePlus : PassiveProbe
    {
        internal BProbePlus(string name, double ballRadius) : base(name, "B-Probe Plus")
        {
            TipCompensation = new TipCompensation(ballRadius);
        }

        public TipCompensation TipCompensation { get; }
    }
}

namespace LMF.Tracker.Targets.Probes.ActiveProbes.Tips
{
    public class Tip
    {
        internal Tip(string name, string serialNumber, double ballDiameter, double length, int mount)
        {
            Name = name;
            SerialNumber = serialNumber;
            BallDiameter = new ReadOnlyDoubleValue("Ball Diameter", ballDiameter);
            Length = new ReadOnlyDoubleValue("Length", length);
            ConnectedToMount = new IntValue("Mount", mount, 0, 10);
        }

        public string Name { get; }
        public string SerialNumber { get; }
        public ReadOnlyDoubleValue BallDiameter { get; }
        public ReadOnlyDoubleValue Length { get; }
        public IntValue ConnectedToMount { get; }
    }

    /// <summary>
    /// A scanner mounted on a probe in place of a tip.
    /// </summary>
    public class AS1 : Tip
    {
        internal AS1(string serialNumber, int mount) : base("AS1", serialNumber, 0, 0, mount)
        {
        }
    }

    public class TipCollection : LmfCollection<Tip>
    {
        public Tip Selected { get; internal set; }
    }
}

namespace LMF.Tracker.Targets.Probes.ActiveProbes
{
    /// <summary>
    /// A probe with its own electronics, recognized by the tracker; it carries tips.
    /// </summary>
    public class ActiveProbe : Target
    {
        internal ActiveProbe(string name, string productName) : base(name, productName)
        {
        }

        public override bool IsSelectable => false;
        public TipCollection Tips { get; } = new TipCollection();
    }
}

namespace LMF.Tracker.Targets.Probes.ActiveProbes.TProbes
{
    public class TProbe : ActiveProbe
    {
        internal TProbe(string name) : base(name, "T-Probe")
        {
        }
    }
}

namespace LMF.Tracker.Targets.Probes.ActiveProbes.TMacs
{
    public class TMacBasic : ActiveProbe
    {
        internal TMacBasic(string name) : base(name, "T-Mac Basic")
        {
        }
    }

    public class TMacExtended : ActiveProbe
    {
        internal TMacExtended(string name) : base(name, "T-Mac Extended")
        {
        }
    }

    public class TMacFrame : ActiveProbe
    {
        internal TMacFrame(string name) : base(name, "T-Mac Frame")
        {
        }
    }

    public class TMacInspect : ActiveProbe
    {
        internal TMacInspect(string name) : base(name, "T-Mac Inspect")
        {
        }
    }

    public class TMacMultiface : ActiveProbe
    {
        internal TMacMultiface(string name) : base(name, "T-Mac Multiface")
        {
        }
    }
}

namespace LMF.Tracker.Targets.Probes.ActiveProbes.TScans
{
    public class TScan : ActiveProbe
    {
        internal TScan(string name) : base(name, "T-Scan")
        {
        }
    }

    public class LAS : ActiveProbe
    {
        internal LAS(string name) : base(name, "LAS")
        {
        }
    }
}

namespace LMF.Tracker.Triggers
{
    public class Trigger
    {
    }

    /// <summary>
    /// The measure button of a B-Probe.
    /// </summary>
    public class BProbeButtonTrigger : Trigger
    {
    }

    /// <summary>
    /// The buttons of a remote control.
    /// </summary>
    public class RemoteControlTrigger : Trigger
    {
    }

    /// <summary>
    /// What a trigger reports when it fires.
    /// </summary>
    public class TriggerEventData
    {
    }

    /// <summary>
    /// The triggers of the tracker's targets; TriggerHappened tells of a press.
    /// </summary>
    public class TriggerCollection : LmfCollection<Trigger>
    {
        internal TriggerCollection(Targets.TargetCollection targets)
        {
            foreach (Targets.Target target in targets)
            {
                if (target is BProbePlus)
                {
                    Items.Add(new BProbeButtonTrigger());
                }
            }
        }

#pragma warning disable CS0067 // Nobody presses the simulated B-Probe's button.
        public event Action<Trigger, TriggerEventData> TriggerHappened;
#pragma warning restore CS0067
    }
}
