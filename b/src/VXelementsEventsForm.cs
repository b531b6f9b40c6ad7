#define DEBUG
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using VXelementsApi;
using VXelementsApi.Types;


public partial class VXelementsEventsForm : System.Windows.Forms.Form
{
    /// <summary>
    /// Set by DetachFromVXelementsEvents and read nowhere in this file.
    /// </summary>
    private bool userClosingApp;
    private System.ComponentModel.Container components;
    /// <summary>
    /// Guards AttachToVXelementsEvents against subscribing twice and DetachFromVXelementsEvents
    /// against removing handlers that were never added.
    /// </summary>
    bool mIsAttachedToApi;

    // Event invokers to simplify Attach/Detach work, since the Add and Remove parameters must match for the same event handlers
    VXeventInvoker                        mpTrackerPoseChangedEventInvoker;
    VXeventInvoker                        mpActiveProbeChangedEventInvoker;
    VXeventInvoker                        mpProbesChangedEventInvoker;
    VXeventInvoker                        mpStatusChangedEventInvoker;
    VXeventInvoker                        mpProbePositionChangedEventInvoker;
    VXeventInvoker                        mpValidateButtonClickedEventInvoker;
    VXeventInvoker                        mpValidateButtonLongClickedEventInvoker;
    VXeventInvoker                        mpCancelButtonClickedEventInvoker;
    VXeventInvoker                        mpCancelButtonLongClickedEventInvoker;
    VXeventInvoker                        mpArrowUpButtonClickedEventInvoker;
    VXeventInvoker                        mpArrowDownButtonClickedEventInvoker;
    VXprobe.SingleProbingMeasurementEventInvoker          mpSingleProbingMeasurementEventInvoker;
    VXprobe.MultipleProbingMeasurementsEventInvoker       mpMultipleProbingMeasurementsEventInvoker;
    private VXeventInvoker mpScanStartedEventInvoker = null;
    private VXeventInvoker mpScanStoppedEventInvoker = null;
    private VXeventInvoker mpScanChangedEventInvoker = null;

    

    public VXelementsEventsForm() {
        mIsAttachedToApi = false;
        // Tracks whether InitializeComponent finished, so the finally block can tell success from
        // an exception.
        bool initialized = false;
        try
        {
            userClosingApp = false;

            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
            initialized = true;
        }
        finally
        {
            if (!initialized)
            {
                // Releases what InitializeComponent had already created before the exception keeps
                // propagating out of the constructor.
                base.Dispose(true);
            }
        }
    }



    // This method is called by the client to let this form know if the client is just ending the 
    // remote mode of the VXelements program (aquirement of the API and exclusive use of VXelements),
    // in which case the VXelements program will be returned to the normal look (it will exit the remote mode)
    // and it will detach this API client program from the VXelements program (there can be more than on client
    // using the VXelements program, and it stays in the remote mode until its detached from the last client.
    // It detaches by releasing the acquired API.
    public void DetachFromVXelementsEvents(bool _userClosingApp) {
        // Recorded before the connection check, so it is stored even when the API is already
        // disconnected.
        userClosingApp = _userClosingApp;
        // Handlers are only removed while the connection is up, since removal goes through
        // ApiManager.VXelements.
        if (ApiManager.IsConnected) {
            if (mIsAttachedToApi) {
                // Unsubscribed first, so a disconnect raised while the rest are being removed is
                // not handled by this form.
                ApiManager.Disconnected -= VXelementsApi_ApiManager_Disconnected;

                ApiManager.VXelements.Tracker.TrackerPoseChangedEvent.RemoveEvent(mpTrackerPoseChangedEventInvoker);
                ApiManager.VXelements.VXprobe.ActiveProbeChangedEvent.RemoveEvent(mpActiveProbeChangedEventInvoker);
                ApiManager.VXelements.VXprobe.ProbesChangedEvent.RemoveEvent(mpProbesChangedEventInvoker);
                ApiManager.VXelements.VXprobe.StatusChangedEvent.RemoveEvent(mpStatusChangedEventInvoker);
                ApiManager.VXelements.VXprobe.ProbePositionChangedEvent.RemoveEvent(mpProbePositionChangedEventInvoker);
                ApiManager.VXelements.VXprobe.ValidateButtonClickedEvent.RemoveEvent(mpValidateButtonClickedEventInvoker);
                ApiManager.VXelements.VXprobe.ValidateButtonLongClickedEvent.RemoveEvent(mpValidateButtonLongClickedEventInvoker);
                ApiManager.VXelements.VXprobe.CancelButtonClickedEvent.RemoveEvent(mpCancelButtonClickedEventInvoker);
                ApiManager.VXelements.VXprobe.ArrowUpButtonEvent.RemoveEvent(mpArrowUpButtonClickedEventInvoker);
                ApiManager.VXelements.VXprobe.ArrowDownButtonEvent.RemoveEvent(mpArrowDownButtonClickedEventInvoker);
                ApiManager.VXelements.VXprobe.CancelButtonLongClickedEvent.RemoveEvent(mpCancelButtonLongClickedEventInvoker);
                ApiManager.VXelements.VXprobe.SingleProbingMeasurementEvent.RemoveEvent(mpSingleProbingMeasurementEventInvoker);
                ApiManager.VXelements.VXprobe.MultipleProbingMeasurementsEvent.RemoveEvent(mpMultipleProbingMeasurementsEventInvoker);
                ApiManager.VXelements.VXscan.ScanStartedEvent.RemoveEvent(mpScanStartedEventInvoker);
                ApiManager.VXelements.VXscan.ScanStoppedEvent.RemoveEvent(mpScanStoppedEventInvoker);
                ApiManager.VXelements.VXscan.ScanChangedEvent.RemoveEvent(mpScanChangedEventInvoker);
                
            }
        }
        // Cleared even when not connected, so a later attach after reconnecting subscribes again
        // instead of being skipped.
        mIsAttachedToApi = false;
    }



    // The API connection will be acquired by the client before this method is called
    public bool IsConnectedToApi()
    {
        // Reports only the API connection, not whether this form's handlers are attached.
        return ApiManager.IsConnected;
    }



    public bool IsScanningSupported()
    {
        // Unlike the scan queries below, this does not check ApiManager.IsConnected first.
        return ApiManager.VXelements.IsScanningSupported;
    }



    /// <summary>
    /// Both checks have empty bodies, so this always returns true whatever the scanner state.
    /// </summary>
    public bool CheckScannerStatus()
    {
        if (!ApiManager.VXelements.VXscan.IsScanningStarted && ApiManager.VXelements.VXscan.IsReadyToScan) { }
        if (!ApiManager.VXelements.VXremote.IsAvailable) { }
        return true;
    }



    /// <summary>
    /// Returns false when disconnected instead of querying VXscan through a lost connection.
    /// </summary>
    public bool IsReadyToScan() => ApiManager.IsConnected ? ApiManager.VXelements.VXscan.IsReadyToScan : false;

    public bool IsScanningStarted() => ApiManager.IsConnected ? ApiManager.VXelements.VXscan.IsScanningStarted : false;

    public bool IsScanAvailable() => ApiManager.IsConnected ? ApiManager.VXelements.VXscan.IsScanAvailable : false;






    /// <summary>
    /// Sets up a hidden form with no controls; the container is what the Windows Forms dispose
    /// pattern expects.
    /// </summary>
    private void InitializeComponent()
    {
        this.components = new System.ComponentModel.Container();
        this.Size = new System.Drawing.Size(300, 300);
        this.Text = "VXelementsEventsForm";
        this.Padding = new System.Windows.Forms.Padding(0);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.Visible = false;
    }


    #region Uninitialization


    // When this form (thread) is being closed, it releases resources, if needed
    [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
    protected override void Dispose( bool disposing )
    {
        // Managed cleanup runs only on an explicit Dispose; the finalizer path goes straight to
        // the base class.
        if (disposing) {
            try
            {
                ReleaseResources();
            }
            finally
            {
                // In finally so the form's own resources are freed even when ReleaseResources
                // throws.
                base.Dispose(true);
            }
        }
        else
        {
            base.Dispose(false);
        }
    }


    #endregion


    #region Event Handlers


    // Once the client has required to attach to the VXelements program, we add the event handlers 
    // to the API events to monitor them
    public void AttachToVXelementsEvents()
    {
        #region Event Handlers Creation

        // Invokers are created and added only once per attachment; calling this again while
        // attached does nothing.
        if (ApiManager.IsConnected && mIsAttachedToApi == false) {
            mpTrackerPoseChangedEventInvoker                  = new VXeventInvoker(VXelementsApi_Tracker_TrackerPoseChangedEvent);
            mpActiveProbeChangedEventInvoker                  = new VXeventInvoker(VXelementsApi_VXprobe_ActiveProbeChangedEvent);
            mpProbesChangedEventInvoker                       = new VXeventInvoker(VXelementsApi_VXprobe_ProbesChangedEvent);
            mpStatusChangedEventInvoker                       = new VXeventInvoker(VXelementsApi_VXprobe_StatusChangedEvent);
            mpProbePositionChangedEventInvoker                = new VXeventInvoker(VXelementsApi_VXprobe_ProbePositionChangedEvent);
            mpValidateButtonClickedEventInvoker               = new VXeventInvoker(VXelementsApi_VXprobe_ValidateButtonClickedEvent);
            mpValidateButtonLongClickedEventInvoker           = new VXeventInvoker(VXelementsApi_VXprobe_ValidateButtonLongClickedEvent);
            mpArrowUpButtonClickedEventInvoker                = new VXeventInvoker(VXelementsApi_VXprobe_ArrowUpButtonClickedEvent);
            mpArrowDownButtonClickedEventInvoker              = new VXeventInvoker(VXelementsApi_VXprobe_ArrowDownButtonClickedEvent);
            mpCancelButtonClickedEventInvoker                 = new VXeventInvoker(VXelementsApi_VXprobe_CancelButtonClickedEvent);
            mpCancelButtonLongClickedEventInvoker             = new VXeventInvoker(VXelementsApi_VXprobe_CancelButtonLongClickedEvent);
            mpSingleProbingMeasurementEventInvoker            = new VXprobe.SingleProbingMeasurementEventInvoker(VXelementsApi_VXprobe_SingleProbingMeasurementEvent);
            mpMultipleProbingMeasurementsEventInvoker         = new VXprobe.MultipleProbingMeasurementsEventInvoker(VXelementsApi_VXprobe_MultipleProbingMeasurementsEvent);
            mpScanStartedEventInvoker                         = new VXeventInvoker(VXelementsApi_IVXScan_ScanStartedEvent);
            mpScanStoppedEventInvoker                         = new VXeventInvoker(VXelementsApi_IVXScan_ScanStoppedEvent);
            mpScanChangedEventInvoker                         = new VXeventInvoker(VXelementsApi_IVXScan_ScanChangedEvent);

            //Attach to all the events on which we want to read the updated values
            ApiManager.Disconnected += VXelementsApi_ApiManager_Disconnected;
            ApiManager.VXelements.Tracker.TrackerPoseChangedEvent.AddEvent(mpTrackerPoseChangedEventInvoker);
            ApiManager.VXelements.VXprobe.ActiveProbeChangedEvent.AddEvent(mpActiveProbeChangedEventInvoker);
            ApiManager.VXelements.VXprobe.ProbesChangedEvent.AddEvent(mpProbesChangedEventInvoker);
            ApiManager.VXelements.VXprobe.StatusChangedEvent.AddEvent(mpStatusChangedEventInvoker);
            ApiManager.VXelements.VXprobe.ProbePositionChangedEvent.AddEvent(mpProbePositionChangedEventInvoker);
            ApiManager.VXelements.VXprobe.ValidateButtonClickedEvent.AddEvent(mpValidateButtonClickedEventInvoker);
            ApiManager.VXelements.VXprobe.ValidateButtonLongClickedEvent.AddEvent(mpValidateButtonLongClickedEventInvoker);
            ApiManager.VXelements.VXprobe.CancelButtonClickedEvent.AddEvent(mpCancelButtonClickedEventInvoker);
            ApiManager.VXelements.VXprobe.CancelButtonLongClickedEvent.AddEvent(mpCancelButtonLongClickedEventInvoker);
            ApiManager.VXelements.VXprobe.ArrowUpButtonEvent.AddEvent(mpArrowUpButtonClickedEventInvoker);
            ApiManager.VXelements.VXprobe.ArrowDownButtonEvent.AddEvent(mpArrowDownButtonClickedEventInvoker);
            ApiManager.VXelements.VXprobe.SingleProbingMeasurementEvent.AddEvent(mpSingleProbingMeasurementEventInvoker);
            ApiManager.VXelements.VXprobe.MultipleProbingMeasurementsEvent.AddEvent(mpMultipleProbingMeasurementsEventInvoker);
            ApiManager.VXelements.VXscan.ScanStartedEvent.AddEvent(mpScanStartedEventInvoker);
            ApiManager.VXelements.VXscan.ScanStoppedEvent.AddEvent(mpScanStoppedEventInvoker);
            ApiManager.VXelements.VXscan.ScanChangedEvent.AddEvent(mpScanChangedEventInvoker);

            // Set only after every AddEvent succeeds; if one throws, the flag stays false and the
            // earlier subscriptions stay in place.
            mIsAttachedToApi = true;
        }
        #endregion
    }


    #region VXelements to Form events


    // A new position from the chosen mesurement markers (LED stars) from the tracker has arrived. Since we only
    // are interested in this value before a measurement has been taken (for VXMeasure display only) we will not use it here.
    // Instead, we have a measurement event to tell us to show the value. 
    // Note that we are not finalizing the VXelements measurement here, we will have to call ValidateMeasure for this.
    private void VXelementsApi_Tracker_TrackerPoseChangedEvent() {}


    // The active probe has been changed - update our offset TextBox value
    private void VXelementsApi_VXprobe_ActiveProbeChangedEvent(){SetProbeNameAndOffset();}

    // A new array of probes is loaded in VXelements 
    // The user might have selected a new active probe? Anyway, update the probe record
    private void VXelementsApi_VXprobe_ProbesChangedEvent() {SetProbeNameAndOffset();}


    // Either probe selection is valid or not, update our probe TextBox sign accordingly
    private void VXelementsApi_VXprobe_StatusChangedEvent() {SetProbeNameAndOffset();}


    // A multiple measurement event has arrived from VXelements
    private void VXelementsApi_VXprobe_MultipleProbingMeasurementsEvent(float[,] ppPositionArray, float[,] ppDirectionArray, VXprobe.MeasureMode pMeasureMode)
    {
        Debug.WriteLine("VXelementsEventsForm::VXelementsApi_VXprobe_MultipleProbingMeasurementsEvent()");

        int i;
        // Dimension 0 is the measurement count; dimension 1 holds x, y, z. The direction array is
        // assumed to have at least as many rows.
        int len = ppPositionArray.GetLength( 0 );
        for (i = 0; i < len; ++i)
        {
            // Each row is handed on to the client as one measurement.
            Point3dFloat Position = new Point3dFloat(ppPositionArray[i, 0], ppPositionArray[i, 1], ppPositionArray[i, 2]);
            Point3dFloat Direction = new Point3dFloat(ppDirectionArray[i, 0], ppDirectionArray[i, 1], ppDirectionArray[i, 2]);
            ProbingMeasurementArrived?.Invoke(Position, Direction);
        }
    }






    // perform tasks prior to the scan starting
    private void VXelementsApi_IVXScan_ScanStartedEvent()
    {

    }

    private void VXelementsApi_IVXScan_ScanStoppedEvent()
    {

    }


    // the scan measurement has arrived
    private void VXelementsApi_IVXScan_ScanChangedEvent()
    {
        // A scan change is the signal that new scan data is there to be passed on.
        CheckForScannerDataAndSend();
    }
    #endregion

    #endregion
}
