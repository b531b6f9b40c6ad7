/*
 * Unit enums that tag measured values. The temperature and pressure classes also hold a bare
 * Value, and the humidity class holds only a Value.
 */
namespace GARSALIA.Core
{
    public class UnitOfLength
    {
        public enum UnitType
        {
            Millimeter
        }
    }

    public class UnitOfAngle
    {
        public enum UnitType
        {
            NRadians
        }
    }

    public class UnitOfTime
    {
        public enum UnitType
        {
            MilliSec,
            /// <summary>
            /// Aliases share a value: MILLISECOND is 0 like MilliSec, and SECOND and SECONDS are 1
            /// like Second, so ToString on 1 may give any of those three names.
            /// </summary>
            MILLISECOND = MilliSec,
            Second,
            SECOND = Second,
            SECONDS = Second
        }
    }

    public class UnitOfTemperature
    {
        public enum UnitType
        {
            Celsius
        }

        public double Value;
    }

    public class UnitOfPressure
    {
        public enum UnitType
        {
            Pascal
        }

        public double Value;
    }

    public class UnitOfHumidity
    {
        public double Value;
    }
}
