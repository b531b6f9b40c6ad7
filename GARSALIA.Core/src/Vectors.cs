using System;

namespace GARSALIA.Core
{
    /// <summary>
    /// A cartesian vector or point, in millimeters where it is a position.
    /// </summary>
    [Serializable]
    public class NVector3
    {
        public double x;
        public double y;
        public double z;

        public NVector3()
        {
        }

        public NVector3(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public double Length()
        {
            return Math.Sqrt(x * x + y * y + z * z);
        }

        /// <summary>
        /// False when any component is NaN or infinite, as for a point that was never set.
        /// </summary>
        public bool IsValid()
        {
            return !double.IsNaN(x) && !double.IsNaN(y) && !double.IsNaN(z) && !double.IsInfinity(x) && !double.IsInfinity(y) && !double.IsInfinity(z);
        }

        public override string ToString()
        {
            return $"({x:0.####}, {y:0.####}, {z:0.####})";
        }
    }

    /// <summary>
    /// A spherical vector as an instrument reads it: r is the distance (D), theta the horizontal
    /// angle (H) counted from the x axis towards y, and phi the vertical angle (V) from the z axis,
    /// so phi 90 is level. Angles are in degrees.
    /// </summary>
    [Serializable]
    public class NVectorSpheric
    {
        public double r;
        public double theta;
        public double phi;

        public NVectorSpheric()
        {
        }

        public NVectorSpheric(NVector3 xyz)
        {
            SetCartesian(xyz);
        }

        /// <summary>
        /// Theta comes out in 0..360 and phi in 0..180; the zero vector gives all zeros.
        /// </summary>
        public void SetCartesian(NVector3 xyz)
        {
            r = xyz.Length();
            if (r <= 0)
            {
                theta = 0;
                phi = 0;
                return;
            }
            theta = Math.Atan2(xyz.y, xyz.x) * 180.0 / Math.PI;
            if (theta < 0)
            {
                theta += 360.0;
            }
            phi = Math.Acos(Math.Max(-1.0, Math.Min(1.0, xyz.z / r))) * 180.0 / Math.PI;
        }

        public NVector3 GetCartesian()
        {
            double t = theta * Math.PI / 180.0;
            double p = phi * Math.PI / 180.0;
            return new NVector3(r * Math.Sin(p) * Math.Cos(t), r * Math.Sin(p) * Math.Sin(t), r * Math.Cos(p));
        }
    }

    /// <summary>
    /// Rotation angles about x, y and z, in degrees.
    /// </summary>
    [Serializable]
    public class NAngleVector
    {
        public enum Component
        {
            X,
            Y,
            Z
        }

        public double x;
        public double y;
        public double z;

        public NAngleVector()
        {
        }

        public NAngleVector(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public override string ToString()
        {
            return $"({x:0.####}, {y:0.####}, {z:0.####})";
        }
    }
}
