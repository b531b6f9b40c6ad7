/*
 * Checks the numeric and bookkeeping rules that the instrument code relies on. These cover
 * spherical and Cartesian conversion in degrees, the order in which transforms compose, and the
 * stability and movement checks of MeasurementUtilities. They also cover saving connection
 * attributes per model, copying action parameters by name, and merging programmable button sets.
 * The AssertNear overloads compare every number to six decimals. The MeasurementUtilities checks
 * keep state from one call to the next, as the call sequences show, and the stability test uses
 * Thread.Sleep because its result depends on how long a point stays in place.
 */
using System;
using System.IO;
using System.Threading;
using GARSALIA.Core;
using GARSALIA.Instruments;
using HelpersLib;
using Xunit;

namespace GARSALIA.Tests
{
    /// <summary>
    /// The rules of the maker's shared code that the instrument jobs rest on.
    /// </summary>
    public class CoreTests
    {
        /// <summary>
        /// Six decimal places are enough to absorb the rounding of the trigonometry in the
        /// conversions.
        /// </summary>
        private static void AssertNear(double expected, double actual) => Assert.Equal(expected, actual, 6);

        private static void AssertNear(NVector3 expected, NVector3 actual)
        {
            AssertNear(expected.x, actual.x);
            AssertNear(expected.y, actual.y);
            AssertNear(expected.z, actual.z);
        }

        private static void AssertNear(NAngleVector expected, NAngleVector actual)
        {
            AssertNear(expected.x, actual.x);
            AssertNear(expected.y, actual.y);
            AssertNear(expected.z, actual.z);
        }

        [Fact]
        public void Spheric_ConvertsBetweenDhvInDegreesAndCartesian()
        {
            // The point (0,10,0) lies on the y axis and gives r 10, theta 90 and phi 90, so theta
            // is measured in the x-y plane and phi from the z axis. A point on negative y gives
            // theta 270, so theta runs up to 360 rather than going negative. A point on negative z
            // gives phi 180, and the zero vector gives phi 0.
            var left = new NVectorSpheric(new NVector3(0, 10, 0));
            AssertNear(10, left.r);
            AssertNear(90, left.theta);
            AssertNear(90, left.phi);
            AssertNear(270, new NVectorSpheric(new NVector3(0, -10, 0)).theta);
            AssertNear(180, new NVectorSpheric(new NVector3(0, 0, -5)).phi);
            AssertNear(0, new NVectorSpheric(new NVector3()).phi);

            // Going back, r 2500, theta 30 and phi 90 lie in the x-y plane: x is 2500·cos 30°,
            // about 2165.06, y is 2500·sin 30°, which is 1250, and z is 0.
            var dhv = new NVectorSpheric { r = 2500, theta = 30, phi = 90 };
            AssertNear(new NVector3(2500 * Math.Cos(Math.PI / 6), 1250, 0), dhv.GetCartesian());
        }

        [Fact]
        public void Transform_RotationsReadBackAndComposeInOrder()
        {
            // Angles given to the constructor read back unchanged from GetRotation.
            AssertNear(new NAngleVector(10, 20, 30), new NTransform(10, 20, 30).GetRotation());

            var zyx = new NTransform();
            zyx.SetZYXRotation(new NAngleVector(10, 20, 30));
            // SetZYXRotation(10, 20, 30) is expected to equal the product with the z rotation
            // leftmost, then y, then x.
            NAngleVector composed = (new NTransform(0, 0, 30) * new NTransform(0, 20, 0) * new NTransform(10, 0, 0)).GetRotation();
            AssertNear(composed, zyx.GetRotation());
            // Reading that rotation back does not give x as 10, so GetRotation does not decompose
            // in ZYX order.
            Assert.NotEqual(10, zyx.GetRotation().x, 3);

            // The left transform turns 90° about z and shifts by (1,0,0), while the right one only
            // shifts by (1,0,0). In the product the right shift is turned first, from (1,0,0) to
            // (0,1,0), and then added to the left shift, giving (1,1,0); this shows that the
            // right-hand factor applies first.
            var turnAndShift = new NTransform(0, 0, 90);
            var shift = new NVector3(1, 0, 0);
            turnAndShift.SetTranslation(ref shift);
            var shiftOnly = new NTransform();
            shiftOnly.SetTranslation(ref shift);
            AssertNear(new NVector3(1, 1, 0), (turnAndShift * shiftOnly).GetTranslation());
        }

        [Fact]
        public void Transform_SetRotationComponentKeepsTheOtherAngles()
        {
            var link = new NTransform(10, 20, 30);

            // Each call replaces one angle and keeps the others. z becomes 45, and y becomes 95
            // and then π/6 given in radians, which is 30°, while x stays 10.
            link.SetRotationComponent(NAngleVector.Component.Z, 45, false);
            link.SetRotationComponent(NAngleVector.Component.Y, 95, false);
            link.SetRotationComponent(NAngleVector.Component.Y, Math.PI / 6, true);

            AssertNear(new NAngleVector(10, 30, 45), link.GetRotation());
        }

        [Fact]
        public void IsStable_NeedsTheWholeTimeWithinTheSpace()
        {
            // The first call only records the point, so it cannot be stable yet. After 80 ms, a
            // point 0.05 away is within the space of 0.1 and the time of 0.05 is met, so it is
            // stable; a point 1 away leaves the space.
            Assert.False(MeasurementUtilities.IsStable(new NVector3(100, 0, 0), 0.1, 0.05));
            Thread.Sleep(80);

            Assert.True(MeasurementUtilities.IsStable(new NVector3(100.05, 0, 0), 0.1, 0.05));
            Assert.False(MeasurementUtilities.IsStable(new NVector3(101, 0, 0), 0.1, 0.05));

            // A point far from the last one starts the wait again, so a time of 1.0 is not met at
            // once. Eleven calls 100 ms apart keep the point in place for about 1.1 s, and then
            // the same 1.0 is met; the results inside the loop are not checked.
            var still = new NVector3(200, 0, 0);
            Assert.False(MeasurementUtilities.IsStable(still, 0.1, 1.0));
            for (int i = 0; i < 11; i++)
            {
                Thread.Sleep(100);
                MeasurementUtilities.IsStable(still, 0.1, 0.5);
            }
            Assert.True(MeasurementUtilities.IsStable(still, 0.1, 1.0));
        }

        [Fact]
        public void Moved3dBeyondTolerance_ComparesWithTheLastValueThatMoved()
        {
            const double tolerance = 0.5;
            // The first value counts as moved and becomes the reference. Both 0.4 and 0.45 stay
            // within 0.5 of 0, so the reference stays at 0 and does not follow them. Then 0.6 is
            // 0.6 away from 0 and counts as moved, although it is only 0.15 away from 0.45.
            Assert.True(MeasurementUtilities.Moved3dBeyondTolerance(new NVector3(0, 0, 0), tolerance));
            Assert.False(MeasurementUtilities.Moved3dBeyondTolerance(new NVector3(0.4, 0, 0), tolerance));
            Assert.False(MeasurementUtilities.Moved3dBeyondTolerance(new NVector3(0.45, 0, 0), tolerance));
            Assert.True(MeasurementUtilities.Moved3dBeyondTolerance(new NVector3(0.6, 0, 0), tolerance));
            Assert.True(MeasurementUtilities.Moved3dBeyondTolerance(new NVector3(0.6, 0, 0), 0.25));
        }

        [Fact]
        public void MotionAndApproach_MeasureFromThePoint()
        {
            // Measured from the origin, (30,40,0) is exactly 50 away and counts as moved, so the
            // limit is inclusive; (30,39,0) is about 49.2 away and does not count.
            Assert.True(MeasurementUtilities.MovedFromFixed3dBySetDistance(new NVector3(0, 0, 0), new NVector3(30, 40, 0), 50));
            Assert.False(MeasurementUtilities.MovedFromFixed3dBySetDistance(new NVector3(0, 0, 0), new NVector3(30, 39, 0), 50));
            // The approach vector is (0,1000,0) shortened by 4 along its own direction, which
            // gives (0,996,0).
            AssertNear(new NVector3(0, 996, 0), MeasurementUtilities.GetApproachVector(new NVector3(0, 1000, 0), 4));
        }

        [Fact]
        public void ConnectionAttributes_KeepTheLastGoodConnectionPerModel()
        {
            // A GUID in the model name keeps this file apart from any real saved connection. The
            // file sits under LocalApplicationData/GARSALIA/Connections/<model>.xml, and the
            // finally block deletes it even when an assertion fails.
            var saved = new ConnectionAttributes { modelID = "Test Tracker " + Guid.NewGuid(), setLevelCompOn = true };
            saved.parameters.Add(new IPAddressConnectionParameter("127.0.0.1"));
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GARSALIA", "Connections", saved.modelID + ".xml");
            try
            {
                Assert.True(saved.Serialize());
                var loaded = new ConnectionAttributes { modelID = saved.modelID };

                // Loading by model name alone brings back the saved IP parameter and the
                // level-compensation flag.
                Assert.True(loaded.DeSerialize());
                Assert.Equal("127.0.0.1", Assert.IsType<IPAddressConnectionParameter>(Assert.Single(loaded.parameters)).ipAddress);
                Assert.True(loaded.setLevelCompOn);
                // A model that was never saved has no file, so DeSerialize reports false.
                Assert.False(new ConnectionAttributes { modelID = "Never Saved " + Guid.NewGuid() }.DeSerialize());
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void Parameters_CopyValuesByNameAndSelectOnlyKnownModes()
        {
            // searchRad is stored with value 100 and range 10 to 1000, while the host's copy has
            // value 250 and range 0 to 0. SetEqualTo takes the value but keeps the stored range,
            // so MaxRange stays 1000.
            var stored = new InstrumentAction(AcType.PARK);
            stored.parameters.Add(new LengthActionParamRangedDouble("searchRad", UnitOfLength.UnitType.Millimeter, 100, 10, 1000));
            var accuracy = new ActionParamStringList("Accuracy", "Fast");
            accuracy.AddMode("Fast", true);
            accuracy.AddMode("Precise", false);
            stored.parameters.Add(accuracy);
            var fromHost = new ActionParamStringList("Accuracy", "Precise");
            fromHost.AddMode("Fast", false);
            fromHost.AddMode("Precise", true);

            stored.GetParameterByName("searchRad").SetEqualTo(new LengthActionParamRangedDouble("searchRad", UnitOfLength.UnitType.Millimeter, 250, 0, 0));
            // Copying the host's value Precise into the string list makes Precise the selected
            // mode of the stored list.
            stored.GetParameterByName("Accuracy").SetEqualTo(fromHost);

            var radius = (IActionParamDoubleWithRange)stored.GetParameterByName("searchRad");
            Assert.Equal(250, radius.value);
            Assert.Equal(1000, radius.MaxRange);
            Assert.Equal("Precise", accuracy.GetSelected().value);
            Assert.Null(stored.GetParameterByName("missing"));
            // A value that matches none of the added modes selects nothing.
            accuracy.value = "Outdoor";
            Assert.Null(accuracy.GetSelected());
        }

        [Fact]
        public void ButtonSets_TakeFunctionsOnlyForPressesTheyHave()
        {
            // The user set names button 2 long and button 9 short. Button 9 short does not exist
            // in the scanning set, so its function is dropped and reads as NONE. Button 2 long
            // exists and takes MEASURE_STOP, button 1 short is expected to read MEASURE_STOP after
            // the merge, and the set keeps its own name.
            ProgrammableButtonSet set = ProgrammableButtonsHelper.GetLeicaTrackerScanningProgrammableButtonSet();
            var user = new ProgrammableButtonSet("User");
            user.buttons.Add(new ProgrammableButton(2, eButtonHitType.L, ProgrammableButtonFunctions.MEASURE_STOP));
            user.buttons.Add(new ProgrammableButton(9, eButtonHitType.S, ProgrammableButtonFunctions.NEXT_FEATURE));

            set.SetButtonsFunctions(user);

            Assert.Equal(ProgrammableButtonFunctions.MEASURE_STOP, set.GetButtonFunction(1, eButtonHitType.S));
            Assert.Equal(ProgrammableButtonFunctions.MEASURE_STOP, set.GetButtonFunction(2, eButtonHitType.L));
            Assert.Null(set.GetProgButtonForButtonNum(9, eButtonHitType.S));
            Assert.Equal(ProgrammableButtonFunctions.NONE, set.GetButtonFunction(9, eButtonHitType.S));
            Assert.Equal("Leica Tracker Scanning", set.Name);
        }
    }
}
