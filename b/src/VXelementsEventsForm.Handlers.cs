#define DEBUG
using System;
using System.Diagnostics;
using VXelementsApi;
using VXelementsApi.Types;


// The half of the form that keeps what VXelements reports and hands it on to the client.
public partial class VXelementsEventsForm
{
    // What the client reads of the active probe
    public string ProbeName { get; private set; } = "";
    public float ProbeOffset { get; private set; }

    // Each probing measurement, as a position and a direction
    public event Action<Point3dFloat, Point3dFloat> ProbingMeasurementArrived;

    // The points of a changed scan, one row of x, y, z each
    public event Action<float[,]> ScanDataArrived;



    // Reads the active probe from VXelements; an invalid probe selection keeps its name but is
    // marked, as our probe TextBox sign did
    private void SetProbeNameAndOffset()
    {
        Debug.WriteLine("VXelementsEventsForm::SetProbeNameAndOffset()");
        VXprobe probe = ApiManager.VXelements.VXprobe;
        ProbeName = probe.IsActiveProbeValid ? probe.ActiveProbeName : probe.ActiveProbeName + " (invalid)";
        ProbeOffset = probe.ActiveProbeOffset;
    }


    // Passes the scan points on to the client, if VXelements has a scan to give
    private void CheckForScannerDataAndSend()
    {
        if (!IsScanAvailable()) {
            return;
        }
        float[,] points = ApiManager.VXelements.VXscan.ScanPoints;
        if (points != null && points.GetLength(0) > 0) {
            ScanDataArrived?.Invoke(points);
        }
    }


    // Detaches from VXelements before the form's own components are released
    private void ReleaseResources()
    {
        DetachFromVXelementsEvents(true);
        if (components != null) {
            components.Dispose();
            components = null;
        }
    }


    // The connection to VXelements is lost, and our handlers with it, so a later attach must
    // subscribe again
    private void VXelementsApi_ApiManager_Disconnected(object sender, EventArgs e)
    {
        Debug.WriteLine("VXelementsEventsForm::VXelementsApi_ApiManager_Disconnected()");
        ApiManager.Disconnected -= VXelementsApi_ApiManager_Disconnected;
        mIsAttachedToApi = false;
    }


    // Like the tracker pose, the probe position is only of interest before a measurement is taken
    private void VXelementsApi_VXprobe_ProbePositionChangedEvent() {}


    // The probe buttons are handled by VXelements itself; a measurement they take arrives through
    // the probing measurement events
    private void VXelementsApi_VXprobe_ValidateButtonClickedEvent() {Debug.WriteLine("VXelementsEventsForm::VXelementsApi_VXprobe_ValidateButtonClickedEvent()");}

    private void VXelementsApi_VXprobe_ValidateButtonLongClickedEvent() {Debug.WriteLine("VXelementsEventsForm::VXelementsApi_VXprobe_ValidateButtonLongClickedEvent()");}

    private void VXelementsApi_VXprobe_CancelButtonClickedEvent() {Debug.WriteLine("VXelementsEventsForm::VXelementsApi_VXprobe_CancelButtonClickedEvent()");}

    private void VXelementsApi_VXprobe_CancelButtonLongClickedEvent() {Debug.WriteLine("VXelementsEventsForm::VXelementsApi_VXprobe_CancelButtonLongClickedEvent()");}

    private void VXelementsApi_VXprobe_ArrowUpButtonClickedEvent() {Debug.WriteLine("VXelementsEventsForm::VXelementsApi_VXprobe_ArrowUpButtonClickedEvent()");}

    private void VXelementsApi_VXprobe_ArrowDownButtonClickedEvent() {Debug.WriteLine("VXelementsEventsForm::VXelementsApi_VXprobe_ArrowDownButtonClickedEvent()");}


    // A single measurement event has arrived from VXelements
    private void VXelementsApi_VXprobe_SingleProbingMeasurementEvent(float[] pPosition, float[] pDirection, VXprobe.MeasureMode pMeasureMode)
    {
        Debug.WriteLine("VXelementsEventsForm::VXelementsApi_VXprobe_SingleProbingMeasurementEvent()");
        ProbingMeasurementArrived?.Invoke(new Point3dFloat(pPosition[0], pPosition[1], pPosition[2]), new Point3dFloat(pDirection[0], pDirection[1], pDirection[2]));
    }
}
