/*
 * Connects a laser tracker, reached through the static LeicaMF.Tkr object, to the host's probing
 * interface. It reports the current target and its tip radius, lists and selects targets, and
 * turns the tracker's measurement profiles into host actions with editable parameters, writing
 * edited values back to the tracker. It also starts and stops measurements. State is shared
 * through the tracker object, the cached action list acProfiles, activeProfile,
 * isStablePtMeasuring, and the parent add-in, which SetParent must supply before any method that
 * touches parent runs. SetCurrentAcquisitionProfile, Measure and StopMeasure look actions up in
 * acProfiles, which GetAcquisitionProfiles fills, so that call comes first. Hardware triggers and
 * button presses arrive through OnTriggerHappened and the button handlers. They become Measure
 * calls or are forwarded to the host callbacks registered with RegisterProbeEventHandler.
 */
using HelpersLib;
using LMF.Tracker;
using LMF.Tracker.Connection;
using LMF.Tracker.Coordinates;
using LMF.Tracker.Enums;
using LMF.Tracker.ErrorHandling;
using LMF.Tracker.Measurements;
using LMF.Tracker.Measurements.Profiles;
using LMF.Tracker.Targets;
using LMF.Tracker.Targets.Probes.PassiveProbes;
using LMF.Tracker.Targets.Reflectors;
using LMF.Tracker.Triggers;
using GARSALIA.Core;
using GARSALIA.Instruments.AddInView;
using GARSALIA.Logging;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;

namespace GARSALIA.Instruments.LeicaAT500AddIn
{
    class LeicaAT500Probing : ProbeAddInView
    {
        #region private locals
        /// <summary>
        /// Host callbacks for probing events. This stays null until RegisterProbeEventHandler runs.
        /// Most forwarders below use a null-conditional call, so events raised before registration
        /// are dropped; OnTipChange is the exception and waits for registration instead.
        /// </summary>
        private ProbeHostEventHandlers _hostProbingEventHandlers;

        private static readonly ILogIt logger = LogItFactory.Instance.GetLogger("LeicaAT500Probing");
 
        /// <summary>
        /// Filled by RegisterLeicaProbeEventHandler and UnRegisterLeicaProbeEventHandler. These two
        /// fields only decide whether a trigger of either kind exists; the subscription itself is
        /// made on the whole trigger collection's TriggerHappened event.
        /// </summary>
        private BProbeButtonTrigger _probeButtonTrigger;
        private RemoteControlTrigger _remoteControlTrigger;
        /// <summary>
        /// Owning add-in, assigned by SetParent. It supplies HUD messages, start, stop and
        /// wait-for-stable control, and shared flags such as scannerOn, _lastCommandWasDrive,
        /// loopVal and measuringPoint.
        /// </summary>
        private LeicaAT500AddIn parent;

        /// <summary>
        /// Button mapping used for probe button presses. GetProgrammableButtonSet fills it lazily
        /// with a default, and a set whose Name is "Not Set" is treated as absent.
        /// </summary>
        public ProgrammableButtonSet ProgrammableButtonSetTProbe;
        /// <summary>
        /// Button mapping used for remote-control presses. GetProgrammableRemoteButtonSet fills it
        /// lazily in the same way, but from the scanning default set.
        /// </summary>
        public ProgrammableButtonSet ProgrammableButtonSetAP;
        /// <summary>
        /// Host action name last accepted by SetCurrentAcquisitionProfile, set only when that name
        /// exists in acProfiles. GetCurrentAcquisitionProfile returns it in place of the tracker's
        /// "Stationary" or "Outdoor" profile name, so the host sees names such as "Stable Points".
        /// The parameterless Measure overload measures with it.
        /// </summary>
        private string activeProfile;
        /// <summary>
        /// Toggle for the "Stable Points" action. Measure sets it when a wait-for-stable run starts
        /// and clears it on the second request. SetCurrentAcquisitionProfile and StopMeasure clear
        /// it. While it is true, SetAcquisitionProfiles ignores edits and returns true.
        /// </summary>
        public bool isStablePtMeasuring;

        /// <summary>
        /// Blocks the calling thread for about ms milliseconds. The timer's Elapsed handler runs on
        /// a thread-pool thread and signals the event that WaitOne is parked on. Measure calls it
        /// with 250 up to twice, so a caller can be held for about 500 ms.
        /// </summary>
        private void InsertDelay(int ms)
        {
            // Loops waiter to allow Single Event trigger to be acquired on tkr controller
            AutoResetEvent waiter = new AutoResetEvent(false);
            var timer = new Timer(ms);
            timer.Elapsed += (sender, args) => waiter.Set();
            timer.Start();
            waiter.WaitOne();
            timer.Dispose();
            waiter.Dispose();
        }
        #endregion
        /// <summary>
        /// Must run before any method that reads parent, such as SelectTarget,
        /// GetAcquisitionProfiles, Measure or StopMeasure, because those dereference parent without
        /// checking for null.
        /// </summary>
        public void SetParent(LeicaAT500AddIn _parent)
        {
            parent = _parent;
        }

        /// <summary>
        /// Returns the selected target's Name, or "None Set" when there is no tracker, no target
        /// collection, no selection or a null name. Any exception is logged at debug level and
        /// swallowed, so callers always get a string.
        /// </summary>
        public override string GetProbeName()
        {
            string retval = "None Set";
            try
            {
                if (LeicaMF.Tkr != null)
                {
                    retval = LeicaMF.Tkr.Targets?.Selected?.Name ?? "None Set";
                }
            }
            catch (Exception ex)
            {
                logger.Debug(ex.Message);
            }
            return retval;
        }

        /// <summary>
        /// Chooses the tip radius by the kind of the selected target. A reflector gives its
        /// SurfaceOffset. An active probe gives half the ball diameter of its selected tip, or of
        /// its first tip. A passive probe gives the BProbePlus compensation radius, or 12.7 without
        /// one. When no branch matches, including when nothing is selected, the 19.05 default is
        /// kept.
        /// </summary>
        public override double GetTipRad()
        {
            double retval = 19.05;

            if (LeicaMF.Tkr.Targets.Selected is Reflector)
            {
                retval = (LeicaMF.Tkr.Targets.Selected as Reflector)?.SurfaceOffset.Value ?? 19.05;
            }
            else if (LeicaMF.Tkr.Targets.Selected is LMF.Tracker.Targets.Probes.ActiveProbes.ActiveProbe)
            {
                LMF.Tracker.Targets.Probes.ActiveProbes.ActiveProbe tempTarget = LeicaMF.Tkr.Targets?.Selected as LMF.Tracker.Targets.Probes.ActiveProbes.ActiveProbe;
                if (tempTarget?.Tips?.Selected != null)
                {
                    // Ball diameter is halved into a radius; a diameter of 6 gives 3. An active
                    // probe with no tips at all keeps the 19.05 default.
                    retval = tempTarget.Tips.Selected.BallDiameter.Value / 2;
                }
                else if (tempTarget?.Tips?.Count > 0)
                {
                    retval = tempTarget.Tips[0].BallDiameter.Value / 2;
                }
            }
            else if (LeicaMF.Tkr.Targets.Selected is PassiveProbe)
            {
                // A passive probe that is not a BProbePlus casts to null, so it falls through to
                // the 12.7 branch.
                LMF.Tracker.Targets.Probes.PassiveProbes.BProbes.BProbePlus bProbeM = LeicaMF.Tkr.Targets?.Selected as LMF.Tracker.Targets.Probes.PassiveProbes.BProbes.BProbePlus;
                if (bProbeM?.TipCompensation != null)
                {
                    retval = bProbeM.TipCompensation.BallRadius.Value;
                }
                else
                {
                    retval = 12.7;
                }
            }

            return retval;
        }

        /// <summary>
        /// Fills radius, name, selectability and target kind for the host, and returns false when
        /// no usable target is found. When nothing is selected it reports from PreSelected, first
        /// selecting a target itself if there is no preselection. With a selection it reports
        /// reflectors, active probes and passive probes. Any other target kind, or a missing
        /// target, gives false with the defaults 19.05, "None Set", true and UNKNOWN.
        /// </summary>
        public override bool GetCurrentTarget(out double radiusMM, out string name, out bool isTargetSelectable, out TargetAttributes targAtt)
        {
            radiusMM = 19.05;
            name = "None Set";
            isTargetSelectable = true;
            targAtt = new TargetAttributes();
            targAtt.targType = targetType.UNKNOWN;

            if (LeicaMF.Tkr.Targets?.Selected == null)
            {
                //Target may not be selected by operator or cpi program yet, try and grab one.
                if (LeicaMF.Tkr.Targets?.PreSelected == null)
                {
                    // Reflectors are preferred over passive probes when picking a target
                    // automatically. Active probes are never picked here, so a tracker with only
                    // active probes and no selection returns false.
                    LMF.Tracker.Targets.Reflectors.Reflector firstReflectorInList = LeicaMF.Tkr.Targets.OfType<Reflector>().FirstOrDefault();
                    if (firstReflectorInList == null)
                    {
                        LMF.Tracker.Targets.Probes.PassiveProbes.PassiveProbe firstPassiveProbeInList = LeicaMF.Tkr.Targets.OfType<PassiveProbe>().FirstOrDefault();
                        if (firstPassiveProbeInList == null)
                        {
                            return false;
                        }
                        else
                        {
                            firstPassiveProbeInList.Select();
                        }
                    }
                    else
                    {
                        firstReflectorInList.Select();
                    }

                    // After Select the choice can show up as either Selected or PreSelected. The
                    // method gives up only when both are still null.
                    if (LeicaMF.Tkr.Targets?.Selected == null)
                    {
                        if (LeicaMF.Tkr.Targets?.PreSelected == null)
                        {
                            return false;
                        }
                    }
                }

                // Reporting uses PreSelected even when the Select call above also filled Selected.
                // A preselection that is neither a reflector nor a passive probe falls through to
                // the checks on Selected, which return false when Selected is null.
                if (LeicaMF.Tkr.Targets?.PreSelected != null)
                {
                    if (LeicaMF.Tkr.Targets.PreSelected is Reflector)
                    {
                        Reflector tempTarget = LeicaMF.Tkr.Targets.PreSelected as Reflector;
                        radiusMM = tempTarget?.SurfaceOffset.Value ?? 19.05;
                        name = tempTarget?.Name ?? "None Set";
                        // tempTarget is always non-null here because the is-check above passed, so
                        // IsSelectable is read directly.
                        isTargetSelectable = tempTarget.IsSelectable;
                        // The target kind is inferred from case-sensitive substrings of the name,
                        // and the first match in this order wins. A name containing both "RRR" and
                        // "TBR" is classed as RRR, and a name with none of them stays UNKNOWN.
                        if (name.Contains("RRR"))
                        {
                            targAtt.targType = targetType.RRR;
                        }
                        else if (name.Contains("TBR"))
                        {
                            targAtt.targType = targetType.TBR;
                        }
                        else if (name.Contains("Break"))
                        {
                            targAtt.targType = targetType.BREAKOUTTARGET;
                        }
                        else if (name.Contains("Mirror"))
                        {
                            targAtt.targType = targetType.MIRROR;
                        }
                        else if (name.Contains("Cateye"))
                        {
                            targAtt.targType = targetType.CATEYE;
                        }
                        else if (name.Contains("SCE"))
                        {
                            targAtt.targType = targetType.SPECIAL;
                        }
                        return true;
                    }
                    else if (LeicaMF.Tkr.Targets.PreSelected is LMF.Tracker.Targets.Probes.PassiveProbes.PassiveProbe)
                    {
                        LMF.Tracker.Targets.Probes.PassiveProbes.BProbes.BProbePlus bProbeM = LeicaMF.Tkr.Targets?.PreSelected as LMF.Tracker.Targets.Probes.PassiveProbes.BProbes.BProbePlus;
                        if (bProbeM?.TipCompensation != null)
                        {
                            radiusMM = bProbeM.TipCompensation.BallRadius.Value;
                        }
                        else
                        {
                            radiusMM = 12.7;
                        }
                        targAtt.targType = targetType.BPROBEM;
                        isTargetSelectable = bProbeM?.IsSelectable ?? true;
                        // Passive probes are named by ProductName followed by Name with no
                        // separator. SelectTarget and GetSelectableTargets use the same key, so
                        // the host can hand this name back to select the probe again.
                        name = bProbeM?.ProductName + bProbeM?.Name;
                        return true;
                    }
                }
            } //Target may not be selected by operator or cpi program yet, try and grab one.

            //Currently have a selected target
            if (LeicaMF.Tkr.Targets.Selected is Reflector)
            {
                // Same reflector mapping as in the preselected branch above, now applied to the
                // confirmed selection.
                Reflector tempTarget = LeicaMF.Tkr.Targets.Selected as Reflector;
                radiusMM = tempTarget?.SurfaceOffset.Value ?? 19.05;
                name = tempTarget?.Name ?? "None Set";
                isTargetSelectable = tempTarget.IsSelectable;
                if (name.Contains("RRR"))
                {
                    targAtt.targType = targetType.RRR;
                }
                else if (name.Contains("TBR"))
                {
                    targAtt.targType = targetType.TBR;
                }
                else if (name.Contains("Break"))
                {
                    targAtt.targType = targetType.BREAKOUTTARGET;
                }
                else if (name.Contains("Mirror"))
                {
                    targAtt.targType = targetType.MIRROR;
                }
                else if (name.Contains("Cateye"))
                {
                    targAtt.targType = targetType.CATEYE;
                }
                else if (name.Contains("SCE"))
                {
                    targAtt.targType = targetType.SPECIAL;
                }
                return true;
            }
            else if (LeicaMF.Tkr.Targets.Selected is LMF.Tracker.Targets.Probes.ActiveProbes.ActiveProbe)
            {
                LMF.Tracker.Targets.Probes.ActiveProbes.ActiveProbe tempTarget = LeicaMF.Tkr.Targets?.Selected as LMF.Tracker.Targets.Probes.ActiveProbes.ActiveProbe;

                // Defensive exit; after the is-check above the cast cannot produce null.
                if (tempTarget == null)
                {
                    return false;
                }

                // Radius and name come from the selected tip when there is one, otherwise from the
                // first tip. Only when no tips are reachable does the fallback below use a radius
                // of 0 and the probe's own name.
                if (tempTarget?.Tips?.Selected != null)
                {
                    radiusMM = tempTarget.Tips.Selected.BallDiameter.Value / 2;
                    name = tempTarget.Tips.Selected.Name;
                }
                else //may not be a tip changer, also only a Tmac will have more than 1 tip
                {
                    if (tempTarget?.Tips?.Count > 0)
                    {
                        radiusMM = tempTarget.Tips[0].BallDiameter.Value / 2;
                        name = tempTarget.Tips[0].Name;
                    }
                    else
                    {
                        // Reached when Tips is null or empty. A radius of 0 tells the host that no
                        // ball offset applies.
                        if(tempTarget?.Tips?.Count <= 0 || tempTarget?.Tips == null) //if tip not found here then it's using only fixed tips.
                        {
                            radiusMM = 0;
                            name = tempTarget.Name;
                        }
                    }
                }

                // Scanner-type probes keep the UNKNOWN kind but are marked as unable to take
                // tooling. LAS is tested before TScan, so an object matching both is handled by
                // the LAS branch. The probe types below set a specific kind.
                if (tempTarget is LMF.Tracker.Targets.Probes.ActiveProbes.TScans.LAS)
                {

                    targAtt.canAccommodateTooling = false;
                }
                else if (tempTarget is LMF.Tracker.Targets.Probes.ActiveProbes.TScans.TScan)
                {

                    targAtt.canAccommodateTooling = false;
                }
                else if (tempTarget is LMF.Tracker.Targets.Probes.ActiveProbes.TProbes.TProbe)
                {
                    targAtt.targType = targetType.TPROBE;
                }
                else if (tempTarget is LMF.Tracker.Targets.Probes.ActiveProbes.TMacs.TMacBasic)
                {
                    targAtt.targType = targetType.TMACBASIC;
                }
                else if (tempTarget is LMF.Tracker.Targets.Probes.ActiveProbes.TMacs.TMacExtended)
                {
                    targAtt.targType = targetType.TMACEXTENDED;
                }
                else if (tempTarget is LMF.Tracker.Targets.Probes.ActiveProbes.TMacs.TMacFrame)
                {
                    targAtt.targType = targetType.TMACFRAME;
                }
                else if (tempTarget is LMF.Tracker.Targets.Probes.ActiveProbes.TMacs.TMacInspect)
                {
                    targAtt.targType = targetType.TMACINSPEC;
                }
                else if (tempTarget is LMF.Tracker.Targets.Probes.ActiveProbes.TMacs.TMacMultiface)
                {
                    targAtt.targType = targetType.TMACMULTIFACE;
                }

                // Selectability comes from the active probe itself, whatever tip was chosen.
                isTargetSelectable = tempTarget.IsSelectable;
                return true;
            }
            else if (LeicaMF.Tkr.Targets.Selected is LMF.Tracker.Targets.Probes.PassiveProbes.PassiveProbe)
            {
                // Same passive-probe handling as the preselected branch: a non-BProbePlus probe
                // gets radius 12.7, the BPROBEM kind, selectable true and an empty name.
                LMF.Tracker.Targets.Probes.PassiveProbes.BProbes.BProbePlus bProbeM = LeicaMF.Tkr.Targets?.Selected as LMF.Tracker.Targets.Probes.PassiveProbes.BProbes.BProbePlus;
                if (bProbeM?.TipCompensation != null)
                {
                    radiusMM = bProbeM.TipCompensation.BallRadius.Value;
                }
                else
                {
                    radiusMM = 12.7;
                }
                targAtt.targType = targetType.BPROBEM;
                isTargetSelectable = bProbeM?.IsSelectable ?? true;
                name = bProbeM?.ProductName + bProbeM?.Name;
                return true;
            }

            // Selected targets that are not reflectors, active probes or passive probes end here
            // with the defaults.
            return false;

        }

        /// <summary>
        /// Reports the last target the operator could pick in a list. A selected BProbePlus is
        /// reported directly; a selected passive probe of another type gives false. For anything
        /// else, including a selected reflector or active probe, the answer comes from PreSelected,
        /// and only a reflector there gives true.
        /// </summary>
        public override bool GetLastSelectedSelectableTarget(out double radiusMM, out string name, out TargetAttributes targAtt)
        {
            radiusMM = 19.05;
            name = "None Set";
            targAtt = new TargetAttributes();
            targAtt.targType = targetType.UNKNOWN;

            //Check if selected target is of type selectable
            if (LeicaMF.Tkr.Targets?.Selected != null && LeicaMF.Tkr.Targets.Selected is LMF.Tracker.Targets.Probes.PassiveProbes.PassiveProbe)
            {
                LMF.Tracker.Targets.Probes.PassiveProbes.BProbes.BProbePlus bProbeM = LeicaMF.Tkr.Targets?.Selected as LMF.Tracker.Targets.Probes.PassiveProbes.BProbes.BProbePlus;

                if (bProbeM != null)
                {
                    SelectableTarget probe = new SelectableTarget(targetType.BPROBEM, true);

                    if (bProbeM?.TipCompensation != null)
                    {
                        // The same 12.7 fallback radius as GetCurrentTarget applies when the probe
                        // has no tip compensation.
                        radiusMM = bProbeM.TipCompensation.BallRadius.Value;
                    }
                    else
                    {
                        radiusMM = 12.7;
                    }
                    // The name uses the same ProductName plus Name key as SelectTarget.
                    name = bProbeM.ProductName + bProbeM.Name;
                    targAtt.targType = targetType.BPROBEM;
                    return true;
                }

                return false;
            }
            else 
            {
                // With no passive probe selected and nothing preselected, there is no last
                // selectable target to report.
                if (LeicaMF.Tkr.Targets?.PreSelected == null)
                {
                    return false;
                }
                else
                {
                    if (LeicaMF.Tkr.Targets.PreSelected is Reflector)
                    {
                        Reflector tempTarget = LeicaMF.Tkr.Targets.PreSelected as Reflector;
                        radiusMM = tempTarget?.SurfaceOffset.Value ?? 19.05;
                        name = tempTarget?.Name ?? "None Set";

                        // Same case-sensitive, first-match name classification as
                        // GetCurrentTarget.
                        if (name.Contains("RRR"))
                        {
                            targAtt.targType = targetType.RRR;
                        }
                        else if (name.Contains("TBR"))
                        {
                            targAtt.targType = targetType.TBR;
                        }
                        else if (name.Contains("Break"))
                        {
                            targAtt.targType = targetType.BREAKOUTTARGET;
                        }
                        else if (name.Contains("Mirror"))
                        {
                            targAtt.targType = targetType.MIRROR;
                        }
                        else if (name.Contains("Cateye"))
                        {
                            targAtt.targType = targetType.CATEYE;
                        }
                        else if (name.Contains("SCE"))
                        {
                            targAtt.targType = targetType.SPECIAL;
                        }
                        return true;
                    }

                    // A preselected target that is not a reflector, such as an active probe, is
                    // not reported.
                    return false;

                }
            }
        }

        /// <summary>
        /// Builds the list of targets the host may offer for selection, keeping only those with
        /// IsSelectable set. Reflectors are named by ToString() and marked lastSelected when they
        /// match PreSelected. BProbePlus probes are named ProductName plus Name and marked when
        /// they match Selected. Other passive probes and all active probes are left out. More than
        /// one entry can be marked when a reflector matches the preselection and a probe matches
        /// the selection.
        /// </summary>
        public override SelectableTargets GetSelectableTargets()
        {
            SelectableTargets retval = new SelectableTargets();
            bool preselectedFound = false;
            foreach (LMF.Tracker.Targets.Target target in LeicaMF.Tkr.Targets)
            {
                if (target.IsSelectable)
                {
                    Reflector reflector = target as Reflector;
                    if (reflector != null)
                    {
                        SelectableTarget tempTarget = new SelectableTarget(targetType.UNKNOWN, true);
                        // Reflectors are listed under ToString() here, while SelectTarget looks
                        // reflectors up by Name. Host names therefore select correctly only when
                        // the two strings agree.
                        tempTarget.name = reflector.ToString();
                        // Reflectors use their single surface offset for both the radial and the
                        // planar offset.
                        tempTarget.radialOffset = reflector.SurfaceOffset.Value;
                        tempTarget.planarOffset = reflector.SurfaceOffset.Value;
                        tempTarget.lastSelected = false;

                        if (tempTarget.name.Contains("RRR"))
                        {
                            tempTarget.targAtt.targType = targetType.RRR;
                        }
                        else if (tempTarget.name.Contains("TBR"))
                        {
                            tempTarget.targAtt.targType = targetType.TBR;
                        }
                        else if (tempTarget.name.Contains("Break"))
                        {
                            tempTarget.targAtt.targType = targetType.BREAKOUTTARGET;
                        }
                        else if (tempTarget.name.Contains("Mirror"))
                        {
                            tempTarget.targAtt.targType = targetType.MIRROR;
                        }
                        else if (tempTarget.name.Contains("Cateye"))
                        {
                            tempTarget.targAtt.targType = targetType.CATEYE;
                        }
                        else if (tempTarget.name.Contains("SCE"))
                        {
                            tempTarget.targAtt.targType = targetType.SPECIAL;
                        }

                        if (LeicaMF.Tkr.Targets.PreSelected != null)
                        {
                            // ToString() is used on both sides, so the comparison is like for
                            // like; a null PreSelected skips the marking.
                            if (LeicaMF.Tkr.Targets.PreSelected.ToString().Equals(tempTarget.name))
                            {
                                tempTarget.lastSelected = true;
                                preselectedFound = true;
                            }
                        }

                       retval.targets.Add(tempTarget);
                    }
                    else if ((target is LMF.Tracker.Targets.Probes.PassiveProbes.PassiveProbe))
                    {
                        // Only BProbePlus passive probes are listed; other passive probe types
                        // cast to null and are skipped.
                        LMF.Tracker.Targets.Probes.PassiveProbes.BProbes.BProbePlus bProbeM = target as LMF.Tracker.Targets.Probes.PassiveProbes.BProbes.BProbePlus;

                        if (bProbeM != null)
                        {
                            SelectableTarget probe = new SelectableTarget(targetType.BPROBEM, true);
                            probe.name = target.ProductName + target.Name;

                            // Without tip compensation, the probe's offsets stay at whatever the
                            // SelectableTarget constructor set.
                            if (bProbeM?.TipCompensation != null)
                            {
                                probe.radialOffset = bProbeM.TipCompensation.BallRadius.Value;
                                probe.planarOffset = bProbeM.TipCompensation.BallRadius.Value;
                                probe.lastSelected = false;
                            }

                            // Probes are matched against the selected target, not the preselected
                            // one.
                            if (LeicaMF.Tkr.Targets.Selected?.ToString().Equals(probe.name) == true)
                            {
                                probe.lastSelected = true;
                                preselectedFound = true;
                            }

                            retval.targets.Add(probe);
                        }
                    }
                }
            }

            //Prob should let the instrument driver decide which one they want to select if the preselected target is not there
            if (!preselectedFound) //something needs to be last selected. Also at one point the PreselectedTarget was not on the target list which is why this was added.
            {
                // When nothing matched, the first listed target is marked instead. An empty list
                // is returned with nothing marked.
                if (retval.targets.Count > 0)
                {
                    retval.targets[0].lastSelected = true;
                }
            }

            return retval;
        }

        /// <summary>
        /// Selects a target by the name the host got from GetSelectableTargets or GetCurrentTarget.
        /// It returns false only when no reflector or passive probe carries that name. Selecting a
        /// reflector, or finding the target already chosen, returns true. Any name accepted here
        /// may only become PreSelected until the beam is locked, which is why the message below is
        /// sent.
        /// </summary>
        public override bool SelectTarget(string name)
        {
            // This only warns the operator; the selection attempt still goes ahead.
            if(LeicaMF.Tkr.Measurement.Status.Value == EMeasurementStatus.NotReady)
            {
                parent.SendHUDStatusMsgwGenStatStrg(hudStatusType.LOCKINFO_SELECTTARGET, "Leica controller will not set selected target until beam is locked.", false);
            }

            // Reflectors are looked up by Name, but the preselected comparison uses ToString.
            if(LeicaMF.Tkr.Targets.PreSelected?.ToString().Equals(name) != true) //only select target if not already selected, this will make things more efficient
            {
                // Reflectors are matched first by Name, then passive probes by ProductName plus
                // Name. A reflector and a probe with the same key resolve to the reflector.
                Reflector reflector = LeicaMF.Tkr.Targets.OfType<Reflector>().FirstOrDefault(t => t.Name.Equals(name));
                if (reflector == null)
                {
                    LMF.Tracker.Targets.Probes.PassiveProbes.PassiveProbe passiveProbe = LeicaMF.Tkr.Targets.OfType<PassiveProbe>().FirstOrDefault(t => (t.ProductName + t.Name).Equals(name));
                    if (passiveProbe == null)
                    {
                        return false;
                    }
                    else
                    {
                        passiveProbe.Select();
                        return true;
                    }
                }
                else
                {
                    reflector.Select();
                }
            }
            else if (LeicaMF.Tkr.Targets?.Selected != null) //Some of the targets did not select for example the BProbeM though it was preselected
            {
                // Covers a name that matches PreSelected while a passive probe is the actual
                // selection. A different name is looked up and selected in the same order as
                // above. Nothing happens when the selection already matches or is not a passive
                // probe.
                if (LeicaMF.Tkr.Targets.Selected is LMF.Tracker.Targets.Probes.PassiveProbes.PassiveProbe)
                {
                    if(LeicaMF.Tkr.Targets.Selected.ToString().Equals(name) == false)
                    {
                        Reflector reflector = LeicaMF.Tkr.Targets.OfType<Reflector>().FirstOrDefault(t => t.Name.Equals(name));
                        if (reflector == null)
                        {
                            LMF.Tracker.Targets.Probes.PassiveProbes.PassiveProbe passiveProbe = LeicaMF.Tkr.Targets.OfType<PassiveProbe>().FirstOrDefault(t => (t.ProductName + t.Name).Equals(name));
                            if (passiveProbe == null)
                            {
                                return false;
                            }
                            else
                            {
                                passiveProbe.Select();
                                return true;
                            }
                        }
                        else
                        {
                            reflector.Select();
                        }
                    }
                }
            }


            // Also reached after selecting a reflector in either branch above. True therefore
            // means "selected or already selected", not "confirmed on the tracker".
            return true; //IF the target was already selected this will return true.
        }

        /// <summary>
        /// Always true; the host may send measure and stop commands to this class at any time.
        /// </summary>
        public override bool CanAcceptMeasureStopMeasureCommands()
        {
            return true;
        }

        /// <summary>
        /// Returns the probe button mapping, loading the tracker probing default the first time or
        /// whenever the stored set is named "Not Set". The same object is then kept, so
        /// SetProgrammableButtonSet changes persist.
        /// </summary>
        public override ProgrammableButtonSet GetProgrammableButtonSet()
        {
            if (ProgrammableButtonSetTProbe != null)
            {
                if (ProgrammableButtonSetTProbe.Name == "Not Set")
                {
                    ProgrammableButtonSetTProbe = null;
                }
            }
            if (ProgrammableButtonSetTProbe == null || ProgrammableButtonSetTProbe?.Name == "Not Set")
            {
                ProgrammableButtonSetTProbe = ProgrammableButtonsHelper.GetLeicaTrackerProbingProgrammableButtonSet(); //This will be the default if one has not been set yet.
            }
            return ProgrammableButtonSetTProbe;
        }

        public override bool SetProgrammableButtonSet(ProgrammableButtonSet programmableButtonSet)
        {
            if (programmableButtonSet == null)
            {
                return false;
            }
            // The incoming set's functions are copied into the existing set rather than replacing
            // the reference. The field keeps its identity and its Name.
            ProgrammableButtonSetTProbe.SetButtonsFunctions(programmableButtonSet);
            return true;
        }

        /// <summary>
        /// Same lazy default as GetProgrammableButtonSet, but for remote-control buttons, seeded
        /// from the scanning default set.
        /// </summary>
        public override ProgrammableButtonSet GetProgrammableRemoteButtonSet()
        {
            if (ProgrammableButtonSetAP != null)
            {
                if (ProgrammableButtonSetAP.Name == "Not Set")
                {
                    ProgrammableButtonSetAP = null;
                }
            }
            if (ProgrammableButtonSetAP == null || ProgrammableButtonSetAP?.Name == "Not Set")
            {
                ProgrammableButtonSetAP = ProgrammableButtonsHelper.GetLeicaTrackerScanningProgrammableButtonSet(); //This will be the default if one has not been set yet.
            }
            return ProgrammableButtonSetAP;
        }

        public override bool SetRemoteProgrammableButtonSet(ProgrammableButtonSet programmableButtonSet)
        {
            if (programmableButtonSet == null)
            {
                return false;
            }
            // Copies functions into the existing remote set, as SetProgrammableButtonSet does for
            // the probe set.
            ProgrammableButtonSetAP.SetButtonsFunctions(programmableButtonSet);
            return true;
        }

        /// <summary>
        /// Programmable buttons count as active only when the current target resolves to a TProbe.
        /// GetCurrentTarget is called for this, and it may select the first reflector or passive
        /// probe when nothing is selected, so this query can change the tracker's selection.
        /// </summary>
        public override bool ProgrammableButtonsAreActive()
        {
            double radMM = 0.0;
            string name = "";
            bool selectable = true;
            TargetAttributes targAtt = new TargetAttributes();
            targAtt.targType = targetType.UNKNOWN;

            // The initial values of the out variables are overwritten by GetCurrentTarget, so
            // targAtt is a new non-null object afterwards.
            bool curTargSet = GetCurrentTarget(out radMM, out name, out selectable, out targAtt);

            if (curTargSet)
            {
                if (targAtt == null)
                {
                    return false;
                }
                else
                {
                    return targAtt.targType == targetType.TPROBE; //only TProbe
                }
            }

            return false;//false until the target is selected
        }

        /// <summary>
        /// Builds host actions from the tracker's measurement profiles and caches them in
        /// acProfiles. Actions already present are left untouched, so repeat calls keep host edits
        /// and only add actions for newly seen profiles. The tracker's "Stationary" profile yields
        /// two actions, "Stationary" and "Stable Points". "Continuous Distance", "Continuous Time",
        /// "Custom Trigger" and "Touch Trigger" each yield one action of the same name.
        /// </summary>
        public override ActionProfiles GetAcquisitionProfiles()
        {
            if(acProfiles == null)
            {
                acProfiles = new ActionProfiles();
            }

            MeasurementProfileCollection tcController = LeicaMF.Tkr.Measurement.Profiles;
            // Length parameters are offered in the instrument's current length unit, read once per
            // call.
            UnitOfLength.UnitType curLengthUnits = parent.GetInstrumentUnitsProfile().LengthUnits;

            for(int i = 0; i < tcController.Count; i++)
            {
                if(tcController[i].Name == "Stationary")
                {
                    if (!acProfiles.HasActionByName("Stationary"))
                    {
                        InstrumentAction stationaryAction = new InstrumentAction(AcType.AC_TYPE_INSTRUMENT_PNTMEAS);
                        stationaryAction.name = "Stationary";
                        // Accuracy defaults to "Fast". Trackers whose product name contains "40"
                        // also get "Outdoor", which SetCurrentAcquisitionProfile maps to the
                        // tracker profile named "Outdoor" rather than to an accuracy value.
                        ActionParamStringList accuracyParam = new ActionParamStringList("Accuracy", "Fast");
                        accuracyParam.AddMode("Fast", true);
                        accuracyParam.AddMode("Standard", false);
                        accuracyParam.AddMode("Precise", false);
                        if (LeicaMF.Tkr.ProductName.Contains("40"))
                        {
                            accuracyParam.AddMode("Outdoor", false);
                        }
                        stationaryAction.parameters.Add(accuracyParam);
                        // The "Two Face" switch is left out for product names containing "901".
                        // Elsewhere it starts from the tracker profile's current TwoFace value.
                        // Later readers check for its absence.
                        if (!LeicaMF.Tkr.ProductName.Contains("901"))
                        {
                            StationaryMeasurementProfile profile = tcController[i] as StationaryMeasurementProfile;
                            ActionParamBool twoFaceParam = new ActionParamBool("Two Face", profile.TwoFace.Value);
                            stationaryAction.parameters.Add(twoFaceParam);
                        }

                        acProfiles.acs.Add(stationaryAction);
                    }

                    if (!acProfiles.HasActionByName("Stable Points"))
                    {
                        InstrumentAction stablePtsAction = new InstrumentAction(AcType.AC_TYPE_INSTRUMENT_MINMOTIONPNTMEAS);
                        stablePtsAction.name = "Stable Points";
                        // Arguments are name, unit, value, minimum and maximum, as the continuous
                        // profiles below show. Stable space starts at 0.1 within 0.01 to 1000 in
                        // the current length unit, and stable time at 1 second within 0.01 to 100
                        // seconds.
                        LengthActionParamRangedDouble stableSpaceParam = new LengthActionParamRangedDouble("Stable Space", curLengthUnits, 0.1, 0.01, 1000);
                        TimeActionParamRangedDouble stableTimeParam = new TimeActionParamRangedDouble("Stable Time", UnitOfTime.UnitType.SECOND, 1, 0.01, 100);

                        // "Stable Points" has its own accuracy list without "Outdoor".
                        // SetCurrentAcquisitionProfile applies it to the tracker's Stationary
                        // profile when this action is chosen.
                        ActionParamStringList accuracyParam = new ActionParamStringList("Accuracy", "Fast");
                        accuracyParam.AddMode("Fast", true);
                        accuracyParam.AddMode("Standard", false);
                        accuracyParam.AddMode("Precise", false);
                        stablePtsAction.parameters.Add(accuracyParam);

                        stablePtsAction.parameters.Add(stableSpaceParam);
                        stablePtsAction.parameters.Add(stableTimeParam);
                        acProfiles.acs.Add(stablePtsAction);
                    }
                }
            }

            // Second pass over the same profiles for the continuous, custom and touch actions;
            // action order in acProfiles follows these two loops.
            for (int i = 0; i < tcController.Count; i++)
            {
                if (tcController[i].Name == "Continuous Distance")
                {
                    if (!acProfiles.HasActionByName("Continuous Distance"))
                    {
                        InstrumentAction conDistAction = new InstrumentAction(AcType.AC_TYPE_INSTRUMENT_CONDISTPNTMEAS);
                        conDistAction.name = "Continuous Distance";
                        ContinuousDistanceProfile profile = tcController[i] as ContinuousDistanceProfile;
                        // Separation is seeded from the tracker profile's own value and limits, so
                        // the host edits within the range the tracker reports.
                        LengthActionParamRangedDouble sepParam = new LengthActionParamRangedDouble("Separation", curLengthUnits, profile.DistanceSeparation.Value, profile.DistanceSeparation.MinValue, profile.DistanceSeparation.MaxValue);


                        // Stable Start defaults to true, so by default Measure hands continuous
                        // runs on SMRs to the parent's wait-for-stable routine instead of starting
                        // at once.
                        ActionParamBool stableStartParam = new ActionParamBool("Stable Start for SMR", true);
                        ActionParamBool loopToIterateParam = new ActionParamBool("Loop to Iterate for SMR", false);
                        ActionParamBool stableToIterateParam = new ActionParamBool("Stable to Iterate for SMR", false);

                        conDistAction.parameters.Add(sepParam);
                        conDistAction.parameters.Add(stableStartParam);
                        // The iterate options are offered only to product names containing "93" or
                        // "96". Measure treats a missing "Loop to Iterate for SMR" as switched
                        // off.
                        if (LeicaMF.Tkr.ProductName.Contains("93") || LeicaMF.Tkr.ProductName.Contains("96"))
                        {
                            conDistAction.parameters.Add(loopToIterateParam);
                            conDistAction.parameters.Add(stableToIterateParam);
                        }

                        acProfiles.acs.Add(conDistAction);
                    }
                }
                else if (tcController[i].Name == "Continuous Time")
                {
                    if (!acProfiles.HasActionByName("Continuous Time"))
                    {
                        InstrumentAction conTimeAction = new InstrumentAction(AcType.AC_TYPE_INSTRUMENT_CONTIMEPNTMEAS);
                        conTimeAction.name = "Continuous Time";
                        ContinuousTimeProfile profile = tcController[i] as ContinuousTimeProfile;
                        TimeActionParamRangedDouble sepParam = new TimeActionParamRangedDouble("Time Separation", UnitOfTime.UnitType.MILLISECOND, profile.TimeSeparation.Value, profile.TimeSeparation.MinValue, profile.TimeSeparation.MaxValue);
                        ActionParamBool stableStartParam = new ActionParamBool("Stable Start for SMR", true);

                        conTimeAction.parameters.Add(sepParam);
                        conTimeAction.parameters.Add(stableStartParam);
                        acProfiles.acs.Add(conTimeAction);
                    }
                }
                else if (tcController[i].Name == "Custom Trigger")
                {
                    if (!acProfiles.HasActionByName("Custom Trigger"))
                    {
                        InstrumentAction customTrigAction = new InstrumentAction(AcType.AC_TYPE_SCANNINGPNTMEAS);
                        customTrigAction.name = "Custom Trigger";

                        if (tcController[i] is CustomTriggerProfile custompro)
                        {
                            // The triggered-measurement subscription happens only when the action
                            // is first added to acProfiles. Later calls find the action already
                            // there and do not subscribe again.
                            custompro.TriggeredMeasurementsArrived += parent.ProcessTriggeredMeasurement;
                        }

                        CustomTriggerProfile profile = tcController[i] as CustomTriggerProfile;
                        // Each list parameter takes the tracker property's Label as its name and
                        // the current value as its default, with that value's mode preselected.
                        // SetAcquisitionProfiles finds these parameters again by the same Label,
                        // so the label is the key that links host and tracker.
                        ActionParamStringList clkSrcParam = new ActionParamStringList(profile?.ClockSource.Label, profile?.ClockSource.Value.ToString());
                        if (profile?.ClockSource.Value == EClockSource.CLOCK_SOURCE_EXTERN)
                        {
                            clkSrcParam.AddMode(EClockSource.CLOCK_SOURCE_EXTERN.ToString(), true);
                            clkSrcParam.AddMode(EClockSource.CLOCK_SOURCE_INTERN.ToString(), false);
                        }
                        else
                        {
                            clkSrcParam.AddMode(EClockSource.CLOCK_SOURCE_EXTERN.ToString(), false);
                            clkSrcParam.AddMode(EClockSource.CLOCK_SOURCE_INTERN.ToString(), true);

                        }

                        ActionParamStringList startStopPolParam = new ActionParamStringList(profile?.StartStopActiveLevel.Label, profile?.StartStopActiveLevel.Value.ToString());
                        if (profile?.StartStopActiveLevel.Value == EStartStopActiveLevel.STARTSTOP_HIGH)
                        {

                            startStopPolParam.AddMode(EStartStopActiveLevel.STARTSTOP_LOW.ToString(), false);
                            startStopPolParam.AddMode(EStartStopActiveLevel.STARTSTOP_HIGH.ToString(), true);

                        }
                        else
                        {
                            startStopPolParam.AddMode(EStartStopActiveLevel.STARTSTOP_LOW.ToString(), true);
                            startStopPolParam.AddMode(EStartStopActiveLevel.STARTSTOP_HIGH.ToString(), false);
                        }

                        ActionParamStringList startStopSrcParam = new ActionParamStringList(profile?.StartStopSource.Label, profile?.StartStopSource.Value.ToString());
                        if (profile?.StartStopSource.Value == EStartStopSource.STARTSTOP_SOURCE_INTERN)
                        {
                            startStopSrcParam.AddMode(EStartStopSource.STARTSTOP_SOURCE_EXTERN.ToString(), false);
                            startStopSrcParam.AddMode(EStartStopSource.STARTSTOP_SOURCE_INTERN.ToString(), true);

                        }
                        else
                        {
                            startStopSrcParam.AddMode(EStartStopSource.STARTSTOP_SOURCE_EXTERN.ToString(), true);
                            startStopSrcParam.AddMode(EStartStopSource.STARTSTOP_SOURCE_INTERN.ToString(), false);
                        }

                        ActionParamStringList clkTmyParam = new ActionParamStringList(profile?.ClockTransmission.Label, profile?.ClockTransmission.Value.ToString());
                        if (profile?.ClockTransmission.Value == EClockTransmission.CLOCKTRANSMISSION_SINGLE_EVENT)
                        {

                            clkTmyParam.AddMode(EClockTransmission.CLOCKTRANSMISSION_SINGLE_EVENT.ToString(), true);
                            clkTmyParam.AddMode(EClockTransmission.CLOCKTRANSMISSION_SUCCESSIVE_EVENT.ToString(), false);

                        }
                        else
                        {
                            clkTmyParam.AddMode(EClockTransmission.CLOCKTRANSMISSION_SINGLE_EVENT.ToString(), false);
                            clkTmyParam.AddMode(EClockTransmission.CLOCKTRANSMISSION_SUCCESSIVE_EVENT.ToString(), true);
                        }

                        // When the profile cannot be read as a CustomTriggerProfile, the label is
                        // null and value, minimum and maximum fall back to 0.
                        ActionParamIntWithRange packetRateParam = new ActionParamIntWithRange(profile?.PacketRate.Label, profile?.PacketRate.Value ?? 0, profile?.PacketRate.MinValue ?? 0, profile?.PacketRate.MaxValue ?? 0);
                        TimeActionParamRangedDouble minPktTimeDelay = new TimeActionParamRangedDouble(profile?.MinimalTimeDelay.Label, UnitOfTime.UnitType.MILLISECOND, profile?.MinimalTimeDelay.Value ?? 0, profile?.MinimalTimeDelay.MinValue ?? 0, profile?.MinimalTimeDelay.MaxValue ?? 0);
                        // This frequency is not a tracker property. SetAcquisitionProfiles turns
                        // it into the Continuous Time profile's separation; the default is 250
                        // within 1 to 1000.
                        FrequencyParamRangedDouble intSrcMeasFreq = new FrequencyParamRangedDouble("Internal Source Meas Freq", 250, 1, 1000);

                        customTrigAction.parameters.Add(clkSrcParam);
                        customTrigAction.parameters.Add(startStopPolParam);
                        customTrigAction.parameters.Add(startStopSrcParam);
                        customTrigAction.parameters.Add(clkTmyParam);
                        customTrigAction.parameters.Add(packetRateParam);
                        customTrigAction.parameters.Add(minPktTimeDelay);
                        customTrigAction.parameters.Add(intSrcMeasFreq);


                        acProfiles.acs.Add(customTrigAction);
                    }
                }
                else if (tcController[i].Name == "Touch Trigger")
                {
                    if (!acProfiles.HasActionByName("Touch Trigger"))
                    {
                        // Touch Trigger offers no parameters, only the action itself.
                        InstrumentAction touchAction = new InstrumentAction(AcType.AC_TYPE_SINGLEHITPNTMEAS);
                        touchAction.name = "Touch Trigger";
                        acProfiles.acs.Add(touchAction);
                    }
                }
            }

            return acProfiles;
        }

        /// <summary>
        /// Copies host-edited parameters into the cached actions and then pushes them to the
        /// tracker profile with the same name. While a Stable Points run is active, or a
        /// measurement is in progress, it returns true without changing anything. Actions the cache
        /// does not know are skipped. The return value is true when at least one parameter was
        /// copied.
        /// </summary>
        public override bool SetAcquisitionProfiles(ActionProfiles acquisitionProfiles)
        {
            //if something being set immediately return
            if (isStablePtMeasuring)
            {
                return true;
            }
            if(LeicaMF.Tkr.Measurement.Status.Value == EMeasurementStatus.MeasurementInProgress)
            {
                return true;
            }
            
            // Creates the cache if GetAcquisitionProfiles has not run yet. In that case every
            // incoming action is unknown, nothing is copied and false is returned.
            if (acProfiles == null)
            {
                acProfiles = new ActionProfiles();
            }
            bool retval = false;
            foreach (InstrumentAction act in acquisitionProfiles.acs)
            {
                if (acProfiles.HasActionByName(act.name))
                {
                    foreach (IActionParameter param in act.parameters)
                    {
                        // The cached parameter is updated before any range check below. Values
                        // later rejected for the tracker still remain in acProfiles.
                        acProfiles.GetActionByName(act.name).GetParameterByName(param.name).SetEqualTo(param);
                        retval = true;
                    }

                    //then try and set it on the tracker also pick the right one
                    MeasurementProfileCollection tcController = LeicaMF.Tkr.Measurement.Profiles;
                    for (int i = 0; i < tcController.Count; i++)
                    {
                        // "Stable Points" has no tracker profile of its own, so its edits stay
                        // only in the cache. SetCurrentAcquisitionProfile applies them when that
                        // action is chosen.
                        if (tcController[i].Name == act.name)
                        {
                            //set them on the tracker here for only the parameters that apply to that specific acquisition.
                            if (tcController[i].Name == "Stationary")
                            {
                                StationaryMeasurementProfile profile = tcController[i] as StationaryMeasurementProfile;
                                // Unrecognised accuracy values, including "Outdoor", leave the
                                // tracker's accuracy unchanged. Outdoor is handled by a profile
                                // switch in SetCurrentAcquisitionProfile.
                                IActionParamString param = (act.GetParameterByName("Accuracy") as ActionParamStringList).GetSelected();
                                if (param.value == "Fast")
                                {
                                    profile.Accuracy.Value = EAccuracy.ACCURACY_HIGH_SPEED;
                                }
                                else if (param.value == "Standard")
                                {
                                    profile.Accuracy.Value = EAccuracy.ACCURACY_NORMAL;
                                }
                                else if (param.value == "Precise")
                                {
                                    profile.Accuracy.Value = EAccuracy.ACCURACY_HIGH;
                                }

                                // "Two Face" is absent for products where GetAcquisitionProfiles
                                // left it out, so the tracker value is only written when the
                                // parameter exists.
                                ActionParamBool twoFaceParam = (act.GetParameterByName("Two Face") as ActionParamBool);
                                if (twoFaceParam != null)
                                {
                                    profile.TwoFace.Value = twoFaceParam.value;
                                }
                            }
                            else if (tcController[i].Name == "Continuous Time")
                            {
                                ContinuousTimeProfile profile = tcController[i] as ContinuousTimeProfile;
                                IActionParamDoubleWithRange param = (act.GetParameterByName("Time Separation") as IActionParamDoubleWithRange);
                                // Written straight from the host value, which
                                // GetAcquisitionProfiles offered in milliseconds.
                                profile.TimeSeparation.Value = param.value;
                            }
                            else if (tcController[i].Name == "Continuous Distance")
                            {
                                ContinuousDistanceProfile profile = tcController[i] as ContinuousDistanceProfile;
                                IActionParamDoubleWithRange param = (act.GetParameterByName("Separation") as IActionParamDoubleWithRange);
                                profile.DistanceSeparation.Value = param.value;
                            }
                            else if (tcController[i].Name == "Custom Trigger")//if custom trigger gets called for many types.
                            {
                                CustomTriggerProfile profile = tcController[i] as CustomTriggerProfile;
                                if (profile != null)
                                {
                                    // Found by the tracker property's Label, the same name
                                    // GetAcquisitionProfiles gave the parameter. Any string other
                                    // than the EXTERN enum text selects INTERN.
                                    ActionParamStringList clkSrcParam = act.GetParameterByName(profile.ClockSource.Label) as ActionParamStringList;
                                    IActionParamString clkSrcSelected = clkSrcParam.GetSelected();
                                    if (clkSrcSelected.value == EClockSource.CLOCK_SOURCE_EXTERN.ToString())
                                    {
                                        profile.ClockSource.Value = EClockSource.CLOCK_SOURCE_EXTERN;
                                    }
                                    else
                                    {
                                        profile.ClockSource.Value = EClockSource.CLOCK_SOURCE_INTERN;
                                    }

                                    ActionParamStringList startStopPolParam = act.GetParameterByName(profile.StartStopActiveLevel.Label) as ActionParamStringList;
                                    IActionParamString startStopPolSelected = startStopPolParam.GetSelected();
                                    // Only the exact STARTSTOP_HIGH text selects high; any other
                                    // value, including an unexpected one, selects low.
                                    if (startStopPolSelected.value == EStartStopActiveLevel.STARTSTOP_HIGH.ToString())
                                    {
                                        profile.StartStopActiveLevel.Value = EStartStopActiveLevel.STARTSTOP_HIGH;
                                    }
                                    else
                                    {
                                        profile.StartStopActiveLevel.Value = EStartStopActiveLevel.STARTSTOP_LOW;
                                    }

                                    ActionParamStringList startStopSrcParam = act.GetParameterByName(profile.StartStopSource.Label) as ActionParamStringList;
                                    IActionParamString startStopSrcSelected = startStopSrcParam.GetSelected();
                                    // Only the exact EXTERN text selects the external source;
                                    // anything else falls back to internal.
                                    if (startStopSrcSelected.value == EStartStopSource.STARTSTOP_SOURCE_EXTERN.ToString())
                                    {
                                        profile.StartStopSource.Value = EStartStopSource.STARTSTOP_SOURCE_EXTERN;
                                    }
                                    else
                                    {
                                        profile.StartStopSource.Value = EStartStopSource.STARTSTOP_SOURCE_INTERN;
                                    }

                                    ActionParamStringList clkTmyParam = act.GetParameterByName(profile.ClockTransmission.Label) as ActionParamStringList;
                                    IActionParamString clkTmySelected = clkTmyParam.GetSelected();
                                    // Only the exact SINGLE_EVENT text selects single events;
                                    // anything else selects successive events.
                                    if (clkTmySelected.value == EClockTransmission.CLOCKTRANSMISSION_SINGLE_EVENT.ToString())
                                    {
                                        profile.ClockTransmission.Value = EClockTransmission.CLOCKTRANSMISSION_SINGLE_EVENT;

                                    }
                                    else
                                    {
                                        profile.ClockTransmission.Value = EClockTransmission.CLOCKTRANSMISSION_SUCCESSIVE_EVENT;

                                    }

                                    ActionParamIntWithRange packetRateParam = act.GetParameterByName(profile.PacketRate.Label) as ActionParamIntWithRange;
                                    // Out-of-range packet rates are reported on the HUD and the
                                    // tracker keeps its previous value. For example, with a
                                    // maximum of 10, a value of 12 is rejected; 10 itself is
                                    // accepted because both bounds are inclusive.
                                    if (packetRateParam.value < profile.PacketRate.MinValue)
                                    {
                                        parent.SendHUDStatusMsgwGenStatStrg(hudStatusType.ERROR_TRACKER_NOT_RECOVERABLE, "Packet Rate Parameter Less than Minimum Value of " + profile.PacketRate.MinValue, false);
                                    }
                                    else if (packetRateParam.value > profile.PacketRate.MaxValue)
                                    {
                                        parent.SendHUDStatusMsgwGenStatStrg(hudStatusType.ERROR_TRACKER_NOT_RECOVERABLE, "Packet Rate Parameter Greater than Maximum Value of " + profile.PacketRate.MaxValue, false);
                                    }
                                    else
                                    {
                                        profile.PacketRate.Value = packetRateParam.value;
                                    }

                                    IActionParamDoubleWithRange minPktTimeDelay = act.GetParameterByName(profile.MinimalTimeDelay.Label) as IActionParamDoubleWithRange;
                                    // Same inclusive bounds check as the packet rate, applied
                                    // against the tracker's own limits for the minimal time delay.
                                    if (minPktTimeDelay.value < profile.MinimalTimeDelay.MinValue)
                                    {
                                        parent.SendHUDStatusMsgwGenStatStrg(hudStatusType.ERROR_TRACKER_NOT_RECOVERABLE, "Min. Time Delay Parameter Less than Minimum Value of " + profile.MinimalTimeDelay.MinValue, false);
                                    }
                                    else if (minPktTimeDelay.value > profile.MinimalTimeDelay.MaxValue)
                                    {
                                        parent.SendHUDStatusMsgwGenStatStrg(hudStatusType.ERROR_TRACKER_NOT_RECOVERABLE, "Min. Time Delay Parameter Greater than Maximum Value of " + profile.MinimalTimeDelay.MaxValue, false);
                                    }
                                    else
                                    {
                                        profile.MinimalTimeDelay.Value = minPktTimeDelay.value;
                                    }

                                    IActionParamDoubleWithRange intSrcMeasFreq = act.GetParameterByName("Internal Source Meas Freq") as IActionParamDoubleWithRange;
                                    // The accepted range here is 1 to 1000 Hz, as offered to the
                                    // host in GetAcquisitionProfiles.
                                    if(intSrcMeasFreq.value < 1)
                                    {
                                        parent.SendHUDStatusMsgwGenStatStrg(hudStatusType.ERROR_TRACKER_NOT_RECOVERABLE, "Internal Meas Frequency Less than Minimum Value of " + 1, false);
                                    }
                                    else if (intSrcMeasFreq.value > 1000)
                                    {
                                        parent.SendHUDStatusMsgwGenStatStrg(hudStatusType.ERROR_TRACKER_NOT_RECOVERABLE, "Internal Meas Frequency Greater than Maximum Value of " + 1000, false);
                                    }
                                    else
                                    {
                                        // The frequency is converted to a period in milliseconds
                                        // on the Continuous Time profile: 250 Hz gives 4 ms, 1 Hz
                                        // gives 1000 ms, and 1000 Hz gives 1 ms. With no such
                                        // profile nothing is written. SingleOrDefault throws if
                                        // the tracker reports more than one.
                                        ContinuousTimeProfile conTimeProfile = (from c in LeicaMF.Tkr.Measurement.Profiles.OfType<ContinuousTimeProfile>() select c).SingleOrDefault();
                                        if (conTimeProfile != null)
                                        {
                                            conTimeProfile.TimeSeparation.Value = 1000 / intSrcMeasFreq.value;
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            //this is needed so that the other measurement profiles will still pull latest parameters
                            if(tcController[i].Name == "Outdoor" && act.name == "Stationary")
                            {
                                // Reached when the host edits "Stationary" and the loop meets the
                                // tracker's "Outdoor" profile. The Two Face value is written to
                                // the Stationary profile again, so it holds whichever of the two
                                // profiles is later selected.
                                for (int j = 0; j < tcController.Count; j++)
                                {
                                    if (tcController[j].Name == "Stationary")
                                    {
                                        StationaryMeasurementProfile otherProfile = tcController[j] as StationaryMeasurementProfile;
                                        ActionParamBool twoFaceParam = (act.GetParameterByName("Two Face") as ActionParamBool);
                                        if (twoFaceParam != null)
                                        {
                                            otherProfile.TwoFace.Value = twoFaceParam.value;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return retval;
        }

        /// <summary>
        /// Reports the active action name to the host. A missing selection or a null name gives "".
        /// The tracker's "Stationary" and "Outdoor" profiles are reported as activeProfile when one
        /// is set, otherwise as "Stationary". For example, the tracker on "Outdoor" with
        /// activeProfile "Stable Points" reports "Stable Points". Any other profile is reported
        /// under its own tracker name.
        /// </summary>
        public override String GetCurrentAcquisitionProfile()
        {
            if (LeicaMF.Tkr.Measurement.Profiles.Selected == null)
            {
                return "";
            }

            if(LeicaMF.Tkr.Measurement.Profiles.Selected.Name == null)
            {
                return "";
            }

            if (LeicaMF.Tkr.Measurement.Profiles.Selected.Name.Contains("Outdoor") || LeicaMF.Tkr.Measurement.Profiles.Selected.Name.Contains("Stationary"))
            {

                if (string.IsNullOrEmpty(activeProfile) == false)
                {
                    return activeProfile;
                }
                return "Stationary";

            }

            return LeicaMF.Tkr.Measurement.Profiles.Selected.Name;
        }

        /// <summary>
        /// Switches the tracker to the profile behind a host action and applies that action's
        /// cached Stationary settings first. It returns true without switching in three cases: a
        /// repeated name right after a drive command, an active Stable Points run, or a measurement
        /// in progress. Stable Points runs on the tracker's Stationary profile, and an accuracy of
        /// "Outdoor" selects the "Outdoor" profile. It returns false when the tracker rejects the
        /// switch, and it relies on acProfiles already being filled.
        /// </summary>
        public override  bool SetCurrentAcquisitionProfile(string acProfileName)
        {
            if (parent._lastCommandWasDrive && activeProfile == acProfileName) //if command was drive then don't select a profile since queued motion must be deleted.
            {
                // The drive flag is cleared only when the requested name equals activeProfile. For
                // any other name the flag stays set for Measure to read.
                parent._lastCommandWasDrive = false;
                return true;
            }

            if (isStablePtMeasuring)
            {
                // Clearing here is what makes the next Measure("Stable Points") start a new run;
                // Measure reads the flag before calling this method.
                isStablePtMeasuring = false;
                return true;
            }
            if (LeicaMF.Tkr.Measurement.Status.Value == EMeasurementStatus.MeasurementInProgress)
            {
                isStablePtMeasuring = false;
                return true;
            }

            

            // Unknown names leave activeProfile unchanged but still go on to select a tracker
            // profile with that name.
            if (acProfiles.HasActionByName(acProfileName))
            {
                activeProfile = acProfileName;
            }

            //To highlight the two modes in this driver one is called OUTDOOR
            if (acProfileName.Contains("Stationary"))
            {
                MeasurementProfileCollection tcController = LeicaMF.Tkr.Measurement.Profiles;

                for (int i = 0; i < tcController.Count; i++)
                {
                    if(tcController[i].Name == "Stationary")
                    {
                        ActionParamBool twoFaceParam = acProfiles.GetActionByName("Stationary").GetParameterByName("Two Face") as ActionParamBool;
                        StationaryMeasurementProfile profile = tcController[i] as StationaryMeasurementProfile;
                        
                        if (profile != null)
                        {
                            // A missing "Two Face" parameter, as on products that omit it,
                            // switches two-face measuring off.
                            profile.TwoFace.Value = twoFaceParam?.value ?? false;

                            IActionParamString paramAccuracy = (acProfiles.GetActionByName("Stationary")?.GetParameterByName("Accuracy") as ActionParamStringList)?.GetSelected();
                            if (paramAccuracy != null)
                            {
                                if (paramAccuracy.value == "Fast")
                                {
                                    profile.Accuracy.Value = EAccuracy.ACCURACY_HIGH_SPEED;
                                }
                                else if (paramAccuracy.value == "Standard")
                                {
                                    profile.Accuracy.Value = EAccuracy.ACCURACY_NORMAL;
                                }
                                else if (paramAccuracy.value == "Precise")
                                {
                                    profile.Accuracy.Value = EAccuracy.ACCURACY_HIGH;
                                }
                            }
                            else
                            {
                                // When no accuracy is selected, the fast mode is used as the
                                // default.
                                profile.Accuracy.Value = EAccuracy.ACCURACY_HIGH_SPEED; //default setting to speed
                            }
                        }
                    }
                }
            }
            else if (acProfileName.Contains("Stable Points"))
            {
                // Only the local name changes, so the code below selects the tracker's Stationary
                // profile while activeProfile keeps "Stable Points". GetCurrentAcquisitionProfile
                // then reports "Stable Points".
                acProfileName = "Stationary"; //set the mode to stationary and Accuracy to the Stable Points Accuracy level
                MeasurementProfileCollection tcController = LeicaMF.Tkr.Measurement.Profiles;

                for (int i = 0; i < tcController.Count; i++)
                {
                    if (tcController[i].Name == "Stationary")
                    {
                        StationaryMeasurementProfile profile = tcController[i] as StationaryMeasurementProfile;
                        // The accuracy comes from the Stable Points action, and two-face is forced
                        // off for these runs.
                        IActionParamString paramAccuracy = (acProfiles.GetActionByName("Stable Points").GetParameterByName("Accuracy") as ActionParamStringList).GetSelected();
                        if (profile != null)
                        {
                            profile.TwoFace.Value = false; //always set two face to false when using "Stable Points"
                        }

                        if (paramAccuracy.value == "Fast")
                        {
                            profile.Accuracy.Value = EAccuracy.ACCURACY_HIGH_SPEED;
                        }
                        else if (paramAccuracy.value == "Standard")
                        {
                            profile.Accuracy.Value = EAccuracy.ACCURACY_NORMAL;
                        }
                        else if (paramAccuracy.value == "Precise")
                        {
                            profile.Accuracy.Value = EAccuracy.ACCURACY_HIGH;
                        }
                    }
                }
            }


            // Stable Points reaches this branch too under the name "Stationary". The Stationary
            // action's accuracy therefore decides whether the Outdoor profile is chosen.
            if (acProfileName.Contains("Stationary")) //Handle both Stationary & Outdoor
            {
                IActionParamString paramAccuracy = (acProfiles.GetActionByName("Stationary").GetParameterByName("Accuracy") as ActionParamStringList)?.GetSelected();
                if (paramAccuracy != null && paramAccuracy.value == "Outdoor")
                {
                    // First throws InvalidOperationException when the tracker has no profile named
                    // "Outdoor". When Outdoor is already selected the method returns true without
                    // calling Select.
                    MeasurementProfile outdoorProfile = (from t in LeicaMF.Tkr.Measurement.Profiles where t.Name.Equals("Outdoor") select t).First();
                    if (outdoorProfile != null && outdoorProfile.Name != LeicaMF.Tkr.Measurement.Profiles.Selected.Name)
                    {
                        try
                        {
                            // Only LmfException is caught. It is logged, shown on the HUD with its
                            // description and suggested solution, and turned into false; other
                            // exceptions reach the caller.
                            outdoorProfile.Select();
                        }
                        catch (LmfException err)
                        {
                            string msg = "Following Exceptions were thrown:";
                            msg += err.Number + " " + err.Title + " " + err.Message;
                            logger.Debug("LLLLLLLL exception starting measurement: " + msg);
                            parent.SendHUDStatusMsgwGenStatStrg(hudStatusType.ERROR_TRACKER_NOT_RECOVERABLE, err.Title + System.Environment.NewLine + err.Description + System.Environment.NewLine + err.Solution, false);
                            return false;
                        }
                    }
                    else
                    {
                        return outdoorProfile != null;
                    }
                }
                else
                {
                    // Switches only when the tracker is not already on the requested profile,
                    // which avoids a redundant Select.
                    if (LeicaMF.Tkr.Measurement.Profiles.Selected.Name.Equals(acProfileName) == false)
                    {
                        MeasurementProfile outdoorProfile = (from t in LeicaMF.Tkr.Measurement.Profiles where t.Name.Equals(acProfileName) select t).First();
                        if (outdoorProfile != null && outdoorProfile.Name != LeicaMF.Tkr.Measurement.Profiles.Selected.Name)
                        {
                            try
                            {
                                outdoorProfile.Select();
                            }
                            catch (LmfException err)
                            {
                                string msg = "Following Exceptions were thrown:";
                                msg += err.Number + " " + err.Title + " " + err.Message;
                                logger.Debug("LLLLLLLL exception starting measurement: " + msg);
                                parent.SendHUDStatusMsgwGenStatStrg(hudStatusType.ERROR_TRACKER_NOT_RECOVERABLE, err.Title + System.Environment.NewLine + err.Description + System.Environment.NewLine + err.Solution, false);
                                return false;
                            }
                        }
                        else
                        {
                            return outdoorProfile != null;
                        }
                    }
                    else
                    {
                        return true;
                    }
                }
            }
            else
            {
                // Other actions switch to the tracker profile with exactly the same name, such as
                // "Continuous Time". A name with no matching tracker profile makes First throw.
                if (LeicaMF.Tkr.Measurement.Profiles.Selected.Name.Equals(acProfileName) == false)
                {
                    MeasurementProfile outdoorProfile = (from t in LeicaMF.Tkr.Measurement.Profiles where t.Name.Equals(acProfileName) select t).First();
                    if (outdoorProfile != null && outdoorProfile.Name != LeicaMF.Tkr.Measurement.Profiles.Selected.Name)
                    {
                        try
                        {
                            outdoorProfile.Select();
                        }
                        catch (LmfException err)
                        {
                            string msg = "Following Exceptions were thrown:";
                            msg += err.Number + " " + err.Title + " " + err.Message;
                            logger.Debug("LLLLLLLL exception starting measurement: " + msg);
                            parent.SendHUDStatusMsgwGenStatStrg(hudStatusType.ERROR_TRACKER_NOT_RECOVERABLE, err.Title + System.Environment.NewLine + err.Description + System.Environment.NewLine + err.Solution, false);
                            return false;
                        }
                    }
                    else
                    {
                        return outdoorProfile != null;
                    }
                }
                else
                {
                    return true;
                }
            }
            // Reached only after a successful Select in one of the branches above.
            return true;
        }

        /// <summary>
        /// No action updates on hardware button presses yet: updatedProfile is always null and the
        /// result always false.
        /// </summary>
        public override bool InstrumentActionButtonPress(InstrumentAction profile, out InstrumentAction updatedProfile)
        {
            //Don't need to do anything yet, but this method can be used if the instrument wants to update Actions/Profiles when a hardware button is pressed.
            //some instruments might not end measurements automatically for example.
            updatedProfile = null;
            return false;
        }

        /// <summary>
        /// Measures with whatever action SetCurrentAcquisitionProfile last accepted. activeProfile
        /// must already name a cached action, or the overload returns false.
        /// </summary>
        public bool Measure()
        {
            // The add-in restarts a stopped run here, so a Stable Points flag left from it is not
            // taken as a second request.
            isStablePtMeasuring = false;
            return Measure(activeProfile);
        }

        /// <summary>
        /// Starts a measurement for the named host action. It refuses while the parent reports a
        /// scanner, switches the tracker profile, and checks the beam state with short retries. It
        /// then applies continuous-mode settings and either hands off to the parent's
        /// wait-for-stable routine or starts the tracker measurement directly. Stable Points and an
        /// already running measurement on trackers whose product name lacks "40" are treated as
        /// toggles: the second request stops the run and returns false.
        /// </summary>
        public override bool Measure(string acquisitionName)
        {
            if(parent.scannerOn)
            {
                return false;
            }

            // SetCurrentAcquisitionProfile can clear both flags, so their values are taken before
            // the call.
            bool commandWasDrive = parent._lastCommandWasDrive; //needed later after transitioning to the right mode
            // Likewise read before it, because that call clears isStablePtMeasuring.
            bool wasStablePtMeasuring = isStablePtMeasuring;

            bool retVal = SetCurrentAcquisitionProfile(acquisitionName);
            if (retVal == false)
            {
                return retVal;
            }

            // A name accepted by the profile switch but missing from acProfiles, such as a raw
            // tracker profile name, ends here with false.
            InstrumentAction ac = acProfiles.GetActionByName(acquisitionName);

            if(ac == null)
            {
                return false;
            }

            if (LeicaMF.Tkr.Targets.Selected is LMF.Tracker.Targets.Probes.ActiveProbes.ActiveProbe)
            {
                // For active probes, a NotReady status blocks every action except the min-motion
                // (Stable Points) action, which is allowed through. After this check, active
                // probes skip straight to the Stable Points and start logic below.
                if (LeicaMF.Tkr.Measurement.Status.Value == EMeasurementStatus.NotReady && ac.actionType != AcType.AC_TYPE_INSTRUMENT_MINMOTIONPNTMEAS)//Dont start another one if already measuring
                {
                    if (ac.actionType != AcType.AC_TYPE_INSTRUMENT_MINMOTIONPNTMEAS)//If Stable then it's ok for this method to be called
                    {
                        parent.SendHUDStatusMsg(hudStatusType.LOCKINFO_ALREADYMEASURING); //could not start it because already measuring
                        return false;
                    }
                }
            }
            else
            {
                // On reflectors and passive probes, a stationary point request that meets NotReady
                // is retried after 250 ms and again after another 250 ms before giving up.
                // Trackers whose product name contains "40" skip this wait.
                if (!LeicaMF.Tkr.ProductName.Contains("40") && LeicaMF.Tkr.Measurement.Status.Value == EMeasurementStatus.NotReady && ac.actionType == AcType.AC_TYPE_INSTRUMENT_PNTMEAS)//Even if it was stopped it might still be stopping, when it does stop it will get started again.
                {
                    InsertDelay(250);
                    if (LeicaMF.Tkr.Measurement.Status.Value == EMeasurementStatus.NotReady)
                    {
                        InsertDelay(250);
                        if (LeicaMF.Tkr.Measurement.Status.Value == EMeasurementStatus.NotReady)
                        {
                            parent.SendHUDStatusMsg(hudStatusType.LOCKINFO_ALREADYMEASURING); //still measuring after 500ms so this measurement can't start.
                            parent.SendHUDStatusMsg(hudStatusType.LOCKINFO_BEAM_WANDERING); //Just flash this once to let the user know the beam is wandering
                            return false;
                        }
                    }
                }

                // Loop checking is reset on every call. For Continuous Distance, loopVal starts at
                // 6 and, when "Loop to Iterate for SMR" is on, takes the Separation value instead.
                // Values below 2 are doubled once, so 1.5 becomes 3 and 0.5 becomes 1.
                parent.loopCheckOn = false;
                if (ac.actionType == AcType.AC_TYPE_INSTRUMENT_CONDISTPNTMEAS)
                {
                    parent.loopVal = 6;
                    ActionParamBool confBool = ac.GetParameterByName("Loop to Iterate for SMR") as ActionParamBool;
                    if (confBool != null)
                    {
                        if (confBool?.value == true)
                        {
                            IActionParamDoubleWithRange dParam2 = ac.GetParameterByName("Separation") as IActionParamDoubleWithRange;
                            if (dParam2 != null)
                            {
                                parent.loopVal = dParam2.value;
                                parent.loopCheckOn = true;
                                if (parent.loopVal < 2)
                                {
                                    parent.loopVal *= 2;
                                }
                            }
                        }
                    }
                }

                if (ac.actionType == AcType.AC_TYPE_INSTRUMENT_CONDISTPNTMEAS || ac.actionType == AcType.AC_TYPE_INSTRUMENT_CONTIMEPNTMEAS)
                {
                    // With Stable Start on, which is the default, the parent waits for the target
                    // to settle and restarts the measurement itself. This call returns true
                    // without starting anything, and the drive handling below is skipped.
                    ActionParamBool confBool = ac.GetParameterByName("Stable Start for SMR") as ActionParamBool;
                    if (confBool != null)
                    {
                        if (confBool?.value == true)
                        {
                            parent.BeginWaitForStableAndRestartMeas();
                            return true;
                        }
                    }
                } //end of  (ac.actionType == AcType.AC_TYPE_INSTRUMENT_CONDISTPNTMEAS || ac.actionType == AcType.AC_TYPE_INSTRUMENT_CONTIMEPNTMEAS)

                if(commandWasDrive)
                {
                    // After a drive command, when the parent waits for lock, two-face is switched
                    // off on the selected stationary profile. This runs after the profile switch
                    // above, so the setting applied there does not undo it.
                    if(parent.waitForLockAfterDriveToPoint)//this is processed after transitioning to measure profile. Apply for all lock machines (a-35,a-30,a-20)
                    {
                        StationaryMeasurementProfile s = LeicaMF.Tkr.Measurement.Profiles.Selected as StationaryMeasurementProfile;
                        if (s?.TwoFace.Value == true)
                        {
                            s.TwoFace.Value = false;
                        }
                    }
                }
            } //end of if (LeicaMF.Tkr.Targets.Selected is LMF.Tracker.Targets.Probes.ActiveProbes.ActiveProbe)
        
        


    // Stable Points is a toggle. The first call marks the run and lets the parent wait for
    // stability; a call while the run is marked clears it, stops the measurement and returns
    // false.
    if (acquisitionName == "Stable Points")
            {
                if (wasStablePtMeasuring == false)
                {
                    isStablePtMeasuring = true;
                    parent.BeginWaitForStableAndRestartMeas();
                    return true;
                }
                else
                {
                    isStablePtMeasuring = false;
                    parent.StopMeasurement();
                    return false; //if stop the requster wants to know if measure has completely stopped. False is used in Stop
                }
            }
            else
            {
                isStablePtMeasuring = false; //make sure it is false at this point since this is not a stable point
            }

            // On trackers whose product name lacks "40", a request during a running measurement
            // only stops it. The caller sees false and has to call again to start a new
            // measurement.
            if (!LeicaMF.Tkr.ProductName.Contains("40"))
            {
                if (LeicaMF.Tkr.Measurement.Status.Value == EMeasurementStatus.MeasurementInProgress)
                {
                    parent.StopMeasurement(); //if already measuring stop then start
                    return false; //if stop the requster wants to know if measure has completely stopped. False is used in Stop
                }
            }

            try
            {
                // measuringPoint is raised only for stationary point actions and is cleared again
                // if the start fails.
                if (ac.actionType == AcType.AC_TYPE_INSTRUMENT_PNTMEAS)
                {
                    parent.measuringPoint = true;
                }

                // The parent's point counter for the run is reset just before starting, so a
                // failed start also leaves it at zero.
                parent.loopPtsTaken = 0;
                LeicaMF.Tkr.Measurement.StartMeasurement();
                return true;
            }
            catch(LmfException err)
            {
                string msg = "Following Exceptions were thrown:\n\n";
                msg += err.Number + " " + err.Title + "\n" + err.Message;
                logger.Debug("LLLLLLLL exception starting measurement: " + msg);
                parent.SendHUDStatusMsgwGenStatStrg(hudStatusType.ERROR_TRACKER_NOT_RECOVERABLE, err.Title + System.Environment.NewLine + err.Description + System.Environment.NewLine + err.Solution, false);
                parent.measuringPoint = false;
                parent.SendHUDStatusMsg(hudStatusType.LOCKINFO_ALREADYMEASURING);
                return false;
            }
        }

        /// <summary>
        /// Stops the named action. For stationary point actions it only ends a pending wait for
        /// stability, restores the beam-state display and returns false, leaving the tracker
        /// measurement itself running. Every other action, including a name missing from
        /// acProfiles, cancels the min-motion wait, stops the measurement and returns true.
        /// </summary>
        public override bool StopMeasure(string acquisitionName)
        {
            if (parent.scannerOn)
            {
                return false;
            }

            isStablePtMeasuring = false;
            
            InstrumentAction ac = acProfiles.GetActionByName(acquisitionName);
            if (ac?.actionType == AcType.AC_TYPE_INSTRUMENT_PNTMEAS)
            {
                if (parent.isWaitingForStable)
                {
                    //still need to stop Min Motion Measurement that happens before a normal PntMeasurement
                    parent.StopWaitForStable();
                    parent.UpdateHUDStatusBeamState(true);
                }

                return false; //if stop the requester wants to know if measure has completely stopped.
            }
            else
            {
                //The tracker driver does not support GetData so it uses the MeasurementEvent to update the screen.  In order to keep the screen updating
                // previous code also cancelled the wait for min motion if that was the profile being used.
                // this is why the call to StopWaitForStable() IS NOT here otherwise the MeasurmentEvent that updates the screen will never be fired
                parent.CancelWaitForMinMotion();
                
                parent.StopMeasurement();

                return true;
            }
        }

        /// <summary>
        /// Enters trigger mode on the Continuous Distance profile. This works only with a reflector
        /// (SMR) or a TProbe, and GetCurrentTarget may select a target first when none is selected.
        /// The distance separation is forced to 1.27 on trackers whose product name lacks "40" and
        /// to 5 on those that contain it. Reflectors start through the parent's wait-for-stable
        /// routine, while a TProbe starts the measurement directly.
        /// </summary>
        public override bool BeginMeasurementTriggerMode()
        {
            if (parent.scannerOn)
            {
                parent.SendHUDStatusMsgwGenStatStrg(hudStatusType.UTILPROB, "Trigger Mode cannot be used with a scanner.", false);
                return false;
            }

            double radMM = 0.0;
            string name = "";
            bool selectable = true;
            TargetAttributes targAtt = new TargetAttributes();
            targAtt.targType = targetType.UNKNOWN;

            bool curTargSet = GetCurrentTarget(out radMM, out name, out selectable, out targAtt);

            if (curTargSet)
            {
                // Targets that resolve to a scanner are refused here as well as through the
                // parent's scannerOn flag above.
                if (targAtt.IsScanner())
                {
                    parent.SendHUDStatusMsgwGenStatStrg(hudStatusType.UTILPROB, "Trigger Mode cannot be used with a scanner.", false);
                    return false;
                }

                if (!targAtt.IsSMR() && (targAtt.targType != targetType.TPROBE))
                {
                    parent.SendHUDStatusMsgwGenStatStrg(hudStatusType.UTILPROB, "Select a Reflector or use TProbe for Trigger Mode.", false);
                    return false;
                }
            }
            else
            {
                return false;
            }


            if (!LeicaMF.Tkr.Measurement.Profiles.Selected.Name.Equals("Continuous Distance"))
            {
                // First throws when the tracker has no "Continuous Distance" profile. A rejected
                // Select is reported on the HUD and gives false.
                MeasurementProfile conDistProfile = (from t in LeicaMF.Tkr.Measurement.Profiles where t.Name.Equals("Continuous Distance") select t).First();
                if (conDistProfile != null && conDistProfile.Name != LeicaMF.Tkr.Measurement.Profiles.Selected.Name)
                {
                    try
                    {
                        conDistProfile.Select();
                    }
                    catch(LmfException err)
                    {
                        string msg = "Following Exceptions were thrown:";
                        msg += err.Number + " " + err.Title + " " + err.Message;
                        logger.Debug("LLLLLLLL exception starting measurement: " + msg);
                        parent.SendHUDStatusMsgwGenStatStrg(hudStatusType.ERROR_TRACKER_NOT_RECOVERABLE, err.Title + System.Environment.NewLine + err.Description + System.Environment.NewLine + err.Solution, false);
                        return false;
                    }
                }
            }

            // If the selected profile is still not Continuous Distance after the switch, trigger
            // mode is not started.
            ContinuousDistanceProfile prof = LeicaMF.Tkr.Measurement.Profiles.Selected as ContinuousDistanceProfile;
            if (prof == null)
            {
                return false;
            }
            if (!LeicaMF.Tkr.ProductName.Contains("40"))
            {
                prof.DistanceSeparation.Value = 1.27; //Default and most accurate setting.
            }
            else
            {
                prof.DistanceSeparation.Value = 5; //AT960 is a bit more noisy in the accuracy department...
            }

            //same work around is used here as all the others, it captures the data and will stop measure when needed
            if (targAtt.targType != targetType.TPROBE)
            {
                parent.BeginWaitForStableAndRestartMeas();
            }
            else
            {
                LeicaMF.Tkr.Measurement.StartMeasurement();
            }
            return true;
        }

        /// <summary>
        /// Leaves trigger mode. The min-motion wait is cancelled before stopping, so a restart it
        /// has queued cannot resume measuring afterwards. Returns false only when the parent
        /// reports a scanner.
        /// </summary>
        public override bool EndMeasurementTriggerMode()
        {
            if (parent.scannerOn)
            {
                return false;
            }

            parent.CancelWaitForMinMotion(); //must wait for a succesful Stop here since the wait for stable might still be going. Otherwise when measurement restarts it will never get cleaned up
            parent.StopMeasurement();
            return true;
        }

        /// <summary>
        /// Position queries are not supported: pos is always null and the result always false.
        /// </summary>
        public override bool QueryPosition(out InstrumentAction pos)
        {
            pos = null;
            return false; //doesn't support this right now
        }

        public override bool HasGraphicViewCameraTransform()
        {
            return true; //true means that this class provides a transform for the hostedview camera. False uses the host implementation.
        }

        /// <summary>
        /// Places the host view camera 50 units along negative Z with the default rotation of a new
        /// NAngleVector.
        /// </summary>
        public override NTransform GetGraphicViewCameraTransform()
        {
            NTransform retval = new NTransform();
            NVector3 nLoc = new NVector3(0, 0, -50);
            retval.SetTranslation(ref nLoc);
            NAngleVector nRot = new NAngleVector();
            retval.SetRotation(nRot);           

            return retval;
        }
        #region Event handling helper ----
        /// <summary>
        /// Manual reset means one registration releases every parked tip-change forward.
        /// </summary>
        private ManualResetEvent _probingEventHandlerWait = new ManualResetEvent(false);

        /// <summary>
        /// Stores the host callbacks and sets the manual-reset event, which releases every
        /// OnTipChange call waiting on it. The event stays set, so later waits return at once.
        /// </summary>
        public override void RegisterProbeEventHandler(ProbeHostEventHandlers handler)
        {
            _hostProbingEventHandlers = handler;
            _probingEventHandlerWait.Set();
        }

        /// <summary>
        /// Subscribes OnTriggerHappened to the tracker's trigger collection when a probe-button
        /// trigger exists, or else when a remote-control trigger exists. Calling it twice without
        /// UnRegisterLeicaProbeEventHandler subscribes twice, so each trigger then runs Measure
        /// twice.
        /// </summary>
        public void RegisterLeicaProbeEventHandler()
        {
            _probeButtonTrigger = LeicaMF.Tkr.Triggers.FirstOrDefault(t => t is BProbeButtonTrigger) as BProbeButtonTrigger;
            if (_probeButtonTrigger != null)
            {
                LeicaMF.Tkr.Triggers.TriggerHappened += OnTriggerHappened;
            }
            else
            {
                // maybe we're using an AP 21c
                _remoteControlTrigger = LeicaMF.Tkr.Triggers.FirstOrDefault(t => t is RemoteControlTrigger) as RemoteControlTrigger;
                if (_remoteControlTrigger != null)
                {
                    LeicaMF.Tkr.Triggers.TriggerHappened += OnTriggerHappened;
                }
            }
        }

        /// <summary>
        /// Repeats the same search as registration and removes the handler when either trigger kind
        /// is present. With neither kind present, nothing is removed.
        /// </summary>
        public void UnRegisterLeicaProbeEventHandler()
        {
            // Unregister from the event handler if subscriber to it
            _probeButtonTrigger = LeicaMF.Tkr.Triggers.FirstOrDefault(t => t is BProbeButtonTrigger) as BProbeButtonTrigger;
            if (_probeButtonTrigger != null)
            {
                LeicaMF.Tkr.Triggers.TriggerHappened -= OnTriggerHappened;
            }
            else
            {
                // maybe we're using an AP 21c
                _remoteControlTrigger = LeicaMF.Tkr.Triggers.FirstOrDefault(t => t is RemoteControlTrigger) as RemoteControlTrigger;
                if (_remoteControlTrigger != null)
                {
                    LeicaMF.Tkr.Triggers.TriggerHappened -= OnTriggerHappened;
                }
            }
        }

        /// <summary>
        /// Forwards a tip change to the host. When the host has not registered yet, the values are
        /// captured in a task that blocks a thread-pool thread on the reset event until
        /// RegisterProbeEventHandler runs. Several early tip changes queue as separate tasks with
        /// no guaranteed order between them.
        /// </summary>
        public void OnTipChange(
            double radiusMM,
            string name,
            bool isTargetSelectable,
            TargetAttributes targAtt)
        {
            if (_hostProbingEventHandlers == null)
            {
                Task.Factory.StartNew(() =>
                {
                    _probingEventHandlerWait.WaitOne();
                    _hostProbingEventHandlers.OnTipChange(radiusMM, name, isTargetSelectable, targAtt);
                });
            }
            else
            {
                _hostProbingEventHandlers.OnTipChange(radiusMM, name, isTargetSelectable, targAtt);
            }
        }

        /// <summary>
        /// Each forwarder from here to the end of the region passes the event to the host only when
        /// callbacks are registered, and drops it otherwise.
        /// </summary>
        public void OnMeasureProfileChange(string name)
        {
            _hostProbingEventHandlers?.OnMeasureProfleChange(name);
        }

        public void OnPointScanStarted()
        {
            _hostProbingEventHandlers?.OnPointScanStarted();
        }

        public void OnPointScanStopped()
        {
            _hostProbingEventHandlers?.OnPointScanStopped();
        }

        public void OnMeasurement(Measurement meas)
        {
            _hostProbingEventHandlers?.OnMeasurement(meas);
        }

        public void OnProbingStarted()
        {
            _hostProbingEventHandlers?.OnPointProbingStarted();
        }

        public void OnProbingStopped()
        {
            _hostProbingEventHandlers?.OnPointProbingStopped();
        }
        #endregion

        /// <summary>
        /// Measures with the currently reported action, but a non-reflector target turns any name
        /// containing "Stable" into "Stationary". The null check covers a target that is still
        /// being selected.
        /// </summary>
        private void MeasureStationaryOrStableDependingOnProbe()
        {
            string newMode = GetCurrentAcquisitionProfile();
            if (LeicaMF.Tkr.Targets?.Selected != null) //For some reason if target is not done being selected this can be null if ap355
            {
                if (!(LeicaMF.Tkr.Targets?.Selected is Reflector) && newMode.Contains("Stable"))
                {
                    newMode = "Stationary";
                }
            }

            Measure(newMode);
        }

        /// <summary>
        /// The trigger and its data are not inspected. Any trigger measures with the current
        /// action, except that a selected BProbePlus always uses "Stationary". Measure can hold
        /// this handler for about 500 ms in its beam-state retries.
        /// </summary>
        private void OnTriggerHappened(Trigger trigger, TriggerEventData data)
        {
            string currAcProfile = GetCurrentAcquisitionProfile();

            if (LeicaMF.Tkr.Targets.Selected is LMF.Tracker.Targets.Probes.PassiveProbes.PassiveProbe)
            {

                if (LeicaMF.Tkr.Targets?.Selected is LMF.Tracker.Targets.Probes.PassiveProbes.BProbes.BProbePlus)
                {
                    currAcProfile = "Stationary";
                }

            }
            Measure(currAcProfile);
        }

        /// <summary>
        /// Rejects a long press mapped to MEASURE_STOP and explains why on the HUD. Every other
        /// combination counts as valid.
        /// </summary>
        private bool IsButtonPressAValidButtonEvent(int buttonNum, eButtonHitType hitType)
        {
            //For example you cannot Measure/Stop on a long press
            if (hitType == eButtonHitType.L && ProgrammableButtonSetTProbe.GetButtonFunction(buttonNum, hitType) == ProgrammableButtonFunctions.MEASURE_STOP)
            {
                parent.SendHUDStatusMsgwGenStatStrg(hudStatusType.UTILPROB, "Measure/Stop should be a short press event.", false);
                return false;
            }

            return true;
        }

        #region BProbe/TProbe method handlers
        /// <summary>
        /// Passes the mapped button to the host only when the press is valid and a button is mapped
        /// to that number and press type.
        /// </summary>
        public void OnTProbeButtonEvent(int buttonNum, eButtonHitType hitType)
        {
            //In FG 7.0 user may press short or long for the same button.  To keep track of history we need a history buffer.
            //In FG 7.5 we will need to know the previous function so it can be stopped.
            if (IsButtonPressAValidButtonEvent(buttonNum, hitType))
            {
                var foundButton = ProgrammableButtonSetTProbe.GetProgButtonForButtonNum(buttonNum, hitType);
                if (foundButton != null)
                {
                    _hostProbingEventHandlers?.OnButtonEvent(foundButton);
                }
            }
        }

        /// <summary>
        /// Passes the remote-control lookup result to the host as it is, without the long-press
        /// check that probe buttons get.
        /// </summary>
        public void OnAP21ButtonEvent(int buttonNum, eButtonHitType hitType)
        {
            _hostProbingEventHandlers?.OnButtonEvent(ProgrammableButtonSetAP.GetProgButtonForButtonNum(buttonNum, hitType));
        }
        #endregion
    }
}
