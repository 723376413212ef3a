/*
 * Bundles a robot pose with extra axis values and digital I/O flags. The pose is held twice: as
 * the A, B, C angles in degrees and as the rotation block of mat, with the position in mat's
 * column 3. Constructors that take angles fill both. The fields are public, so code that changes
 * one must update the other, for example through Matrix44.PositionToMatrix.
 */
using System.Windows.Forms;

namespace DataTypes
{
    /// <summary>
    /// All arrays are sized from maxAxes and maxIOs, and both the copy constructor and the +
    /// operator rely on those lengths.
    /// </summary>
    public class RobotState
    {
        /// <summary>
        /// Translation in column 3, rotation in the upper 3x3; it matches A, B, C only if they were
        /// set together.
        /// </summary>
        public Matrix44 mat;      // contains cartesian position and rotation (rotation in ABC-form)
        public double A;          // Rotation A about Euler Z
        public double B;          // Rotation B about Euler Y
        public double C;          // Rotation C about Euler X
        /// <summary>
        /// The hand axes are stored in a Vector3 and copied component by component.
        /// </summary>
        public Vector3 handAxis;           // Angles of Positioning-System-Axis eg: { x = turn left/right (deg), y = pitch (deg) }  
        public double[] axis;  // additional axis... not needed in this case
        public bool[] digitalIn;  // on is true, off is false
        public bool[] digitalOut; // on is true, off is false
        public bool flagSensorOn;      // not needed yet

        /// <summary>
        /// Instance fields are initialized before any constructor body runs, so the arrays below
        /// get 8 and 32 elements.
        /// </summary>
        public int maxAxes = 8; //Upper limit of robot axes
        public int maxIOs = 32; //Upper limit of IOs

        /// <summary>
        /// Leaves A, B, C at 0 with an identity mat, so both forms of the rotation agree.
        /// </summary>
        public RobotState()
        {
            mat = new Matrix44();
            axis = new double[maxAxes];
            digitalIn = new bool[maxIOs];
            digitalOut = new bool[maxIOs];
            handAxis = new Vector3();
            handAxis.x = 0;
            handAxis.x = 0;
            handAxis.x = 0;
            flagSensorOn = false;
        }

        /// <summary>
        /// Deep copy with new arrays and a new matrix, so the two states share no mutable data;
        /// orig's arrays must hold at least maxAxes and maxIOs elements.
        /// </summary>
        public RobotState(RobotState orig)
        {
            mat = new Matrix44();
            axis = new double[maxAxes];
            digitalIn = new bool[maxIOs];
            digitalOut = new bool[maxIOs];
            A = orig.A;
            B = orig.B;
            C = orig.C;
            
            // Copies mat entry by entry instead of sharing the reference.
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    mat[i, j] = orig.mat[i, j];
                }
            }
            // Copies exactly maxAxes entries; longer arrays in orig are truncated.
            for (int i = 0; i < maxAxes; i++)
            {
                axis[i] = orig.axis[i];
            }
            for (int i = 0; i < maxIOs; i++)
            {
                digitalIn[i] = orig.digitalIn[i];
                digitalOut[i] = orig.digitalOut[i];
            }

            handAxis = new Vector3();
            handAxis.x = orig.handAxis.x;
            handAxis.y = orig.handAxis.y;
            handAxis.z = orig.handAxis.z;

            flagSensorOn = orig.flagSensorOn;
        }

        /// <summary>
        /// Only the position is set; rotation stays identity and A, B, C stay 0.
        /// </summary>
        public RobotState(double x, double y, double z)
        {
            mat = new Matrix44();
            mat[0, 3] = (float)x;
            mat[1, 3] = (float)y;
            mat[2, 3] = (float)z;
            
            axis = new double[maxAxes];
            digitalIn = new bool[maxIOs];
            digitalOut = new bool[maxIOs];

            handAxis = new Vector3();
            handAxis.x = 0;
            handAxis.y = 0;
            handAxis.z = 0;

            flagSensorOn = false;
        }

        public RobotState(Vector3 p)
        {
            mat = new Matrix44();
            mat[0, 3] = (float)(p.x);
            mat[1, 3] = (float)(p.y);
            mat[2, 3] = (float)(p.z);
            
            axis = new double[maxAxes];
            digitalIn = new bool[maxIOs];
            digitalOut = new bool[maxIOs];

            handAxis = new Vector3();
            handAxis.x = 0;
            handAxis.y = 0;
            handAxis.z = 0;

            flagSensorOn = false;
        }

        /// <summary>
        /// t gives the position and o gives A, B, C in degrees, stored both as angles and in the
        /// rotation block.
        /// </summary>
        public RobotState(Vector3 t, Vector3 o)
        {
            mat = new Matrix44();
            mat[0, 3] = (float)t.x;
            mat[1, 3] = (float)t.y;
            mat[2, 3] = (float)t.z;
            A = o.x;
            B = o.y;
            C = o.z;

            // ABCToMatrix writes only the 3x3 block, so the translation set above survives.
            mat.ABCToMatrix((float)o.x, (float)o.y, (float)o.z);
            
            axis = new double[maxAxes];
            digitalIn = new bool[maxIOs];
            digitalOut = new bool[maxIOs];

            handAxis = new Vector3();
            handAxis.x = 0;
            handAxis.y = 0;
            handAxis.z = 0;

            flagSensorOn = false;
        }

        /// <summary>
        /// Same as the vector form, taking the six pose values as numbers.
        /// </summary>
        public RobotState(double x, double y, double z, double a, double b, double c)
        {
            mat = new Matrix44();
            mat[0, 3] = (float)x;
            mat[1, 3] = (float)y;
            mat[2, 3] = (float)z;
            A = a;
            B = b;
            C = c;

            mat.ABCToMatrix((float)a, (float)b, (float)c);
            
            axis = new double[maxAxes];
            digitalIn = new bool[maxIOs];
            digitalOut = new bool[maxIOs];

            handAxis = new Vector3();
            handAxis.x = 0;
            handAxis.y = 0;
            handAxis.z = 0;

            flagSensorOn = false;
        }

        ~RobotState()
        {
        }

        /// <summary>
        /// Adds A, B, C and the translation of posB to a copy of posA. The 3x3 block of mat is
        /// copied from posA unchanged, so it no longer matches the new angles until the caller
        /// rebuilds it, e.g. with PositionToMatrix.
        /// </summary>
        public static RobotState operator +(RobotState posA, RobotState posB)
        {
            RobotState pos = new RobotState(posA);
            pos.A += posB.A;
            pos.B += posB.B;
            pos.C += posB.C;
            // For example (10, 0, 0) plus (5, 2, 0) gives position (15, 2, 0).
            pos.mat[0, 3] += posB.mat[0, 3];
            pos.mat[1, 3] += posB.mat[1, 3];
            pos.mat[2, 3] += posB.mat[2, 3];
            return pos;
        }

        public override string ToString()
        {
            // Prints x, y, z then A, B, C with at most one decimal, e.g. 12.34 appears as 12.3.
            return string.Format("({0:0.#}, {1:0.#} ,{2:0.#} --- {3:0.#}, {4:0.#}, {5:0.#})", mat[0, 3], mat[1, 3], mat[2, 3], A, B, C);
        }
    }
}
