using System;
using System.Collections.Generic;
using System.Linq;

namespace GARSALIA.Core
{
    /// <summary>
    /// Checks on a stream of measured positions. Positions are in millimeters, times in seconds.
    /// </summary>
    public static class MeasurementUtilities
    {
        private static readonly object sync = new object();
        private static readonly LinkedList<KeyValuePair<DateTime, NVector3>> history = new LinkedList<KeyValuePair<DateTime, NVector3>>();
        private static readonly Dictionary<double, NVector3> lastMovedValue = new Dictionary<double, NVector3>();
        // The longest window asked for so far; the history is trimmed to it, as all callers share it.
        private static double longestTime;

        /// <summary>
        /// Records position and tells whether the target has stayed within space of it for the
        /// last time seconds: every position recorded in that time lies within space, and the
        /// records reach back at least that far.
        /// </summary>
        public static bool IsStable(NVector3 position, double space, double time)
        {
            DateTime now = DateTime.UtcNow;
            DateTime windowStart = now - TimeSpan.FromSeconds(time);
            lock (sync)
            {
                longestTime = Math.Max(longestTime, time);
                DateTime keepFrom = now - TimeSpan.FromSeconds(longestTime);
                history.AddLast(new KeyValuePair<DateTime, NVector3>(now, position));
                // The newest record at or before the longest window's start is kept, to show how
                // far back the records reach.
                while (history.First.Next != null && history.First.Next.Value.Key <= keepFrom)
                {
                    history.RemoveFirst();
                }
                if (history.First.Value.Key > windowStart)
                {
                    return false;
                }
                DateTime from = history.Last(record => record.Key <= windowStart).Key;
                return history.Where(record => record.Key >= from).All(record => Distance(record.Value, position) <= space);
            }
        }

        /// <summary>
        /// True when value lies farther than tolerance from the last value that moved beyond the
        /// same tolerance, which it then replaces; the first value always counts as moved. Each
        /// tolerance keeps its own last value, so a caller can follow positions and rotations side
        /// by side.
        /// </summary>
        public static bool Moved3dBeyondTolerance(NVector3 value, double tolerance)
        {
            lock (sync)
            {
                if (lastMovedValue.TryGetValue(tolerance, out NVector3 last) && Distance(last, value) <= tolerance)
                {
                    return false;
                }
                lastMovedValue[tolerance] = value;
                return true;
            }
        }

        public static bool MovedFromFixed3dBySetDistance(NVector3 fixedPosition, NVector3 position, double distance)
        {
            return Distance(fixedPosition, position) >= distance;
        }

        /// <summary>
        /// The point distance millimeters in front of position, towards the instrument at the
        /// origin.
        /// </summary>
        public static NVector3 GetApproachVector(NVector3 position, double distance)
        {
            double length = position.Length();
            if (length <= 0)
            {
                return new NVector3(position.x, position.y, position.z);
            }
            double scale = (length - distance) / length;
            return new NVector3(position.x * scale, position.y * scale, position.z * scale);
        }

        private static double Distance(NVector3 a, NVector3 b)
        {
            return new NVector3(a.x - b.x, a.y - b.y, a.z - b.z).Length();
        }
    }
}
