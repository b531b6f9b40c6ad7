/*
 * Models the actions an instrument offers to the host as plain serializable data. An
 * InstrumentAction carries an AcType and a list of named parameters, and ActionProfiles groups
 * actions that are looked up by name. Each parameter class holds one kind of value behind
 * IActionParameter. Its SetEqualTo copies the value from another parameter of the same kind, so
 * one parameter can be brought in line with another. Every lookup by name returns the first match,
 * or null when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GARSALIA.Core
{
    /// <summary>
    /// Members take implicit values from 0 in declaration order, so inserting a member renumbers
    /// every member after it for any code that stores or compares the numeric value.
    /// </summary>
    public enum AcType
    {
        Settings,
        Custom,
        PROBING,
        PARK,
        AT_LevelMeasure,
        AT_LevelMonitor,
        MeasureLevelNow,
        AC_TYPE_INSTRUMENT_PNTMEAS,
        AC_TYPE_INSTRUMENT_MINMOTIONPNTMEAS,
        AC_TYPE_INSTRUMENT_CONDISTPNTMEAS,
        AC_TYPE_INSTRUMENT_CONTIMEPNTMEAS,
        AC_TYPE_SCANNINGPNTMEAS,
        AC_TYPE_SINGLEHITPNTMEAS,
        TriggerSactPtSpatterScan,
        TriggerSactPtCornerScan
    }

    /// <summary>
    /// An action an instrument offers (a profile, a setting, a dialog), with named parameters
    /// that the host shows and edits.
    /// </summary>
    [Serializable]
    public class InstrumentAction
    {
        public AcType actionType;
        /// <summary>
        /// Starts empty, so an action that was never named is found by a lookup for "".
        /// </summary>
        public string name = "";
        /// <summary>
        /// Can hold parameters of mixed kinds; code that reads one back casts it by the kind it
        /// expects.
        /// </summary>
        public List<IActionParameter> parameters = new List<IActionParameter>();

        public InstrumentAction(AcType actionType)
        {
            this.actionType = actionType;
        }

        /// <summary>
        /// The first parameter of that name, or null.
        /// </summary>
        public IActionParameter GetParameterByName(string parameterName)
        {
            // The comparison is ordinal and case-sensitive, and a duplicate name is hidden behind
            // the earlier parameter with that name.
            return parameters.FirstOrDefault(p => p.name == parameterName);
        }
    }

    /// <summary>
    /// The acquisition profiles an instrument offers, each an InstrumentAction.
    /// </summary>
    [Serializable]
    public class ActionProfiles
    {
        public List<InstrumentAction> acs = new List<InstrumentAction>();

        /// <summary>
        /// Goes through GetActionByName, so the two always agree on which action a name means.
        /// </summary>
        public bool HasActionByName(string actionName)
        {
            return GetActionByName(actionName) != null;
        }

        public InstrumentAction GetActionByName(string actionName)
        {
            // Example: with actions named "Fast" and "Fast", the first one is returned and the
            // second cannot be reached by name.
            return acs.FirstOrDefault(a => a.name == actionName);
        }
    }

    public interface IActionParameter
    {
        /// <summary>
        /// The key that GetParameterByName matches; it is set once in each constructor.
        /// </summary>
        string name { get; }

        /// <summary>
        /// Copies the value of a parameter of the same kind into this one.
        /// </summary>
        void SetEqualTo(IActionParameter other);
    }

    public interface IActionParamString : IActionParameter
    {
        string value { get; set; }
    }

    public interface IActionParamDoubleWithRange : IActionParameter
    {
        double value { get; set; }
        double MinRange { get; }
        double MaxRange { get; }
    }

    [Serializable]
    public class ActionParamBool : IActionParameter
    {
        public string name { get; }
        public bool value;

        public ActionParamBool(string name, bool value)
        {
            this.name = name;
            this.value = value;
        }

        public void SetEqualTo(IActionParameter other)
        {
            // The cast requires other to be an ActionParamBool; any other kind throws
            // InvalidCastException, and null throws NullReferenceException.
            value = ((ActionParamBool)other).value;
        }
    }

    /// <summary>
    /// A text; editable tells the host whether the user may change it, as a result text may not.
    /// </summary>
    [Serializable]
    public class ActionParamString : IActionParamString
    {
        public string name { get; }
        /// <summary>
        /// Starts as "" here, while ActionParamStringList takes its first value from its
        /// constructor argument, which may be null.
        /// </summary>
        public string value { get; set; } = "";
        /// <summary>
        /// Only stored; nothing in this class stops value from being set when this is false.
        /// </summary>
        public bool editable;

        public ActionParamString(string name, bool editable)
        {
            this.name = name;
            this.editable = editable;
        }

        public void SetEqualTo(IActionParameter other)
        {
            // Casts to the interface, so either string kind is accepted; the selected mode of an
            // ActionParamStringList can be copied into a plain text parameter.
            value = ((IActionParamString)other).value;
        }
    }

    /// <summary>
    /// A choice among modes; value is the selected mode.
    /// </summary>
    [Serializable]
    public class ActionParamStringList : IActionParamString
    {
        public string name { get; }
        public string value { get; set; }
        /// <summary>
        /// Duplicates are kept, and the order of this list is the order in which AddMode was
        /// called.
        /// </summary>
        public List<string> modes = new List<string>();

        public ActionParamStringList(string name, string value)
        {
            this.name = name;
            this.value = value;
        }

        /// <summary>
        /// When several modes are added with selected true, the last one wins. Example:
        /// AddMode("Fast", false) then AddMode("Fine", true) leaves value "Fine".
        /// </summary>
        public void AddMode(string mode, bool selected)
        {
            modes.Add(mode);
            if (selected)
            {
                value = mode;
            }
        }

        /// <summary>
        /// The selected mode, or null when the value is none of the modes.
        /// </summary>
        public IActionParamString GetSelected()
        {
            // Returns this parameter itself, not a copy, when value is one of the modes, using
            // string equality for the check. A value set outside AddMode that matches no mode
            // gives null.
            return modes.Contains(value) ? this : null;
        }

        public void SetEqualTo(IActionParameter other)
        {
            var list = (ActionParamStringList)other;
            value = list.value;
            // The mode list is copied, so a later AddMode on either parameter does not change the
            // other.
            modes = new List<string>(list.modes);
        }
    }

    [Serializable]
    public class ActionParamDateTime : IActionParameter
    {
        public string name { get; }
        public DateTime value;

        public ActionParamDateTime(string name, DateTime value)
        {
            this.name = name;
            this.value = value;
        }

        public void SetEqualTo(IActionParameter other)
        {
            value = ((ActionParamDateTime)other).value;
        }
    }

    [Serializable]
    public class ActionParamIntWithRange : IActionParameter
    {
        public string name { get; }
        public int value;
        /// <summary>
        /// The range bounds are only stored; nothing in this class clamps value to them.
        /// </summary>
        public int MinRange;
        public int MaxRange;

        public ActionParamIntWithRange(string name, int value, int minRange, int maxRange)
        {
            this.name = name;
            this.value = value;
            MinRange = minRange;
            MaxRange = maxRange;
        }

        public void SetEqualTo(IActionParameter other)
        {
            // Only the value is copied; this parameter keeps its own range.
            value = ((ActionParamIntWithRange)other).value;
        }
    }

    /// <summary>
    /// A number with the range the instrument accepts; the range is shown to the host, and the
    /// instrument checks a value against it where it applies the value.
    /// </summary>
    [Serializable]
    public abstract class ActionParamRangedDouble : IActionParamDoubleWithRange
    {
        public string name { get; }
        public double value { get; set; }
        public double MinRange { get; }
        public double MaxRange { get; }
        /// <summary>
        /// May be null; the angle and frequency subclasses always pass null.
        /// </summary>
        public string description;

        protected ActionParamRangedDouble(string name, double value, double minRange, double maxRange, string description)
        {
            this.name = name;
            this.value = value;
            MinRange = minRange;
            MaxRange = maxRange;
            this.description = description;
        }

        public void SetEqualTo(IActionParameter other)
        {
            // Any ranged double is accepted, and the number is copied as it is. A time value
            // copied into a length parameter keeps its number, and this parameter's units field
            // stays unchanged.
            value = ((IActionParamDoubleWithRange)other).value;
        }
    }

    [Serializable]
    public class LengthActionParamRangedDouble : ActionParamRangedDouble
    {
        public UnitOfLength.UnitType units;

        public LengthActionParamRangedDouble(string name, UnitOfLength.UnitType units, double value, double minRange, double maxRange, string description = null)
            : base(name, value, minRange, maxRange, description)
        {
            this.units = units;
        }
    }

    [Serializable]
    public class TimeActionParamRangedDouble : ActionParamRangedDouble
    {
        public UnitOfTime.UnitType units;

        public TimeActionParamRangedDouble(string name, UnitOfTime.UnitType units, double value, double minRange, double maxRange, string description = null)
            : base(name, value, minRange, maxRange, description)
        {
            this.units = units;
        }
    }

    [Serializable]
    public class AngleActionParamRangedDouble : ActionParamRangedDouble
    {
        public UnitOfAngle.UnitType units;

        public AngleActionParamRangedDouble(string name, UnitOfAngle.UnitType units, double value, double minRange, double maxRange)
            : base(name, value, minRange, maxRange, null)
        {
            this.units = units;
        }
    }

    /// <summary>
    /// A frequency in hertz.
    /// </summary>
    [Serializable]
    public class FrequencyParamRangedDouble : ActionParamRangedDouble
    {
        /// <summary>
        /// Has no units field; its values are hertz.
        /// </summary>
        public FrequencyParamRangedDouble(string name, double value, double minRange, double maxRange)
            : base(name, value, minRange, maxRange, null)
        {
        }
    }
}
