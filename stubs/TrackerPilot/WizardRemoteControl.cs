// Stand-in for the wizard remote control of Leica Tracker Pilot, a separate program that runs the
// tracker's check and compensation wizards. It cannot run a wizard here; its result is computed
// from its arguments alone: the path to Tracker Pilot, the wizard type and the tracker's address.
// An empty path stands for the installed Tracker Pilot; a path that is given must exist.
using System;
using System.IO;
using System.Net;

namespace TrackerPilot.WizardRemoteControl
{
    public enum ECheckWizardType
    {
        Quick_Check,
        Two_Face_Check
    }

    public enum ECompensationWizardType
    {
        Quick_Compensation,
        Full_Compensation
    }

    public enum EWizardResult
    {
        Passed,
        Invalid_Tracker_Pilot_Path,
        Execution_Error,
        Invalid_Type,
        Not_Connected,
        Tolerance_Exceeded,
        User_Cancelled,
        Unexpected_Exception,
        Wizard_Impeded
    }

    public static class WizardRemoteControl
    {
        public static EWizardResult RunWizard(string trackerPilotPath, string password, string ipAddress, ECheckWizardType wizard)
        {
            return Run(trackerPilotPath, ipAddress, Enum.IsDefined(typeof(ECheckWizardType), wizard));
        }

        public static EWizardResult RunWizard(string trackerPilotPath, string password, string ipAddress, ECompensationWizardType wizard)
        {
            return Run(trackerPilotPath, ipAddress, Enum.IsDefined(typeof(ECompensationWizardType), wizard));
        }

        private static EWizardResult Run(string trackerPilotPath, string ipAddress, bool knownWizard)
        {
            if (!string.IsNullOrEmpty(trackerPilotPath) && !File.Exists(trackerPilotPath))
            {
                return EWizardResult.Invalid_Tracker_Pilot_Path;
            }
            if (!knownWizard)
            {
                return EWizardResult.Invalid_Type;
            }
            if (!IPAddress.TryParse(ipAddress, out _))
            {
                return EWizardResult.Not_Connected;
            }
            return EWizardResult.Passed;
        }
    }
}
