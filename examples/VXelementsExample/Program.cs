/*
 * Runs one scripted session against the VXelements API from the console. It connects, puts console
 * handlers on the events form, attaches the form, and then sets the probe and scan state on the
 * VXelements object before raising each event. It prints what the form reports after each step.
 * The using block disposes the form once it has been detached.
 */
using System;
using VXelementsApi;

namespace VXelementsExample
{
    /// <summary>
    /// Connects the VXelements API (the stand-in plays the program), attaches the events form,
    /// raises a few events as VXelements would, prints what the form reports, then detaches.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            ApiManager.Connect();
            // vx is read only after Connect, and every event below is raised through it.
            VXelements vx = ApiManager.VXelements;

            using (var form = new VXelementsEventsForm())
            {
                // Both handlers are added before AttachToVXelementsEvents, so they are in place
                // for the first event raised.
                form.ProbingMeasurementArrived += (position, direction) =>
                    Console.WriteLine($"Measurement at ({position.X}, {position.Y}, {position.Z}), direction ({direction.X}, {direction.Y}, {direction.Z})");
                // GetLength(0) is the first dimension of the array, one row per point in the
                // n-by-3 layout used for ScanPoints below.
                form.ScanDataArrived += points => Console.WriteLine($"Scan data: {points.GetLength(0)} points");
                form.AttachToVXelementsEvents();

                // Name, offset and validity are all set before ActiveProbeChangedEvent is raised,
                // and ProbeName and ProbeOffset are read from the form only after it.
                vx.VXprobe.ActiveProbeName = "Probe 6 mm";
                vx.VXprobe.ActiveProbeOffset = 3.0f;
                vx.VXprobe.IsActiveProbeValid = true;
                vx.VXprobe.ActiveProbeChangedEvent.Raise();
                Console.WriteLine($"Active probe: {form.ProbeName}, offset {form.ProbeOffset}");

                // Position and direction go in as three-element float arrays, and the handler
                // above prints them through X, Y and Z.
                vx.VXprobe.SingleProbingMeasurementEvent.Raise(new float[] { 100, 20, 5 }, new float[] { 0, 0, 1 }, VXprobe.MeasureMode.Point);

                // The scan flags and points are set before ScanChangedEvent fires, and the status
                // queries below run after it.
                vx.IsScanningSupported = true;
                vx.VXscan.IsReadyToScan = true;
                vx.VXscan.IsScanAvailable = true;
                vx.VXscan.ScanPoints = new float[,] { { 0, 0, 0 }, { 1, 0, 0 }, { 1, 1, 0 } };
                vx.VXscan.ScanChangedEvent.Raise();

                Console.WriteLine($"Connected to API: {form.IsConnectedToApi()}");
                Console.WriteLine($"Scanning supported: {form.IsScanningSupported()}");
                Console.WriteLine($"Scanner status: {form.CheckScannerStatus()}");
                Console.WriteLine($"Ready to scan: {form.IsReadyToScan()}");
                Console.WriteLine($"Scanning started: {form.IsScanningStarted()}");
                Console.WriteLine($"Scan available: {form.IsScanAvailable()}");

                form.DetachFromVXelementsEvents(true);
                // Raising one more measurement after DetachFromVXelementsEvents exercises the
                // detached state that the closing line reports.
                vx.VXprobe.SingleProbingMeasurementEvent.Raise(new float[] { 1, 1, 1 }, new float[] { 0, 0, 1 }, VXprobe.MeasureMode.Point);
                Console.WriteLine("Detached: later events no longer arrive.");
            }
        }
    }
}
