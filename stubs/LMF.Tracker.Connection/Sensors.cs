// Stand-in for the Leica LMF tracker SDK: the weather station, the inclination sensor and the
// overview camera of the simulated tracker. See Tracker.cs.
using System;
using System.Threading;
using LMF.Tracker.BasicTypes;
using LMF.Tracker.BasicTypes.BoolValue;
using LMF.Tracker.BasicTypes.Collections;
using LMF.Tracker.BasicTypes.DoubleValue;
using LMF.Tracker.Enums;

namespace LMF.Tracker.Meteo
{
    public class ObjectTemperature
    {
        internal ObjectTemperature(bool available, double value)
        {
            Available = new ReadOnlyBoolValue(available);
            Value = value;
        }

        public ReadOnlyBoolValue Available { get; }
        public double Value { get; }
    }

    /// <summary>
    /// The tracker's weather: its own sensors (Hardware) or values the user enters (Manual).
    /// </summary>
    public class MeteoStation
    {
        public EnumValue<EMeteoSource> Source { get; } = new EnumValue<EMeteoSource>("Meteo Source", EMeteoSource.Hardware);
        public ReadOnlyDoubleValue HardwareTemperature { get; } = new ReadOnlyDoubleValue("Temperature", 20.5);
        public ReadOnlyDoubleValue HardwarePressure { get; } = new ReadOnlyDoubleValue("Pressure", 1013.2);
        public ReadOnlyDoubleValue HardwareHumidity { get; } = new ReadOnlyDoubleValue("Humidity", 45);
        public DoubleValue ManualTemperature { get; } = new DoubleValue("Temperature", 20, -10, 50);
        public DoubleValue ManualPressure { get; } = new DoubleValue("Pressure", 1013.25, 500, 1100);
        public DoubleValue ManualHumidity { get; } = new DoubleValue("Humidity", 50, 0, 95);
        /// <summary>
        /// The simulated tracker has no sensor for the part's temperature.
        /// </summary>
        public ObjectTemperature ObjectTemperature { get; } = new ObjectTemperature(false, 0);
#pragma warning disable CS0067 // The simulated sensors read constant weather.
        public event Action<MeteoStation, double, double, double> EnvironmentalValuesChanged;
#pragma warning restore CS0067

        internal void Current(out double temperature, out double pressure, out double humidity)
        {
            bool manual = Source.Value == EMeteoSource.Manual;
            temperature = manual ? ManualTemperature.Value : HardwareTemperature.Value;
            pressure = manual ? ManualPressure.Value : HardwarePressure.Value;
            humidity = manual ? ManualHumidity.Value : HardwareHumidity.Value;
        }
    }
}

namespace LMF.Tracker.Inclination
{
    /// <summary>
    /// The tracker's tilt to gravity, about x and y, in degrees.
    /// </summary>
    public class InclinationToGravity
    {
        public InclinationToGravity()
        {
        }

        internal InclinationToGravity(double rotX, double rotY)
        {
            InclinationRotX = new ReadOnlyDoubleValue("Rotation X", rotX);
            InclinationRotY = new ReadOnlyDoubleValue("Rotation Y", rotY);
        }

        public ReadOnlyDoubleValue InclinationRotX { get; }
        public ReadOnlyDoubleValue InclinationRotY { get; }
    }

    public class CurrentInclination
    {
        internal CurrentInclination(double x, double y)
        {
            X = new ReadOnlyDoubleValue("X", x);
            Y = new ReadOnlyDoubleValue("Y", y);
        }

        public ReadOnlyDoubleValue X { get; }
        public ReadOnlyDoubleValue Y { get; }
    }

    /// <summary>
    /// Watches the tilt every Interval milliseconds against Threshold degrees.
    /// </summary>
    public class InclinationMonitoring
    {
        internal InclinationMonitoring(double x, double y)
        {
            Current = new CurrentInclination(x, y);
        }

        public DoubleValue Interval { get; } = new DoubleValue("Interval", 1000, 1, 600000);
        public DoubleValue Threshold { get; } = new DoubleValue("Threshold", 0.01, 0.00001, 45);
        public CurrentInclination Current { get; }
        public ReadOnlyBoolValue ThresholdExceeded { get; } = new ReadOnlyBoolValue(false);
        public ReadOnlyBoolValue WorkingRangeExceeded { get; } = new ReadOnlyBoolValue(false);
#pragma warning disable CS0067 // The simulated tracker stands still, so its tilt does not change.
        public event Action<InclinationMonitoring> InclinationChanged;
#pragma warning restore CS0067
    }

    public class BubbleReadoutArrivedEventArgs : EventArgs
    {
        internal BubbleReadoutArrivedEventArgs(double inclinationL, double inclinationT, bool inValidRange, bool inWorkingRange)
        {
            InclinationL = inclinationL;
            InclinationT = inclinationT;
            InValidRange = inValidRange;
            InWorkingRange = inWorkingRange;
        }

        public double InclinationL { get; }
        public double InclinationT { get; }
        public bool InValidRange { get; }
        public bool InWorkingRange { get; }
    }

    /// <summary>
    /// A stream of bubble readouts, one every half second while it runs.
    /// </summary>
    public class InclinationBubbleReadout
    {
        private const double ValidRangeDegrees = 2.0;
        private const double WorkingRangeDegrees = 0.5;
        private readonly double inclinationL;
        private readonly double inclinationT;
        private Timer stream;

        internal InclinationBubbleReadout(double inclinationL, double inclinationT)
        {
            this.inclinationL = inclinationL;
            this.inclinationT = inclinationT;
        }

        public event Action<InclinationBubbleReadout, BubbleReadoutArrivedEventArgs> BubbleReadoutArrived;

        public void StartBubbleReadoutStream()
        {
            StopBubbleReadoutStream();
            double largest = Math.Max(Math.Abs(inclinationL), Math.Abs(inclinationT));
            var readout = new BubbleReadoutArrivedEventArgs(inclinationL, inclinationT, largest <= ValidRangeDegrees, largest <= WorkingRangeDegrees);
            stream = new Timer(state => BubbleReadoutArrived?.Invoke(this, readout), null, 0, 500);
        }

        public void StopBubbleReadoutStream()
        {
            Interlocked.Exchange(ref stream, null)?.Dispose();
        }
    }

    /// <summary>
    /// The simulated tracker stands tilted by a few thousandths of a degree.
    /// </summary>
    public class InclinationSensor
    {
        private const double TiltX = 0.0021;
        private const double TiltY = -0.0013;

        public InclinationMonitoring Monitoring { get; } = new InclinationMonitoring(TiltX, TiltY);
        public InclinationBubbleReadout BubbleReadout { get; } = new InclinationBubbleReadout(TiltY, TiltX);
        public BoolValue InclinedToGravity { get; } = new BoolValue(false);
        public InclinationToGravity CurrentInclinationToGravity { get; private set; }

        /// <summary>
        /// Measures the tilt; the result is also kept as CurrentInclinationToGravity.
        /// </summary>
        public InclinationToGravity GetInclinationToGravity()
        {
            CurrentInclinationToGravity = new InclinationToGravity(TiltX, TiltY);
            return CurrentInclinationToGravity;
        }
    }
}

namespace LMF.Tracker.OVC
{
    // A delegate of its own rather than Action<...>, so that loading the camera does not resolve
    // the WPF image type until an image handler is actually added.
    public delegate void WPFBitmapImageArrivedHandler(OverviewCamera sender, System.Windows.Media.Imaging.BitmapImage image, ATRCoordinateCollection atrCoordinates);

    /// <summary>
    /// The SDK's camera window. There is no camera here, so showing it shows nothing.
    /// </summary>
    public class OverviewCameraDialog
    {
        public void ShowTopmost()
        {
        }
    }

    public class OverviewCamera
    {
        public OverviewCameraDialog Dialog { get; } = new OverviewCameraDialog();
#pragma warning disable CS0067 // There is no camera here to send images.
        public event WPFBitmapImageArrivedHandler WPFBitmapImageArrived;
#pragma warning restore CS0067
    }
}
