namespace GARSALIA.Core
{
    public static class Globals
    {
        /// <summary>
        /// Set by a test run, so code that would isolate or block (add-in activation, dialogs)
        /// takes its in-process path instead.
        /// </summary>
        public static bool InUnitTest { get; set; }
    }
}
