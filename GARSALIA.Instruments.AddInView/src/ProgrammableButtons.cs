using System;
using System.Collections.Generic;
using System.Linq;
using GARSALIA.Instruments;

namespace GARSALIA.Instruments
{
    /// <summary>
    /// A short (S) or long (L) press of a button.
    /// </summary>
    public enum eButtonHitType
    {
        S,
        L
    }

    public enum ProgrammableButtonFunctions
    {
        NONE,
        MEASURE_STOP,
        NEXT_FEATURE
    }

    /// <summary>
    /// The function a press of one button on a probe or remote runs.
    /// </summary>
    [Serializable]
    public class ProgrammableButton
    {
        public int buttonNum;
        public eButtonHitType hitType;
        public ProgrammableButtonFunctions function;

        public ProgrammableButton(int buttonNum, eButtonHitType hitType, ProgrammableButtonFunctions function)
        {
            this.buttonNum = buttonNum;
            this.hitType = hitType;
            this.function = function;
        }
    }

    [Serializable]
    public class ProgrammableButtonSet
    {
        public string Name;
        public List<ProgrammableButton> buttons = new List<ProgrammableButton>();

        public ProgrammableButtonSet(string name)
        {
            Name = name;
        }

        /// <summary>
        /// The button for that press, or null when the set has none.
        /// </summary>
        public ProgrammableButton GetProgButtonForButtonNum(int buttonNum, eButtonHitType hitType)
        {
            return buttons.FirstOrDefault(b => b.buttonNum == buttonNum && b.hitType == hitType);
        }

        public ProgrammableButtonFunctions GetButtonFunction(int buttonNum, eButtonHitType hitType)
        {
            return GetProgButtonForButtonNum(buttonNum, hitType)?.function ?? ProgrammableButtonFunctions.NONE;
        }

        /// <summary>
        /// Takes the functions of the presses that both sets have; this set keeps its own
        /// buttons and name.
        /// </summary>
        public void SetButtonsFunctions(ProgrammableButtonSet other)
        {
            foreach (ProgrammableButton button in buttons)
            {
                ProgrammableButton source = other.GetProgButtonForButtonNum(button.buttonNum, button.hitType);
                if (source != null)
                {
                    button.function = source.function;
                }
            }
        }
    }
}

namespace HelpersLib
{
    public static class ProgrammableButtonsHelper
    {
        /// <summary>
        /// The default set of a Leica tracker's probe: button 1 measures and stops, button 2 goes
        /// to the next feature; long presses do nothing until the user sets them.
        /// </summary>
        public static ProgrammableButtonSet GetLeicaTrackerProbingProgrammableButtonSet()
        {
            return TwoButtonSet("Leica Tracker Probing");
        }

        /// <summary>
        /// The default set of a Leica tracker's scanner remote, laid out as the probing set.
        /// </summary>
        public static ProgrammableButtonSet GetLeicaTrackerScanningProgrammableButtonSet()
        {
            return TwoButtonSet("Leica Tracker Scanning");
        }

        private static ProgrammableButtonSet TwoButtonSet(string name)
        {
            var set = new ProgrammableButtonSet(name);
            set.buttons.Add(new ProgrammableButton(1, eButtonHitType.S, ProgrammableButtonFunctions.MEASURE_STOP));
            set.buttons.Add(new ProgrammableButton(1, eButtonHitType.L, ProgrammableButtonFunctions.NONE));
            set.buttons.Add(new ProgrammableButton(2, eButtonHitType.S, ProgrammableButtonFunctions.NEXT_FEATURE));
            set.buttons.Add(new ProgrammableButton(2, eButtonHitType.L, ProgrammableButtonFunctions.NONE));
            return set;
        }
    }
}
