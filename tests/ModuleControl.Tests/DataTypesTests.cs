/*
 * Checks the DataTypes math on fixed numbers. Matrix44 turns built from ABC angles, from single
 * axes and from axis-angle pairs must agree and read back. Inverses and products follow
 * row-by-column order. RobotState must copy its arrays and add positions while keeping the left
 * operand's orientation.
 */
using System;
using DataTypes;
using Xunit;

namespace ModuleControl.Tests
{
    public class DataTypesTests
    {
        /// <summary>
        /// Compares all 16 entries through the single index to four decimal places, so sine and
        /// cosine rounding does not break a match.
        /// </summary>
        private static void AssertMatrix(Matrix44 expected, Matrix44 actual)
        {
            for (int i = 0; i < 16; i++)
                Assert.Equal(expected[i], actual[i], 4);
        }

        [Fact]
        public void Matrix44AnglesAxesAndInverse()
        {
            Matrix44 m = new Matrix44();
            m.ABCToMatrix(30, 20, 10);
            float a = 0, b = 0, c = 0;
            m.MatrixToABC(ref a, ref b, ref c);
            Assert.Equal(30, a, 3);
            Assert.Equal(20, b, 3);
            Assert.Equal(10, c, 3);

            // at B = 90 degrees, A is taken as 0 and the turn goes into C
            m.ABCToMatrix(40, 90, 0);
            m.MatrixToABC(ref a, ref b, ref c);
            Assert.Equal(0, a, 3);
            Assert.Equal(90, b, 3);
            Assert.Equal(-40, c, 3);

            // A 90 degree turn about z must equal ABC (90, 0, 0), which ties A to the z axis;
            // Assert.Throws wants exactly Exception, not a subclass, for the axis name "w".
            Matrix44 rotZ = new Matrix44();
            rotZ.SetRotationDeg("z", 90);
            Matrix44 abc = new Matrix44();
            abc.ABCToMatrix(90, 0, 0);
            AssertMatrix(abc, rotZ);
            Assert.Throws<Exception>(() => rotZ.SetRotationDeg("w", 90));

            Vector3 axis = null;
            double angle = 0;
            rotZ.GetAxisAngle(ref axis, ref angle);
            Assert.Equal(90, angle, 4);
            Assert.Equal(1, axis.z, 4);
            // The identity has no turn, yet its axis still comes back as z, with angle 0.
            new Matrix44().GetAxisAngle(ref axis, ref angle);
            Assert.Equal(0, angle, 4);
            Assert.Equal(1, axis.z);

            Matrix44 turned = new Matrix44();
            turned.RotateAxisAngle(new Vector3(0, 0, 1), 90);
            AssertMatrix(rotZ, turned);

            // With translation (1, 2, 3), inverse(pose) * pose must be the identity, and the
            // origin mapped through pose lands on the translation, so y is 2.
            Matrix44 pose = new Matrix44();
            pose.ABCToMatrix(10, -30, 50);
            pose.SetTranslation(1.0, 2.0, 3.0);
            AssertMatrix(new Matrix44(), Matrix44.inverse(pose) * pose);
            Vector3 p = pose * new Vector3(0, 0, 0);
            Assert.Equal(2, p.y, 5);
            // Zeroing [0,0] of the identity leaves a matrix with no inverse.
            Matrix44 singular = new Matrix44();
            singular[0, 0] = 0;
            Assert.Throws<Exception>(() => Matrix44.inverse(singular));

            // a * b multiplies a by b in row-by-column notation, the order ABCToMatrix uses
            Matrix44 rotX = new Matrix44();
            rotX.SetRotationDeg("x", 90);
            // Worked product: row 0 of Rz(90) is (0, -1, 0) and column 2 of Rx(90) is (0, -1, 0),
            // so [0,2] is 1.
            Matrix44 zx = rotZ * rotX;
            Assert.Equal(1, zx[0, 2], 5);
            Matrix44 sum = new Matrix44();
            // ABC (90, 0, 90) equals Rz(90) * Rx(90), with A's z turn on the left.
            sum.SetRotationABCDeg(90, 0, 90);
            AssertMatrix(zx, sum);
            Matrix44 posed = new Matrix44(new Vector3(1, 2, 3), new Vector3(30, 20, 10));
            posed.MatrixToABC(ref a, ref b, ref c);
            Assert.Equal(30, a, 3);
            Assert.Equal(20, b, 3);
            Assert.Equal(10, c, 3);
            AssertMatrix(new Matrix44(), Matrix44.inverse(posed) * posed);

            Matrix44 t = new Matrix44(pose);
            t.transpose();
            Assert.Equal(pose[0, 3], t[3, 0]);
            // The array runs column by column, so the y translation [1,3] sits at 3 * 4 + 1 = 13.
            float[] gl = pose.GetOpenGLMatrix();
            Assert.Equal(2, gl[13], 5);
            Assert.Equal(1, gl[15]);
            Assert.StartsWith("( 1 0 0 0 )\n\nl( 0 1 0 0 )", new Matrix44().ToString());
        }

        [Fact]
        public void RobotStatePosesCopiesAndSums()
        {
            RobotState a = new RobotState(1, 2, 3, 90, 0, 0);
            RobotState v = new RobotState(new Vector3(1, 2, 3), new Vector3(90, 0, 0));
            for (int i = 0; i < 16; i++)
                Assert.Equal(a.mat[i], v.mat[i]);
            // A = 90 about z puts -sin 90 = -1 at [0,1]; the y of 2 sits at [1,3].
            Assert.Equal(-1, a.mat[0, 1], 5);
            Assert.Equal(2, a.mat[1, 3]);

            // Changes to the copy's matrix, axes and outputs must not reach the original.
            RobotState copy = new RobotState(a);
            copy.mat[0, 3] = 7;
            copy.axis[2] = 4;
            copy.digitalOut[5] = true;
            Assert.Equal(1, a.mat[0, 3]);
            Assert.Equal(0, a.axis[2]);
            Assert.False(a.digitalOut[5]);

            // Positions add, (1, 2, 3) + (5, 2, 0) = (6, 4, 3), while a's orientation A = 90 stays
            // in both text and matrix.
            RobotState sum = a + new RobotState(new Vector3(5, 2, 0));
            Assert.Equal("(6, 4 ,3 --- 90, 0, 0)", sum.ToString());
            Assert.Equal(-1, sum.mat[0, 1], 5);
            Assert.Equal("(1, 2 ,3 --- 0, 0, 0)", new RobotState(1.0, 2.0, 3.0).ToString());
        }
    }
}
