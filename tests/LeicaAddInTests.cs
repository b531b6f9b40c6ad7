/*
 * Runs the Leica AT500 add-in classes directly, against the LMF simulator, which the constructor
 * connects and stores in the static LeicaMF.Tkr before each test. The tests cover listing and
 * selecting targets, programmable buttons, turning a point into drive angles, the model check for
 * level compensation, and reading and pushing the link transforms of the shipped model. Because
 * every test shares that one static connection, the tests must not run at the same time.
 */
using System.Collections.Generic;
using System.Linq;
using GARSALIA.Core;
using GARSALIA.Instruments;
using GARSALIA.Instruments.AddInView;
using GARSALIA.Instruments.LeicaAT500AddIn;
using HelpersLib;
using LMF.Tracker.Connection;
using Xunit;

namespace GARSALIA.Tests
{
    /// <summary>
    /// The add-in's own code that runs without its parent, against the LMF simulator. LeicaMF.Tkr
    /// is static, so these tests run one after the other in this class.
    /// </summary>
    public class LeicaAddInTests
    {
        private const string BProbe = "B-Probe PlusBPP-1001";

        public LeicaAddInTests()
        {
            // xUnit builds a new instance for each test, so each test gets a fresh simulator
            // connection.
            LeicaMF.Tkr = new Connection().Connect("at500simulator");
        }

        [Fact]
        public void Probing_ListsAndSelectsTargets()
        {
            var probing = new LeicaAT500Probing();

            SelectableTargets targets = probing.GetSelectableTargets();
            // The simulator lists its targets in this order, with RRR 1.5in selected at the start.
            Assert.Equal(new[] { "RRR 1.5in", "RRR 0.5in", "TBR 0.5in", BProbe }, targets.targets.Select(t => t.name));
            Assert.Equal("RRR 1.5in", targets.targets.Single(t => t.lastSelected).name);
            Assert.Equal(targetType.TBR, targets.targets[2].targAtt.targType);

            Assert.True(probing.SelectTarget("TBR 0.5in"));
            Assert.Equal("TBR 0.5in", probing.GetProbeName());
            // The TBR 0.5in tip radius is 6.35, half of 0.5 inch expressed in millimetres (12.7).
            Assert.Equal(6.35, probing.GetTipRad());

            Assert.True(probing.SelectTarget(BProbe));
            // Once the probe is selected, it is reported as the current, selectable target, with
            // radius 1.5 and type BPROBEM. A new listing also marks it as the last one selected.
            Assert.True(probing.GetCurrentTarget(out double radius, out string name, out bool selectable, out TargetAttributes attributes));
            Assert.Equal(1.5, radius);
            Assert.Equal(BProbe, name);
            Assert.Equal(targetType.BPROBEM, attributes.targType);
            Assert.Equal(BProbe, probing.GetSelectableTargets().targets.Single(t => t.lastSelected).name);

            Assert.False(probing.SelectTarget("Unknown Target"));
        }

        [Fact]
        public void Probing_ButtonSetsStartFromTheDefaultsAndAreActiveOnlyForATProbe()
        {
            var probing = new LeicaAT500Probing();
            ProgrammableButtonSet set = probing.GetProgrammableButtonSet();
            Assert.Equal(ProgrammableButtonsHelper.GetLeicaTrackerProbingProgrammableButtonSet().Name, set.Name);
            var user = ProgrammableButtonsHelper.GetLeicaTrackerProbingProgrammableButtonSet();
            // Only button 2 long is changed, on a copy of the default set, and the set read back
            // must show that change.
            user.buttons.Single(b => b.buttonNum == 2 && b.hitType == eButtonHitType.L).function = ProgrammableButtonFunctions.MEASURE_STOP;

            Assert.True(probing.SetProgrammableButtonSet(user));
            Assert.False(probing.SetProgrammableButtonSet(null));

            Assert.Equal(ProgrammableButtonFunctions.MEASURE_STOP, probing.GetProgrammableButtonSet().GetButtonFunction(2, eButtonHitType.L));
            // The selected target here is not an AT probe, so the buttons stay inactive.
            Assert.False(probing.ProgrammableButtonsAreActive());
        }

        [Fact]
        public void Driving_TurnsAPointIntoTrackerAngles()
        {
            var driving = new LeicaAT500Driving();

            // NVectorSpheric puts (0,10,0) at theta 90, but its drive angle is 270, and a point on
            // +x reads 360 rather than 0. The origin has no direction and is refused.
            Assert.True(driving.SetDriveDHVfromXYZ(new NVector3(0, 10, 0), out NVectorSpheric left));
            Assert.Equal(270, left.theta, 6);
            Assert.Equal(90, left.phi, 6);
            Assert.Equal(10, left.r, 6);
            Assert.True(driving.SetDriveDHVfromXYZ(new NVector3(10, 0, 0), out NVectorSpheric ahead));
            Assert.Equal(360, ahead.theta, 6);
            Assert.False(driving.SetDriveDHVfromXYZ(new NVector3(0, 0, 0), out _));
        }

        [Fact]
        public void Level_CompensationOnlyForA500Model()
        {
            var level = new LeicaAT500Level();

            // Only the AT500 model name has level compensation; another model and null both return
            // false.
            Assert.True(level.HasLevelCompensation("Leica AT500 Laser Tracker"));
            Assert.False(level.HasLevelCompensation("Leica AT901 Laser Tracker"));
            Assert.False(level.HasLevelCompensation(null));
        }

        private class ModelHandler : ModelHostEventHandlers
        {
            public IList<NTransform> Pushed;

            public override void OnModelTransformsChanged(IList<NTransform> linkTransforms)
            {
                Pushed = linkTransforms;
            }
        }

        [Fact]
        public void Modeling_ReadsTheShippedModelAndPushesItsLinks()
        {
            var modeling = new LeicaAT500Modeling();
            var handler = new ModelHandler();
            modeling.RegisterModelEventHandler(handler);

            IList<NTransform> links = modeling.GetLinkTransforms();
            // The list handed out is the model's own: the z rotation set on link 2 shows up in the
            // pushed list, and that list is the same object.
            links[2].SetRotationComponent(NAngleVector.Component.Z, 30, false);
            modeling.UpdateAndPushModelTransforms();

            // The shipped model has four links, and link 2 sits at z 160.
            Assert.Equal(4, links.Count);
            Assert.Equal(160, links[2].GetTranslation().z);
            Assert.Same(links, handler.Pushed);
            Assert.Equal(30, handler.Pushed[2].GetRotation().z, 6);
        }
    }
}
