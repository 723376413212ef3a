/*
 * A point or direction in three dimensions with float components, as Matrix44 and RobotState
 * store them. The operators and the cross and dot products work on new vectors and leave their
 * operands unchanged.
 */
namespace DataTypes
{
    public class Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3()
        {
        }

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        /// <summary>
        /// Index 0, 1 and 2 give x, y and z.
        /// </summary>
        public float this[int i]
        {
            get
            {
                if (i == 0)
                    return x;
                if (i == 1)
                    return y;
                return z;
            }
        }

        public static Vector3 operator +(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        }

        public static Vector3 operator *(double s, Vector3 v)
        {
            return new Vector3((float)(s * v.x), (float)(s * v.y), (float)(s * v.z));
        }

        public static Vector3 operator /(Vector3 v, double s)
        {
            return new Vector3((float)(v.x / s), (float)(v.y / s), (float)(v.z / s));
        }

        public static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        }

        public static double Dot(Vector3 a, Vector3 b)
        {
            return a.x * b.x + a.y * b.y + a.z * b.z;
        }
    }
}
