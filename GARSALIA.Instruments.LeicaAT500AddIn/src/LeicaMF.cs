/*
 * Keeps one tracker instance and two unit labels in static properties shared by all callers.
 */
using LMF.Tracker;

namespace GARSALIA.Instruments.LeicaAT500AddIn
{
    class LeicaMF
    {
        static string _angleUnit;
        static string _lengthUnit;
        public static Tracker Tkr { get; set; }
        /// <summary>
        /// The setter stores a leading space, so "deg" becomes " deg", ready to append after a
        /// number.
        /// </summary>
        public static string AngleUnit { get => _angleUnit; set => _angleUnit = " " + value; }
        public static string LengthUnit { get => _lengthUnit; set => _lengthUnit = " " + value; }
    }
}
