using System.Collections.Generic;
using GARSALIA.Core;

namespace GARSALIA.Instruments.AddInView
{
    /// <summary>
    /// What the host hears from an instrument's connection: status for its HUD, power, dialogs
    /// to show, position updates.
    /// </summary>
    public abstract class InstrumentConnectionHostEventHandlers
    {
        public abstract void OnStatusChangedHandler(StatusChangedEventArgs status);
        public abstract void OnPowerSourceInfo(PowerSource power);
        /// <summary>
        /// Shows the action's parameters in a dialog with an OK button; the host answers through
        /// ApplyUIwithOkButton.
        /// </summary>
        public abstract void OnPopUIwithOkButton(InstrumentAction settings, string title);
        public abstract void OnUpdate(Measurement position);
        public abstract void OnNextFeature();
    }

    public abstract class ProbeHostEventHandlers
    {
        public abstract void OnTipChange(double radiusMM, string name, bool isTargetSelectable, TargetAttributes targAtt);
        public abstract void OnMeasureProfleChange(string name);
        public abstract void OnPointScanStarted();
        public abstract void OnPointScanStopped();
        public abstract void OnMeasurement(Measurement measurement);
        public abstract void OnPointProbingStarted();
        public abstract void OnPointProbingStopped();
        public abstract void OnButtonEvent(ProgrammableButton button);
    }

    public abstract class DriveHostEventHandlers
    {
        public abstract void OnDriveToPointCompleted(bool success);
        public abstract void OnTargetSearchCompleted(bool success);
    }

    public abstract class WeatherHostEventHandlers
    {
        public abstract void OnEnvironmentalConditionsChanged(WeatherStationData weather);
    }

    public abstract class LevelHostEventHandlers
    {
        /// <summary>
        /// The instrument's tilt to gravity, as a rotation.
        /// </summary>
        public abstract void OnLevelMeasurement(NTransform gravityTransform);
        public abstract void OnLevelChanged(LevelData level);
    }

    public abstract class ModelHostEventHandlers
    {
        /// <summary>
        /// The transforms of the instrument model's links, in the order of its model file.
        /// </summary>
        public abstract void OnModelTransformsChanged(IList<NTransform> linkTransforms);
    }
}
