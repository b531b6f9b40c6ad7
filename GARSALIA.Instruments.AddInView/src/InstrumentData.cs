/*
 * Defines the data an instrument add-in and its host pass to each other: status and target kinds,
 * connection settings, weather, level, power and measurement packets. ConnectionAttributes also
 * keeps itself as XML, one file per model. Serialize and DeSerialize both turn the model ID into a
 * path with SavedConnectionFile, and DeSerialize copies what it reads into the current object
 * through SetEqualTo. Measurement collects ProbeMeasurement entries through its Add methods.
 * TargetAttributes sorts a target kind into reflector or scanner groups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using GARSALIA.Core;
using GARSALIA.Logging;

namespace GARSALIA.Instruments
{
    /// <summary>
    /// The kinds of status a StatusChangedEventArgs carries in hudStat, whose default there is
    /// None.
    /// </summary>
    public enum hudStatusType
    {
        None,
        OK,
        NACK,
        MSG,
        NORMAL,
        WAITING,
        DRIVING,
        FACECHANGE,
        ToolBusy,
        UTILPROB,
        ErrorLog,
        WarningLog,
        InformationLog,
        TxtMessageNoTone,
        NotifyMajorFirmwareMismatch,
        ERROR_TRACKER_NOT_RECOVERABLE,
        InitialConnected,
        ConnectedDisconnectRequired,
        ConnectedStabilizing,
        ConnectedInitializing,
        LaserStabilized,
        ReInitedInitialized,
        Disconnected,
        Disconnection,
        ScannerAttach,
        ScannerDetach,
        ScannerSelected,
        ScannerLockWarning,
        PointsMeasuring,
        PointMeasurementStopping,
        PointMeasurementStopped,
        ProbingDataCollectionStable,
        ProbingDataCollectionContinuing,
        LOCKINFO_ALREADYMEASURING,
        LOCKINFO_BEAM_WANDERING,
        LOCKINFO_SELECTTARGET,
        AsyncMoveCannotMove,
        LevelWait,
        LevelFailed,
        LevelAreaDone,
        LevelOffsetDone,
        LevelStreamED
    }

    /// <summary>
    /// Several members are aliases. A member set equal to another has the same number, and the next
    /// plain member counts on from it. So Brk is 4 like BREAKOUTTARGET, and MIRROR is 5. The count
    /// ends with Scanner at 15 and NoScanner at 18. Because of the shared numbers, a switch can
    /// hold only one case per pair. ToString on such a value may give either name.
    /// </summary>
    public enum targetType
    {
        UNKNOWN,
        Reflector,
        RRR,
        TBR,
        BREAKOUTTARGET,
        Brk = BREAKOUTTARGET,
        MIRROR,
        Mirror = MIRROR,
        CATEYE,
        Cateye = CATEYE,
        SPECIAL,
        SCE = SPECIAL,
        BPROBEM,
        BpScan = BPROBEM,
        TPROBE,
        Tprobe = TPROBE,
        TMACBASIC,
        Tmac = TMACBASIC,
        TMACEXTENDED,
        Tmac_ext = TMACEXTENDED,
        TMACFRAME,
        Tmac_frame = TMACFRAME,
        TMACINSPEC,
        Tmac_inspect = TMACINSPEC,
        TMACMULTIFACE,
        Tmac_multi = TMACMULTIFACE,
        Scanner,
        Scanner_MCAS6d,
        Scanner3DCenter,
        NoScanner
    }

    /// <summary>
    /// How a wait for an instrument operation ended; NEW while it is still pending.
    /// </summary>
    public enum procWaitStatus
    {
        /// <summary>
        /// Each pair shares a value: NEW and Waiting are 0, FINISHED_SUCCESS and Completed 1,
        /// FINISHED_FAIL and Failed 2, FINISHED_CANCEL and Aborted 3.
        /// </summary>
        NEW,
        Waiting = NEW,
        FINISHED_SUCCESS,
        Completed = FINISHED_SUCCESS,
        FINISHED_FAIL,
        Failed = FINISHED_FAIL,
        FINISHED_CANCEL,
        Aborted = FINISHED_CANCEL
    }

    public enum PowerType
    {
        Unknown,
        LeicaLiPo,
        USBEIS,
        AC_DC
    }

    /// <summary>
    /// XmlInclude lets XmlSerializer write and read IPAddressConnectionParameter entries held in a
    /// List&lt;ConnectionParameter&gt;, such as ConnectionAttributes.parameters. Any other subclass
    /// stored in that list needs its own XmlInclude before it can be serialized.
    /// </summary>
    [Serializable]
    [XmlInclude(typeof(IPAddressConnectionParameter))]
    public abstract class ConnectionParameter
    {
    }

    [Serializable]
    public class IPAddressConnectionParameter : ConnectionParameter
    {
        public string ipAddress;

        /// <summary>
        /// XmlSerializer builds objects through a public parameterless constructor when it reads
        /// them back.
        /// </summary>
        public IPAddressConnectionParameter()
        {
        }

        public IPAddressConnectionParameter(string ipAddress)
        {
            this.ipAddress = ipAddress;
        }
    }

    /// <summary>
    /// What it takes to connect an instrument model, and what its add-in can do about it. The
    /// last connection that succeeded is kept per model, in the user's local application data.
    /// </summary>
    [Serializable]
    public class ConnectionAttributes
    {
        private static readonly ILogIt logger = LogItFactory.Instance.GetLogger("ConnectionAttributes");

        /// <summary>
        /// Besides naming the model, this ID chooses the file that Serialize writes and DeSerialize
        /// reads.
        /// </summary>
        public string modelID = "";
        public bool hasConnectionParameters;
        public List<ConnectionParameter> parameters = new List<ConnectionParameter>();
        public bool canDiscoverParameters;
        public bool canAcceptReinitializeCommand;
        public bool okToConnectMultipleInstruments;
        public bool hasSimulator;
        public bool hasLevelComp;
        public bool runSimulator;
        public bool setLevelCompOn;

        /// <summary>
        /// XmlSerializer uses this constructor in DeSerialize.
        /// </summary>
        public ConnectionAttributes()
        {
        }

        public ConnectionAttributes(ConnectionAttributes other)
        {
            SetEqualTo(other);
        }

        /// <summary>
        /// Copies every field. parameters gets a new list holding the same ConnectionParameter
        /// objects. Adding or removing entries afterwards leaves other's list alone, but changing
        /// an entry's ipAddress shows in both objects.
        /// </summary>
        public void SetEqualTo(ConnectionAttributes other)
        {
            modelID = other.modelID;
            hasConnectionParameters = other.hasConnectionParameters;
            parameters = new List<ConnectionParameter>(other.parameters);
            canDiscoverParameters = other.canDiscoverParameters;
            canAcceptReinitializeCommand = other.canAcceptReinitializeCommand;
            okToConnectMultipleInstruments = other.okToConnectMultipleInstruments;
            hasSimulator = other.hasSimulator;
            hasLevelComp = other.hasLevelComp;
            runSimulator = other.runSimulator;
            setLevelCompOn = other.setLevelCompOn;
        }

        /// <summary>
        /// Saves these attributes as the last good connection of their model.
        /// </summary>
        public bool Serialize()
        {
            // Any exception, whether from the path, file access or the serializer, is logged as a
            // warning and turned into false, so callers only ever see the bool.
            try
            {
                string file = SavedConnectionFile(modelID);
                // CreateDirectory builds every missing folder on the path and does nothing when
                // the folder already exists, so the first save for a model still works.
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                // File.Create truncates an existing file, so each save replaces the model's
                // earlier one.
                using (var stream = File.Create(file))
                {
                    // XmlSerializer writes public fields and properties only, so the static logger
                    // is not stored.
                    new XmlSerializer(typeof(ConnectionAttributes)).Serialize(stream, this);
                }
                return true;
            }
            catch (Exception ex)
            {
                logger.Warn("Could not save the connection of " + modelID, ex);
                return false;
            }
        }

        /// <summary>
        /// Takes the last good connection saved for this model; false when there is none.
        /// </summary>
        public bool DeSerialize()
        {
            try
            {
                string file = SavedConnectionFile(modelID);
                // A missing file returns false without a log entry. A file that exists but cannot
                // be read is logged in the catch below.
                if (!File.Exists(file))
                {
                    return false;
                }
                using (var stream = File.OpenRead(file))
                {
                    // The read object is copied in through SetEqualTo. This instance is updated in
                    // place, so references to it held elsewhere see the saved values, modelID
                    // included.
                    SetEqualTo((ConnectionAttributes)new XmlSerializer(typeof(ConnectionAttributes)).Deserialize(stream));
                }
                return true;
            }
            catch (Exception ex)
            {
                logger.Warn("Could not read the saved connection of " + modelID, ex);
                return false;
            }
        }

        /// <summary>
        /// Replaces each character that Path.GetInvalidFileNameChars rejects with an underscore and
        /// treats a null model as empty. For example, "Tracker/2" becomes "Tracker_2.xml" on every
        /// platform, since '/' is invalid everywhere. The file sits in a fixed subfolder, then
        /// Connections, under the local application data folder.
        /// </summary>
        private static string SavedConnectionFile(string model)
        {
            string name = new string((model ?? "").Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GARSALIA", "Connections", name + ".xml");
        }
    }

    /// <summary>
    /// A status the add-in reports to the host's HUD, with its message or value.
    /// </summary>
    [Serializable]
    public class StatusChangedEventArgs : EventArgs
    {
        public hudStatusType hudStat = hudStatusType.None;
        public string generalStatusMsg = "";
        public string instrumentName = "";
        public double value1;
    }

    [Serializable]
    public class TargetAttributes
    {
        public targetType targType = targetType.UNKNOWN;
        public bool canAccommodateTooling = true;

        /// <summary>
        /// True for the reflector kinds.
        /// </summary>
        public bool IsSMR()
        {
            // The aliases share these values, so Brk, Mirror, Cateye and SCE also give true.
            // UNKNOWN, the probe and Tmac kinds, the scanners and NoScanner give false.
            switch (targType)
            {
                case targetType.Reflector:
                case targetType.RRR:
                case targetType.TBR:
                case targetType.BREAKOUTTARGET:
                case targetType.MIRROR:
                case targetType.CATEYE:
                case targetType.SPECIAL:
                    return true;
                default:
                    return false;
            }
        }

        public bool IsScanner()
        {
            // NoScanner is not counted as a scanner.
            return targType == targetType.Scanner || targType == targetType.Scanner_MCAS6d || targType == targetType.Scanner3DCenter;
        }
    }

    [Serializable]
    public class SelectableTarget
    {
        public string name = "";
        public double radialOffset;
        public double planarOffset;
        public bool lastSelected;
        public bool isSelectable;
        public TargetAttributes targAtt = new TargetAttributes();

        /// <summary>
        /// Sets only the kind on a fresh TargetAttributes, so canAccommodateTooling starts true,
        /// name starts empty and both offsets start at zero.
        /// </summary>
        public SelectableTarget(targetType type, bool isSelectable)
        {
            targAtt.targType = type;
            this.isSelectable = isSelectable;
        }
    }

    [Serializable]
    public class SelectableTargets
    {
        public List<SelectableTarget> targets = new List<SelectableTarget>();
    }

    [Serializable]
    public class WeatherStationData
    {
        public enum weatherSourceType
        {
            Meter,
            Manual
        }

        public string sourceName = "";
        public weatherSourceType sourceType;
        public UnitOfTemperature temperature = new UnitOfTemperature();
        public UnitOfPressure pressure = new UnitOfPressure();
        public UnitOfHumidity humidity = new UnitOfHumidity();
        /// <summary>
        /// The temperature of the measured part, null where no sensor gives it.
        /// </summary>
        public UnitOfTemperature partTemperature = new UnitOfTemperature();
    }

    [Serializable]
    public class LevelData
    {
        public bool isInternal;
        public string sourceName = "";
        public double levelX;
        public double levelY;
        public bool thresholdExceeded;
        public bool inRange;
    }

    /// <summary>
    /// One power supply of an instrument: its name, kind and level in percent.
    /// </summary>
    [Serializable]
    public class PowerObject
    {
        /// <summary>
        /// Stores level as given, with no range check. The private setters mean only the
        /// constructor and the three Set methods below can change these values.
        /// </summary>
        public PowerObject(string name, PowerType type, double level)
        {
            Name = name;
            Type = type;
            Level = level;
        }

        public string Name { get; private set; }
        public PowerType Type { get; private set; }
        public double Level { get; private set; }

        public void SetName(string name) => Name = name;
        public void SetType(PowerType type) => Type = type;
        public void SetPowerLevel(double level) => Level = level;
    }

    /// <summary>
    /// The power information an add-in sends the host; Power is null for a supply the host need
    /// not show.
    /// </summary>
    [Serializable]
    public class PowerSource
    {
        /// <summary>
        /// Power is read-only after construction and may be null. The host's OnPowerSourceInfo
        /// reads it with ?. for that reason.
        /// </summary>
        public PowerSource(PowerObject power)
        {
            Power = power;
        }

        public PowerObject Power { get; }
    }

    [Serializable]
    public class UnitsProfile
    {
        public UnitOfAngle.UnitType AngleUnits { get; set; }
        public UnitOfLength.UnitType LengthUnits { get; set; }
        public UnitOfTemperature.UnitType TemperatureUnits { get; set; }
        public UnitOfPressure.UnitType PressureUnits { get; set; }
        public UnitOfTime.UnitType TimeUnits { get; set; }
    }

    /// <summary>
    /// One probed point: its position, and for a six-degree-of-freedom probe its whole pose.
    /// </summary>
    [Serializable]
    public class ProbeMeasurement
    {
        /// <summary>
        /// Always filled. For a 6D point it is taken from the transform's translation. For a 3D
        /// point, transform keeps its default.
        /// </summary>
        public NVector3 position;
        public NTransform transform;
        public NVector3 approach;
        public DateTime timeStamp;
        public double temperature;
        public double pressure;
        public double humidity;
    }

    /// <summary>
    /// What an instrument measured, sent to the host as one packet.
    /// </summary>
    [Serializable]
    public class Measurement
    {
        public List<string> info = new List<string>();
        public List<ProbeMeasurement> points = new List<ProbeMeasurement>();

        public void Add3dProbeMeas(NVector3 position, NVector3 approach, DateTime timeStamp)
        {
            // NaN marks weather that was not measured, so readers must test with double.IsNaN,
            // because any == comparison with NaN is false.
            Add3dProbeMeas(position, approach, timeStamp, double.NaN, double.NaN, double.NaN);
        }

        public void Add3dProbeMeas(NVector3 position, NVector3 approach, DateTime timeStamp, double temperature, double pressure, double humidity)
        {
            points.Add(new ProbeMeasurement { position = position, approach = approach, timeStamp = timeStamp, temperature = temperature, pressure = pressure, humidity = humidity });
        }

        public void Add6dProbeMeas(NTransform probe, NVector3 approach, DateTime timeStamp, double temperature, double pressure, double humidity)
        {
            // Filling position from probe.GetTranslation() means code that reads only position
            // handles 3D and 6D points alike.
            points.Add(new ProbeMeasurement { position = probe.GetTranslation(), transform = probe, approach = approach, timeStamp = timeStamp, temperature = temperature, pressure = pressure, humidity = humidity });
        }
    }

    /// <summary>
    /// An update the host asks an instrument to show on its own display.
    /// </summary>
    public interface IUiDisplayUpdate
    {
    }
}
