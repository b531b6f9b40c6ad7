using System;

namespace GARSALIA.Core
{
    /// <summary>
    /// A rigid transform: a rotation followed by a translation. Rotation angles are in degrees;
    /// SetRotation and GetRotation read them as R = Rx(x) * Ry(y) * Rz(z).
    /// </summary>
    [Serializable]
    public class NTransform
    {
        private double[,] rotation = { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
        private NVector3 translation = new NVector3();
        // The angles last given to SetRotation; null when the rotation was made another way.
        private NAngleVector angles = new NAngleVector();

        public NTransform()
        {
        }

        /// <summary>
        /// A pure rotation by the given angles.
        /// </summary>
        public NTransform(double rx, double ry, double rz)
        {
            SetRotation(new NAngleVector(rx, ry, rz));
        }

        public void SetRotation(NAngleVector angles)
        {
            this.angles = new NAngleVector(angles.x, angles.y, angles.z);
            rotation = Multiply(Multiply(RotX(angles.x), RotY(angles.y)), RotZ(angles.z));
        }

        /// <summary>
        /// Sets the rotation from angles applied about z, then y, then x: R = Rz(z) * Ry(y) * Rx(x).
        /// </summary>
        public void SetZYXRotation(NAngleVector angles)
        {
            this.angles = null;
            rotation = Multiply(Multiply(RotZ(angles.z), RotY(angles.y)), RotX(angles.x));
        }

        public NAngleVector GetRotation()
        {
            double sinY = Math.Max(-1.0, Math.Min(1.0, rotation[0, 2]));
            double y = Math.Asin(sinY);
            double x, z;
            if (Math.Abs(Math.Cos(y)) > 1e-9)
            {
                x = Math.Atan2(-rotation[1, 2], rotation[2, 2]);
                z = Math.Atan2(-rotation[0, 1], rotation[0, 0]);
            }
            else
            {
                // At y = +-90 only x + z or x - z is defined; all of it is put into x.
                x = Math.Atan2(rotation[2, 1], rotation[1, 1]);
                z = 0;
            }
            return new NAngleVector(ToDegrees(x), ToDegrees(y), ToDegrees(z));
        }

        /// <summary>
        /// Replaces one of the rotation angles given to SetRotation, keeping the other two.
        /// </summary>
        public void SetRotationComponent(NAngleVector.Component component, double value, bool inRadians)
        {
            double degrees = inRadians ? ToDegrees(value) : value;
            NAngleVector angles = this.angles ?? GetRotation();
            switch (component)
            {
                case NAngleVector.Component.X:
                    angles.x = degrees;
                    break;
                case NAngleVector.Component.Y:
                    angles.y = degrees;
                    break;
                default:
                    angles.z = degrees;
                    break;
            }
            SetRotation(angles);
        }

        public void SetTranslation(ref NVector3 offset)
        {
            translation = new NVector3(offset.x, offset.y, offset.z);
        }

        public NVector3 GetTranslation()
        {
            return new NVector3(translation.x, translation.y, translation.z);
        }

        /// <summary>
        /// The transform that applies b first and then a.
        /// </summary>
        public static NTransform operator *(NTransform a, NTransform b)
        {
            var result = new NTransform { angles = null };
            result.rotation = Multiply(a.rotation, b.rotation);
            NVector3 moved = Rotate(a.rotation, b.translation);
            result.translation = new NVector3(moved.x + a.translation.x, moved.y + a.translation.y, moved.z + a.translation.z);
            return result;
        }

        public override string ToString()
        {
            return "rotation " + GetRotation() + " translation " + translation;
        }

        private static double ToDegrees(double radians) => radians * 180.0 / Math.PI;

        private static double[,] RotX(double degrees)
        {
            double c = Math.Cos(degrees * Math.PI / 180.0), s = Math.Sin(degrees * Math.PI / 180.0);
            return new[,] { { 1, 0, 0 }, { 0, c, -s }, { 0, s, c } };
        }

        private static double[,] RotY(double degrees)
        {
            double c = Math.Cos(degrees * Math.PI / 180.0), s = Math.Sin(degrees * Math.PI / 180.0);
            return new[,] { { c, 0, s }, { 0, 1, 0 }, { -s, 0, c } };
        }

        private static double[,] RotZ(double degrees)
        {
            double c = Math.Cos(degrees * Math.PI / 180.0), s = Math.Sin(degrees * Math.PI / 180.0);
            return new[,] { { c, -s, 0 }, { s, c, 0 }, { 0, 0, 1 } };
        }

        private static double[,] Multiply(double[,] a, double[,] b)
        {
            var result = new double[3, 3];
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    result[i, j] = a[i, 0] * b[0, j] + a[i, 1] * b[1, j] + a[i, 2] * b[2, j];
                }
            }
            return result;
        }

        private static NVector3 Rotate(double[,] m, NVector3 v)
        {
            return new NVector3(m[0, 0] * v.x + m[0, 1] * v.y + m[0, 2] * v.z,
                                m[1, 0] * v.x + m[1, 1] * v.y + m[1, 2] * v.z,
                                m[2, 0] * v.x + m[2, 1] * v.y + m[2, 2] * v.z);
        }
    }
}
