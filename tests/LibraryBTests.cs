/*
 * These tests drive VXelementsEventsForm by setting values on ApiManager's probe and scan objects
 * and raising their events by hand, then checking what the form reports. They also check two
 * module-support types: an exception carrying a nested failure that goes through BinaryFormatter,
 * and uninitializer handlers that run when an AppDomain unloads. Each form test calls
 * ApiManager.Connect first, because ApiManager is static and an earlier test may have left it
 * disconnected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using b;
using VXelementsApi;
using VXelementsApi.Types;
using Xunit;

namespace GARSALIA.Tests
{
    /// <summary>
    /// The VXelements events form, followed through the API stand-in. ApiManager is static, so
    /// these tests run one after the other in this class.
    /// </summary>
    public class VXelementsEventsFormTests
    {
        [Fact]
        public void AttachedForm_FollowsTheEventsUntilDetachedAndReleasesOnDispose()
        {
            // Connect before reading VXelements, because the second and third tests call
            // Disconnect and may run earlier.
            ApiManager.Connect();
            var probe = ApiManager.VXelements.VXprobe;
            var scan = ApiManager.VXelements.VXscan;
            var form = new VXelementsEventsForm();
            var measured = new List<Point3dFloat>();
            var scans = new List<float[,]>();
            // Only positions are kept and directions are dropped, so the later check on X values
            // tests only the count and order of reported positions.
            form.ProbingMeasurementArrived += (position, direction) => measured.Add(position);
            form.ScanDataArrived += points => scans.Add(points);
            form.AttachToVXelementsEvents();

            probe.ActiveProbeName = "Probe A";
            probe.ActiveProbeOffset = 3.0f;
            // IsActiveProbeValid has not been set true yet, so the form shows the name with "
            // (invalid)" appended. StatusChangedEvent then refreshes it to the bare name.
            probe.ActiveProbeChangedEvent.Raise();
            Assert.Equal("Probe A (invalid)", form.ProbeName);
            Assert.Equal(3.0f, form.ProbeOffset);
            probe.IsActiveProbeValid = true;
            probe.StatusChangedEvent.Raise();
            Assert.Equal("Probe A", form.ProbeName);

            scan.IsScanAvailable = true;
            scan.ScanPoints = new float[,] { { 1, 2, 3 }, { 4, 5, 6 } };
            scan.ScanChangedEvent.Raise();
            // Assert.Same requires the form to pass on the same array object that ScanPoints
            // holds.
            Assert.Same(scan.ScanPoints, Assert.Single(scans));

            probe.SingleProbingMeasurementEvent.Raise(new float[] { 1, 2, 3 }, new float[] { 0, 0, 1 }, VXprobe.MeasureMode.Point);
            probe.MultipleProbingMeasurementsEvent.Raise(new float[,] { { 4, 5, 6 }, { 7, 8, 9 } }, new float[,] { { 0, 0, 1 }, { 0, 1, 0 } }, VXprobe.MeasureMode.Continuous);
            // One single measurement and a two-row multiple measurement give three positions. X
            // values 1, 4 and 7 are the first entry of each row, in the order raised, so every row
            // of the multiple event is reported on its own.
            Assert.Equal(new[] { 1f, 4f, 7f }, measured.ConvertAll(p => p.X));

            // After detaching, a probe list change, a new measurement and a scan change must leave
            // the name, the three positions and the one scan unchanged.
            form.DetachFromVXelementsEvents(false);
            probe.ActiveProbeName = "Probe B";
            probe.ProbesChangedEvent.Raise();
            probe.MultipleProbingMeasurementsEvent.Raise(new float[,] { { 1, 1, 1 } }, new float[,] { { 0, 0, 1 } }, VXprobe.MeasureMode.Point);
            scan.ScanChangedEvent.Raise();
            Assert.Equal("Probe A", form.ProbeName);
            Assert.Equal(3, measured.Count);
            Assert.Single(scans);

            form.AttachToVXelementsEvents();
            // The form is attached again and then disposed. The following event, with the name now
            // "Probe B", must not reach it, so ProbeName stays "Probe A".
            form.Dispose();
            probe.ActiveProbeChangedEvent.Raise();
            Assert.True(form.IsDisposed);
            Assert.Equal("Probe A", form.ProbeName);
        }

        [Fact]
        public void ScannerQueries_AnswerFromTheApiAndGuardedOnesAreFalseWhileDisconnected()
        {
            ApiManager.Connect();
            var scan = ApiManager.VXelements.VXscan;
            ApiManager.VXelements.IsScanningSupported = true;
            scan.IsReadyToScan = true;
            scan.IsScanningStarted = true;
            scan.IsScanAvailable = true;
            using (var form = new VXelementsEventsForm())
            {
                Assert.True(form.IsConnectedToApi());
                Assert.True(form.IsScanningSupported());
                Assert.True(form.CheckScannerStatus());
                Assert.True(form.IsReadyToScan());
                Assert.True(form.IsScanningStarted());
                Assert.True(form.IsScanAvailable());

                // The scan flags on the object stay true, yet after Disconnect the guarded queries
                // must return false. IsScanningSupported and CheckScannerStatus are not checked
                // again.
                ApiManager.Disconnect();

                Assert.False(form.IsConnectedToApi());
                Assert.False(form.IsReadyToScan());
                Assert.False(form.IsScanningStarted());
                Assert.False(form.IsScanAvailable());
            }
        }

        [Fact]
        public void Disconnect_LetsALaterAttachSubscribeAgain()
        {
            ApiManager.Connect();
            using (var form = new VXelementsEventsForm())
            {
                form.AttachToVXelementsEvents();
                // Reconnecting between two attaches: the "(invalid)" name must come from the probe
                // of the new connection, so the second attach has to subscribe again.
                ApiManager.Disconnect();
                ApiManager.Connect();
                form.AttachToVXelementsEvents();

                ApiManager.VXelements.VXprobe.ActiveProbeName = "Probe C";
                ApiManager.VXelements.VXprobe.ActiveProbeChangedEvent.Raise();

                Assert.Equal("Probe C (invalid)", form.ProbeName);
            }
        }
    }

    public class ModuleSupportTests
    {
        [Fact]
        public void NestedFailure_SurvivesSerializationAndPrintsBothFailures()
        {
            // Arguments are the message, the primary inner exception and the nested exception.
            var original = new ModuleLoadExceptionHandlerException("load failed", new InvalidOperationException("primary"), new ArgumentException("nested"));
            var formatter = new BinaryFormatter();
            var stream = new MemoryStream();
            formatter.Serialize(stream, original);
            // Rewind so that Deserialize reads from the start of what was written.
            stream.Position = 0;

            var copy = (ModuleLoadExceptionHandlerException)formatter.Deserialize(stream);

            Assert.IsType<ArgumentException>(copy.NestedException);
            string text = copy.ToString();
            Assert.Contains("load failed", text);
            // ToString must print the primary failure before its end marker. The nested message is
            // looked for only after the start-of-nested marker.
            Assert.True(text.IndexOf("primary", StringComparison.Ordinal) < text.IndexOf("--- End of primary exception ---", StringComparison.Ordinal));
            Assert.True(text.IndexOf("nested", text.IndexOf("--- Start of nested exception ---", StringComparison.Ordinal), StringComparison.Ordinal) > 0);
        }

        [Fact]
        public void Uninitializer_RunsHandlersLastAddedFirstWhenTheDomainUnloads()
        {
            string log = Path.GetTempFileName();
            // The new domain reuses the current setup so it can load this assembly. The log path
            // is passed with SetData because DoCallBack takes a method with no arguments.
            AppDomain domain = AppDomain.CreateDomain("module", null, AppDomain.CurrentDomain.SetupInformation);
            domain.SetData("log", log);
            domain.DoCallBack(AddTwoHandlers);

            AppDomain.Unload(domain);

            // "second first " shows that the handler added last runs first when the domain
            // unloads.
            Assert.Equal("second first ", File.ReadAllText(log));
            File.Delete(log);
        }

        private static void AddTwoHandlers()
        {
            // This runs inside the child domain, so the log path is read from that domain's data.
            string log = (string)AppDomain.CurrentDomain.GetData("log");
            ModuleUninitializer._ModuleUninitializer.AddHandler((s, e) => File.AppendAllText(log, "first "));
            ModuleUninitializer._ModuleUninitializer.AddHandler((s, e) => File.AppendAllText(log, "second "));
        }
    }
}
