using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DataTypes;
using Hardware;
using Xunit;

namespace ModuleControl.Tests
{
    public class HardwareTests
    {
        private static HardwareProtocolCANV2 ConnectPcan()
        {
            HardwareProtocolCANV2 protocol = new HardwareProtocolCANV2();
            protocol.Init("test", "CPRCANV2", TestFiles.Settings("PCANUSB"));
            protocol.myEncCalibCallback = delegate (bool flag, int enc1, int enc2) { };
            protocol.Connect();
            // gives the adapter's reading thread time to start
            Thread.Sleep(100);
            return protocol;
        }

        private static RobotState SetPoint(double degrees)
        {
            RobotState rs = new RobotState();
            rs.axis[0] = degrees;
            return rs;
        }

        /// <summary>
        /// A frame is 11 bytes: id high byte, id low byte, length, then data. Only the data bytes
        /// given are checked, so trailing bytes may hold anything.
        /// </summary>
        private static void AssertFrame(byte[] frame, int id, params byte[] data)
        {
            Assert.Equal(id, frame[0] * 256 + frame[1]);
            for (int i = 0; i < data.Length; i++)
                Assert.Equal(data[i], frame[3 + i]);
        }

        [Fact]
        public void PositionCycleOverPcanStandIn()
        {
            HardwareProtocolCANV2 protocol = ConnectPcan();
            double[] values = new double[1];
            protocol.SetJoints(SetPoint(3.0));
            Thread.Sleep(20);
            protocol.SetJoints(SetPoint(3.0));
            Assert.Equal("Status:  - motor not enabled", protocol.GetError());

            protocol.ResetError();
            protocol.EnableMotor(true);
            // These are about 1.1 s of 10 ms cycles, after which the position read back must equal
            // the set point and GetFrequency must lie between 20 and 200 Hz.
            for (int i = 0; i < 110; i++)
            {
                protocol.SetJoints(SetPoint(3.0));
                Thread.Sleep(10);
            }
            protocol.GetJoints(ref values);
            Assert.Equal(3.0, values[0], 6);
            Assert.Equal("Status: no error", protocol.GetError());
            Assert.True(protocol.GetMotorEnabled());
            Assert.InRange(protocol.GetFrequency(), 20, 200);
            protocol.GetTempMotor(ref values);
            Assert.Equal(30.0, values[0], 1);
            protocol.GetTempPCB(ref values);
            Assert.Equal(30.0, values[0], 1);
            Assert.Equal(24.0, protocol.supplyVoltage, 1);

            protocol.SetToZeroPos(0);
            protocol.EnableMotor(false);
            protocol.SetJoints(SetPoint(3.0));
            Thread.Sleep(20);
            protocol.SetJoints(SetPoint(3.0));
            protocol.GetJoints(ref values);
            Assert.Equal(0.0, values[0], 6);
            protocol.Disconnect();
            Assert.Equal(0.0, protocol.GetFrequency());
        }

        [Fact]
        public void ControlModesSendTheirSetPointsAndForcesComeBack()
        {
            using (CriPeer peer = new CriPeer())
            {
                HardwareProtocolCANV2 protocol = peer.protocol;
                // no velocity while the motors are not enabled; the status frame enables them
                peer.Send(17, 0);
                // Byte 1 is 128 for no velocity; with the status taken, 200 yields 128 + 125 =
                // 253.
                protocol.SetVelocity(new double[] { 50 });
                AssertFrame(peer.Read(), 16, 0x15, 128);
                protocol.SetVelocity(new double[] { 200 });
                AssertFrame(peer.Read(), 16, 0x15, 128 + 125);
                // Worked values: -600 goes out as 0xFC18, which is -1000 in 16-bit two's
                // complement. 300 goes out as 0x012C. 2.0 degrees is 0x07D0 = 2000 in bytes 2..5,
                // and a force of 1.5 is 0x05DC = 1500.
                protocol.SetTorque(new double[] { -600 });
                AssertFrame(peer.Read(), 16, 0x16, 0xFC, 0x18);
                protocol.SetPWM(new double[] { 300 });
                AssertFrame(peer.Read(), 16, 0x17, 0x01, 0x2C);
                protocol.SetJointsFF(SetPoint(2.0));
                AssertFrame(peer.Read(), 16, 0x18, 100, 0, 0, 0x07, 0xD0);
                protocol.SetForce(new double[] { 1.5 });
                AssertFrame(peer.Read(), 16, 0x30, 0, 0, 0x05, 0xDC);

                // Byte 0 of 48 makes this a force frame: 0x09C4 = 2500 reads as 2.5, and the
                // trailing 0xFF 0xFE as an offset of -2.
                peer.Send(21, 48, 0, 0, 0x09, 0xC4, 0xFF, 0xFF, 0xFE);
                double[] forces = new double[1], offsets = new double[1];
                protocol.GetForces(ref forces, ref offsets);
                Assert.Equal(2.5, forces[0], 6);
                Assert.Equal(-2.0, offsets[0]);
            }
        }

        [Fact]
        public void ModuleCommandsSendTheirFrames()
        {
            using (CriPeer peer = new CriPeer())
            {
                HardwareProtocolCANV2 protocol = peer.protocol;
                // The commands from referencing to restart each go out twice; the calibration
                // flag, stand-alone motion, debug data and transmit value go out once.
                protocol.StartReferencing(0);
                AssertFrame(peer.Read(), 16, 1, 0x0B);
                AssertFrame(peer.Read(), 16, 1, 0x0B);
                protocol.AlignRotor(0);
                AssertFrame(peer.Read(), 16, 1, 0x0C, 10, 150, 100, 50);
                AssertFrame(peer.Read(), 16, 1, 0x0C, 10, 150, 100, 50);
                protocol.CalibrateStator(0);
                AssertFrame(peer.Read(), 16, 1, 0x0E);
                AssertFrame(peer.Read(), 16, 1, 0x0E);
                protocol.CalibrateEncoder(0);
                AssertFrame(peer.Read(), 16, 1, 0x0F);
                AssertFrame(peer.Read(), 16, 1, 0x0F);
                protocol.RequestMemoryUpdate(0);
                AssertFrame(peer.Read(), 16, 1, 0xCE);
                AssertFrame(peer.Read(), 16, 1, 0xCE);
                protocol.RestartMotorController(0);
                AssertFrame(peer.Read(), 16, 1, 0xCF);
                AssertFrame(peer.Read(), 16, 1, 0xCF);
                protocol.SetCalibrationFlag(0);
                AssertFrame(peer.Read(), 16, 1, 11, 17);
                // Stand-alone motion first loads 1000 = 0x03E8 under 0x21, 2000 = 0x07D0 under
                // 0x22, and 50 and 10 under 0x23, and only then starts with 0x20 1; stopping sends
                // 0x20 0.
                protocol.StartStandAloneMotion(1000, 2000, 50, 10);
                AssertFrame(peer.Read(), 16, 1, 0x21, 0, 0, 0, 0, 0x03, 0xE8);
                AssertFrame(peer.Read(), 16, 1, 0x22, 0, 0, 0, 0, 0x07, 0xD0);
                AssertFrame(peer.Read(), 16, 1, 0x23, 0, 0, 0, 50, 0, 10);
                AssertFrame(peer.Read(), 16, 1, 0x20, 1);
                protocol.StopStandAloneMotion();
                AssertFrame(peer.Read(), 16, 1, 0x20, 0);
                protocol.SetDebugData(3);
                AssertFrame(peer.Read(), 16, 2, 99, 3, 152);
                protocol.SetTransmitValue(7);
                AssertFrame(peer.Read(), 16, 1, 0xB0, 7);
                protocol.ShutdownTinyCtrl();
                AssertFrame(peer.Read(), 0xFF, 1, 0x0C, 0x71);
                AssertFrame(peer.Read(), 0xFF, 1, 0x29, 0x71);
                // a joint the robot lacks is ignored
                protocol.StartReferencing(1);
                // Nothing went out for joint 1, so the next frame read is this one.
                protocol.SetTransmitValue(8);
                AssertFrame(peer.Read(), 16, 1, 0xB0, 8);
            }
            // Without Connect, referencing must only log that it cannot run.
            TestFiles.Log.Clear();
            HardwareProtocolCANV2 disconnected = new HardwareProtocolCANV2();
            disconnected.Init("test", "CPRCANV2", TestFiles.Settings("CRI"));
            disconnected.StartReferencing(0);
            Assert.True(TestFiles.Logged("cannot reference before connecting."));
        }

        [Fact]
        public void ReadConfigurationOverPcanStandIn()
        {
            HardwareProtocolCANV2 protocol = ConnectPcan();
            int a = -1, b = -1, c = -1, d = -1, e = -1;
            double p = -1, i = -1, dd = -1, awu = -1;
            Assert.True(protocol.GetConfiguration(0, ref a, ref b, ref c, ref d, ref e));
            Assert.Equal(0, a);
            Assert.True(protocol.GetConfigurationPosCtrl(0, ref p, ref i, ref dd, ref awu));
            Assert.True(protocol.GetConfigurationVelCtrl(0, ref p, ref i, ref dd, ref awu));
            Assert.True(protocol.GetWorkingHours(0, ref a, ref b, ref c, ref d, ref e));
            Assert.True(protocol.GetCalibData(0, ref a, ref b));
            int[] absEnc = new int[7];
            Assert.True(protocol.GetAbsoluteEncoderConfig(0, ref absEnc));
            float torqueP = -1;
            Assert.True(protocol.GetConfigurationTorqueMotor(0, ref a, ref torqueP, ref b, ref c, ref d, ref e, ref a, ref b));
            Assert.Equal(0, torqueP);
            Assert.Equal(0, protocol.ReadFWParameter(0, 0x10, 4));
            Assert.Equal(0, protocol.ReadFWParameter(0, 1u, 2u));
            // a joint the robot lacks has no working hours
            Assert.False(protocol.GetWorkingHours(1, ref a, ref b, ref c, ref d, ref e));
            protocol.Disconnect();
            Assert.False(protocol.GetConfiguration(0, ref a, ref b, ref c, ref d, ref e));
        }

        [Fact]
        public void ConfigurationAnswersAreDecodedAndMatched()
        {
            using (CriPeer peer = new CriPeer())
            {
                double p = 0, i = 0, d = 0, awu = 0;
                peer.AnswerNext(81, 0x05, 0xDC, 0x00, 0x64, 0x07, 0xD0, 9);
                Assert.True(peer.protocol.GetConfigurationPosCtrl(0, ref p, ref i, ref d, ref awu));
                Assert.Equal(1.5, p, 6);
                Assert.Equal(0.01, i, 6);
                Assert.Equal(2.0, d, 6);
                Assert.Equal(9.0, awu);

                // an answer to another request is not taken
                peer.AnswerNext(80, 0, 1);
                Assert.False(peer.protocol.GetConfigurationVelCtrl(0, ref p, ref i, ref d, ref awu));
                // no answer at all
                int a = 0;
                Assert.False(peer.protocol.GetConfiguration(0, ref a, ref a, ref a, ref a, ref a));
            }

            // firmware parameters are read from the joint asked for
            using (CriPeer two = new CriPeer(false, 2))
            {
                // Joint 1 sends on 32 and answers on 33. Bytes 3..6, 0 0 1 5, give 0x0105 = 261,
                // and the request carries 1 and 2 after 0x96.
                two.Send(33, 0x96, 1, 2, 0, 0, 1, 5);
                Assert.Equal(261, two.protocol.ReadFWParameter(1, 1u, 2u));
                AssertFrame(two.Read(), 32, 0x96, 1, 2);
            }
        }

        [Fact]
        public void WriteConfigurationChecksRangesAndSendsParameters()
        {
            using (CriPeer peer = new CriPeer())
            {
                HardwareProtocolCANV2 protocol = peer.protocol;
                // Each write follows the unlock 1 0xCD. Parameter 1 goes out as code 48, with 6000
                // sent as 0x1388 = 5000.
                protocol.SetConfiguration(0, 1, 6000);
                AssertFrame(peer.Read(), 16, 1, 0xCD);
                AssertFrame(peer.Read(), 16, 2, 48, 0x13, 0x88);
                protocol.SetConfiguration(0, 3, 2000);
                AssertFrame(peer.Read(), 16, 1, 0xCD);
                AssertFrame(peer.Read(), 16, 2, 50, 255, 0);
                // out of range: nothing but the unlock goes out
                protocol.SetConfiguration(0, 40, 60.0);
                AssertFrame(peer.Read(), 16, 1, 0xCD);
                // Parameter 41 is code 65, and 0.5 is scaled by 10000 to 0x1388 = 5000.
                protocol.SetConfiguration(0, 41, 0.5);
                AssertFrame(peer.Read(), 16, 1, 0xCD);
                AssertFrame(peer.Read(), 16, 2, 65, 0x13, 0x88);

                string file = Path.Combine(Path.GetTempPath(), "ModuleControlTestsParameters.txt");
                // The ';' line and the blank line yield no frame. Parameters the file leaves out
                // go out as 0, in the order 48, 49, 51, 50, then 64 to 71. PosP 2 becomes 2000 =
                // 0x07D0, and VelAWU 7 fills one byte.
                File.WriteAllText(file, "; joint parameter value\n0 MissedCom 100\n\n0 PosP 2\n0 VelAWU 7\n");
                protocol.SetAllData(file);
                byte[][] expected =
                {
                    new byte[] { 2, 48, 0, 100 }, new byte[] { 2, 49, 0, 0 }, new byte[] { 2, 51, 0, 0 }, new byte[] { 2, 50, 0, 0 },
                    new byte[] { 2, 64, 0x07, 0xD0 }, new byte[] { 2, 65, 0, 0 }, new byte[] { 2, 66, 0, 0 }, new byte[] { 2, 67, 0 },
                    new byte[] { 2, 68, 0, 0 }, new byte[] { 2, 69, 0, 0 }, new byte[] { 2, 70, 0, 0 }, new byte[] { 2, 71, 7 },
                };
                foreach (byte[] parameter in expected)
                {
                    AssertFrame(peer.Read(), 16, 1, 0xCD);
                    AssertFrame(peer.Read(), 16, parameter);
                }

                // After the id change, the unlock and parameter 2 (code 49, 500 = 0x01F4) go to
                // 32, and no frame of the change itself comes first.
                protocol.ChangeCANID(0, 32);
                protocol.SetConfiguration(0, 2, 500);
                AssertFrame(peer.Read(), 32, 1, 0xCD);
                AssertFrame(peer.Read(), 32, 2, 49, 0x01, 0xF4);
            }

            // firmware parameters go to the joint asked for; a robot of five joints gets the file
            using (CriPeer five = new CriPeer(false, 5))
            {
                // Joint 1 gets the unlock and 0x92 on 32, with address 0x10 in bytes 2..3 and
                // value 7 in bytes 4..7.
                five.protocol.WriteFWParameter(1, 0x10, 4, 7);
                AssertFrame(five.Read(), 32, 1, 0xCD);
                AssertFrame(five.Read(), 32, 0x92, 0x30, 0, 0x10, 0, 0, 0, 7);

                string file = Path.Combine(Path.GetTempPath(), "ModuleControlTestsParameters5.txt");
                File.WriteAllText(file, "4 PosP 2\n");
                five.protocol.SetAllData(file);
                // These are 4 * 24 + 8 = 104 frames: twelve parameters of two frames each for
                // joints 0 to 3, then 48, 49, 51 and 50 of joint 4. So joint 4's PosP comes next,
                // on id 80.
                for (int i = 0; i < 4 * 24 + 8; i++)
                    five.Read();
                AssertFrame(five.Read(), 80, 1, 0xCD);
                AssertFrame(five.Read(), 80, 2, 64, 0x07, 0xD0);
            }
        }

        [Fact]
        public void DigitalIOAndStatusDecoding()
        {
            using (CriPeer peer = new CriPeer())
            {
                HardwareProtocolCANV2 protocol = peer.protocol;
                // Error byte 0x44 reports both motor not enabled and over current. Byte 7, 0x88,
                // is the digital input byte and also sets the zero contact and the calibration
                // flag.
                peer.Send(17, 0x44, 0, 0, 0, 0, 0, 0, 0x88);
                protocol.SetJoints(SetPoint(0));
                peer.Read();
                Assert.Equal("Status:  - motor not enabled - over current", protocol.GetError());
                Assert.Equal(" MNE OC", protocol.GetErrorShort());
                int dIn = 0;
                protocol.GetDigitalIO(0, ref dIn);
                Assert.Equal(0x88, dIn);
                Assert.True(protocol.GetZeroContact(0));
                Assert.True(protocol.GetCalibFlag(0));

                // outputs are taken only while the motors are enabled, and go out with the set point
                protocol.SetIO(0, 1, true);
                peer.Send(17, 0);
                protocol.SetJoints(SetPoint(0));
                // With no output taken, bytes 6 and 7 hold 1 and 0; after outputs 1 and 3, byte 7
                // is 0x0A, bits 1 and 3.
                AssertFrame(peer.Read(), 16, 0x14, 100, 0, 0, 0, 0, 1, 0);
                protocol.SetIO(0, 1, true);
                protocol.SetIO(0, 3, true);
                protocol.SetJoints(SetPoint(0));
                AssertFrame(peer.Read(), 16, 0x14, 100, 0, 0, 0, 0, 2, 0x0A);
                Assert.False(protocol.GetZeroContact(0));

                // no fresh status: the module is dead; a lost connection: the bus is
                Thread.Sleep(300);
                protocol.SetJoints(SetPoint(0));
                peer.Read();
                Assert.Equal("Status:  - module dead", protocol.GetError());
                peer.CloseConnection();
                protocol.SetJoints(SetPoint(0));
                Assert.Equal("Status:  - bus dead", protocol.GetError());
            }

            // one joint without error while another reports one: both hold their positions
            using (CriPeer two = new CriPeer(false, 2))
            {
                // Joint 0 reports no error and joint 1 reports 0x04. Once both are taken, joint
                // 0's frame carries 0 in bytes 2..5 rather than 3000 for 3.0 degrees.
                two.Send(17, 0);
                two.Send(33, 0x04);
                two.protocol.SetJoints(SetPoint(3.0));
                two.Read();
                two.Read();
                two.protocol.SetJoints(SetPoint(3.0));
                AssertFrame(two.Read(), 16, 0x14, 100, 0, 0, 0, 0);
            }
        }

        [Fact]
        public void FramesTheModuleSendsByItself()
        {
            TestFiles.Log.Clear();
            using (CriPeer peer = new CriPeer())
            {
                // Id 18 carries module messages. 0x06 logs the end of stator index calibration
                // with count 5, but not a found value. 0x07 logs bootloader page 0x100 from bytes
                // 4..5 and 3 errors from byte 7.
                peer.Send(18, 0x06, 0, 0, 0xA3, 0, 5);
                Assert.True(TestFiles.Logged("Stator Index Calibration finished 5"));
                Assert.False(TestFiles.Logged("Stator Index Calibration value found"));
                peer.Send(18, 0x07, 0, 0xAF, 0xE4, 0x01, 0x00, 0, 3);
                Assert.True(TestFiles.Logged("Bootloader ERROR: page at 0x100 with 3 errors"));

                // With 0 in byte 0, id 21 carries encoder calibration: bytes 2..3 give 0x0100 =
                // 256 and bytes 6..7 give 0x0200 = 512.
                peer.Send(21, 0, 0, 1, 0, 0, 0, 2, 0);
                Assert.Equal(256, peer.enc1);
                Assert.Equal(512, peer.enc2);

                peer.Send(0x60, 0, 0, 0, 10, 0, 50, 0, 20);
                int[] value1 = new int[1], value2 = new int[1];
                peer.protocol.GetSpecialValues(ref value1, ref value2);
                Assert.Equal(5, value1[0]);
                Assert.Equal(2, value2[0]);
            }
        }

        [Fact]
        public void AbsoluteEncoderValuesAreLoggedEveryFewCycles()
        {
            File.Delete("AbsEncValues.txt");
            using (CriPeer peer = new CriPeer(true))
            {
                // Id 20 carries absolute encoder values, and 21 cycles must write exactly one
                // line, 256 and 512 from bytes 2..3 and 6..7.
                peer.Send(20, 0, 0, 1, 0, 0, 0, 2, 0);
                for (int i = 0; i < 21; i++)
                    peer.protocol.SetJoints(SetPoint(0));
            }
            Assert.Equal(new[] { "256 512" }, File.ReadAllLines("AbsEncValues.txt"));
        }

        [Fact]
        public void PositionCycleOverCriBridgeStandIn()
        {
            // Port 0 lets the system pick a free port, and the background thread keeps Serve's
            // endless loop from holding the process open.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Thread bridge = new Thread(delegate () { CriBridge.Program.Serve(listener); });
            bridge.IsBackground = true;
            bridge.Start();

            HardwareProtocolCANV2 protocol = new HardwareProtocolCANV2();
            protocol.myEncCalibCallback = delegate (bool flag, int enc1, int enc2) { };
            CriPeer.ConnectCri(protocol, listener);
            Assert.True(protocol.GetConnectionStatus());
            protocol.ResetError();
            protocol.EnableMotor(true);
            double[] values = new double[1];
            for (int i = 0; i < 15; i++)
            {
                protocol.SetJoints(SetPoint(-4.5));
                Thread.Sleep(10);
            }
            protocol.GetJoints(ref values);
            Assert.Equal(-4.5, values[0], 6);
            Assert.Equal("Status: no error", protocol.GetError());

            // a read that follows a frame with no answer still gets its answer in time
            double p = 0, integral = 0, d = 0, antiWindUp = 0;
            for (int i = 0; i < 5; i++)
            {
                protocol.SetTransmitValue(1);
                Assert.True(protocol.GetConfigurationPosCtrl(0, ref p, ref integral, ref d, ref antiWindUp));
            }
            protocol.Disconnect();
            Assert.False(protocol.GetConnectionStatus());
        }
    }
}
