/*
 * Acts as a console host for one add-in. It finds add-ins under its base directory and loads the
 * one whose full name equals LeicaAddIn. It then registers handlers that print each event and
 * connects with the simulator switched on. With the connection up, it runs a measurement, a drive,
 * a target search, a manual weather set and a level measurement, then disconnects and unloads. All
 * handlers are registered before Connect, so any event raised while connecting reaches them. The
 * measured event is the one link between ProbeHandler.OnMeasurement and the wait in Main.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using GARSALIA.Core;
using GARSALIA.Instruments;
using GARSALIA.Instruments.AddInFramework;
using GARSALIA.Instruments.AddInView;

namespace HostExample
{
    /// <summary>
    /// Does a host's part for the Leica AT500 add-in: finds and loads it, registers handlers that
    /// print what arrives, and runs its jobs against the LMF simulator.
    /// </summary>
    internal static class Program
    {
        private const string LeicaAddIn = "GARSALIA.Instruments.LeicaAT500AddIn.LeicaAT500AddIn";
        /// <summary>
        /// Starts unsignaled. OnMeasurement sets it, and WaitOne in Main lets one waiter through
        /// and resets it. If the measurement arrives before WaitOne, the signal stays set and the
        /// wait returns at once.
        /// </summary>
        private static readonly AutoResetEvent measured = new AutoResetEvent(false);

        private static int Main()
        {
            string hostDirectory = AppDomain.CurrentDomain.BaseDirectory;
            List<AddInInfo> found = HostAddInWrapper.InitializeStore<InstrumentConnectAddInView>(hostDirectory);
            foreach (AddInInfo info in found)
            {
                Console.WriteLine($"Found add-in {info.FullName}, version {info.Version}");
            }
            // Matching is on the exact full type name, so the version does not affect which add-in
            // is chosen.
            AddInInfo leica = found.FirstOrDefault(info => info.FullName == LeicaAddIn);
            if (leica == null)
            {
                Console.WriteLine("The Leica AT500 add-in is not installed under " + hostDirectory + "AddIns.");
                return 1;
            }

            // When loaded is false, the add-in was not created and nothing below may use it.
            var addIn = HostAddInWrapper.LoadInstrumentAddIn<InstrumentConnectAddInView>(leica.AddIn, MafIsolation.None, out bool loaded);
            if (!loaded)
            {
                Console.WriteLine("The Leica AT500 add-in could not be loaded.");
                // Type.GetType with an assembly-qualified name returns null when it cannot find
                // the type, which serves as the check for WPF. This path returns 0, while a
                // missing add-in or a failed connection returns 1.
                if (Type.GetType("System.Windows.FrameworkElement, PresentationFramework, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35") == null)
                {
                    Console.WriteLine("WPF (PresentationFramework) is not available here, and the add-in's own members name WPF types, so it cannot be created. It runs where WPF is present.");
                }
                return 0;
            }
            // Passes the host directory and the add-in's own folder under AddIns, with the
            // isolation mode as an int to match the one used for loading.
            HostAddInWrapper.EstablishIsolationSafeguards(addIn, (int)MafIsolation.None, hostDirectory, System.IO.Path.Combine(hostDirectory, "AddIns", "LeicaAT500AddIn"));

            addIn.RegisterConnectionEventHandler(new ConnectionHandler());
            ProbeAddInView probing = addIn.GetProbingInterface();
            DriveAddInView driving = addIn.GetDrivingInterface();
            WeatherStationAddInView weather = addIn.GetWeatherStationInterface();
            LevelAddInView level = addIn.GetLevelInterface();
            probing.RegisterProbeEventHandler(new ProbeHandler());
            driving.RegisterDriveEventHandler(new DriveHandler());
            weather.RegisterWeatherEventHandler(new WeatherHandler());
            level.RegisterLevelEventHandler(new LevelHandler());

            // The attributes come from the add-in for this model name. runSimulator is switched on
            // before they are handed to Connect.
            ConnectionAttributes attributes = addIn.GetConnectionParameters("Leica AT500 Laser Tracker");
            attributes.runSimulator = true;
            // Connect assigns both out values, so they are printed before connected is checked.
            bool connected = addIn.Connect(attributes, out ConnectionAttributes connectedAttributes, out StatusChangedEventArgs status);
            Console.WriteLine($"Connected: {connected} to {connectedAttributes.modelID} ({status.hudStat})");
            if (!connected)
            {
                // On failure the add-in is unloaded without Disconnect, since no connection was
                // made.
                HostAddInWrapper.UnLoadInstrumentAddIn(addIn);
                return 1;
            }
            addIn.GetSystemInfo(out List<string> systemInfo);
            Console.WriteLine("System info: " + string.Join(", ", systemInfo));

            weather.ReadAndUpdateWeather();

            // The returned profiles are not kept. Measure is given the profile name "Stationary"
            // directly.
            probing.GetAcquisitionProfiles();
            Console.WriteLine("Measure: " + probing.Measure("Stationary"));
            // Waits at most 5000 ms and ignores the result, so the run goes on whether or not a
            // measurement arrived.
            measured.WaitOne(5000);

            // The bool from CanDriveToPoint is ignored. Only the parameters it fills are passed on
            // to DriveToPoint, and CanDoTargetSearch below is used the same way.
            driving.CanDriveToPoint(out InstrumentAction driveParameters);
            Console.WriteLine("Drive to point: " + driving.DriveToPoint(driveParameters, new NVector3(2000, 500, 300)));
            driving.CanDoTargetSearch(out InstrumentAction searchParameters);
            Console.WriteLine("Target search: " + driving.DoTargetSearch(searchParameters));

            // Only the source type and three values are set; the other fields keep their
            // initializers. Humidity 150 is above 100 percent, so the printed result shows how
            // SetWeather answers an out-of-range value.
            var manual = new WeatherStationData { sourceType = WeatherStationData.weatherSourceType.Manual };
            manual.temperature.Value = 21;
            manual.pressure.Value = 1013;
            manual.humidity.Value = 150;
            Console.WriteLine("Set manual weather with humidity 150: " + weather.SetWeather(manual));

            // The add-in's own level parameters are passed back unchanged.
            Console.WriteLine("Measure level: " + level.MeasureLevel(level.GetLevelMeasureParameters()));

            Console.WriteLine("Disconnected: " + addIn.Disconnect());
            Console.WriteLine("Unloaded: " + HostAddInWrapper.UnLoadInstrumentAddIn(addIn));
            return 0;
        }

        private class ConnectionHandler : InstrumentConnectionHostEventHandlers
        {
            /// <summary>
            /// TrimEnd drops the trailing space left when generalStatusMsg is empty.
            /// </summary>
            public override void OnStatusChangedHandler(StatusChangedEventArgs status) =>
                Console.WriteLine($"  HUD: {status.hudStat} {status.generalStatusMsg}".TrimEnd());
            public override void OnPowerSourceInfo(PowerSource power) =>
                Console.WriteLine($"  Power: {power.Power?.Name} {power.Power?.Type} {power.Power?.Level}%");
            public override void OnPopUIwithOkButton(InstrumentAction settings, string title) =>
                Console.WriteLine($"  Dialog: {title}");
            public override void OnUpdate(Measurement position) =>
                Console.WriteLine($"  Position: {position.points.FirstOrDefault()?.position}");
            public override void OnNextFeature() => Console.WriteLine("  Next feature");
        }

        private class ProbeHandler : ProbeHostEventHandlers
        {
            public override void OnTipChange(double radiusMM, string name, bool isTargetSelectable, TargetAttributes targAtt) =>
                Console.WriteLine($"  Target: {name}, radius {radiusMM} mm ({targAtt.targType})");
            public override void OnMeasureProfleChange(string name) => Console.WriteLine("  Profile: " + name);
            public override void OnPointScanStarted() => Console.WriteLine("  Point scan started");
            public override void OnPointScanStopped() => Console.WriteLine("  Point scan stopped");
            public override void OnPointProbingStarted() => Console.WriteLine("  Probing started");
            public override void OnPointProbingStopped() => Console.WriteLine("  Probing stopped");
            public override void OnButtonEvent(ProgrammableButton button) => Console.WriteLine("  Button: " + button?.function);

            public override void OnMeasurement(Measurement measurement)
            {
                Console.WriteLine($"  Measured: {measurement.points.FirstOrDefault()?.position}");
                // Releases the WaitOne in Main after the first point has been printed.
                measured.Set();
            }
        }

        private class DriveHandler : DriveHostEventHandlers
        {
            public override void OnDriveToPointCompleted(bool success) => Console.WriteLine("  Drive completed: " + success);
            public override void OnTargetSearchCompleted(bool success) => Console.WriteLine("  Target search completed: " + success);
        }

        private class WeatherHandler : WeatherHostEventHandlers
        {
            public override void OnEnvironmentalConditionsChanged(WeatherStationData weather) =>
                Console.WriteLine($"  Weather ({weather.sourceName}): {weather.temperature.Value} C, {weather.pressure.Value} hPa, {weather.humidity.Value} %");
        }

        private class LevelHandler : LevelHostEventHandlers
        {
            public override void OnLevelMeasurement(NTransform gravityTransform) => Console.WriteLine("  Level: " + gravityTransform);
            public override void OnLevelChanged(LevelData level) => Console.WriteLine($"  Level changed: {level.levelX}, {level.levelY}");
        }
    }
}
