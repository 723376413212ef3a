/*
 * Drives a chain of serial-bus servos for the robot framework's HardwareProtocol interface. Init
 * reads the port, baud rate and per-joint settings from an XML file, and Connect opens the serial
 * port with those settings. After that, EnableMotor, ResetError and SetJoints build fixed-layout
 * byte packets: two 0xFF header bytes, the packet length at byte 2, the servo ID at byte 3, and a
 * command at byte 4. Each packet gets its two checksum bytes at 5 and 6 from GenCheckSum and is
 * written to the port. Position and current reads only copy the cached joint array, and most
 * configuration queries are no-ops that return false.
 */
using Hardware;
using DataTypes;
using System;
using System.IO.Ports;
using System.Windows.Forms;
using System.Reflection;
using System.Runtime.ExceptionServices;
using log4net;
using System.Xml;


namespace Hardware
{
    public class HardwareProtocolHerkuleX : HardwareProtocol
    {
        /// <summary>
        /// One logger for the class, named after the declaring type.
        /// </summary>
        public static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        string RobotName;
        string RobotType;
        DateTime nowtime;
        DateTime lasttime;
        double frequency;
        int freqCnt;
        /// <summary>
        /// Per-joint settings and state, indexed 0..nrOfJoints-1. Init sizes it from the Joints
        /// element, and the ID stored here is written into byte 3 of every packet.
        /// </summary>
        jointData[] joints;
        /// <summary>
        /// Set by EnableMotor. While false, SetJoints sends each joint's cached Position instead of
        /// the commanded axis value.
        /// </summary>
        bool flagAllMotorsEnabled;
        public static HardwareInterface hwInterface { get; private set; }
        string lastStatus;

        SerialPort port;
        string comPort = "COM38";
        int baudRate = 57600;
        bool connected;
        int length;
        int id;
        byte[] data = new byte[8];
        long time;

        bool flagStopTransmission;
        bool flagWroteErrorOnce;
        bool flagWroteErrorLagOnce;

        public HardwareProtocolHerkuleX()
        {

            freqCnt = 0;
            frequency = 0;
        }


        /// <summary>
        /// Defaults to one joint before the file is read. The Joints element must come before the
        /// JointN elements: until it is read, the array has length 1 and only Joint0 can match.
        /// </summary>
        public override void Init(string name, string type, string filename)
        {
            RobotName = name;
            RobotType = type;
            nrOfJoints = 1;
            flagAllMotorsEnabled = false;
            flagStopTransmission = false;
            //default values
            string communication = "HerkuleX";
            joints = new jointData[1];

            // Read the whole file
            XmlTextReader reader = null;
            try
            {
                reader = new XmlTextReader(filename);
                reader.MoveToContent();
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        if (reader.Name == "BusConfiguration")
                        {
                            // communication is always "HerkuleX" here, so every BusConfiguration
                            // element is applied.
                            if (communication == "HerkuleX")
                            {
                                // A missing ComPort keeps the default port. A missing BaudRate
                                // makes int.Parse throw, which ends the whole read in the catch
                                // below.
                                comPort = reader.GetAttribute("ComPort") ?? comPort;
                                baudRate = int.Parse(reader.GetAttribute("BaudRate"));
                            }

                        }
                        if (reader.Name == "Joints")
                        {
                            nrOfJoints = int.Parse(reader.GetAttribute("NrOfJoints"));
                            // Reallocating here discards any joint values read before this
                            // element.
                            joints = new jointData[nrOfJoints];
                        }

                        // Checks the current element name against Joint0..Joint(n-1). For example,
                        // with NrOfJoints=3, an element named Joint2 fills joints[2].
                        for (int j = 0; j < nrOfJoints; j++)
                        {
                            string sj = "Joint" + j.ToString();
                            if (reader.Name == sj)
                            {
                                string sid = reader.GetAttribute("ID");
                                // The ID is parsed as int and cast to byte, so only the low 8 bits
                                // reach the packets.
                                joints[j].messageID = (byte)int.Parse(sid);
                                joints[j].Min = double.Parse(reader.GetAttribute("Min"));
                                joints[j].Max = double.Parse(reader.GetAttribute("Max"));
                                joints[j].MomentumScale = double.Parse(reader.GetAttribute("MomentumScale"));
                                joints[j].MomentumZero = double.Parse(reader.GetAttribute("MomentumZero"));
                                joints[j].GearScale = double.Parse(reader.GetAttribute("GearScale"));
                                joints[j].GearZero = double.Parse(reader.GetAttribute("GearZero"));
                                joints[j].SetPointVelocity = double.Parse(reader.GetAttribute("StdVel"));
                                joints[j].velMax = double.Parse(reader.GetAttribute("MaxVel"));
                                joints[j].SetPointPosition = 0;
                                joints[j].motorEnabled = 0;
                            }
                        }
                    }
                }
                reader.Close();
                log.Info("Robot ini file for HerkuleX read");
            }
            catch (Exception e)
            {
                // Any parse failure stops reading at that point. Joints filled so far keep their
                // values, and the rest stay at their defaults.
                if (reader != null) reader.Close();
                log.ErrorFormat("Could not read robot ini file - using standard values ({0})", e.Message);
            }
        }


        public override void Connect()
        {
            flagAllMotorsEnabled = false;


            try
            {
                // The port is 8N1 with no handshake. The 200 ms timeouts make a blocked write
                // throw instead of hanging, and that exception lands in the callers' catch blocks
                // or escapes.
                port = new SerialPort();
                port.PortName = comPort;
                port.BaudRate = baudRate;
                port.Parity = Parity.None;
                port.DataBits = 8;
                port.StopBits = StopBits.One;
                port.Handshake = Handshake.None;
                port.ReadTimeout = 200;
                port.WriteTimeout = 200;
                port.Open();

                log.InfoFormat("Connected to port {0}@{1}", comPort, baudRate);
                connected = true;


            }
            catch (Exception e)
            {
                // On failure, connected stays false, so SetJoints and SetIO return without
                // touching the port.
                connected = false;
                if (port != null)
                {
                    port.Close();
                }
                log.Error(e.Message);
            }
        }


        public override void Disconnect()
        {
            flagAllMotorsEnabled = false;
            connected = false;
            // port is only created in Connect, so Connect must have run before this.
            port.Close();
        }

        public override string GetErrorShort()
        {
            string ec = "";
            string ecs = "";
            GetError(ref ec, ref ecs);
            return ecs;
        }

        public override string GetError()
        {
            string ec = "";
            string ecs = "";
            GetError(ref ec, ref ecs);
            return ec;
        }

        /// <summary>
        /// Leaves both strings unchanged, so GetError and GetErrorShort return empty strings.
        /// </summary>
        public override void GetError(ref string ec, ref string ecs)
        {
        }

        /// <summary>
        /// Sends two packets per joint. The first is 11 bytes and the second is 10 bytes, built by
        /// overwriting the same buffer.
        /// </summary>
        public override void ResetError()
        {
            for (int i = 0; i < nrOfJoints; i++)
            {
                byte[] data = { 0xff, 0xff, 0xB, 0xfd, 0x3, 0xc6, 0x38, 0x30, 0x2, 0x00, 0x00 };
                //clear errors:
                data[3] = joints[i].messageID;
                // The checksum is computed after the ID is inserted, because byte 3 is part of the
                // XOR.
                GenCheckSum(ref data);
                port.Write(data, 0, 11);
                log.Info("Clear");
                data[0] = 0xff;
                data[1] = 0xff;
                // The size byte drops to 0x0a. Byte 10 keeps its value from the first packet, but
                // it is neither checksummed (10-7 = 3 data bytes, indices 7..9) nor written.
                data[2] = 0x0a;
                data[3] = 0xfd;
                data[4] = 0x03;
                data[5] = 0xc0;
                data[6] = 0x3e;
                data[7] = 0x35;
                data[8] = 0x01;
                data[9] = 0x01;
                data[3] = joints[i].messageID;
                GenCheckSum(ref data);
                port.Write(data, 0, 10);
            }


        }


        public override void EnableMotor(bool enable)
        {

            if (enable)
            {
                for (int i = 0; i < nrOfJoints; i++)
                {

                    // The torque-on and torque-off packets differ only in the last byte, 0x60
                    // versus 0x00.
                    byte[] dataTorqOn = { 0xff, 0xff, 0xa, 0x80, 0x03, 0xa0, 0x5e, 0x34, 0x01, 0x60 };
                    dataTorqOn[3] = joints[i].messageID;
                    GenCheckSum(ref dataTorqOn);
                    port.Write(dataTorqOn, 0, 10);
                    // Set on the first joint, before the remaining joints have been sent their
                    // packets.
                    flagAllMotorsEnabled = true;
                    joints[i].motorEnabled = 1;
                    wait(2);
                }
                log.Info("Torque On");
            }
            else
            {


                for (int i = 0; i < nrOfJoints; i++)
                {
                    byte[] dataTorqOff = { 0xff, 0xff, 0xa, 0x80, 0x03, 0xa0, 0x5e, 0x34, 0x01, 0x00 };
                    dataTorqOff[3] = joints[i].messageID;
                    GenCheckSum(ref dataTorqOff);
                    port.Write(dataTorqOff, 0, 10);
                    flagAllMotorsEnabled = false;
                    joints[i].motorEnabled = 0;
                    id = joints[i].messageID;
                    wait(2);

                }
                log.Info("Disabling motors");
            }
        }

        /// <summary>
        /// Returns true only when there is at least one joint and every joint's motorEnabled is 1.
        /// With zero joints the result is false.
        /// </summary>
        public override bool GetMotorEnabled()
        {
            bool enabled = true;
            if (nrOfJoints == 0)
            {
                enabled = false;
            }
            for (int i = 0; i < nrOfJoints; i++)
            {
                if (joints[i].motorEnabled != 1)
                {
                    enabled = false;
                }
            }
            return enabled;

        }


        /// <summary>
        /// Sends one position packet per joint. Nothing is sent while disconnected or while
        /// flagStopTransmission is set.
        /// </summary>
        public override void SetJoints(RobotState rs)
        {
            if (!GetConnectionStatus())
            {
                return; // exit if not connected
            }
            if (flagStopTransmission)
            {
                return; // will not send holding commands
            }
            double[] axis = new double[nrOfJoints];
            for (int i = 0; i < nrOfJoints; i++)
            {
                // rs.axis must hold at least nrOfJoints values. Copying happens outside the try,
                // so a shorter array throws to the caller.
                axis[i] = rs.axis[i];
            }
            try
            {

                byte servoID;
                int goalPosition;
                double setPoint;

                setPoint = 0;
                for (int i = 0; i < nrOfJoints; i++)
                {
                    setPoint = axis[i];
                    if (!flagAllMotorsEnabled)
                    {
                        // With motors not enabled, the joint is commanded to its last known
                        // position rather than the requested one.
                        setPoint = joints[i].Position;
                    }
                    joints[i].SetPointPosition = setPoint;

                    servoID = joints[i].messageID;
                    // Maps the set point linearly around a center count of 512, at 20 counts per
                    // unit. For example, a setPoint of 10 gives 712.
                    goalPosition = (int)(512 + 20 * setPoint);
                    byte[] dataPosCtrl = { 0xff, 0xff, 0x0c, 0xfd, 0x05, 0x32, 0xcc, 0x00, 0x02, 0x04, 0xfd, 0x3c };

                    byte playTime = 0x30;
                    byte posmode = 0x04;

                    byte lsb;
                    byte msb;
                    // The goal position is split little-endian. For 712, lsb = 712 & 0xFF = 200
                    // and msb = 712/256 = 2.
                    lsb = (byte)goalPosition;
                    msb = (byte)(goalPosition / 256);
                    dataPosCtrl[3] = servoID;
                    //Goal position!
                    dataPosCtrl[7] = lsb;
                    dataPosCtrl[8] = msb;
                    dataPosCtrl[9] = posmode;
                    dataPosCtrl[10] = servoID;
                    dataPosCtrl[11] = playTime;
                    GenCheckSum(ref dataPosCtrl);
                    // Writes 12 bytes, which matches the size byte 0x0c, so GenCheckSum covers
                    // data bytes 7..11.
                    port.Write(dataPosCtrl, 0, 12);
                }
            }
            catch (Exception e)
            {
                log.Error(e.Message);
            }
        }


        /// <summary>
        /// Checksum 1 is the XOR of the size, ID and command bytes plus the (size-7) data bytes
        /// from index 7 onward, with bit 0 cleared. Checksum 2 is the bitwise complement of
        /// checksum 1, also with bit 0 cleared. For example, if the XOR is 0x37, checksum 1 is 0x36
        /// and checksum 2 is ~0x36 &amp; 0xFE = 0xC8. The size at byte 2 must not exceed the buffer
        /// length, or the loop indexes past its end.
        /// </summary>
        private void GenCheckSum(ref byte[] data)
        {
            byte checksum1 = 0;
            byte checksum2;
            checksum1 = (byte)(data[2] ^ data[3]);
            checksum1 = (byte)(checksum1 ^ data[4]);
            int dataLength = data[2];
            dataLength -= 0x07;
            for (int i = 0; i < dataLength; i++)
            {
                checksum1 = (byte)(checksum1 ^ data[7 + i]);
            }
            checksum1 = (byte)(checksum1 & 0xFE);


            checksum2 = (byte)~checksum1;
            checksum2 = (byte)(checksum2 & 0xFE);
            data[5] = checksum1;
            data[6] = checksum2;
        }

        public override void SetVelocity(double[] jointVelocities)
        {

        }


        public override void SetToZeroPos(int joint)
        {
            log.InfoFormat("Setting joint {0} to zero pos", joint);
        }



        public override void GetMomentum(ref double[] momentumValues)
        {
        }

        /// <summary>
        /// Copies cached values only and does no bus read. If the caller's array is shorter than
        /// nrOfJoints, the exception is logged, and entries already copied stay written.
        /// </summary>
        public override void GetVelocity(ref double[] velocityValues)
        {
            try
            {
                for (int i = 0; i < nrOfJoints; i++)
                {
                    velocityValues[i] = joints[i].Velocity;
                }
            }
            catch (Exception e)
            {
                log.Error(e.Message);
            }
        }

        public override void GetCurrent(ref double[] currentValues)
        {
            try
            {
                for (int i = 0; i < nrOfJoints; i++)
                {
                    currentValues[i] = joints[i].Current;
                }
            }
            catch (Exception e)
            {
                log.Error(e.Message);
            }
        }

        public override void GetJoints(ref double[] jointValues)
        {
            try
            {
                for (int i = 0; i < nrOfJoints; i++)
                {
                    jointValues[i] = joints[i].Position;
                }
            }
            catch (Exception e)
            {
                log.Error(e.Message);
            }
        }

        /// <summary>
        /// Reports frequency only when the shared static hwInterface exists and is connected.
        /// Otherwise it returns 0.
        /// </summary>
        public override double GetFrequency()
        {
            if (hwInterface != null && hwInterface.connected)
            {
                return frequency;
            }
            return 0;
        }

        public override bool GetConnectionStatus()
        {
            return connected;
        }


        /// <summary>
        /// Checks the connection and then does nothing further either way.
        /// </summary>
        public override void SetIO(int joint, int which, bool state)
        {
            if (!GetConnectionStatus())
            {
                return; // exit if not connected
            }
        }
        public override void SetAllData(string file)
        {
        }


        public override void SetConfiguration(int joint, int which, int value)
        {
        }

        public override bool GetConfigurationPosCtrl(int joint, ref double P, ref double I, ref double D, ref double AntiWindUp)
        {
            return false;
        }

        public override bool GetConfigurationVelCtrl(int joint, ref double P, ref double I, ref double D, ref double AntiWindUp)
        {
            return false;
        }

        public override bool GetConfiguration(int joint, ref int maxCom, ref int maxLag, ref int maxLagVel, ref int maxCurrent, ref int encErrorDetection)
        {
            return false;
        }


        public override bool GetWorkingHours(int joint, ref int hours, ref int minutes, ref int seconds, ref int version1, ref int version2)
        {
            return false;
        }

        /// <summary>
        /// Changes only the ID used in later packets. Nothing is sent to the servo, and the call is
        /// ignored when not connected or when the index is past the array.
        /// </summary>
        public override void ChangeCANID(int joint, byte id)
        {
            if (connected && joints.Length > joint)
            {
                joints[joint].messageID = id;
            }
        }

        public override void GetDigitalIO(int module, ref int DInBase)
        {
            return;
        }
    }
}
