namespace GARSALIA.Instruments.AddInFramework
{
    /// <summary>
    /// Carries a notice from an add-in back to the host; ShutdownRequired tells a shutdown request
    /// apart from a plain data pass.
    /// </summary>
    public class HostViewNoticeToApp
    {
        public string AugmentingData { get; }
        public IGarsaliaMinorHostView Payload { get; }
        //This flag tells us why the message was send: Either we need to shutdown the host or we
        //just want to pass data back to the host
        public bool ShutdownRequired { get; }

        public HostViewNoticeToApp(IGarsaliaMinorHostView pay, string data, bool shutdown = false)
        {
            Payload = pay;
            AugmentingData = data;
            ShutdownRequired = shutdown;
        }
    }

    /// <summary>
    /// Describes one discovered add-in; AddIn holds the AddInToken that LoadInstrumentAddIn
    /// expects.
    /// </summary>
    public class AddInInfo
    {
        public object AddIn { get; set; }
        public string FullName { get; set; }
        public string Version { get; set; }
    }
}
