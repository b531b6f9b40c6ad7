/*
 * Exercises HostAddInWrapper against a real add-in folder. The constructor copies this test
 * assembly into a fresh temporary root under AddIns/TestInstrument, so discovery through
 * AddInStore finds TestInstrumentAddIn there, and Dispose deletes that root. Each test first finds
 * the add-in through InitializeStore, then loads it at an isolation level and checks through
 * AddInController which environment it was activated in. Globals.InUnitTest is shared static
 * state, so the constructor and Dispose both reset it to false; a test that sets it then cannot
 * leak into the next one. The last test moves a bitmap through ImageTransferWrapper and
 * BlurSerializer and reads it back.
 */
using System;
using System.AddIn;
using System.AddIn.Hosting;
using System.Drawing;
using System.IO;
using GARSALIA.Core;
using GARSALIA.Instruments.AddInFramework;
using Xunit;

namespace GARSALIA.Tests
{
    /// <summary>
    /// An add-in of the host view IGarsaliaMainHostView; discovery finds it in a copy of this
    /// assembly placed under a folder's AddIns.
    /// </summary>
    [AddIn("Test Instrument", Version = "2.1.0.0")]
    public class TestInstrumentAddIn : IGarsaliaMainHostView
    {
        /// <summary>
        /// These fields record what InitializeIsolationSafeguards received, so a test can check
        /// from outside what EstablishIsolationSafeguards handed over; until that call they keep
        /// their defaults.
        /// </summary>
        public int Level;
        public string DllDir;
        public string AddInDir;

        public void InitializeHeartbeat(int heartBeat)
        {
        }

        public void InitializeIsolationSafeguards(int id, string dllDir = "", string addInDir = "")
        {
            Level = id;
            DllDir = dllDir;
            AddInDir = addInDir;
        }
    }

    /// <summary>
    /// The framework's jobs through HostAddInWrapper. One class, so the tests that change
    /// Globals.InUnitTest do not run beside each other.
    /// </summary>
    public class AddInFrameworkTests : IDisposable
    {
        /// <summary>
        /// A new GUID for each test instance gives each test its own root, so the copied assembly
        /// and the store entry, which AddInStore keys by the full path of root/AddIns, never
        /// collide with those of another test.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "addins-" + Guid.NewGuid());

        public AddInFrameworkTests()
        {
            string folder = Path.Combine(root, "AddIns", "TestInstrument");
            Directory.CreateDirectory(folder);
            // Discovery reads only the DLLs inside a subfolder of root/AddIns, so the assembly
            // that holds TestInstrumentAddIn is copied there under its own file name.
            string self = typeof(TestInstrumentAddIn).Assembly.Location;
            File.Copy(self, Path.Combine(folder, Path.GetFileName(self)));
            Globals.InUnitTest = false;
        }

        public void Dispose()
        {
            // The flag is reset before the delete, so it stays reset even when deleting the folder
            // throws.
            Globals.InUnitTest = false;
            Directory.Delete(root, true);
        }

        private AddInInfo FindTestAddIn()
        {
            // Assert.Single fails when discovery finds no add-in of the main host view or finds
            // more than one, so every test starts from exactly the copied add-in.
            var found = HostAddInWrapper.InitializeStore<IGarsaliaMainHostView>(root);
            return Assert.Single(found);
        }

        [Fact]
        public void InitializeStore_FindsAddInsOfTheViewType()
        {
            AddInInfo info = FindTestAddIn();

            Assert.Equal(typeof(TestInstrumentAddIn).FullName, info.FullName);
            Assert.Equal("2.1.0.0", info.Version);
            // TestInstrumentAddIn does not implement IGarsaliaMinorHostView, so the same folder
            // must yield nothing when that view type is asked for.
            Assert.Empty(HostAddInWrapper.InitializeStore<IGarsaliaMinorHostView>(root));
        }

        [Fact]
        public void InitializeStore_GivesEmptyListForAFolderWithoutAddIns()
        {
            // The folder root/missing does not exist, and the expected result is an empty list
            // rather than an exception.
            Assert.Empty(HostAddInWrapper.InitializeStore<IGarsaliaMainHostView>(Path.Combine(root, "missing")));
        }

        [Theory]
        [InlineData(MafIsolation.None)]
        [InlineData(MafIsolation.AppDomain)]
        [InlineData(MafIsolation.Process)]
        public void LoadInstrumentAddIn_ActivatesAtEachLevel(MafIsolation level)
        {
            var addIn = HostAddInWrapper.LoadInstrumentAddIn<IGarsaliaMainHostView>(FindTestAddIn().AddIn, level, out bool success);

            Assert.True(success);
            Assert.NotNull(addIn);
            // Only at the Process level is the environment expected to carry a process; None and
            // AppDomain both end in the current domain with a null Process.
            Assert.Equal(level == MafIsolation.Process, AddInController.GetAddInController(addIn).AddInEnvironment.Process != null);
        }

        [Fact]
        public void LoadInstrumentAddIn_InUnitTestAlwaysActivatesInTheCurrentDomain()
        {
            // With InUnitTest set, the Process request below is expected to be overridden: the
            // add-in still loads, but its environment has no process.
            Globals.InUnitTest = true;

            var addIn = HostAddInWrapper.LoadInstrumentAddIn<IGarsaliaMainHostView>(FindTestAddIn().AddIn, MafIsolation.Process, out bool success);

            Assert.True(success);
            Assert.Null(AddInController.GetAddInController(addIn).AddInEnvironment.Process);
        }

        [Fact]
        public void LoadInstrumentAddIn_FailsCleanlyForUnset()
        {
            // Unset is not a level to activate at, so the expected outcome is a false success flag
            // and a null add-in, with no exception.
            var addIn = HostAddInWrapper.LoadInstrumentAddIn<IGarsaliaMainHostView>(FindTestAddIn().AddIn, MafIsolation.Unset, out bool success);

            Assert.False(success);
            Assert.Null(addIn);
        }

        [Fact]
        public void UnLoadInstrumentAddIn_ShutsALoadedAddInDownOnce()
        {
            var addIn = HostAddInWrapper.LoadInstrumentAddIn<IGarsaliaMainHostView>(FindTestAddIn().AddIn, MafIsolation.None);

            // The first unload is expected to succeed; AddInController.Shutdown removes the add-in
            // from the controller table, so the second unload and the null call find no controller
            // and report false.
            Assert.True(HostAddInWrapper.UnLoadInstrumentAddIn(addIn));
            Assert.False(HostAddInWrapper.UnLoadInstrumentAddIn(addIn));
            Assert.False(HostAddInWrapper.UnLoadInstrumentAddIn(null));
        }

        [Fact]
        public void EstablishIsolationSafeguards_HandsLevelAndDirectoriesToTheAddIn()
        {
            var addIn = HostAddInWrapper.LoadInstrumentAddIn<IGarsaliaMainHostView>(FindTestAddIn().AddIn, MafIsolation.None);

            // The level goes in as an int and the two paths go in unchanged; the add-in's recorded
            // fields show what arrived.
            HostAddInWrapper.EstablishIsolationSafeguards(addIn, (int)MafIsolation.AppDomain, "/host", "/host/AddIns/TestInstrument");

            // Assert.IsType demands the exact class, so this also checks that the object handed
            // back is the TestInstrumentAddIn itself.
            var recorded = Assert.IsType<TestInstrumentAddIn>(addIn);
            Assert.Equal((int)MafIsolation.AppDomain, recorded.Level);
            Assert.Equal("/host", recorded.DllDir);
            Assert.Equal("/host/AddIns/TestInstrument", recorded.AddInDir);
        }

        /// <summary>
        /// Reads an image back through the base constructor that takes a BlurSerializer.
        /// </summary>
        private class ImageReader : ImageTransferWrapper
        {
            public ImageReader(BlurSerializer s) : base(s)
            {
            }
        }

        [Fact]
        public void ImageTransferWrapper_MovesAnImageAsJpegBytes()
        {
            var stream = new MemoryStream();
            using (var image = new Bitmap(40, 30))
            {
                new ImageTransferWrapper(image).Serialize(new BlurSerializer(stream));
            }
            // Rewinds the stream so the reader starts at the bytes just written.
            stream.Position = 0;

            using (Image back = new ImageReader(new BlurSerializer(stream)).ToImage())
            {
                Assert.Equal(new Size(40, 30), back.Size);
                // The image read back is decoded from JPEG bytes, whatever the source bitmap's
                // format was, and its size of 40 by 30 must survive the trip.
                Assert.Equal(System.Drawing.Imaging.ImageFormat.Jpeg.Guid, back.RawFormat.Guid);
            }
            // A null image is refused at construction with ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => new ImageTransferWrapper(null));
        }
    }
}
