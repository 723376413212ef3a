/*
 * Stores a 4x4 homogeneous transform in a flat float array in row-major order, with the rotation
 * in the upper-left 3x3 block and the translation in column 3. Constructors and setters fill these
 * blocks separately: ABC Euler angles in degrees go through ABCToMatrix or SetRotationABCDeg, and
 * translation goes through SetTranslation or SetColumnVector. MatrixToABC and GetAxisAngle read
 * the rotation back. The operators, inverse and transpose build or change whole matrices, and
 * PositionToMatrix copies a RobotState pose into one.
 */
using System;

namespace DataTypes
{
    /// <summary>
    /// Robust 4x4 point transformations matrix 
    /// </summary>
    public class Matrix44
    {
        /// <summary>
        /// Row-major storage: entry (i, j) is at index 4*i + j, so the translation x, y, z is at
        /// indices 3, 7 and 11.
        /// </summary>
        public float[] mat = new float[16];
        private const double deg2rad = Math.PI / 180;
        private const double rad2deg = 180 / Math.PI;

        /// <summary>
        /// Builds the identity: zero everywhere and ones on the diagonal at indices 0, 5, 10 and
        /// 15.
        /// </summary>
        public Matrix44()
        {
            for (int i = 0; i < (4 * 4); i++)
                this.mat[i] = 0.0f;
            this.mat[0] = 1;
            this.mat[5] = 1;
            this.mat[10] = 1;
            this.mat[15] = 1;
        }

        /// <summary>
        /// Copies all 16 values, so changes to the copy never affect orig.
        /// </summary>
        public Matrix44(Matrix44 orig)
        {
            for (int i = 0; i < (4 * 4); i++)
                this.mat[i] = orig.mat[i];
        }

        /// <summary>
        /// Places x, y, z as the first three columns and p as the translation column; the bottom
        /// row becomes 0, 0, 0, 1.
        /// </summary>
        public Matrix44(Vector3 x, Vector3 y, Vector3 z, Vector3 p)
        {
            this.mat[0] = x.x;
            this.mat[4] = x.y;
            this.mat[8] = x.z;
            this.mat[12] = 0;
            this.mat[1] = y.x;
            this.mat[5] = y.y;
            this.mat[9] = y.z;
            this.mat[13] = 0;
            this.mat[2] = z.x;
            this.mat[6] = z.y;
            this.mat[10] = z.z;
            this.mat[14] = 0;
            this.mat[3] = p.x;
            this.mat[7] = p.y;
            this.mat[11] = p.z;
            this.mat[15] = 1;
        }

        /// <summary>
        /// Starts from the identity and writes the 3x3 block and the translation column, using
        /// degrees for abc.
        /// </summary>
        public Matrix44(Vector3 xyz, Vector3 abc) : this()
        {
            SetRotationABCDeg(abc);
            SetColumnVector(3, xyz);
        }

        /// <summary>
        /// Flat access by storage index 0 to 15, bypassing the row/column mapping.
        /// </summary>
        public float this[int i]
        {
            get
            {
                return this.mat[i];
            }
            set
            {
                this.mat[i] = value;
            }
        }

        /// <summary>
        /// Row i, column j access; indices outside 0..3 map to another entry or to an index beyond
        /// the array.
        /// </summary>
        public float this[int i, int j]
        {
            get
            {
                return this.mat[(4 * i) + j];
            }
            set
            {
                this.mat[(4 * i) + j] = value;
            }
        }


        /// <summary>
        /// Rebuilds the rotation from rs.A, B, C rather than copying rs.mat's 3x3, then copies only
        /// the translation column; row 3 of this matrix is left unchanged.
        /// </summary>
        public void PositionToMatrix(RobotState rs)
        {
            ABCToMatrix((float)rs.A, (float)rs.B, (float)rs.C);
            this[0, 3] = rs.mat[0, 3];
            this[1, 3] = rs.mat[1, 3];
            this[2, 3] = rs.mat[2, 3];
        }

        /// <summary>
        /// Returns the top three entries of the column, e.g. column 3 gives the translation.
        /// </summary>
        public Vector3 GetColumnVector(int col)
        {
            Vector3 v = new Vector3(this[0, col], this[1, col], this[2, col]);
            return v;
        }

        /// <summary>
        /// Writes only rows 0 to 2 of the column; row 3 keeps its value.
        /// </summary>
        public void SetColumnVector(int col, Vector3 v)
        {
            this[0, col] = v[0];
            this[1, col] = v[1];
            this[2, col] = v[2];
        }

        /// <summary>
        /// Returns the first three entries of the row and drops column 3.
        /// </summary>
        public Vector3 GetRowVector(int row)
        {
            Vector3 v = new Vector3(this[row, 0], this[row, 1], this[row, 2]);
            return v;
        }

        /// <summary>
        /// Compares exactly with no tolerance, so a rotation that has rounding error, such as 360
        /// degrees, is not reported as identity.
        /// </summary>
        public bool IsIdentity()
        {
            bool isIdentity = true;
            for (int i = 0; i < 4; ++i)
            {
                for (int j = 0; j < 4; ++j)
                {
                    if (i == j)
                    {
                        if (this[i, j] != 1.0)
                            isIdentity = false;
                    }
                    else
                    {
                        if (this[i, j] != 0.0)
                            isIdentity = false;
                    }

                }
            }


            return isIdentity;
        }


        /// <summary>
        /// Each entry sums a's row i times b's column j, so the result equals a times b in
        /// conventional row-by-column notation; for example rotZ *= rotY stores rotZ times rotY.
        /// </summary>
        public static Matrix44 operator *(Matrix44 a, Matrix44 b)
        {
            Matrix44 c = new Matrix44();

            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++)
                {

                    float sum = 0;
                    for (int k = 0; k < 4; k++)
                    {
                        // All 16 entries, including row 3, take part in the sum.
                        sum = sum + a[i, k] * b[k, j];
                    }
                    c[i, j] = sum;
                }
            }
            return c;
        }

        /// <summary>
        /// Treats v as a point with w = 1, so the translation column is added; row 3 is ignored.
        /// </summary>
        public static Vector3 operator *(Matrix44 m, Vector3 v)
        {
            Vector3 b = new Vector3
            {
                x = m[0, 0] * v.x + m[0, 1] * v.y + m[0, 2] * v.z + m[0, 3] * 1.0f,
                y = m[1, 0] * v.x + m[1, 1] * v.y + m[1, 2] * v.z + m[1, 3] * 1.0f,
                z = m[2, 0] * v.x + m[2, 1] * v.y + m[2, 2] * v.z + m[2, 3] * 1.0f
            };
            return b;
        }


        /// <summary>
        /// Transform a rotation in Z-Y-X Euler angels (ABC) into a rotation matrix
        /// </summary>
        /// <param name="A">Z-Angle</param>
        /// <param name="B">Y-Angle</param>
        /// <param name="C">X-Angle</param>
        public void ABCToMatrix(float A, float B, float C)
        {
            // Local float constant, separate from the class-level double one, so the whole
            // calculation stays in float.
            float deg2rad = 0.017453292f;
            float a = A * deg2rad;
            float b = B * deg2rad;
            float c = C * deg2rad;

            float sa = (float)Math.Sin(a);
            float ca = (float)Math.Cos(a);
            float sb = (float)Math.Sin(b);
            float cb = (float)Math.Cos(b);
            float sc = (float)Math.Sin(c);
            float cc = (float)Math.Cos(c);

            // Entries equal Rz(A) times Ry(B) times Rx(C) in the upper 3x3 only; translation and
            // row 3 are untouched. For example A = 90, B = C = 0 gives row 0 = (0, -1, 0) and row
            // 1 = (1, 0, 0).
            this[0, 0] = (ca * cb);
            this[0, 1] = (ca * sb * sc - sa * cc);
            this[0, 2] = (ca * sb * cc + sa * sc);
            this[1, 0] = (sa * cb);
            this[1, 1] = (sa * sb * sc + ca * cc);
            this[1, 2] = (sa * sb * cc - ca * sc);
            this[2, 0] = (-sb);
            this[2, 1] = (cb * sc);
            this[2, 2] = (cb * cc);
        }

        /// <summary>
        /// Inverse of ABCToMatrix: B comes from the third row and lies in -90..90 degrees, and A
        /// and C follow from it. The ref inputs are only overwritten, never read.
        /// </summary>
        public void MatrixToABC(ref float A, ref float B, ref float C)
        {
            double alpha, beta, gamma; // will be radian in the end!
            double eps = 0.001;
            // atan2 of -r20 over the length of (r00, r10) yields B in radians; for the identity it
            // gives atan2(0, 1) = 0.
            beta = Math.Atan2(-this[2, 0], Math.Sqrt(this[0, 0] * this[0, 0] + this[1, 0] * this[1, 0]));
            // Within 0.001 rad of plus or minus 90 degrees, A and C cannot be told apart, so A is
            // fixed at 0 and all of the rotation about the vertical goes into C.
            if (Math.Abs(beta - (Math.PI / 2)) < eps)
            {
                alpha = 0;
                gamma = Math.Atan2(this[0, 1], this[1, 1]);
            }
            else if (Math.Abs(beta + (Math.PI / 2)) < eps)
            {
                alpha = 0;
                gamma = -Math.Atan2(this[0, 1], this[1, 1]);
            }
            else
            {
                // cos(B) is positive here, so dividing both atan2 arguments by it keeps the
                // quadrant. For the A = 90 example, atan2(1, 0) gives A = 90 degrees.
                double tempCos = Math.Cos(beta);
                alpha = (Math.Atan2(this[1, 0] / tempCos, this[0, 0] / tempCos));
                gamma = (Math.Atan2(this[2, 1] / tempCos, this[2, 2] / tempCos));
            }
            // aa, bb, cc temporarily (must be radian before with Arctan2)
            alpha *= rad2deg;
            // The ref outputs are assigned only after all three angles are finished.
            beta *= rad2deg;    // careful not to use B in here, because if is as reference!
            gamma *= rad2deg;

            A = (float)alpha;
            B = (float)beta;
            C = (float)gamma;
        }

        /// <summary>
        /// Delegates to the float version, so the results carry float precision; the incoming
        /// values are not used.
        /// </summary>
        public void MatrixToABC(ref double A, ref double B, ref double C)
        {
            float a = (float)A;
            float b = (float)B;
            float c = (float)C;
            MatrixToABC(ref a, ref b, ref c);
            A = a;
            B = b;
            C = c;
        }


        /// <summary>
        /// Set the matrix as the specified axis-rotation matrix as given in
        /// Craig [2005].  The default system for rotating is fixed
        /// </summary>
        /// <param name="axis">The axis to rotate about</param>
        /// <param name="ang">The angle in degrees to rotate</param>
        public void SetRotationDeg(string axis, double ang)
        {
            // Converts degrees to radians, e.g. 90 becomes pi/2, and rebuilds the 3x3 block.
            SetRotationRad(axis, ang * Math.PI / 180);
        }

        /// <summary>
        /// Overwrites only the upper 3x3 with a rotation about one axis; translation and row 3 stay
        /// as they were.
        /// </summary>
        public void SetRotationRad(string axis, double ang)
        {
            float sa, ca;

            ca = (float)Math.Cos(ang);
            sa = (float)Math.Sin(ang);

            // Axis names are case-sensitive lowercase "x", "y" or "z".
            if (axis == "x")
            {
                this[0, 0] = 1;
                this[0, 1] = 0;
                this[0, 2] = 0;

                this[1, 0] = 0;
                this[1, 1] = (ca);
                this[1, 2] = -(sa);

                this[2, 0] = 0;
                this[2, 1] = (sa);
                this[2, 2] = (ca);

            }
            else if (axis == "y")
            {

                this[0, 0] = (ca);
                this[0, 1] = 0;
                this[0, 2] = (sa);

                this[1, 0] = 0;
                this[1, 1] = 1;
                this[1, 2] = 0;

                this[2, 0] = -(sa);
                this[2, 1] = 0;
                this[2, 2] = (ca);
            }
            else if (axis == "z")
            {
                this[0, 0] = (ca);
                this[0, 1] = -(sa);
                this[0, 2] = 0;

                this[1, 0] = (sa);
                this[1, 1] = (ca);
                this[1, 2] = 0;

                this[2, 0] = 0;
                this[2, 1] = 0;
                this[2, 2] = 1;
            }
            else
            {
                // Any other axis string throws before anything is written.
                throw new Exception("in Matrix44: Axis descriptor not known");
            }
        }

        /// <summary>
        /// Maps ori's x, y, z to the A, B, C angles in degrees.
        /// </summary>
        public void SetRotationABCDeg(Vector3 ori)
        {
            SetRotationABCDeg(ori.x, ori.y, ori.z);
        }

        /// <summary>
        /// Builds three fresh single-axis rotations and combines them with the product operator,
        /// which fixes the order in which they are applied.
        /// </summary>
        public void SetRotationABCDeg(double a, double b, double c)
        {
            Matrix44 rotZ = new Matrix44();
            Matrix44 rotY = new Matrix44();
            Matrix44 rotX = new Matrix44();
            rotZ.SetRotationDeg("z", a);
            rotY.SetRotationDeg("y", b);
            // The operator's order applies: this stores rotZ times rotY, and the next step puts
            // rotX behind that, as ABCToMatrix does.
            rotZ *= rotY;
            rotX.SetRotationDeg("x", c);
            rotZ *= rotX;

            // Copies only the 3x3 block, so this matrix keeps its translation and bottom row.
            for (int i = 0; i < 3; ++i)
                for (int j = 0; j < 3; ++j)
                    this[i, j] = rotZ[i, j];
        }

        /// <summary>
        /// Writes column 3 only; the rotation block is unchanged.
        /// </summary>
        public void SetTranslation(float x, float y, float z)
        {
            this[0, 3] = x;
            this[1, 3] = y;
            this[2, 3] = z;
        }

        public void SetTranslation(double x, double y, double z)
        {
            this[0, 3] = (float)x;
            this[1, 3] = (float)y;
            this[2, 3] = (float)z;
        }

        /// <summary>
        /// Reads the rotation of the 3x3 block as an angle in degrees, 0 to 180, and an axis
        /// vector.
        /// </summary>
        public void GetAxisAngle(ref Vector3 axis, ref double angle)
        {
            // For mathematical details, please see: http://en.wikipedia.org/wiki/Rotation_matrix

            double trace = this.Trace();
            // The 3x3 trace of a rotation equals 1 + 2 cos(angle). A 90 degree turn about z has
            // trace 1, so arg is 0 and the angle is 90.
            double arg = (trace - 1) / 2;

            // Cut off to prevent complex number as possible rounding error
            if (arg > 1)
                arg = 1;
            else if (arg < -1)
                arg = -1;

            // The value is clamped to -1..1 beforehand so rounding cannot give Acos an argument
            // outside its domain.
            double angleRad = Math.Acos(arg);
            angle = angleRad * rad2deg;

            // The threshold is in degrees; below it the matrix is treated as no rotation.
            if (Math.Abs(angle) > 0.00001)
            {
                axis = new Vector3();
                axis.x = this[2, 1] - this[1, 2];
                axis.y = this[0, 2] - this[2, 0];
                axis.z = this[1, 0] - this[0, 1];

                // For the z example the raw z component is 1 - (-1) = 2, divided by 2 sin(90)
                // gives the unit axis (0, 0, 1).
                axis = axis / (2 * Math.Sin(angleRad));
            }
            else
            {
                // If angle is zero, there is no rotation, so any axis could be chosen.
                axis = new Vector3(0, 0, 1);
            }

            // alternatively based on http://en.wikipedia.org/wiki/Matrix_to_Euler_angles#Matrix_to_Axis.2FAngle
        }

        /// <summary>
        /// Rotates the three columns of the 3x3 block about axis by angle degrees using Rodrigues'
        /// formula; angles below 0.0001 degrees return without change. The axis must be unit length
        /// for the result to stay a pure rotation.
        /// </summary>
        public void RotateAxisAngle(Vector3 axis, double angle)
        {
            // Based on "Rotation Matrix" - http://en.wikipedia.org/wiki/Rotation_matrix

            if (Math.Abs(angle) < 0.0001) return;

            // Angle is converted from degrees with the class constant.
            double cosAngle = Math.Cos(angle * deg2rad);
            double sinAngle = Math.Sin(angle * deg2rad);

            // Columns are the rotated frame's x, y and z axes, and each one is rotated on its own.
            Vector3 vX = new Vector3(this[0, 0], this[1, 0], this[2, 0]);
            Vector3 vY = new Vector3(this[0, 1], this[1, 1], this[2, 1]);
            Vector3 vZ = new Vector3(this[0, 2], this[1, 2], this[2, 2]);

            // Apply equations
            vX = cosAngle * vX + sinAngle * Vector3.Cross(axis, vX) + Vector3.Dot(axis, vX) * (1 - cosAngle) * axis;
            // Rodrigues term by term: cos times v, plus sin times axis cross v, plus (axis dot
            // v)(1 - cos) times axis.
            vY = cosAngle * vY + sinAngle * Vector3.Cross(axis, vY) + Vector3.Dot(axis, vY) * (1 - cosAngle) * axis;
            vZ = cosAngle * vZ + sinAngle * Vector3.Cross(axis, vZ) + Vector3.Dot(axis, vZ) * (1 - cosAngle) * axis;

            // Set Matrix44 to new orientation
            this[0, 0] = (float)vX.x;
            // The translation column is not touched, so only the orientation turns.
            this[1, 0] = (float)vX.y;
            this[2, 0] = (float)vX.z;
            this[0, 1] = (float)vY.x;
            this[1, 1] = (float)vY.y;
            this[2, 1] = (float)vY.z;
            this[0, 2] = (float)vZ.x;
            this[1, 2] = (float)vZ.y;
            this[2, 2] = (float)vZ.z;
        }

        /// <summary>
        /// Sums only the 3x3 diagonal, as GetAxisAngle needs; entry (3, 3) is left out.
        /// </summary>
        public double Trace()
        {
            return this[0, 0] + this[1, 1] + this[2, 2];
        }

        /// <summary>
        /// Transpose of the matrix
        /// </summary>
        public void transpose()
        {
            // Swaps each entry above the diagonal with its mirror; all 4x4 entries take part,
            // including the translation.
            for (int i = 0; i < 4; ++i)
            {
                for (int j = i + 1; j < 4; ++j)
                {
                    float t = this[i, j];
                    this[i, j] = this[j, i];
                    this[j, i] = t;
                }
            }
        }

        /// <summary>
        /// inverse of a 4x4 matrix
        /// </summary>
        public static Matrix44 inverse(Matrix44 orig)
        {
            // Gauss-Jordan elimination with full pivoting, done in place on a copy so orig is
            // unchanged. Each of the four steps picks the largest remaining entry as pivot, moves
            // it to (r, r), eliminates, and records the swaps so they can be undone at the end.
            Matrix44 result = new Matrix44(orig);
            int r, c;
            int i;

            // row[r] and col[r] remember which row and column were swapped into position r.
            int[] row = new int[4];
            int[] col = new int[4];

            float pivot, save;
            float det = 1.0f; // determinant
            r = 0;
            do
            {
                // choose pivot -- the largest element in row and column
                pivot = result[r, r];
                // The diagonal entry is the default pivot, and the strict comparison below keeps
                // it on ties, so the identity needs no swaps.
                row[r] = r; // must keep track of row and col exchanges
                col[r] = r;
                for (int j = r; j < 4; j++)
                {
                    for (int k = r; k < 4; k++)
                    {
                        // Searches only the submatrix from (r, r) down and right; earlier rows and
                        // columns are already eliminated.
                        if (Math.Abs(result[j, k]) > Math.Abs(pivot))
                        {
                            row[r] = j;
                            col[r] = k;
                            pivot = result[j, k];
                        }
                    }
                }

                // The product of pivots tracks the determinant; the identity gives 1 after all
                // four steps.
                det = det * pivot;
                // A nearly singular matrix throws rather than dividing by a tiny pivot.
                if (Math.Abs(det) < 0.0000000001)
                    throw new Exception("Inverse: Determinant is zero");

                // move pivot to (r,r) by exchanging rows and columns
                i = row[r];
                // Swaps row i into position r.
                if (i != r)
                    for (int k = 0; k < 4; k++)
                    {
                        // One of the swapped rows is negated, so the determinant is not flipped,
                        // while the product of pivots keeps the matching sign.
                        save = -result[r, k];
                        result[r, k] = result[i, k];
                        result[i, k] = save;
                    }

                // Same exchange for columns, also negating one side.
                i = col[r];
                if (i != r)
                    for (int j = 0; j < 4; j++)
                    {
                        save = -result[j, r];
                        result[j, r] = result[j, i];
                        result[j, i] = save;
                    }

                // scale the rest of matrix
                for (int j = 0; j < 4; j++)
                    if (j != r)
                        result[j, r] = result[j, r] / -pivot;

                // transform rest of matrix
                for (int j = 0; j < 4; j++)
                {
                    // Uses the already scaled pivot-column entry to update every entry outside the
                    // pivot row and column.
                    save = result[j, r];
                    for (int k = 0; k < 4; k++)
                    {
                        // The pivot row and column are skipped here because they are updated
                        // separately below.
                        if (j != r && k != r)
                            result[j, k] = result[j, k] + save * result[r, k];
                    }
                }

                // scale pivot column
                for (int j = 0; j < 4; j++)
                    if (j != r)
                        result[r, j] = result[r, j] / pivot;

                // inverse(r, r) = 1/pivot
                result[r, r] = 1 / pivot;
                // Moves to the next diagonal position; the loop runs r = 0 to 3.
                ++r;
            } while (r <= 3);

            // restore matrix based on row and column exchange: rows and cols must be
            // swapped in reverse order
            for (r = 2; r >= 0; r--)
            {
                // Swaps are undone in reverse order from r = 2, because step 3 only has one
                // candidate and never swaps. Column exchanges are undone as row swaps, and row
                // exchanges as column swaps.
                i = col[r];
                if (i != r)
                    for (int j = 0; j < 4; j++)
                    {
                        // Negates the same way as the forward swap, so the signs introduced there
                        // cancel.
                        save = result[r, j];
                        result[r, j] = -result[i, j];
                        result[i, j] = save;
                    }

                i = row[r];
                if (i != r)
                    for (int j = 0; j < 4; j++)
                    {
                        // Row exchanges from the forward pass are reverted here as column swaps.
                        save = result[j, r];
                        result[j, r] = -result[j, i];
                        result[j, i] = save;
                    }
            }

            return result;
        }

        /// <summary>
        /// Get the openGL matrix in 1D, row major order, zero-indexed column vectors
        /// </summary>
        public float[] GetOpenGLMatrix()
        {
            // Returns a fresh array; the matrix itself is not changed.
            float[] retval;
            retval = new float[16];

            for (int i = 0; i < (4 * 4); ++i)
                retval[i] = 0.0f;
            // Writes each column of this matrix as a contiguous group of four, i.e. column-major
            // order; entry 15 is then forced to 1 whatever this[3, 3] holds.
            for (int row = 0; row < 4; ++row)
                for (int col = 0; col < 4; ++col)
                    retval[(4 * row) + col] = this[col, row];
            retval[15] = 1;

            return retval;
        }

     

        /// <summary>
        /// Write a matrix to a string
        /// </summary>
        public override string ToString()
        {
            // Rows are printed with the current culture's number format and separated by blank
            // lines.
            string ret;
            ret = "( " +
            this[0, 0].ToString() + " " + this[0, 1].ToString() + " " + this[0, 2].ToString() + " " + this[0, 3].ToString() + " )\n\n" + "l( " +
            this[1, 0].ToString() + " " + this[1, 1].ToString() + " " + this[1, 2].ToString() + " " + this[1, 3].ToString() + " )\n\n" + "l( " +
            this[2, 0].ToString() + " " + this[2, 1].ToString() + " " + this[2, 2].ToString() + " " + this[2, 3].ToString() + " )\n\n" + "l( " +
            this[3, 0].ToString() + " " + this[3, 1].ToString() + " " + this[3, 2].ToString() + " " + this[3, 3].ToString() + " )";
            return ret;

        }
    }

}
