// Stand-in for the Leica LMF tracker SDK: its value types, enums and errors. See Tracker.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using LMF.Tracker.Enums;
using LMF.Tracker.ErrorHandling;

namespace LMF.Tracker.ErrorHandling
{
    public class LmfException : Exception
    {
        public LmfException(int number, string title, string description, string solution) : base(description)
        {
            Number = number;
            Title = title;
            Description = description;
            Solution = solution;
        }

        public int Number { get; }
        public string Title { get; }
        public string Description { get; }
        public string Solution { get; }
    }

    /// <summary>
    /// A message the tracker sends on its own: an error, a warning or an information.
    /// </summary>
    public abstract class LmfMessage
    {
        protected LmfMessage(int number, string title, string description, string solution)
        {
            Number = number;
            Title = title;
            Description = description;
            Solution = solution;
        }

        public int Number { get; }
        public string Title { get; }
        public string Description { get; }
        public string Solution { get; }
    }

    public class LmfError : LmfMessage
    {
        public LmfError(int number, string title, string description, string solution) : base(number, title, description, solution)
        {
        }
    }

    public class LmfWarning : LmfMessage
    {
        public LmfWarning(int number, string title, string description, string solution) : base(number, title, description, solution)
        {
        }
    }

    public class LmfInformation : LmfMessage
    {
        public LmfInformation(int number, string title, string description, string solution) : base(number, title, description, solution)
        {
        }
    }
}

namespace LMF.Tracker.Enums
{
    public enum EMeasurementStatus { Invalid, ReadyToMeasure, MeasurementInProgress, NotReady }
    public enum EPowerSource { AC_DC_Connector, LeicaBatteryPack, USB_EIS, Extra_Battery }
    public enum EMeteoSource { Hardware, Manual }
    public enum EAccuracy { ACCURACY_HIGH_SPEED, ACCURACY_NORMAL, ACCURACY_HIGH }
    public enum EClockSource { CLOCK_SOURCE_INTERN, CLOCK_SOURCE_EXTERN }
    public enum EStartStopActiveLevel { STARTSTOP_LOW, STARTSTOP_HIGH }
    public enum EStartStopSource { STARTSTOP_SOURCE_INTERN, STARTSTOP_SOURCE_EXTERN }
    public enum EClockTransmission { CLOCKTRANSMISSION_SINGLE_EVENT, CLOCKTRANSMISSION_SUCCESSIVE_EVENT }
    public enum ECoordinateType { Spherical }
    public enum ERotationType { Euler }
    public enum EFace { Face1, Face2 }
}

namespace LMF.Units
{
    public enum ETemperatureUnit { Celsius }
    public enum EPressureUnit { Hectopascal }
    public enum EAngleUnit { Degree }
    public enum ELengthUnit { Millimeter }
    public enum EHumidityUnit { Percent }
    public enum ETimeUnit { Millisecond }
    public enum EPercentUnit { Percentage }
}

namespace LMF.Tracker.BasicTypes
{
    public class IntValue
    {
        private int value;

        internal IntValue(string label, int value, int minValue, int maxValue)
        {
            Label = label;
            this.value = value;
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public string Label { get; }
        public int MinValue { get; }
        public int MaxValue { get; }

        public int Value
        {
            get => value;
            set
            {
                if (value < MinValue || value > MaxValue)
                {
                    throw OutOfRange.For(Label, value, MinValue, MaxValue);
                }
                this.value = value;
            }
        }
    }

    /// <summary>
    /// A setting that takes one value of an enum.
    /// </summary>
    public class EnumValue<T>
    {
        internal EnumValue(string label, T value)
        {
            Label = label;
            Value = value;
        }

        public string Label { get; }
        public T Value { get; set; }
    }

    internal static class OutOfRange
    {
        internal static LmfException For(string label, double value, double min, double max)
        {
            return new LmfException(1001, "Value out of range", $"{label} {value.ToString(CultureInfo.InvariantCulture)} is outside {min.ToString(CultureInfo.InvariantCulture)} to {max.ToString(CultureInfo.InvariantCulture)}.", "Enter a value within the range.");
        }
    }
}

namespace LMF.Tracker.BasicTypes.DoubleValue
{
    /// <summary>
    /// A reading of the tracker. The stand-in's readings do not change, so Changed is never raised.
    /// </summary>
    public class ReadOnlyDoubleValue
    {
        internal ReadOnlyDoubleValue(string label, double value)
        {
            Label = label;
            Value = value;
        }

        public string Label { get; }
        public double Value { get; }
        public event Action<ReadOnlyDoubleValue, double> Changed { add { } remove { } }

        public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A setting the tracker accepts only within its range.
    /// </summary>
    public class DoubleValue
    {
        private double value;

        internal DoubleValue(string label, double value, double minValue, double maxValue)
        {
            Label = label;
            this.value = value;
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public string Label { get; }
        public double MinValue { get; }
        public double MaxValue { get; }

        public double Value
        {
            get => value;
            set
            {
                if (double.IsNaN(value) || value < MinValue || value > MaxValue)
                {
                    throw BasicTypes.OutOfRange.For(Label, value, MinValue, MaxValue);
                }
                this.value = value;
            }
        }
    }
}

namespace LMF.Tracker.BasicTypes.BoolValue
{
    public class ReadOnlyBoolValue
    {
        private bool value;

        internal ReadOnlyBoolValue(bool value)
        {
            this.value = value;
        }

        public bool Value => value;
        public event Action<ReadOnlyBoolValue, bool> Changed;

        internal void Update(bool newValue)
        {
            if (value == newValue)
            {
                return;
            }
            value = newValue;
            Changed?.Invoke(this, newValue);
        }
    }

    public class BoolValue
    {
        internal BoolValue(bool value)
        {
            Value = value;
        }

        public bool Value { get; set; }
    }
}

namespace LMF.Tracker.BasicTypes.EnumTypes
{
    public class ReadOnlyPowerSourceValue
    {
        internal ReadOnlyPowerSourceValue(EPowerSource value)
        {
            Value = value;
        }

        public EPowerSource Value { get; }
#pragma warning disable CS0067 // The simulated supply does not change.
        public event Action<ReadOnlyPowerSourceValue, EPowerSource> Changed;
#pragma warning restore CS0067
    }
}

namespace LMF.Tracker.BasicTypes.Collections
{
    /// <summary>
    /// A read-only list of what the tracker holds.
    /// </summary>
    public class LmfCollection<T> : IEnumerable<T>
    {
        internal readonly List<T> Items = new List<T>();

        public int Count => Items.Count;
        public T this[int index] => Items[index];
        public IEnumerator<T> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// The target positions the overview camera marks in an image.
    /// </summary>
    public class ATRCoordinateCollection : LmfCollection<double[]>
    {
    }
}
