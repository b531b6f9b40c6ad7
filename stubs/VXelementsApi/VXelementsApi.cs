// Stand-in for the API of VXelements, a separate 3D-scanning program that is not part of this
// project. It holds the program's state as plain settable values, and a caller plays the program:
// ApiManager.Connect/Disconnect open and lose the connection, and each event's Raise fires it
// as the program would. Only the members that library "b" calls are here.
using System;
using System.Collections.Generic;

namespace VXelementsApi.Types
{
    public struct Point3dFloat
    {
        public Point3dFloat(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public float X { get; }
        public float Y { get; }
        public float Z { get; }
    }
}

namespace VXelementsApi
{
    public delegate void VXeventInvoker();

    /// <summary>
    /// One event of the API; handlers are added and removed as invokers.
    /// </summary>
    public class VXevent<TInvoker> where TInvoker : Delegate
    {
        private readonly List<TInvoker> invokers = new List<TInvoker>();

        public void AddEvent(TInvoker invoker)
        {
            lock (invokers)
            {
                invokers.Add(invoker);
            }
        }

        public void RemoveEvent(TInvoker invoker)
        {
            lock (invokers)
            {
                invokers.Remove(invoker);
            }
        }

        /// <summary>
        /// Calls every invoker added, with the event's arguments.
        /// </summary>
        public void Raise(params object[] arguments)
        {
            TInvoker[] current;
            lock (invokers)
            {
                current = invokers.ToArray();
            }
            foreach (TInvoker invoker in current)
            {
                invoker.DynamicInvoke(arguments);
            }
        }
    }

    public static class ApiManager
    {
        public static bool IsConnected { get; private set; }

        /// <summary>
        /// The connected program; each connection starts with a new one, so handlers added
        /// during an earlier connection are gone.
        /// </summary>
        public static VXelements VXelements { get; private set; } = new VXelements();

        public static event EventHandler Disconnected;

        public static void Connect()
        {
            VXelements = new VXelements();
            IsConnected = true;
        }

        public static void Disconnect()
        {
            IsConnected = false;
            Disconnected?.Invoke(null, EventArgs.Empty);
        }
    }

    public class VXelements
    {
        public Tracker Tracker { get; } = new Tracker();
        public VXprobe VXprobe { get; } = new VXprobe();
        public VXscan VXscan { get; } = new VXscan();
        public VXremote VXremote { get; } = new VXremote();
        public bool IsScanningSupported { get; set; }
    }

    public class Tracker
    {
        public VXevent<VXeventInvoker> TrackerPoseChangedEvent { get; } = new VXevent<VXeventInvoker>();
    }

    public class VXprobe
    {
        public delegate void SingleProbingMeasurementEventInvoker(float[] pPosition, float[] pDirection, MeasureMode pMeasureMode);
        public delegate void MultipleProbingMeasurementsEventInvoker(float[,] ppPositionArray, float[,] ppDirectionArray, MeasureMode pMeasureMode);

        public enum MeasureMode
        {
            Point,
            Continuous
        }

        public VXevent<VXeventInvoker> ActiveProbeChangedEvent { get; } = new VXevent<VXeventInvoker>();
        public VXevent<VXeventInvoker> ProbesChangedEvent { get; } = new VXevent<VXeventInvoker>();
        public VXevent<VXeventInvoker> StatusChangedEvent { get; } = new VXevent<VXeventInvoker>();
        public VXevent<VXeventInvoker> ProbePositionChangedEvent { get; } = new VXevent<VXeventInvoker>();
        public VXevent<VXeventInvoker> ValidateButtonClickedEvent { get; } = new VXevent<VXeventInvoker>();
        public VXevent<VXeventInvoker> ValidateButtonLongClickedEvent { get; } = new VXevent<VXeventInvoker>();
        public VXevent<VXeventInvoker> CancelButtonClickedEvent { get; } = new VXevent<VXeventInvoker>();
        public VXevent<VXeventInvoker> CancelButtonLongClickedEvent { get; } = new VXevent<VXeventInvoker>();
        public VXevent<VXeventInvoker> ArrowUpButtonEvent { get; } = new VXevent<VXeventInvoker>();
        public VXevent<VXeventInvoker> ArrowDownButtonEvent { get; } = new VXevent<VXeventInvoker>();
        public VXevent<SingleProbingMeasurementEventInvoker> SingleProbingMeasurementEvent { get; } = new VXevent<SingleProbingMeasurementEventInvoker>();
        public VXevent<MultipleProbingMeasurementsEventInvoker> MultipleProbingMeasurementsEvent { get; } = new VXevent<MultipleProbingMeasurementsEventInvoker>();

        public string ActiveProbeName { get; set; } = "";
        public float ActiveProbeOffset { get; set; }
        public bool IsActiveProbeValid { get; set; }
    }

    public class VXscan
    {
        public VXevent<VXeventInvoker> ScanStartedEvent { get; } = new VXevent<VXeventInvoker>();
        public VXevent<VXeventInvoker> ScanStoppedEvent { get; } = new VXevent<VXeventInvoker>();
        public VXevent<VXeventInvoker> ScanChangedEvent { get; } = new VXevent<VXeventInvoker>();

        public bool IsScanningStarted { get; set; }
        public bool IsReadyToScan { get; set; }
        public bool IsScanAvailable { get; set; }

        /// <summary>
        /// The points of the current scan, one row of x, y, z each.
        /// </summary>
        public float[,] ScanPoints { get; set; } = new float[0, 3];
    }

    public class VXremote
    {
        public bool IsAvailable { get; set; }
    }
}
