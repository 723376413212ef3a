/*
 * Drives a set of motor-controller joints over a CAN-style message interface. Init reads the joint
 * list, each joint's message ID and its gear scaling from an XML file, then installs a static
 * hardware interface whose receive callback is CallbackDataReceived. Connect resets joint state
 * and opens the bus. The cyclic Set* methods send one command frame per joint and then read each
 * joint's latest status frame back into the joints array. Simple getters copy those cached values,
 * while the configuration readers send a request and decode the reply left on messageID+1. Most
 * senders share one 8-byte buffer with the id and length fields, and flagAllMotorsEnabled,
 * recomputed from the joints' error codes, decides whether real set points or hold values go out.
 */
using System;
using System.IO;
using System.Xml;
using System.Threading;
using DataTypes;

namespace Hardware
{
  /// <summary>
  /// Each joint is addressed by its configured messageID, and replies are read from fixed offsets
  /// of it: +1 for status and configuration answers, +3 for temperatures and supply voltage, +4 for
  /// absolute-encoder logging, and +5 for force and current-dump frames. The receive callback
  /// checks +2, +5 and +6, always of joint 0.
  /// </summary>
  public class HardwareProtocolCANV2 : HardwareProtocol
    {
        /// <summary>
        /// Thirty text slots each for outgoing and incoming frames; DumpCANMessages prints them
        /// side by side together with dumpOutCnt and dumpInCnt.
        /// </summary>
        private string[] dumpOut = new string[30];
        private string[] dumpIn = new string[30];

        private string RobotName;
        private string RobotType;

        /// <summary>
        /// Timestamps of the current SetJoints call and of the last frequency update. lasttime
        /// starts at DateTime.MinValue, so the first call always closes a measuring window.
        /// </summary>
        private DateTime nowtime, lasttime;
        /// <summary>
        /// Calls of SetJoints per second over the last closed window of at least one second;
        /// GetFrequency reports it only while connected.
        /// </summary>
        private double frequency;
        private int freqCnt;
        /// <summary>
        /// Optional writer for three 16-bit values taken from joint 0's messageID+5 frame. The
        /// cyclic methods write to it only when it is non-null, and Disconnect flushes and closes
        /// it.
        /// </summary>
        private StreamWriter currentDump;
        /// <summary>
        /// When set, the constructor opens linearError.csv, and SetJoints, SetJointsFF and
        /// SetVelocity append the position count and a value from bytes 6–7 of each fresh status
        /// frame.
        /// </summary>
        private bool flagWriteLinearError = false;
        private StreamWriter linearError;
        /// <summary>
        /// Rolling 0–99 counter placed in the set-point frames of SetJoints, SetJointsFF,
        /// SetVelocity, SetTorque and SetPWM. One counter serves all joints and all these methods,
        /// so consecutive frames see consecutive values rather than a joint's own frames.
        /// </summary>
        private int timeStamp;
        /// <summary>
        /// Counts calls of the six cyclic senders together. Once it exceeds 100, that is on the
        /// 101st call, GetTemperatureFromCAN runs and the count restarts.
        /// </summary>
        private int slowCnt;
        private int dumpOutCnt;
        private int dumpInCnt;
        /// <summary>
        /// dump is flushed and closed by Disconnect when set; absEncValues is opened only by
        /// Connect and closed by Disconnect.
        /// </summary>
        private StreamWriter dump, absEncValues;

        /// <summary>
        /// flagAbsEncLog must be set before Connect, because Connect is where AbsEncValues.txt is
        /// opened. cntAbsEncLog counts cyclic calls, and a line is logged once it exceeds
        /// cntAbsEncLogMax, which with the default 20 means every 21st call.
        /// </summary>
        public bool flagAbsEncLog = false;
        public int cntAbsEncLog = 0;
        public int cntAbsEncLogMax = 20;

        /// <summary>
        /// One entry per joint, sized from NrOfJoints in Init. It holds configuration (messageID,
        /// gear values) and the latest decoded status written by the cyclic methods.
        /// </summary>
        public jointData[] joints;
        /// <summary>
        /// Gate for real set points. While it is false, SetJoints and SetJointsFF send each joint's
        /// measured position, SetVelocity, SetTorque and SetPWM send zero, and SetIO refuses to
        /// change outputs. Connect clears it, and GetError and DecodeErrorCode recompute it.
        /// </summary>
        private bool flagAllMotorsEnabled;
        /// <summary>
        /// Last status line logged by GetError, so a status is logged only when it changes.
        /// </summary>
        private string lastStatus;

        /// <summary>
        /// Scratch length, id and time shared by most senders and readers. The configuration
        /// readers also increment id in place to address the reply.
        /// </summary>
        int length;
        int id;
        long time;

        /// <summary>
        /// Static, so every instance of this class shares one interface. SetInterfacePeakCAN or
        /// SetInterfaceCRI replaces it and binds its receive callback to the instance that made the
        /// call.
        /// </summary>
        public static HardwareInterface hwInterface { get; private set; }

        /// <summary>
        /// Set by GetWorkingHours, GetCalibData and GetAbsoluteEncoderConfig while they wait for a
        /// reply. Every cyclic Set* sender returns immediately while it is true.
        /// </summary>
        private bool flagStopTransmission;

        private long cycleTime = 50; //msec
        /// <summary>
        /// cycleTime is in milliseconds and cycleTimeInTics in DateTime ticks of 100 ns. Both
        /// SetInterface methods recompute cycleTimeInTics as 5 × 50 × 10000 = 2,500,000 ticks, so a
        /// status frame then counts as fresh for 250 ms.
        /// </summary>
        private long cycleTimeInTics = 500000; //equals 50msec


        // variables for callback
        private byte[] data = new byte[8];
        /// <summary>
        /// Makes the stale-bus message log only once: it is set after logging and cleared whenever
        /// any joint delivers a fresh status frame.
        /// </summary>
        private bool flagWroteErrorOnce = false;
        /// <summary>
        /// Counts received frames whose id is 0x60 or above in CallbackDataReceived.
        /// </summary>
        private int callbackCnt;

        /// <summary>
        /// Flushed and closed in Disconnect when non-null.
        /// </summary>
        private StreamWriter currValues;
        /// <summary>
        /// Desired digital-output bits per joint (bits 0–3, set by SetIO), sent in byte 7 of each
        /// position frame. ResetError and EnableMotor clear it. There are sixteen slots, indexed by
        /// joint number.
        /// </summary>
        private int[] dOutSoll = new int[16];

        /// <summary>
        /// A 50 × 6 buffer whose cells the constructor sets to zero.
        /// </summary>
        private double[,] biasBuffer = new double[50, 6];
        /// <summary>
        /// Logger named after this class through reflection on the declaring type.
        /// </summary>
        public static readonly log4net.ILog log =
            log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// One averaging filter per joint for incoming position commands. With ten entries, the
        /// position methods can index it only for joints 0–9.
        /// </summary>
        private DataTypes.FilterAverage[] inputFilter;

        /// <summary>
        /// Position of the last joint processed in the latest SetVelocity status pass.
        /// </summary>
        private double posLast;

        /// <summary>
        /// Multiplier applied to the signed 16-bit current in SetJointsFF, SetTorque and SetPWM. It
        /// stays at 1 here, so Current equals the raw value.
        /// </summary>
        private double currentScale = 1;

        /// <summary>
        /// Resets the frequency counters, builds ten input filters each created with 10, and opens
        /// the linear-error log only when its flag is set. The joints array is not created here, so
        /// Init must run before any joint method.
        /// </summary>
        public HardwareProtocolCANV2()
        {
            freqCnt = 0;
            frequency = 0;

            // Writes zero into all 300 cells of biasBuffer.
            for (int i = 0; i < 50; i++)
            {
                for (int j = 0; j < 6; j++)
                {
                    biasBuffer[i, j] = 0;
                }
            }

            inputFilter = new DataTypes.FilterAverage[10];
            for (int i = 0; i < 10; i++)
            {
                inputFilter[i] = new DataTypes.FilterAverage(10);
            }


            if (flagWriteLinearError)
            {
                linearError = new StreamWriter("linearError.csv");
            }

        }

        /// <summary>
        /// Reads each joint's latest frame on messageID+5 and decodes it only when byte 0 is 48
        /// (0x30, the command byte SetForce sends); otherwise both outputs stay 0 for that joint.
        /// Both arrays need at least nrOfJoints entries.
        /// </summary>
        public override void GetForces(ref double[] forces, ref double[] offsets)
        {
            // The local buffer and scratch values shadow the shared fields, so this read leaves
            // the send buffer alone.
            byte[] data = new byte[8]; int length=0;long time;
            int force, off;

            for (int i = 0; i < nrOfJoints; i++)
            {
                length = 0; time = 0;
                // The same buffer is reused for each joint; only length and time are reset before
                // each call.
                hwInterface.GetLastMessage(joints[i].messageID + 5, ref data, ref length, ref time);
                forces[i] = 0;
                offsets[i] = 0;
                if (data[0] == 48)
                {
                    // Bytes 1–4 form a big-endian 32-bit force in thousandths. For example, 0x00
                    // 0x00 0x04 0xD2 is 1234, giving 1.234.
                    force = (data[1] << 24) + (data[2] << 16) + (data[3] << 8) + data[4];
                    forces[i] = force / 1000.0;
                    // Bytes 5–7 are a 24-bit two's-complement offset. When bit 7 of byte 5 is set
                    // the top byte becomes 0xFF, so 0xFF 0xFF 0xFE gives 0xFFFFFFFE = -2.
                    off = ((data[5] & 0x80) != 0 ? unchecked((int)0xff000000) : 0) | (data[5] << 16) | (data[6] << 8) | data[7];
                    offsets[i] = off;
                }
            }
        }

        /// <summary>
        /// Receive handler bound by SetInterfacePeakCAN and SetInterfaceCRI. It compares the
        /// incoming id only with joint 0's messageID offsets; a frame matching none of them is
        /// handled only when its id is 0x60 or above. The parameters shadow the fields of the same
        /// names.
        /// </summary>
        public void CallbackDataReceived(int id, int length, byte[] data, long time)
        {
            // Frames on joint 0's messageID+2 carry notifications. Byte 0 selects info (0x06) or
            // error (0x07), bytes 2–3 hold a big-endian index and bytes 4–5 a value.
            if (id == joints[0].messageID + 2)
            {
                if (data[0] == 0x06)
                {
                    // Index and value are unsigned 16-bit big-endian, so bytes 0x00 0x88 give
                    // index 0x88 and are logged as a found index.
                    int Index = 256 * data[2] + data[3];
                    int Val = 256 * data[4] + data[5];
                    if (Index == 0x88)
                        log.InfoFormat("Found Index at {0}", Val);
                    if (Index == 0x89)
                        log.InfoFormat("Found Index Inline at {0}", Val);
                    if (Index == 0xA0)
                        log.InfoFormat("Stator Index Calibration started {0}", Val);
                    if (Index == 0xA1)
                        log.InfoFormat("Stator Index Calibration search motion started {0}", Val);
                    if (Index == 0xA2)
                        log.InfoFormat("Stator Index Calibration value found {0}", Val);
                    if (Index == 0xA3)
                        log.InfoFormat("Stator Index Calibration finished {0}", Val);

                    if (Index == 0xAFE4)
                        log.InfoFormat("Bootloader: page at {0} verified", Val.ToString("X"));
                    if (Index == 0xB0C0)
                        log.InfoFormat("Bootloader: {0} pages erased", Val);

                }
                else if (data[0] == 0x07)
                {
                    // Error frames carry a second 16-bit value in bytes 6–7. It is logged as the
                    // error count for 0xAFE4 and as the address for 0xAFE5.
                    int Index = 256 * data[2] + data[3];
                    int Val = 256 * data[4] + data[5];
                    int Val1 = 256 * data[6] + data[7];
                    if (Index == 0xAFE4)
                        log.ErrorFormat("Bootloader ERROR: page at 0x{0} with {1} errors", Val.ToString("X"), Val1);
                    if (Index == 0xAFE5)
                        log.ErrorFormat("Bootloader ERROR: trying to write in forbidden area at 0x{0}", Val1.ToString("X"));
                }
            }

            // Frames on messageID+5 and messageID+6 carry two big-endian 32-bit values in bytes
            // 0–3 and 4–7. The shift-and-add wraps into a negative int when the top byte is 0x80
            // or more. Both values go to myEncCalibCallback with true for the +5 frame.
            if (id == joints[0].messageID + 5)
            {
                int enc1 = 0, enc2 = 0;
                enc1 += data[0]; enc1 <<= 8;
                enc1 += data[1]; enc1 <<= 8;
                enc1 += data[2]; enc1 <<= 8;
                enc1 += data[3];

                enc2 += data[4]; enc2 <<= 8;
                enc2 += data[5]; enc2 <<= 8;
                enc2 += data[6]; enc2 <<= 8;
                enc2 += data[7];

                myEncCalibCallback(true, enc1, enc2);
            }
            // Same decoding as the +5 frame; only the flag passed on is false.
            if (id == joints[0].messageID + 6)
            {
                int enc1 = 0, enc2 = 0;
                enc1 += data[0]; enc1 <<= 8;
                enc1 += data[1]; enc1 <<= 8;
                enc1 += data[2]; enc1 <<= 8;
                enc1 += data[3];

                enc2 += data[4]; enc2 <<= 8;
                enc2 += data[5]; enc2 <<= 8;
                enc2 += data[6]; enc2 <<= 8;
                enc2 += data[7];

                myEncCalibCallback(false, enc1, enc2);
            }

            // Any id at or above 0x60 lands here, including an id that matched a branch above when
            // joint 0's offsets are that high. The frame is read as three signed 16-bit values
            // from bytes 2–3, 4–5 and 6–7.
            if (id >= 0x60)
            {
                callbackCnt++;

                short temp = 0;
                temp += data[2]; temp <<= 8; temp += data[3];

                short valNTC0 = 0;
                valNTC0 += data[4]; valNTC0 <<= 8; valNTC0 += data[5];

                short valNTC1 = 0;
                valNTC1 += data[6]; valNTC1 <<= 8; valNTC1 += data[7];

                // Integer products divided by 100 and stored on joint 0 only: temp 2 and valNTC0
                // 150 give 300 / 100 = 3. GetSpecialValues reads them back.
                joints[0].value1 = temp * valNTC0 / 100;
                joints[0].value2 = temp * valNTC1 / 100;
            }
        }

        /// <summary>
        /// Copies joint 0's two callback values into slot 0 of each array; other slots are
        /// untouched.
        /// </summary>
        public override void GetSpecialValues(ref int[] specialValue1, ref int[] specialValue2)
        {
            specialValue1[0] = joints[0].value1;
            specialValue2[0] = joints[0].value2;
        }

        /// <summary>
        /// Reads the robot XML file with a forward-only reader. It sizes the joint arrays from the
        /// Joints element, fills each JointN element, and installs HardwareInterfacePeakCAN when
        /// the bus type is PCANUSB. Any parse or I/O failure is logged and ends Init, keeping
        /// whatever was set before the failure.
        /// </summary>
        public override void Init(string name, string type, string filename)
        {
            RobotName = name;
            RobotType = type;
            // nrOfJoints stays 0 until the Joints element is read, so JointN elements that appear
            // before it are skipped by the loop below.
            nrOfJoints = 0;
            flagAllMotorsEnabled = false;
            flagStopTransmission = false;

            // Default bus type when the file has no BusConfiguration element. A BusConfiguration
            // without a Type attribute sets this to null, and then no interface is installed.
            string adapterType = "PCANUSB";

            // read robot paramaters
            XmlTextReader reader = null;
            try
            {
                reader = new XmlTextReader(filename);
                // A null XmlResolver keeps the reader from fetching external DTDs or entities
                // named in the file.
                reader.XmlResolver = null;
                reader.MoveToContent();

                while (reader.Read())
                {
                    // parse all nodes
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        if (reader.Name == "BusConfiguration")
                        {
                            adapterType = reader.GetAttribute("Type");
                            // Only PCANUSB leads to an interface being installed below. For RS232,
                            // ComPort and BaudRate are read into locals, and a missing or
                            // non-numeric BaudRate throws into the catch block; HAT reads nothing.
                            switch (adapterType)
                            {
                                case "PCANUSB":
                                    break;
                                case "RS232":
                                    string comPort = reader.GetAttribute("ComPort");
                                    int baudRate = int.Parse(reader.GetAttribute("BaudRate"));
                                    break;
                                case "HAT":
                                    break;
                            }
                        }

                        if (reader.Name == "Joints")
                        {
                            // NrOfJoints must parse as an int. The joint array and the base
                            // gearRatio and gearZero arrays are all created with that length,
                            // replacing any earlier ones.
                            nrOfJoints = int.Parse(reader.GetAttribute("NrOfJoints"));
                            joints = new jointData[nrOfJoints];
                            gearRatio = new float[nrOfJoints];
                            gearZero = new int[nrOfJoints];
                        }

                        // get details for motor
                        for (int i = 0; i < nrOfJoints; i++)
                        {
                            // Each element name is compared with Joint0 … Joint(n-1); JointN
                            // elements with N at or beyond the count are ignored.
                            string check = "Joint" + i;

                            if (reader.Name == check)
                            {
                                // ID is parsed as an int and narrowed to a byte, so 300 becomes
                                // 44. GearScale and GearZero are parsed with the current culture's
                                // number format.
                                joints[i].messageID = (byte)int.Parse(reader.GetAttribute("ID"));
                                joints[i].GearScale = double.Parse(reader.GetAttribute("GearScale"));
                                joints[i].GearZero = double.Parse(reader.GetAttribute("GearZero"));
                                gearRatio[i] = (float)joints[i].GearScale;
                                // gearZero keeps only the integer part of GearZero, truncated
                                // toward zero, so 12.7 becomes 12.
                                gearZero[i] = (int)joints[i].GearZero;
                                joints[i].SetPointPosition = 0;
                                joints[i].motorEnabled = 0;
                                joints[i].GearPlayCurrent = 0;
                                joints[i].GearPlayDirection = true;
                                joints[i].zeroContact = false;
                            }
                        }
                    }
                }
                reader.Close();

                // The interface is installed only after the whole file has been read, so an
                // exception anywhere in parsing leaves the previous static interface in place.
                if (adapterType == "PCANUSB")
                {
                    SetInterfacePeakCAN();
                }

                log.Info("Robot ini file for CANV2 read");
            }
            catch (Exception e)
            {
                // error loading ini file, take standard values
                if (reader != null) reader.Close();
                // The exception is not rethrown, so the caller sees a normal return even when the
                // joint table is empty or partly filled.
                log.ErrorFormat("Could not read robot ini file for CAN Protocol - using standard values ({0})", e.Message);
            }
        }

        /// <summary>
        /// Recomputes the base gear arrays from the stored joint values and clears set point,
        /// enable state, gear-play values and zero contact for every joint. Connect calls it so
        /// each connection starts from the file values.
        /// </summary>
        private void ResetJoints()
        {
            for (int i = 0; i < nrOfJoints; i++)
            {
                gearRatio[i] = (float)joints[i].GearScale;
                gearZero[i] = (int)joints[i].GearZero;
                joints[i].SetPointPosition = 0;
                joints[i].motorEnabled = 0;
                joints[i].GearPlayCurrent = 0;
                joints[i].GearPlayDirection = true;
                joints[i].zeroContact = false;
            }
        }

        /// <summary>
        /// Creates HardwareInterfacePeakCAN and routes its received frames to CallbackDataReceived
        /// of this instance. It also widens the freshness window to 5 × cycleTime ms in ticks,
        /// which is 2,500,000 ticks for 50 ms.
        /// </summary>
        public void SetInterfacePeakCAN()
        {
            hwInterface = new HardwareInterfacePeakCAN();
            hwInterface.myReceiveCallback = new HardwareInterface.ReceiveCallback(CallbackDataReceived);
            cycleTimeInTics = 5L * cycleTime * 10000L;
        }


        /// <summary>
        /// Same as SetInterfacePeakCAN but with HardwareInterfaceCRI. Init installs only the PEAK
        /// variant, so this one has to be called directly.
        /// </summary>
        public void SetInterfaceCRI()
        {
            hwInterface = new HardwareInterfaceCRI();
            hwInterface.myReceiveCallback = new HardwareInterface.ReceiveCallback(CallbackDataReceived);
            cycleTimeInTics = 5L * cycleTime * 10000L;
        }

        /// <summary>
        /// Requires an installed interface. It clears joint state and the enable gate before
        /// opening the bus, so the first cyclic calls hold position until a status pass finds every
        /// joint error-free.
        /// </summary>
        public override void Connect()
        {
            this.ResetJoints();
            flagAllMotorsEnabled = false;
            if (flagAbsEncLog)
            {
                // Opened only here, and the file is overwritten on every Connect.
                absEncValues = new StreamWriter("AbsEncValues.txt");
            }
            hwInterface.Connect();
        }

        /// <summary>
        /// Sends the error reset to every joint while the bus is still open, then closes the bus,
        /// and finally flushes and closes whichever log writers exist.
        /// </summary>
        public override void Disconnect()
        {
            flagAllMotorsEnabled = false;
            if (hwInterface != null)
            {
                this.ResetError();
                // disconnect
                hwInterface.Disconnect();
            }
            if (currValues != null)
            {
                currValues.Flush();
                currValues.Close();
            }
            if (linearError != null)
            {
                linearError.Flush();
                linearError.Close();
            }
            if (currentDump != null)
            {
                currentDump.Flush();
                currentDump.Close();
            }
            if (dump != null)
            {
                dump.Flush();
                dump.Close();
            }
            if (absEncValues != null)
            {
                absEncValues.Flush();
                absEncValues.Close();
            }
        }

        /// <summary>
        /// Reads a 2- or 4-byte firmware value by address. It sends command 0x90 with a size marker
        /// and the big-endian 16-bit address, then after wait(50) takes the last frame on
        /// messageID+1. Any other size sends marker 0 and returns 0. It uses a local buffer, so the
        /// shared send buffer is untouched.
        /// </summary>
        public override long ReadFWParameter(int joint, int address, int size)
        {
            byte[] data = new byte[8];
            long result = 0;
            int id = joints[joint].messageID;
            data[0] = 0x90;
            if (size == 2) data[1] = 0x20;
            if (size == 4) data[1] = 0x30;
            // The address is cut to 16 bits, so 0x12345 is sent as 0x2345.
            UInt16 adr = (UInt16)address;
            data[2] = (byte)((adr >> 8) & 0xff);
            data[3] = (byte)(adr & 0xff);
            data[4] = data[5] = data[6] = data[7] = 0;
            hwInterface.WriteCAN(id, data, 8, false);
            wait(50);
            int length = 0; long time = 0;
            // The reply is taken from messageID+1 into the same local buffer, overwriting the
            // request bytes.
            hwInterface.GetLastMessage(id + 1, ref data, ref length, ref time);
            if (size == 2)
            {
                result = 0;
                result += data[6]; result <<= 8;
                result += data[7];
                // Two-byte replies come in bytes 6–7 and are sign-extended: 0xFF 0xFE gives 65534,
                // then -2 after the Int16 cast.
                result = (Int16)result;
            }
            else if (size == 4)
            {
                result = 0;
                result += data[4]; result <<= 8; result += data[5]; result <<= 8; result += data[6]; result <<= 8; result += data[7];
                // Four-byte replies come in bytes 4–7, and the Int32 cast sign-extends them, so
                // 0xFF 0xFF 0xFF 0xFF gives -1 rather than 4294967295.
                result = (Int32)result;
            }

            return result;
        }

        /// <summary>
        /// Index/sub-index read with command 0x96 in a three-byte frame; both index and sub-index
        /// are cut to one byte. The reply value is bytes 3–6, big-endian, and a top byte of 0x80 or
        /// more wraps to a negative result.
        /// </summary>
        public override long ReadFWParameter(int joint, uint Index, uint SubIndex)
        {
            int id = joints[joint].messageID;
            byte[] data = new byte[8];
            data[0] = 0x96;
            data[1] = (byte)Index;
            data[2] = (byte)SubIndex;
            hwInterface.WriteCAN(id, data, 3, false);
            wait(50);
            int length = 0; long time = 0;
            hwInterface.GetLastMessage(id + 1, ref data, ref length, ref time);
            int result = 0;
            result += data[3]; result <<= 8; result += data[4]; result <<= 8; result += data[5]; result <<= 8; result += data[6];
            return result;
        }

        /// <summary>
        /// Unlocks the joint's EEPROM first, then sends command 0x92 with the size marker, the
        /// 16-bit address, and the value cut to 32 bits in bytes 4–7, big-endian. For example,
        /// 0x12345678 goes out as 12 34 56 78. No reply is read.
        /// </summary>
        public override void WriteFWParameter(int joint, int address, int size, long value)
        {
            int id = joints[joint].messageID;
            byte[] data = new byte[8];
            // The unlock fills the shared field buffer, while this method builds its frame in a
            // local array, so the unlock does not disturb it.
            UnlockEEPROM(joint);
            data[0] = 0x92;
            if (size == 2) data[1] = 0x20;
            if (size == 4) data[1] = 0x30;
            UInt16 adr = (UInt16)address;
            data[2] = (byte)((adr >> 8) & 0xff);
            data[3] = (byte)(adr & 0xff);
            int real = (int)value;
            data[4] = (byte)((real >> 24) & 0xff);
            data[5] = (byte)((real >> 16) & 0xff);
            data[6] = (byte)((real >> 8) & 0xff);
            data[7] = (byte)(real & 0xff);
            hwInterface.WriteCAN(id, data, 8, false);
            wait(50);
        }

        /// <summary>
        /// Index/sub-index write after the unlock: command 0x94, one-byte index and sub-index, and
        /// the 32-bit value in bytes 3–6, sent as a seven-byte frame.
        /// </summary>
        public override void WriteFWParameter(int joint, uint Index, uint SubIndex, long value)
        {
            int id = joints[joint].messageID;
            byte[] data = new byte[8];
            UnlockEEPROM(joint);
            data[0] = 0x94;
            data[1] = (byte)Index;
            data[2] = (byte)SubIndex;
            int real = (int)value;
            data[3] = (byte)((real >> 24) & 0xff);
            data[4] = (byte)((real >> 16) & 0xff);
            data[5] = (byte)((real >> 8) & 0xff);
            data[6] = (byte)(real & 0xff);
            hwInterface.WriteCAN(id, data, 7, false);
            wait(50);
        }

        // Errorcode is a combination of status bits.
        public override string GetErrorShort()
        {
            // Returns only the short form, for example " MNE LAG". The call also updates
            // flagAllMotorsEnabled and may log a changed status.
            string ecs = "";
            string ec = "";
            GetError(ref ec, ref ecs);
            return ecs;
        }

        /// <summary>
        /// Returns the long form, prefixed with "Status: ", with the same side effects as
        /// GetErrorShort.
        /// </summary>
        public override string GetError()
        {
            string ecs = "";
            string ec = "";
            GetError(ref ec, ref ecs);
            return ec;
        }
        /// <summary>
        /// Combines all joints' error codes with OR, so a bit set on any joint shows once. For
        /// example, joint 0 at 0x004 and joint 1 at 0x010 give 0x014, which decodes to " - motor
        /// not enabled - position lag" and " MNE LAG". While not connected the text is "not
        /// connected".
        /// </summary>
        public override void GetError(ref string ec, ref string ecs)
        {
            string tempError = "";
            string tempShortError = "";
            int total = 0;
            // Cleared first, so a missing or disconnected interface leaves set points blocked.
            // When connected, DecodeErrorCode recomputes it.
            flagAllMotorsEnabled = false;
            if (hwInterface != null && hwInterface.connected)
            {

                for (int i = 0; i < nrOfJoints; i++)
                {
                    total |= joints[i].errorCode;
                }
                tempError = "";
                tempShortError = "";

                DecodeErrorCode(total, ref tempError, ref tempShortError);
                // A zero combined code means every joint reports 0, so set points are allowed
                // again.
                if (tempError.Equals("no error"))
                {
                    tempError = "no error";
                    tempShortError = "No Error";
                    flagAllMotorsEnabled = true;
                }
            }
            else
            {
                tempError = "not connected";
                tempShortError = "Not Connected";
            }

            // The prefix goes into both the log and ec; ecs stays unprefixed.
            tempError = "Status: " + tempError;

            // Logged only on change, so polling this every cycle does not repeat the same line.
            if (!tempError.Equals(lastStatus))
                log.Info(tempError);

            lastStatus = tempError;
            ec = tempError;
            ecs = tempShortError;
        }

        /// <summary>
        /// Copies each joint's short status text into an array that needs nrOfJoints entries. A
        /// joint whose frames went stale keeps its last decoded text, because the stale path sets
        /// only errorCode, not status.
        /// </summary>
        public override void GetError(ref string[] jointErrors)
        {
            for (int i = 0; i < nrOfJoints; i++)
                jointErrors[i] = joints[i].status;
        }

        /// <summary>
        /// Turns a status bit mask into long and short texts, low bit first. For example, 0x041
        /// gives " - over temperature - over current" and " TEMP OC"; bits above 0x200 are ignored.
        /// It also recomputes flagAllMotorsEnabled from every joint's stored errorCode, not from
        /// the code passed in.
        /// </summary>
        private void DecodeErrorCode(int code, ref string longStatus, ref string shortStatus)
        {
            string tempError = "";
            string tempShortError = "";
            if ((code & 0x001) != 0) { tempError += " - over temperature"; tempShortError += " TEMP"; }
            if ((code & 0x002) != 0) { tempError += " - EStop/LowVolt"; tempShortError += " ESTOP"; }
            if ((code & 0x004) != 0) { tempError += " - motor not enabled"; tempShortError += " MNE"; }
            if ((code & 0x008) != 0) { tempError += " - comm watch dog"; tempShortError += " COM"; }
            if ((code & 0x010) != 0) { tempError += " - position lag"; tempShortError += " LAG"; }
            if ((code & 0x020) != 0) { tempError += " - encoder error"; tempShortError += " ENC"; }
            if ((code & 0x040) != 0) { tempError += " - over current"; tempShortError += " OC"; }
            if ((code & 0x080) != 0) { tempError += " - driver Error"; tempShortError += " DRV"; }
            if ((code & 0x100) != 0) { tempError += " - bus dead"; tempShortError += " BUS"; }
            if ((code & 0x200) != 0) { tempError += " - module dead"; tempShortError += " DEAD"; }

            // An all-clear mask is reported as text rather than as an empty string.
            if (tempError.Equals(""))
            {
                tempError = "no error";
                tempShortError = "No Error";
            }

            // Set points go out only while every joint reports no error.
            flagAllMotorsEnabled = true;
            // Because this loop reads the joints array, a call made while a status pass is half
            // done sees new codes for earlier joints and old codes for later ones.
            for (int i = 0; i < nrOfJoints; i++)
            {
                if (joints[i].errorCode != 0) flagAllMotorsEnabled = false;
            }

            longStatus = tempError;
            shortStatus = tempShortError;
        }

        /// <summary>
        /// Sends the two-byte command 0x01 0x06 to every joint, with wait(5) between frames, and
        /// clears each joint's digital-output bits. It fills the shared buffer and the id and
        /// length fields.
        /// </summary>
        public override void ResetError()
        {
            data[0] = 0x01;
            data[1] = 0x06;
            length = 2;
            log.Info("Reset errors");
            for (int i = 0; i < nrOfJoints; i++)
            {
                dOutSoll[i] = 0;
                id = joints[i].messageID;
                hwInterface.WriteCAN(id, data, 2, false);
                wait(5);
            }
        }

        /// <summary>
        /// Sends 0x01 0xB0 and one value byte to joint 0 only. The value is cut to a byte, so 300
        /// goes out as 44.
        /// </summary>
        public override void SetTransmitValue(int val)
        {
            data[0] = 0x01;
            data[1] = 0xb0;
            data[2] = (byte)val;
            log.InfoFormat("Set TransmitValue to {0}", val);
            length = 3;
            id = joints[0].messageID;
            hwInterface.WriteCAN(id, data, length, false);
        }

        /// <summary>
        /// Sends 0x09 (enable) or 0x0A (disable) after 0x01 to each joint, with wait(2) between
        /// frames, and clears the digital outputs. motorEnabled is not set here; it follows later
        /// status frames.
        /// </summary>
        public override void EnableMotor(bool enable)
        {
            data[0] = 0x01;
            if (enable == true)
            {
                data[1] = 0x09;
                log.Info("Enabling motors");
            }
            else
            {
                data[1] = 0x0A;
                log.Info("Disabling motors");
            }
            length = 2;

            for (int i = 0; i < nrOfJoints; i++)
            {
                dOutSoll[i] = 0;
                id = joints[i].messageID;
                hwInterface.WriteCAN(id, data, 2, false);
                wait(2);
            }
        }

        /// <summary>
        /// True only when at least one joint exists and every joint's last status marked it
        /// enabled, which requires error code 0 in a fresh frame.
        /// </summary>
        public override bool GetMotorEnabled()
        {
            bool result = true;
            if (nrOfJoints == 0) result = false;
            for (int i = 0; i < nrOfJoints; i++)
            {
                if (joints[i].motorEnabled != 1) result = false;
            }
            return result;
        }

        /// <summary>
        /// Logs the 30 outgoing and incoming dump entries as pairs at debug level, headed by the
        /// joint number and both counters.
        /// </summary>
        private void DumpCANMessages(int j)
        {
            log.Debug("");
            log.DebugFormat("------------- A{0} ----- cnt at {1} {2} ----------------", j, dumpOutCnt, dumpInCnt);
            for (int i = 0; i < 30; i++)
            {
                log.DebugFormat("{0}  --  {1}", dumpOut[i], dumpIn[i]);
            }
            log.Debug("");
        }

        /// <summary>
        /// Cyclic position command. It measures call frequency, filters the commanded axes, and
        /// sends one 0x14 frame per joint. It then optionally logs absolute-encoder values and
        /// reads every joint's latest status frame to update error, enable, position, current and
        /// input flags. Exceptions in the send/read part are logged and swallowed, and the
        /// temperature poll after them still runs.
        /// </summary>
        public override void SetJoints(RobotState rs)
        {
            if (!this.GetConnectionStatus())
                return;

            // Set by the configuration readers while they wait for a reply, so no frames go out
            // during that time.
            if (flagStopTransmission) return;

            // calls per second, taken about once a second
            freqCnt++;
            nowtime = DateTime.Now;
            // Frequency is recomputed once at least a second has passed: 50 calls over 1.02 s give
            // about 49.0 Hz. The very first call closes a window starting at DateTime.MinValue and
            // yields nearly 0.
            if ((nowtime - lasttime).TotalSeconds >= 1.0)
            {
                frequency = freqCnt / (nowtime - lasttime).TotalSeconds;
                freqCnt = 0;
                lasttime = nowtime;
            }

            double[] jointPositions = new double[nrOfJoints];
            for (int i = 0; i < nrOfJoints; i++)
            {
                // This loop runs outside the try block, so more than ten joints or an rs.axis
                // shorter than nrOfJoints throws to the caller.
                jointPositions[i] = inputFilter[i].GetNewAverage(rs.axis[i]);
            }

            try
            {
                double setPoint;
                string longStatus;
                int value;

                for (int i = 0; i < nrOfJoints; i++)
                {
                    setPoint = jointPositions[i];

                    // With set points blocked, the target is the joint's measured position, so the
                    // command asks the drive to stay where it is.
                    if (flagAllMotorsEnabled == false) setPoint = joints[i].Position;

                    joints[i].SetPointPosition = setPoint;

                    // Mode 4 is recorded on the joint only; the value is not part of the frame.
                    joints[i].Mode = 4;
                    id = joints[i].messageID;

                    data[0] = 0x14;
                    data[1] = 100; // scaling
                    // Joint units become drive counts as value × GearScale + GearZero, truncated
                    // toward zero. For example, 12.5 with GearScale 1000 and GearZero 500 gives
                    // 13000, sent big-endian as 00 00 32 C8 in bytes 2–5. Status decoding below
                    // applies the inverse.
                    setPoint = setPoint * joints[i].GearScale + joints[i].GearZero;
                    value = (int)setPoint;
                    data[5] = (byte)(value & 0xff);
                    data[4] = (byte)((value >> 8) & 0xff);
                    data[3] = (byte)((value >> 16) & 0xff);
                    data[2] = (byte)((value >> 24) & 0xff);
                    // The timestamp goes out before it advances, so it cycles 0..99 across all
                    // joints and calls.
                    data[6] = (byte)(timeStamp);
                    timeStamp = (timeStamp + 1) % 100;
                    // Only the low byte of the joint's output bits goes out.
                    data[7] = (byte)(dOutSoll[i]);

                    length = 8;
                    hwInterface.WriteCAN(id, data, length, false);
                    wait(2);
                }

                // write abs. enc messages
                // Do it every few msec for convenience (enc inputs are lagging behind)
                if (flagAbsEncLog == true)
                {
                    // With the default cntAbsEncLogMax of 20 a line is written on every 21st call.
                    // It reads joint 0's messageID+4 frame as two big-endian 32-bit values.
                    cntAbsEncLog++;
                    if (cntAbsEncLog > cntAbsEncLogMax)
                    {
                        long lastTime = 0;
                        int lastLength = 0;
                        byte[] data = new byte[8];
                        hwInterface.GetLastMessage(joints[0].messageID + 4, ref data, ref lastLength, ref lastTime);
                        int enc1 = data[0] * 256 * 65536 + data[1] * 65536 + data[2] * 256 + data[3];
                        int enc2 = data[4] * 256 * 65536 + data[5] * 65536 + data[6] * 256 + data[7];
                        string line = enc1.ToString() + " " + enc2.ToString();
                        // Needs absEncValues opened by Connect. If the flag was set after Connect,
                        // the null writer throws, the catch below logs it, and the status reads of
                        // this call are skipped.
                        absEncValues.WriteLine(line);
                        absEncValues.Flush();
                        cntAbsEncLog = 0;
                    }
                }
                // Each DecodeErrorCode call overwrites longStatus, so after the loop it holds only
                // the last fresh joint's text.
                longStatus = "";
                for (int i = 0; i < nrOfJoints; i++)
                {
                    int posValue = 0, currValue = 0, velValue = 0;
                    Byte DIn = 0;
                    long lastTime = 0;
                    int lastLength = 0;
                    byte[] data = new byte[8];
                    hwInterface.GetLastMessage(joints[i].messageID + 1, ref data, ref lastLength, ref lastTime);
                    // A status frame is fresh when its time lies within cycleTimeInTics of now,
                    // which is 250 ms after either SetInterface call. The comparison treats the
                    // frame time as DateTime ticks.
                    if (DateTime.Now.Ticks - lastTime < cycleTimeInTics)
                    {
                        // Byte 0 is the status bit mask understood by DecodeErrorCode, and the
                        // joint counts as enabled only when it is 0.
                        joints[i].errorCode = data[0];
                        DecodeErrorCode(joints[i].errorCode, ref longStatus, ref joints[i].status);

                        if (joints[i].errorCode == 0)
                        {
                            joints[i].motorEnabled = 1;
                        }
                        else
                        {
                            joints[i].motorEnabled = 0;
                        }
                        // Bytes 1–4 give the position in counts, big-endian. Int arithmetic wraps
                        // when byte 1 is 0x80 or more, yielding a negative count.
                        posValue = data[1] * 256 * 65536 + data[2] * 65536 + data[3] * 256 + data[4];
                        currValue = data[6];
                        DIn = data[7]; // debug data output

                        // divValue is byte 6 read as signed for 129–255, so 200 becomes -56 while
                        // 128 stays 128.
                        joints[i].divValue = data[6];
                        if ((joints[i].divValue > 128) && (joints[i].divValue <= 256))
                            joints[i].divValue -= 256;

                        // Inverse of the set-point scaling: 13000 counts with GearZero 500 and
                        // GearScale 1000 give 12.5.
                        joints[i].Position = (((posValue) - joints[i].GearZero) / joints[i].GearScale);
                        // Here Current is byte 6 × 5. SetJointsFF, SetTorque and SetPWM instead
                        // read a signed 16-bit value from bytes 5–6, and SetVelocity uses 80 + 17
                        // × byte 6.
                        joints[i].Current = (5.0 * currValue);
                        // Velocity is written as 0 on each fresh frame.
                        joints[i].Velocity = velValue;
                        joints[i].DIn = DIn;
                        // Bit 7 of the input byte raises the calibration request and bit 3 reports
                        // zero contact, so 0x88 sets both.
                        if (DIn > 0x7f) joints[i].flagCalibRequest = true;
                        else joints[i].flagCalibRequest = false;
                        if ((DIn & 8) != 0) joints[i].zeroContact = true; else joints[i].zeroContact = false;

                        if (flagWriteLinearError)
                        {
                            int errVal = data[6] * 256 + data[7];
                            string str = posValue.ToString() + ";" + errVal.ToString();
                            linearError.WriteLine(str);
                            linearError.Flush();
                        }
                        flagWroteErrorOnce = false;
                    }
                    else
                    {
                        // On a stale frame the joint is marked 0x100 (bus dead) when the interface
                        // state is not "ok", and 0x200 (module dead) otherwise. Both disable the
                        // joint, and the next DecodeErrorCode or GetError call blocks set points.
                        string err = hwInterface.GetState();
                        if (err != "ok")
                        {
                            joints[i].errorCode = 0x100;
                            joints[i].motorEnabled = 0;

                            // print only once
                            if (flagWroteErrorOnce == false) log.Debug(err);

                            flagWroteErrorOnce = true;
                        }
                        else
                        {
                            joints[i].errorCode = 0x200;
                            joints[i].motorEnabled = 0;
                        }
                    }
                }
                //write current dump
                if (currentDump != null)
                {
                    long lastTime = 0;
                    int lastLength = 0;
                    byte[] data = new byte[8];
                    // The current dump reads joint 0's messageID+5 frame and writes a line only
                    // when that frame is a full eight bytes.
                    hwInterface.GetLastMessage(joints[0].messageID + 5, ref data, ref lastLength, ref lastTime);
                    if (lastLength == 8)
                    {
                        // Three unsigned 16-bit values from bytes 1–2, 3–4 and 5–6, each reduced
                        // by 513 when above 0: 600 becomes 87, and 0 stays 0.
                        int ir = 256 * data[1] + data[2];
                        if (ir > 0) ir -= 513;
                        int is_ = 256 * data[3] + data[4];
                        if (is_ > 0) is_ -= 513;
                        int it = 256 * data[5] + data[6];
                        if (it > 0) it -= 513;
                        string line = ir.ToString() + ";" + is_.ToString() + ";" + it.ToString();
                        currentDump.WriteLine(line);
                    }

                }
            }
            catch (Exception error)
            {
                // Only the message is logged; the call continues to the temperature poll.
                log.Error(error.Message);
            }
            slowCnt++;
            // After more than 100 calls the temperatures are refreshed from the cached messageID+3
            // frames.
            if (slowCnt > 100)
            {
                slowCnt = 0;
                GetTemperatureFromCAN();
            }
        }

        /// <summary>
        /// Same cycle as SetJoints, but with command 0x18 and without the frequency measurement.
        /// Current is a signed 16-bit value from bytes 5–6 scaled by currentScale, and Velocity is
        /// left unchanged.
        /// </summary>
        public override void SetJointsFF(RobotState rs)
        {
            if (!this.GetConnectionStatus())
                return;

            if (flagStopTransmission) return;

            double[] jointPositions = new double[nrOfJoints];
            for (int i = 0; i < nrOfJoints; i++)
            {
                jointPositions[i] = inputFilter[i].GetNewAverage(rs.axis[i]);
            }

            try
            {
                double setPoint;
                string longStatus;
                int value;

                for (int i = 0; i < nrOfJoints; i++)
                {
                    setPoint = jointPositions[i];

                    // As in SetJoints, blocked set points become the measured position.
                    if (flagAllMotorsEnabled == false) setPoint = joints[i].Position;

                    joints[i].SetPointPosition = setPoint;

                    joints[i].Mode = 4;
                    id = joints[i].messageID;

                    data[0] = 0x18;
                    data[1] = 100; // scaling
                    setPoint = setPoint * joints[i].GearScale + joints[i].GearZero;
                    value = (int)setPoint;
                    data[5] = (byte)(value & 0xff);
                    data[4] = (byte)((value >> 8) & 0xff);
                    data[3] = (byte)((value >> 16) & 0xff);
                    data[2] = (byte)((value >> 24) & 0xff);
                    data[6] = (byte)(timeStamp);
                    // Shares the rolling timestamp with SetJoints and the other cyclic senders.
                    timeStamp = (timeStamp + 1) % 100;
                    data[7] = (byte)(dOutSoll[i]);

                    length = 8;
                    hwInterface.WriteCAN(id, data, length, false);
                    wait(2);
                }

                // write abs. enc messages
                // Do it every few msec for convenience (enc inputs are lagging behind)
                if (flagAbsEncLog == true)
                {
                    cntAbsEncLog++;
                    if (cntAbsEncLog > cntAbsEncLogMax)
                    {
                        long lastTime = 0;
                        int lastLength = 0;
                        byte[] data = new byte[8];
                        hwInterface.GetLastMessage(joints[0].messageID + 4, ref data, ref lastLength, ref lastTime);
                        int enc1 = data[0] * 256 * 65536 + data[1] * 65536 + data[2] * 256 + data[3];
                        int enc2 = data[4] * 256 * 65536 + data[5] * 65536 + data[6] * 256 + data[7];
                        string line = enc1.ToString() + " " + enc2.ToString();
                        absEncValues.WriteLine(line);
                        absEncValues.Flush();
                        cntAbsEncLog = 0;
                    }
                }
                longStatus = "";
                for (int i = 0; i < nrOfJoints; i++)
                {
                    int posValue = 0;
                    short currValue = 0;
                    Byte DIn = 0;
                    long lastTime = 0;
                    int lastLength = 0;
                    byte[] data = new byte[8];
                    hwInterface.GetLastMessage(joints[i].messageID + 1, ref data, ref lastLength, ref lastTime);
                    if (DateTime.Now.Ticks - lastTime < cycleTimeInTics)
                    {
                        joints[i].errorCode = data[0];
                        DecodeErrorCode(joints[i].errorCode, ref longStatus, ref joints[i].status);

                        if (joints[i].errorCode == 0)
                        {
                            joints[i].motorEnabled = 1;
                        }
                        else
                        {
                            joints[i].motorEnabled = 0;
                        }
                        posValue = data[1] * 256 * 65536 + data[2] * 65536 + data[3] * 256 + data[4];

                        // Bytes 5–6 are read as signed 16-bit: 0xFF 0x9C gives -100.
                        currValue = (short)(data[5] * 256 + data[6]);
                        DIn = data[7]; // debug data output

                        joints[i].divValue = data[6];
                        if ((joints[i].divValue > 128) && (joints[i].divValue <= 256))
                            joints[i].divValue -= 256;

                        joints[i].Position = (((posValue) - joints[i].GearZero) / joints[i].GearScale);
                        joints[i].Current = (currentScale * currValue);
                        joints[i].DIn = DIn;
                        if (DIn > 0x7f) joints[i].flagCalibRequest = true;
                        else joints[i].flagCalibRequest = false;
                        if ((DIn & 8) != 0) joints[i].zeroContact = true; else joints[i].zeroContact = false;

                        if (flagWriteLinearError)
                        {
                            int errVal = data[6] * 256 + data[7];
                            string str = posValue.ToString() + ";" + errVal.ToString();
                            linearError.WriteLine(str);
                            linearError.Flush();
                        }
                        flagWroteErrorOnce = false;
                    }
                    else
                    {
                        string err = hwInterface.GetState();
                        if (err != "ok")
                        {
                            joints[i].errorCode = 0x100;
                            joints[i].motorEnabled = 0;

                            // print only once
                            if (flagWroteErrorOnce == false) log.Debug(err);

                            flagWroteErrorOnce = true;
                        }
                        else
                        {
                            joints[i].errorCode = 0x200;
                            joints[i].motorEnabled = 0;
                        }
                    }
                }

                //write current dump
                if (currentDump != null)
                {
                    long lastTime = 0;
                    int lastLength = 0;
                    byte[] data = new byte[8];
                    hwInterface.GetLastMessage(joints[0].messageID + 5, ref data, ref lastLength, ref lastTime);
                    if (lastLength == 8)
                    {
                        int ir = 256 * data[1] + data[2];
                        if (ir > 0) ir -= 513;
                        int is_ = 256 * data[3] + data[4];
                        if (is_ > 0) is_ -= 513;
                        int it = 256 * data[5] + data[6];
                        if (it > 0) it -= 513;
                        string line = ir.ToString() + ";" + is_.ToString() + ";" + it.ToString();
                        currentDump.WriteLine(line);
                    }
                }
            }
            catch (Exception error)
            {
                log.Error(error.Message);
            }

            slowCnt++;
            if (slowCnt > 100)
            {
                slowCnt = 0;
                GetTemperatureFromCAN();
            }
        }

        /// <summary>
        /// Sends command 0x30 with force × 1000 as a big-endian 32-bit integer in bytes 1–4; 2.5
        /// goes out as 00 00 09 C4. No status is read back and the enable gate is not consulted.
        /// GetForces decodes frames of the same layout from messageID+5.
        /// </summary>
        public override void SetForce(double[] force)
        {
            if (!this.GetConnectionStatus())
                return;

            if (flagStopTransmission) return;

            try
            {
                for (int i = 0; i < nrOfJoints; i++)
                {
                    id = joints[i].messageID;

                    data[0] = 0x30;
                    // Truncated toward zero after scaling, so -0.0015 gives -1.
                    int value = (int)(1000.0 * force[i]);
                    data[4] = (byte)(value & 0xff);
                    data[3] = (byte)((value >> 8) & 0xff);
                    data[2] = (byte)((value >> 16) & 0xff);
                    data[1] = (byte)((value >> 24) & 0xff);

                    // ignore these bytes so far
                    data[5] = 0;
                    data[6] = 0;
                    data[7] = 0;

                    length = 8;
                    hwInterface.WriteCAN(id, data, length, false);
                    wait(2);
                }
            }
            catch (Exception error)
            {
                log.Error(error.Message);
            }
            // Counts toward the same temperature poll as the other cyclic senders.
            slowCnt++;
            if (slowCnt > 100)
            {
                slowCnt = 0;
                GetTemperatureFromCAN();
            }

        }

        /// <summary>
        /// Decodes each joint's latest messageID+3 frame. Bytes 4–5 and 6–7 give motor and board
        /// temperature as raw × 0.3125 − 25.6, so raw 200 gives 36.9. Bytes 2–3 of joint 0's frame
        /// give supply voltage as 0.3 + 31 × raw / 1000, so raw 774 gives about 24.29. Values
        /// outside 5–500 (temperatures) or 5–50 (voltage) leave the previous reading in place.
        /// </summary>
        public void GetTemperatureFromCAN()
        {
            for (int i = 0; i < nrOfJoints; i++)
            {
                long lastTime = 0;
                int lastLength = 0;
                byte[] data = new byte[8];
                hwInterface.GetLastMessage(joints[i].messageID + 3, ref data, ref lastLength, ref lastTime);

                double scaling = 0.3125; //80.0/256.0;
                double offset = -25.6;

                double temp = 256 * data[4] + data[5];
                temp = offset + temp * scaling;

                if (temp > 5 && temp < 500) joints[i].tempMotor = temp;

                temp = 256 * data[6] + data[7];
                temp = offset + temp * scaling;

                if (temp > 5 && temp < 500) joints[i].tempPCB = temp;

                // Only joint 0's frame supplies the voltage.
                if (i == 0)
                {
                    temp = 256 * data[2] + data[3];
                    temp = 0.3 + 31.0 * temp / 1000;
                    if (temp > 5 && temp < 50) supplyVoltage = temp;
                }
            }
        }

        /// <summary>
        /// Returns false for any index outside 0..nrOfJoints-1 instead of throwing.
        /// </summary>
        public override bool GetZeroContact(int j)
        {
            if (j < 0 || j >= nrOfJoints) return false;
            return joints[j].zeroContact;
        }

        /// <summary>
        /// Copies the cached readings from GetTemperatureFromCAN; the array needs nrOfJoints
        /// entries.
        /// </summary>
        public override void GetTempPCB(ref double[] temp)
        {
            for (int j = 0; j < nrOfJoints; j++)
            {
                temp[j] = joints[j].tempPCB;
            }
        }

        /// <summary>
        /// Same as GetTempPCB, for the motor temperature.
        /// </summary>
        public override void GetTempMotor(ref double[] temp)
        {
            for (int j = 0; j < nrOfJoints; j++)
            {
                temp[j] = joints[j].tempMotor;
            }
        }

        /// <summary>
        /// Cyclic velocity command. It clamps to ±125, mirrors the sign for joints with a negative
        /// GearScale, sends zero while set points are blocked, and then reads status as SetJoints
        /// does after an extra wait(10). Here the temperature poll sits inside the try block, so an
        /// exception earlier in the call skips it.
        /// </summary>
        public override void SetVelocity(double[] jointVelocities)
        {
            if (!this.GetConnectionStatus())
                return;

            if (flagStopTransmission) return;

            try
            {
                double setPoint, op;
                string longStatus;
                int value;

                for (int i = 0; i < nrOfJoints; i++)
                {
                    setPoint = jointVelocities[i];
                    if (setPoint > 125)
                    {
                        setPoint = 125;
                    }
                    if (setPoint < -125)
                    {
                        setPoint = -125;
                    }

                    // A negative GearScale means counts run opposite to joint units, so the
                    // velocity is negated to keep the joint's direction.
                    if (joints[i].GearScale < 0.0)
                        setPoint = setPoint * -1.0;

                    // Applied after the sign mirror, so blocked joints get exactly 0, which is
                    // sent as 128.
                    if (flagAllMotorsEnabled == false) setPoint = 0;

                    joints[i].SetPointVelocity = setPoint;

                    joints[i].Mode = 2;
                    id = joints[i].messageID;

                    data[0] = 0x15;
                    // The velocity is truncated toward zero and offset by 128 into one byte: -37.8
                    // becomes -37 and is sent as 91, and 0 is sent as 128. The clamp keeps the
                    // byte within 3..253.
                    op = joints[i].SetPointVelocity;
                    double sign = Math.Sign(op);
                    op = Math.Floor(Math.Abs(op));
                    op *= sign;
                    data[1] = (byte)(op + 128);
                    data[2] = (byte)(timeStamp);
                    timeStamp = (timeStamp + 1) % 100;
                    length = 3;
                    hwInterface.WriteCAN(id, data, length, false);
                    wait(2);
                }

                wait(10);
                longStatus = "";
                for (int i = 0; i < nrOfJoints; i++)
                {
                    int posValue = 0, currValue = 0, velValue = 0;
                    Byte DIn = 0;
                    long lastTime = 0;
                    int lastLength = 0;
                    byte[] data = new byte[8];
                    hwInterface.GetLastMessage(joints[i].messageID + 1, ref data, ref lastLength, ref lastTime);
                    if (DateTime.Now.Ticks - lastTime < cycleTimeInTics)
                    {
                        joints[i].errorCode = data[0];
                        DecodeErrorCode(joints[i].errorCode, ref longStatus, ref joints[i].status);


                        if (joints[i].errorCode == 0)
                        {
                            joints[i].motorEnabled = 1;
                        }
                        else
                        {
                            joints[i].motorEnabled = 0;
                        }

                        posValue = data[1] * 256 * 65536 + data[2] * 65536 + data[3] * 256 + data[4];
                        currValue = data[6];
                        DIn = data[7]; // debug data output

                        joints[i].Position = (((posValue) - joints[i].GearZero) / joints[i].GearScale);
                        // Current is 80 + 17 × byte 6 here, so byte 6 = 10 gives 250.
                        joints[i].Current = (80 + 17 * currValue);
                        joints[i].Velocity = velValue;
                        posLast = joints[i].Position;
                        joints[i].DIn = DIn;
                        if (DIn > 0x7f) joints[i].flagCalibRequest = true;
                        else joints[i].flagCalibRequest = false;
                        if ((DIn & 8) != 0) joints[i].zeroContact = true; else joints[i].zeroContact = false;

                        if (flagWriteLinearError)
                        {
                            // Here the logged value is read as signed 16-bit.
                            short errVal = (short)(data[6] * 256 + data[7]);
                            string str = posValue.ToString() + ";" + errVal.ToString();
                            linearError.WriteLine(str);
                            linearError.Flush();
                        }
                        flagWroteErrorOnce = false;
                    }
                    else
                    {
                        string err = hwInterface.GetState();
                        if (err != "ok")
                        {
                            joints[i].errorCode = 0x100;
                            joints[i].motorEnabled = 0;

                            // print only once
                            if (flagWroteErrorOnce == false) log.Debug(err);

                            flagWroteErrorOnce = true;
                        }
                        else
                        {
                            joints[i].errorCode = 0x200;
                            joints[i].motorEnabled = 0;
                        }
                    }
                }
                //write current dump
                if (currentDump != null)
                {
                    long lastTime = 0;
                    int lastLength = 0;
                    byte[] data = new byte[8];
                    hwInterface.GetLastMessage(joints[0].messageID + 5, ref data, ref lastLength, ref lastTime);
                    if (lastLength == 8)
                    {
                        int ir = 256 * data[1] + data[2];
                        if (ir > 0) ir -= 513;
                        int is_ = 256 * data[3] + data[4];
                        if (is_ > 0) is_ -= 513;
                        int it = 256 * data[5] + data[6];
                        if (it > 0) it -= 513;
                        string line = ir.ToString() + ";" + is_.ToString() + ";" + it.ToString();
                        currentDump.WriteLine(line);
                    }
                }
                slowCnt++;
                if (slowCnt > 100)
                {
                    slowCnt = 0;
                    GetTemperatureFromCAN();
                }
            }
            catch (Exception error)
            {
                log.Error(error.Message);
            }
        }

        /// <summary>
        /// Sends command 0x16 with twice the requested torque, clamped to ±1000 and truncated to a
        /// signed 16-bit big-endian value in bytes 1–2, then reads status. The status pass updates
        /// DIn but not the calibration-request or zero-contact flags.
        /// </summary>
        public override void SetTorque(double[] jointTorques)
        {
            if (!this.GetConnectionStatus())
                return;

            if (flagStopTransmission) return;

            try
            {
                double setPoint;
                string longStatus;

                for (int i = 0; i < nrOfJoints; i++)
                {
                    // For example, 123.4 becomes 246.8 and is sent as 246 (00 F6); -600 doubles to
                    // -1200, clamps to -1000 and goes out as FC 18.
                    setPoint = 2.0 * jointTorques[i];
                    if (setPoint > 1000) setPoint = 1000;
                    if (setPoint < -1000) setPoint = -1000;

                    // Blocked set points send zero torque.
                    if (flagAllMotorsEnabled == false) setPoint = 0;

                    id = joints[i].messageID;

                    data[0] = 0x16;
                    short svalue = (short)(setPoint);
                    data[2] = (byte)(svalue & 0xff);
                    data[1] = (byte)((svalue >> 8) & 0xff);
                    // Unlike the position frames, the timestamp advances before it is written, and
                    // it sits in byte 3.
                    timeStamp = (timeStamp + 1) % 100;
                    data[3] = (byte)(timeStamp);

                    length = 4;
                    hwInterface.WriteCAN(id, data, length, false);
                    wait(2);
                }

                longStatus = "";
                for (int i = 0; i < nrOfJoints; i++)
                {
                    int posValue = 0; Byte DIn = 0;
                    long lastTime = 0;
                    int lastLength = 0;
                    byte[] data = new byte[8];
                    hwInterface.GetLastMessage(joints[i].messageID + 1, ref data, ref lastLength, ref lastTime);
                    if (DateTime.Now.Ticks - lastTime < cycleTimeInTics)
                    {
                        joints[i].errorCode = data[0];
                        DecodeErrorCode(joints[i].errorCode, ref longStatus, ref joints[i].status);

                        if (joints[i].errorCode == 0)
                        {
                            joints[i].motorEnabled = 1;
                        }
                        else
                        {
                            joints[i].motorEnabled = 0;
                        }

                        posValue = data[1] * 256 * 65536 + data[2] * 65536 + data[3] * 256 + data[4];
                        short curValue = (short)(data[5] * 256 + data[6]);
                        DIn = data[7]; // debug data output

                        joints[i].divValue = data[6];
                        if ((joints[i].divValue > 128) && (joints[i].divValue <= 256))
                            joints[i].divValue -= 256;

                        joints[i].Position = (((posValue) - joints[i].GearZero) / joints[i].GearScale);
                        joints[i].Current = (currentScale * curValue);
                        joints[i].DIn = DIn;
                        flagWroteErrorOnce = false;
                    }
                    else
                    {
                        string err = hwInterface.GetState();
                        if (err != "ok")
                        {
                            joints[i].errorCode = 0x100;
                            joints[i].motorEnabled = 0;

                            // print only once
                            if (flagWroteErrorOnce == false) log.Debug(err);

                            flagWroteErrorOnce = true;
                        }
                        else
                        {
                            joints[i].errorCode = 0x200;
                            joints[i].motorEnabled = 0;
                        }
                    }
                }
                slowCnt++;
                if (slowCnt > 100)
                {
                    slowCnt = 0;
                    GetTemperatureFromCAN();
                }
            }
            catch (Exception error)
            {
                log.Error(error.Message);
            }

        }

        /// <summary>
        /// Same frame layout and status pass as SetTorque, with command 0x17 and no doubling. The
        /// value is clamped to ±1000, so 1500 is sent as 1000 (03 E8).
        /// </summary>
        public override void SetPWM(double[] jointPWM)
        {
            if (!this.GetConnectionStatus())
                return;

            if (flagStopTransmission) return;

            try
            {
                double setPoint;
                string longStatus;

                for (int i = 0; i < nrOfJoints; i++)
                {
                    setPoint = jointPWM[i];
                    if (setPoint > 1000) setPoint = 1000;
                    if (setPoint < -1000) setPoint = -1000;

                    // Blocked set points send a PWM value of zero.
                    if (flagAllMotorsEnabled == false) setPoint = 0;

                    id = joints[i].messageID;

                    data[0] = 0x17;
                    short svalue = (short)(setPoint);
                    data[2] = (byte)(svalue & 0xff);
                    data[1] = (byte)((svalue >> 8) & 0xff);
                    timeStamp = (timeStamp + 1) % 100;
                    data[3] = (byte)(timeStamp);

                    length = 4;
                    hwInterface.WriteCAN(id, data, length, false);
                    wait(2);
                }

                longStatus = "";
                for (int i = 0; i < nrOfJoints; i++)
                {
                    int posValue = 0; Byte DIn = 0;
                    long lastTime = 0;
                    int lastLength = 0;
                    byte[] data = new byte[8];
                    hwInterface.GetLastMessage(joints[i].messageID + 1, ref data, ref lastLength, ref lastTime);
                    if (DateTime.Now.Ticks - lastTime < cycleTimeInTics)
                    {
                        joints[i].errorCode = data[0];
                        DecodeErrorCode(joints[i].errorCode, ref longStatus, ref joints[i].status);

                        if (joints[i].errorCode == 0)
                        {
                            joints[i].motorEnabled = 1;
                        }
                        else
                        {
                            joints[i].motorEnabled = 0;
                        }

                        posValue = data[1] * 256 * 65536 + data[2] * 65536 + data[3] * 256 + data[4];
                        short curValue = (short)(data[5] * 256 + data[6]);
                        DIn = data[7]; // debug data output

                        joints[i].Position = (((posValue) - joints[i].GearZero) / joints[i].GearScale);
                        joints[i].Current = currentScale * curValue;
                        joints[i].DIn = DIn;
                        flagWroteErrorOnce = false;
                    }
                    else
                    {
                        string err = hwInterface.GetState();
                        if (err != "ok")
                        {
                            joints[i].errorCode = 0x100;
                            joints[i].motorEnabled = 0;

                            // print only once
                            if (flagWroteErrorOnce == false) log.Debug(err);

                            flagWroteErrorOnce = true;
                        }
                        else
                        {
                            joints[i].errorCode = 0x200;
                            joints[i].motorEnabled = 0;
                        }
                    }
                }
                slowCnt++;
                if (slowCnt > 100)
                {
                    slowCnt = 0;
                    GetTemperatureFromCAN();
                }
            }
            catch (Exception error)
            {
                log.Error(error.Message);
            }

        }

        /// <summary>
        /// Sends 0x01 0x0B to one joint twice, wait(10) apart. It does nothing for a joint number
        /// at or above nrOfJoints and only logs when not connected. The single-joint commands below
        /// follow the same double-send pattern.
        /// </summary>
        public override void StartReferencing(int joint)
        {
            if (!hwInterface.connected)
            {
                log.Info("cannot reference before connecting.");
                return;
            }

            if (joint >= nrOfJoints)
            {
                return;
            }

            id = joints[joint].messageID;
            data[0] = 1;
            data[1] = 0x0B;
            length = 2;

            hwInterface.WriteCAN(id, data, length, false);
            wait(10);
            hwInterface.WriteCAN(id, data, length, false);
            log.Info("Referencing started...");
        }

        /// <summary>
        /// Six-byte 0x01 0x0C frame with the fixed tick count, force, wait and test values named in
        /// the inline comments, sent twice like StartReferencing.
        /// </summary>
        public override void AlignRotor(int joint)
        {
            if (!hwInterface.connected)
            {
                log.Info("cannot align before connecting.");
                return;
            }

            if (joint >= nrOfJoints)
            {
                return;
            }

            id = joints[joint].messageID;
            data[0] = 1;
            data[1] = 0x0c;
            data[2] = 10; // time in ticks
            data[3] = 150; // force
            data[4] = 100; // waiting time in msec
            data[5] = 50; // value to test
            length = 6;


            hwInterface.WriteCAN(id, data, length, false);
            wait(10);
            hwInterface.WriteCAN(id, data, length, false);
            log.Info("AlignRotor started...");
        }

        /// <summary>
        /// Sets up and starts a motion on joint 0 in four frames: 0x21 with pos1 and 0x22 with pos2
        /// as big-endian 32-bit values in bytes 4–7, then 0x23 with speed and acceleration as
        /// 16-bit values in bytes 4–5 and 6–7. The start frame 0x20 with mode 1 goes after the
        /// three parameter frames.
        /// </summary>
        public override void StartStandAloneMotion(double pos1, double pos2, double speed, double acc)
        {
            if (!hwInterface.connected)
            {
                log.Info("cannot start before connected");
                return;
            }

            id = joints[0].messageID;
            data[0] = 1;
            data[1] = 0x21;
            data[2] = data[3] = 0;
            int value1, value2;
            // Positions are truncated toward zero: -1000.7 gives -1000, sent as FF FF FC 18.
            value1 = (int)pos1;
            data[7] = (byte)(value1 & 0xff);
            data[6] = (byte)((value1 >> 8) & 0xff);
            data[5] = (byte)((value1 >> 16) & 0xff);
            data[4] = (byte)((value1 >> 24) & 0xff);
            length = 8;
            hwInterface.WriteCAN(id, data, length, false);
            wait(10);

            id = joints[0].messageID;
            data[0] = 1;
            data[1] = 0x22;
            data[2] = data[3] = 0;
            value2 = (int)pos2;
            data[7] = (byte)(value2 & 0xff);
            data[6] = (byte)((value2 >> 8) & 0xff);
            data[5] = (byte)((value2 >> 16) & 0xff);
            data[4] = (byte)((value2 >> 24) & 0xff);
            length = 8;
            hwInterface.WriteCAN(id, data, length, false);
            wait(10);

            id = joints[0].messageID;
            data[0] = 1;
            data[1] = 0x23;
            data[2] = data[3] = 0;
            short valueSpeed = (short)speed;
            data[5] = (byte)(valueSpeed & 0xff);
            data[4] = (byte)((valueSpeed >> 8) & 0xff);
            short valueAcc = (short)acc;
            data[7] = (byte)(valueAcc & 0xff);
            data[6] = (byte)((valueAcc >> 8) & 0xff);
            length = 8;
            hwInterface.WriteCAN(id, data, length, false);
            wait(10);

            id = joints[0].messageID;
            data[0] = 1;
            data[1] = 0x20;
            data[2] = 1; // P1 -> P2 -> P1
            data[3] = data[4] = data[5] = data[6] = data[7] = 0;
            length = 3;
            hwInterface.WriteCAN(id, data, length, false);
            wait(10);
            log.Info("StandAlone started...");
        }

        /// <summary>
        /// Sends 0x20 with mode 0 to joint 0, between two wait(10) calls. It does not check the
        /// connection.
        /// </summary>
        public override void StopStandAloneMotion()
        {
            wait(10);

            id = joints[0].messageID;
            data[0] = 1;
            data[1] = 0x20;
            data[2] = 0; // stop
            data[3] = data[4] = data[5] = data[6] = data[7] = 0;
            length = 3;
            hwInterface.WriteCAN(id, data, length, false);
            wait(10);
            log.Info("StandAlone stopped...");
        }

        /// <summary>
        /// Sends 0x01 0x0E twice. The length is 2, so only bytes 0–1 are declared as part of the
        /// frame.
        /// </summary>
        public override void CalibrateStator(int joint)
        {
            if (!hwInterface.connected)
            {
                log.Info("cannot calibrate stator before connecting.");
                return;
            }

            if (joint >= nrOfJoints)
            {
                return;
            }

            id = joints[joint].messageID;
            data[0] = 1;
            data[1] = 0x0E;
            data[2] = data[3] = data[4] = data[5] = data[6] = data[7];
            length = 2;


            hwInterface.WriteCAN(id, data, length, false);
            wait(10);
            hwInterface.WriteCAN(id, data, length, false);
            log.Info("CalibStator started...");
        }

        /// <summary>
        /// Same double send as CalibrateStator, with command 0x0F.
        /// </summary>
        public override void CalibrateEncoder(int joint)
        {
            if (!hwInterface.connected)
            {
                log.Info("cannot CalibrateEncoder before connecting.");
                return;
            }

            if (joint >= nrOfJoints)
            {
                return;
            }

            id = joints[joint].messageID;
            data[0] = 1;
            data[1] = 0x0F;
            data[2] = data[3] = data[4] = data[5] = data[6] = data[7];
            length = 2;


            hwInterface.WriteCAN(id, data, length, false);
            wait(10);
            hwInterface.WriteCAN(id, data, length, false);
            log.Info("CalibrateEncoder started...");
        }

        /// <summary>
        /// Command 0xCE, sent twice to one joint, with all trailing bytes cleared.
        /// </summary>
        public override void RequestMemoryUpdate(int joint)
        {
            if (!hwInterface.connected)
            {
                log.Info("cannot RequestMemoryUpdate before connecting.");
                return;
            }

            if (joint >= nrOfJoints)
            {
                return;
            }

            id = joints[joint].messageID;
            data[0] = 1;
            data[1] = 0xCE;
            data[2] = data[3] = data[4] = data[5] = data[6] = data[7] = 0;
            length = 2;


            hwInterface.WriteCAN(id, data, length, false);
            wait(10);
            hwInterface.WriteCAN(id, data, length, false);
            log.Info("RequestMemoryUpdate started...");
        }

        /// <summary>
        /// Command 0xCF, sent twice to one joint as a two-byte frame.
        /// </summary>
        public override void RestartMotorController(int joint)
        {
            if (!hwInterface.connected)
            {
                log.Info("cannot RestartMotorController before connecting.");
                return;
            }

            if (joint >= nrOfJoints)
            {
                return;
            }

            id = joints[joint].messageID;
            data[0] = 1;
            data[1] = 0xCF;
            data[2] = data[3] = data[4] = data[5] = data[6] = data[7];
            length = 2;
            hwInterface.WriteCAN(id, data, length, false);
            wait(10);
            hwInterface.WriteCAN(id, data, length, false);
            log.Info("RestartMotorController started...");
        }

        /// <summary>
        /// Command 0x08 with two zero bytes in a four-byte frame, sent twice.
        /// </summary>
        public override void SetToZeroPos(int joint)
        {
            if (!hwInterface.connected)
            {
                log.Info("cannot set to zero pos before connecting.");
                return;
            }

            if (joint >= nrOfJoints)
            {
                return;
            }

            id = joints[joint].messageID;
            data[0] = 1;
            data[1] = 0x08;
            data[2] = 0;
            data[3] = 0;
            length = 4;
            hwInterface.WriteCAN(id, data, length, false);
            wait(10);
            hwInterface.WriteCAN(id, data, length, false);
            log.InfoFormat("Setting joint {0} to zero pos", joint);
        }

        /// <summary>
        /// Sends bytes 1, 11 and 17 (0x11) once, without the double send used by the other joint
        /// commands. Unlike them, it also checks hwInterface for null.
        /// </summary>
        public override void SetCalibrationFlag(int joint)
        {
            if (hwInterface == null || !hwInterface.connected)
            {
                log.Info("cannot request calib flag connecting.");
                return;
            }

            if (joint >= nrOfJoints)
            {
                return;
            }

            id = joints[joint].messageID;

            // Command to request Calibration flag is 0x11
            data[0] = 1;
            data[1] = 11;
            data[2] = 17;
            length = 3;

            hwInterface.WriteCAN(id, data, length, false);
            log.InfoFormat("Requesting calib flag for joint {0}", joint);
        }

        /// <summary>
        /// Copies cached velocities. A too-short array throws inside the try and is logged, leaving
        /// the earlier slots filled.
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
            catch (Exception error)
            {
                log.Error(error.Message);
            }
        }

        /// <summary>
        /// Copies cached currents, with the same short-array handling as GetVelocity.
        /// </summary>
        public override void GetCurrent(ref double[] currentValues)
        {
            try
            {
                for (int i = 0; i < nrOfJoints; i++)
                {
                    currentValues[i] = joints[i].Current;
                }
            }
            catch (Exception error)
            {
                log.Error(error.Message);
            }
        }

        /// <summary>
        /// Copies cached positions in joint units, as decoded by the last status pass.
        /// </summary>
        public override void GetJoints(ref double[] jointValues)
        {
            try
            {
                for (int i = 0; i < nrOfJoints; i++)
                {
                    jointValues[i] = joints[i].Position;
                }
            }
            catch (Exception error)
            {
                log.Error(error.Message);
            }
        }

        /// <summary>
        /// Returns 0 while not connected, and otherwise the last measured SetJoints rate; the other
        /// cyclic methods do not feed it.
        /// </summary>
        public override double GetFrequency()
        {
            if ((hwInterface == null) || (!hwInterface.connected))
            {
                return 0.0;
            }
            else
            {
                return frequency;
            }
        }

        /// <summary>
        /// False when no interface is installed or it reports not connected. Most senders and
        /// configuration methods check this first.
        /// </summary>
        public override bool GetConnectionStatus()
        {
            if ((hwInterface == null) || (!hwInterface.connected))
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Sets or clears bit "which" (0–3) of a joint's output byte; setting 2 on 0x01 gives 0x05.
        /// The change reaches the drive only with the next SetJoints or SetJointsFF frame. Nothing
        /// changes while disconnected or while set points are blocked, and other "which" values
        /// change nothing but still log.
        /// </summary>
        public override void SetIO(int joint, int which, bool state)
        {
            if (!this.GetConnectionStatus())
                return;

            if (flagAllMotorsEnabled == false)
                return;

            switch (which)
            {
                case 0:
                    if (state == true)
                    {
                        dOutSoll[joint] = dOutSoll[joint] | 0x01;
                    }
                    else
                    {
                        dOutSoll[joint] = dOutSoll[joint] & ~0x01;
                    }
                    break;
                case 1:
                    if (state == true)
                    {
                        dOutSoll[joint] = dOutSoll[joint] | 0x02;
                    }
                    else
                    {
                        dOutSoll[joint] = dOutSoll[joint] & ~0x02;
                    }
                    break;
                case 2:
                    if (state == true)
                    {
                        dOutSoll[joint] = dOutSoll[joint] | 0x04;
                    }
                    else
                    {
                        dOutSoll[joint] = dOutSoll[joint] & ~0x04;
                    }
                    break;
                case 3:
                    if (state == true)
                    {
                        dOutSoll[joint] = dOutSoll[joint] | 0x08;
                    }
                    else
                    {
                        dOutSoll[joint] = dOutSoll[joint] & ~0x08;
                    }
                    break;
            }

            log.DebugFormat("DIO: joint {0}, DOut {1} set to {2}", joint, which, state);
        }

        /// <summary>
        /// Sends 0x01 0xCD to one joint through the shared buffer, followed by wait(2). Callers
        /// that also use the shared buffer must fill their frame after calling it, as
        /// SetConfiguration and the other config writers do.
        /// </summary>
        private void UnlockEEPROM(int jointNr)
        {
            data[0] = 0x01;
            data[1] = 0xcd;
            length = 2;
            id = joints[jointNr].messageID;
            hwInterface.WriteCAN(id, data, 2, false);
            wait(2);
        }

        /// <summary>
        /// Reads a parameter file of "joint name value" lines separated by single spaces; "0 PosP
        /// 2.5" stores 2.5 as joint 0's position P. Empty lines and lines starting with ';' are
        /// skipped, and unknown names are ignored. Any parse failure or joint index beyond the
        /// table rejects the whole file before anything is sent. Parameters absent from the file
        /// are sent as 0.
        /// </summary>
        public override void SetAllData(string file)
        {
            StreamReader sr = null;

            // At least four rows are kept even with fewer joints, so joint indices 0–3 always
            // parse.
            string line = ""; double[,] p = new double[Math.Max(4, nrOfJoints), 12];
            int j = 0;
            double val = 0;


            try
            {
                sr = File.OpenText(file);
                line = sr.ReadLine();
                while (line != null)
                {
                    if (line.Length == 0 || line[0] == ';')
                    {
                        line = sr.ReadLine();
                        continue;
                    }
                    string[] categories = line.Split(' ');
                    j = int.Parse(categories[0]);
                    // Numbers parse with the current culture's format, and a line with fewer than
                    // three fields throws into the catch.
                    val = double.Parse(categories[2]);

                    if (categories[1] == "PosP") p[j, 0] = val;
                    if (categories[1] == "PosI") p[j, 1] = val;
                    if (categories[1] == "PosD") p[j, 2] = val;
                    if (categories[1] == "PosAWU") p[j, 3] = val;

                    if (categories[1] == "VelP") p[j, 4] = val;
                    if (categories[1] == "VelI") p[j, 5] = val;
                    if (categories[1] == "VelD") p[j, 6] = val;
                    if (categories[1] == "VelAWU") p[j, 7] = val;

                    if (categories[1] == "MaxLag") p[j, 8] = val;
                    if (categories[1] == "MaxLagVel") p[j, 9] = val;
                    if (categories[1] == "MissedCom") p[j, 10] = val;
                    if (categories[1] == "Current") p[j, 11] = val;

                    line = sr.ReadLine();
                }
                sr.Close();

                log.Debug("Parameter file read");
            }
            catch (Exception error)
            {
                if (sr != null) sr.Close();
                log.ErrorFormat("Could not read parameter file {0} ({1})", file, error.Message);
                return;
            }

            // Set the parameters...
            if (!this.GetConnectionStatus())
            {
                // Parsing happens before the connection check, so a bad file is reported even
                // while offline.
                log.Info("Cannot set parameter, robot not connected");
                return;
            }

            // For each joint the limits go out first (missed comm, lag, lag velocity, current),
            // then the eight controller gains. Each is followed by wait(100), and every call also
            // unlocks the EEPROM.
            for (int i = 0; i < nrOfJoints; i++)
            {
                SetConfiguration(i, 1, (int)p[i, 10]);
                wait(100);
                SetConfiguration(i, 2, (int)p[i, 8]);
                wait(100);
                SetConfiguration(i, 4, (int)p[i, 9]);
                wait(100);
                SetConfiguration(i, 3, (int)p[i, 11]);
                wait(100);

                SetConfiguration(i, 40, p[i, 0]);
                wait(100);
                SetConfiguration(i, 41, p[i, 1]);
                wait(100);
                SetConfiguration(i, 42, p[i, 2]);
                wait(100);
                SetConfiguration(i, 43, p[i, 3]);
                wait(100);

                SetConfiguration(i, 44, p[i, 4]);
                wait(100);
                SetConfiguration(i, 45, p[i, 5]);
                wait(100);
                SetConfiguration(i, 46, p[i, 6]);
                wait(100);
                SetConfiguration(i, 47, p[i, 7]);
                wait(100);
            }
            log.Debug("Parameter set.");
        }

        /// <summary>
        /// Writes one limit register after unlocking. Values are clamped and sent as big-endian 16
        /// bits, so 5000 missed communications give 0x13 0x88. Current is kept in 0–1023 but sent
        /// as value / 4 in one byte, so 1023 goes out as 255 and GetConfiguration reads it back as
        /// 1020. Case 97 sends a full 32-bit value in a six-byte frame.
        /// </summary>
        public override void SetConfiguration(int joint, int which, int value)
        {
            if (!this.GetConnectionStatus())
                return;

            UnlockEEPROM(joint);

            string str = "";

            id = joints[joint].messageID;
            data[0] = 2;

            length = 4;
            switch (which)
            {
                case 1:
                    data[1] = 48;
                    value = Math.Max(0, Math.Min(5000, value));
                    data[2] = (byte)(value / 256);
                    data[3] = (byte)(value % 256);
                    str = "Max Missed Com set to ";
                    break;
                case 2:
                    data[1] = 49;
                    value = Math.Max(0, Math.Min(30000, value));
                    data[2] = (byte)(value / 256);
                    data[3] = (byte)(value % 256);
                    str = "Max Lag set to ";
                    break;
                case 3:
                    data[1] = 50;
                    value = Math.Max(0, Math.Min(1023, value));
                    data[2] = (byte)(value / 4);
                    data[3] = 0;
                    str = "Max Current set to ";
                    break;
                case 4:
                    data[1] = 51;
                    value = Math.Max(0, Math.Min(1023, value));
                    data[2] = (byte)(value / 256);
                    data[3] = (byte)(value % 256);
                    str = "Max Lag Vel set to ";
                    break;
                // Encoder-error detection uses a five-byte frame with a fixed last byte.
                case 5: // EncoderError detection
                    length = 5;
                    data[1] = 0x9d;
                    if (value < 0) value = 0;
                    if (value > 30000) value = 30000;
                    data[2] = (byte)(value / 256);
                    data[3] = (byte)(value % 256);
                    data[4] = 0xad;
                    str = "EncErrorDetection set to ";
                    break;
                case 97: // CalibOffset
                    data[1] = 97;
                    data[5] = (byte)(value & 0xff);
                    data[4] = (byte)((value >> 8) & 0xff);
                    data[3] = (byte)((value >> 16) & 0xff);
                    data[2] = (byte)((value >> 24) & 0xff);
                    length = 6;
                    str = "CalibOffset set to ";
                    break;
                default:
                    break;
            }


            hwInterface.WriteCAN(id, data, length, false);

            str += value.ToString();
            // The log shows the value after clamping.
            log.Info(str);
        }

        /// <summary>
        /// Writes a controller gain. P and D (0–50) are sent as value × 1000 and I (0–5) as value ×
        /// 10000, as big-endian 16 bits, so P 2.5 becomes 2500 (09 C4); anti-windup (0–255) is one
        /// byte. An out-of-range value is logged and nothing more is sent, though the unlock frame
        /// has already gone out.
        /// </summary>
        public override void SetConfiguration(int joint, int which, double value)
        {
            if (!this.GetConnectionStatus())
                return;

            UnlockEEPROM(joint);

            string str = "";

            id = joints[joint].messageID;
            data[0] = 2;

            int value2 = 0;
            switch (which)
            {
                case 40:
                    data[1] = 64;
                    if (value < 0 || value > 50) { log.Error("Invalid parameter: 0.0 > P > 50.0"); return; }
                    value2 = (int)(value * 1000.0);
                    data[2] = (byte)(value2 / 256);
                    data[3] = (byte)(value2 % 256);
                    // The logged gain is the value after scaling and truncation, so 2.5004 logs as
                    // 2.5.
                    str = "PosCtrl P set to " + (value2 / 1000.0).ToString();
                    break;
                case 41:
                    data[1] = 65;
                    if (value < 0 || value > 5) { log.Error("Invalid parameter: 0.0 > I > 5.0"); return; }
                    value2 = (int)(value * 10000.0);
                    data[2] = (byte)(value2 / 256);
                    data[3] = (byte)(value2 % 256);
                    str = "PosCtrl I set to " + (value2 / 10000.0).ToString();
                    break;
                case 42:
                    data[1] = 66;
                    if (value < 0 || value > 50) { log.Error("Invalid parameter: 0.0 > D > 50.0"); return; }
                    value2 = (int)(value * 1000.0);
                    data[2] = (byte)(value2 / 256);
                    data[3] = (byte)(value2 % 256);
                    str = "PosCtrl D set to " + (value2 / 1000.0).ToString();
                    break;
                case 43:
                    data[1] = 67;
                    if (value < 0 || value > 255) { log.Error("Invalid parameter: 0.0 > AWU > 255.0"); return; }
                    value2 = (int)value;
                    // Anti-windup is truncated to a whole number in a single byte.
                    data[2] = (byte)(value2);
                    str = "PosCtrl AntiWindUp set to " + value2.ToString();
                    break;

                case 44:
                    data[1] = 68;
                    if (value < 0 || value > 50) { log.Error("Invalid parameter: 0.0 > P > 50.0"); return; }
                    value2 = (int)(value * 1000.0);
                    data[2] = (byte)(value2 / 256);
                    data[3] = (byte)(value2 % 256);
                    str = "VelCtrl P set to " + (value2 / 1000.0).ToString();
                    break;
                case 45:
                    data[1] = 69;
                    if (value < 0 || value > 5) { log.Error("Invalid parameter: 0.0 > I > 5.0"); return; }
                    value2 = (int)(value * 10000.0);
                    data[2] = (byte)(value2 / 256);
                    data[3] = (byte)(value2 % 256);
                    str = "VelCtrl I set to " + (value2 / 10000.0).ToString();
                    break;
                case 46:
                    data[1] = 70;
                    if (value < 0 || value > 50) { log.Error("Invalid parameter: 0.0 > D > 50.0"); return; }
                    value2 = (int)(value * 1000.0);
                    data[2] = (byte)(value2 / 256);
                    data[3] = (byte)(value2 % 256);
                    str = "VelCtrl D set to " + (value2 / 1000.0).ToString();
                    break;
                case 47:
                    data[1] = 71;
                    if (value < 0 || value > 255) { log.Error("Invalid parameter: 0.0 > AWU > 255.0"); return; }
                    value2 = (int)value;
                    data[2] = (byte)(value2);
                    str = "VelCtrl AntiWindUp set to " + value2.ToString();
                    break;




                default:
                    break;
            }

            length = 4;
            hwInterface.WriteCAN(id, data, length, false);

            log.Info(str);
        }

        /// <summary>
        /// Writes enable, scale, offset and log flag to registers 104–107, with one unlock before
        /// all four frames. Scale and offset are sent offset by 32768 as unsigned 16 bits, so -100
        /// becomes 32668 (7F 9C). A value outside range is logged, and the frame is still sent with
        /// the byte casts applied.
        /// </summary>
        public override void SetAbsEncConfig(int joint, int flagEnable, int scale, int offset, int flagLog)
        {
            if (!this.GetConnectionStatus())
                return;

            UnlockEEPROM(joint);

            id = joints[joint].messageID;
            data[0] = 2;
            data[1] = 104;
            if (flagEnable == 1) data[2] = 1; else data[2] = 0;
            data[3] = 157;
            length = 4;
            hwInterface.WriteCAN(id, data, length, false);
            wait(50);

            data[0] = 2;
            data[1] = 105;
            int value = scale + 32768;
            if (value < 0)
            {
                log.ErrorFormat("AbsEncScale Value too small: {0}<-32768", scale);
            }
            if (value > 65534)
            {
                log.ErrorFormat("AbsEncScale Value too big: {0}>65534", scale);
            }
            data[2] = (byte)(value / 256);
            data[3] = (byte)(value % 256);
            data[4] = 158;
            length = 5;
            hwInterface.WriteCAN(id, data, length, false);
            wait(50);

            data[0] = 2;
            data[1] = 106;
            value = offset + 32768;
            if (value < 0)
            {
                log.ErrorFormat("AbsEncOffset Value too small: {0}<-32768", offset);
            }
            if (value > 65534)
            {
                log.ErrorFormat("AbsEncOffset Value too big: {0}>32768", offset);
            }
            data[2] = (byte)(value / 256);
            data[3] = (byte)(value % 256);
            data[4] = 159;
            length = 5;
            hwInterface.WriteCAN(id, data, length, false);
            wait(50);

            data[0] = 2;
            data[1] = 107;
            if (flagLog == 1) data[2] = 1; else data[2] = 0;
            data[3] = 160;
            length = 4;
            hwInterface.WriteCAN(id, data, length, false);
            wait(50);

            // The log shows the CAN id, not the joint number.
            log.InfoFormat("AbsEnc J{0} set: {1}, {2}, {3}", id, flagEnable, scale, offset);

        }
        /// <summary>
        /// Flushes the interface, then for each register sends 0x03 and the register number, waits,
        /// and decodes the last frame on messageID+1 only when byte 0 echoes the register. Failed
        /// steps are logged and their ref outputs keep the caller's values. It returns true
        /// whenever connected, whatever the individual replies were.
        /// </summary>
        public override bool GetConfigurationStepper(int joint, ref int flags, ref int refSpeed, ref int refOffset, ref int SGThreshold, ref int CurrentScale, ref int CurrentScaleStart, ref int currentScaleRest, ref int currentScaleSinus, ref int velStartArea, ref int minSupply, ref int maxTemp, ref int refSinusTics, ref int refSinusMaxCycles, ref int refSearchDist, ref int refSpeedSlow, ref int flagRefSensor, ref int flagRefIniUndIndex)
        {
            if (!this.GetConnectionStatus())
                return false;

            hwInterface.Flush();

            // ------------ scale
            id = joints[joint].messageID;
            data[0] = 3;
            data[1] = 98;
            length = 2;
            hwInterface.WriteCAN(id, data, length, true);
            wait(100);
            // ++id moves the shared id field to the reply id for the check that follows; each step
            // resets it to messageID before sending.
            hwInterface.GetLastMessage(++id, ref data, ref length, ref time);
            if (id == joints[joint].messageID + 1 && data[0] == 98)
            {
                currentScaleSinus = data[1];
                currentScaleRest = data[2];
                CurrentScale = data[3];
                flags = data[4] * 256 + data[5];
                SGThreshold = data[6] * 256 + data[7];
                // The threshold is a 7-bit signed value, so 100 becomes -28.
                if (SGThreshold > 63) SGThreshold = SGThreshold - 128;
                log.DebugFormat("GetConfigStepper 0x62: currentScaleRest {0}, currentScale {1}, flags {2}, sgThreshold [3]", currentScaleRest, CurrentScale, flags, SGThreshold);
            }
            else
            {
                log.Error("GetConfigStepper 0x62: wrong message ID or content in answer");
            }
            wait(100);

            // ------------ scale startup
            id = joints[joint].messageID;
            data[0] = 3;
            data[1] = 103;
            length = 2;
            hwInterface.WriteCAN(id, data, length, true);
            wait(100);
            hwInterface.GetLastMessage(++id, ref data, ref length, ref time);
            if (id == joints[joint].messageID + 1 && data[0] == 103)
            {
                CurrentScaleStart = data[1];
                velStartArea = 256 * data[2] + data[3];
                log.DebugFormat("GetConfigStepper 0x67: currentScaleStart {0} velStartArea {1}", CurrentScaleStart, velStartArea);
            }
            else
            {
                log.Error("GetConfigStepper 0x67: wrong message ID or content in answer");
            }
            wait(100);

            // ------------ Scale tables
            id = joints[joint].messageID;
            data[0] = 3;
            data[1] = 85;
            length = 2;
            hwInterface.WriteCAN(id, data, length, true);
            wait(100);
            hwInterface.GetLastMessage(++id, ref data, ref length, ref time);
            if (id == joints[joint].messageID + 1 && data[0] == 85)
            {
                minSupply = 256 * data[1] + data[2];
                maxTemp = 256 * data[3] + data[4];
                log.DebugFormat("GetConfigStepper 0x55: minSupply {0} maxTemp {1}", minSupply, maxTemp);
            }
            else
            {
                log.Error("GetConfigStepper 0x55: wrong message ID or content in answer");
            }
            wait(100);

            // ------------ Sinus Calibration Stuff part 1
            id = joints[joint].messageID;
            data[0] = 3;
            data[1] = 99;
            length = 2;
            hwInterface.WriteCAN(id, data, length, true);
            wait(100);
            hwInterface.GetLastMessage(++id, ref data, ref length, ref time);
            if (id == joints[joint].messageID + 1 && data[0] == 99)
            {
                // Bytes 1–4 give a 32-bit value and bytes 6–7 a signed 16-bit value; byte 5 is
                // skipped.
                int value = 0;
                value |= data[1]; value <<= 8;
                value |= data[2]; value <<= 8;
                value |= data[3]; value <<= 8;
                value |= data[4];
                refOffset = value;

                short val = 0;
                val |= data[6]; val <<= 8;
                val |= data[7];
                refSpeed = val;
                log.DebugFormat("GetConfigStepper 0x63: refOffset {0}, refSpeed {1}", refOffset, refSpeed);
            }
            else
            {
                log.Error("GetConfigStepper 0x63: wrong message ID or content in answer");
            }
            wait(100);

            // ------------ Sinus Calibration Stuff part 2
            id = joints[joint].messageID;
            data[0] = 3;
            data[1] = 100;
            length = 2;
            hwInterface.WriteCAN(id, data, length, true);
            wait(100);
            hwInterface.GetLastMessage(++id, ref data, ref length, ref time);
            if (id == joints[joint].messageID + 1 && data[0] == 100)
            {
                int value = 0;
                value |= data[1]; value <<= 8;
                value |= data[2]; value <<= 8;
                value |= data[3]; value <<= 8;
                value |= data[4];
                refSinusTics = value;

                short val = 0;
                val |= data[6]; val <<= 8;
                val |= data[7];
                refSinusMaxCycles = val;
                log.DebugFormat("GetConfigStepper 0x64: refSinusTics {0}, refSinusMaxCycles {1}", refSinusTics, refSinusMaxCycles);
            }
            else
            {
                log.Error("GetConfigStepper 0x64: wrong message ID or content in answer");
            }
            wait(100);

            // ------------ Speeds for Calibration
            id = joints[joint].messageID;
            data[0] = 3;
            data[1] = 101;
            length = 2;
            hwInterface.WriteCAN(id, data, length, true);
            wait(100);
            hwInterface.GetLastMessage(++id, ref data, ref length, ref time);
            if (id == joints[joint].messageID + 1 && data[0] == 101)
            {
                int value = 0;
                value |= data[1]; value <<= 8;
                value |= data[2]; value <<= 8;
                value |= data[3]; value <<= 8;
                value |= data[4];
                refSearchDist = value;

                short val = 0;
                val |= data[6]; val <<= 8;
                val |= data[7];
                refSpeedSlow = val;
                log.DebugFormat("GetConfigStepper 0x65: searchDist {0}, refSpeedSlow {1}", refSearchDist, refSpeedSlow);
            }
            else
            {
                log.Error("GetConfigStepper 0x65: wrong message ID or content in answer");
            }

            // ------------ Stepper Motor Registers
            for (int i = 0; i < 5; i++)
            {
                // Register 102 takes a sub-index in byte 2 and answers with a 32-bit value in
                // bytes 3–6; the loop only logs sub-indices 0–4.
                wait(100);
                id = joints[joint].messageID;
                data[0] = 3;
                data[1] = 102;
                data[2] = (byte)i;
                length = 3;
                hwInterface.WriteCAN(id, data, length, true);
                wait(100);
                hwInterface.GetLastMessage(++id, ref data, ref length, ref time);
                if (id == joints[joint].messageID + 1 && data[0] == 102)
                {
                    int val = 0;
                    val |= data[3]; val <<= 8;
                    val |= data[4]; val <<= 8;
                    val |= data[5]; val <<= 8;
                    val |= data[6];
                    log.DebugFormat("GetConfigStepper 0x66: Register {0}: {1}", i, val);
                }
                else
                {
                    log.Error("GetConfigStepper 0x66: wrong message ID or content in answer");
                }
            }

            wait(100);
            return true;
        }

        /// <summary>
        /// Writes the stepper settings register by register. Each frame starts with 2 and the
        /// register number, most end with a fixed per-register byte, and wait(200) follows most
        /// frames. UnlockEEPROM is repeated so that no more than two register writes follow any
        /// unlock. The ref parameters are only read.
        /// </summary>
        public override void SetStepperConfig(int joint, ref int flags, ref int refSpeed, ref int refOffset, ref int SGThreshold, ref int CurrentScale, ref int CurrentScaleStart, ref int currentScaleRest, ref int currentScaleSinus, ref int velStartArea, ref int minSupply, ref int maxTemp, ref int sinusRefMaxCycles, ref int sinusRefTics, ref int refSearchDistance, ref int refSpeedLow, ref int flagRefSensor, ref int flagRefIniUndIndex)
        {
            if (!this.GetConnectionStatus())
                return;

            UnlockEEPROM(joint);

            // ------------ flags
            id = joints[joint].messageID;
            data[0] = 2;
            data[1] = 128;
            data[2] = (byte)(flags / 256);
            data[3] = (byte)(flags % 256);
            data[4] = 144;
            length = 5;
            hwInterface.WriteCAN(id, data, length, false);
            wait(200);

            // ------------ Current Scale
            data[0] = 2;
            data[1] = 136;
            data[2] = (byte)CurrentScale;
            data[3] = 152;
            length = 4;
            hwInterface.WriteCAN(id, data, length, false);
            wait(200);
            UnlockEEPROM(joint);

            data[0] = 2;
            data[1] = 140;
            data[2] = (byte)CurrentScaleStart;
            data[3] = 156;
            length = 4;
            hwInterface.WriteCAN(id, data, length, false);
            wait(200);

            data[0] = 2;
            data[1] = 138;
            data[2] = (byte)currentScaleRest;
            data[3] = 154;
            length = 4;
            hwInterface.WriteCAN(id, data, length, false);
            wait(200);
            UnlockEEPROM(joint);

            data[0] = 2;
            data[1] = 139;
            data[2] = (byte)currentScaleSinus;
            data[3] = 155;
            length = 4;
            hwInterface.WriteCAN(id, data, length, false);
            wait(200);

            // ------------ Ref Speeds
            int val = refSearchDistance;
            data[0] = 2;
            data[1] = 134;
            data[2] = (byte)((val >> 24) & 0xff);
            data[3] = (byte)((val >> 16) & 0xff);
            data[4] = (byte)((val >> 8) & 0xff);
            data[5] = (byte)(val & 0xff);
            data[6] = 150;
            length = 7;
            hwInterface.WriteCAN(id, data, length, false);
            wait(200);
            UnlockEEPROM(joint);

            data[0] = 2;
            data[1] = 133;
            // Signed values are cast to short and sent big-endian, so -5 goes out as FF FB.
            short sval = (short)refSpeedLow;
            data[2] = (byte)((sval >> 8) & 0xff);
            data[3] = (byte)(sval & 0xff);
            data[4] = 149;
            length = 5;
            hwInterface.WriteCAN(id, data, length, false);
            wait(200);

            data[0] = 2;
            data[1] = 132;
            data[2] = (byte)(sinusRefMaxCycles / 256);
            data[3] = (byte)(sinusRefMaxCycles % 256);
            data[4] = 148;
            length = 5;
            hwInterface.WriteCAN(id, data, length, false);
            wait(200);
            UnlockEEPROM(joint);

            val = sinusRefTics;
            data[0] = 2;
            data[1] = 131;
            data[2] = (byte)((val >> 24) & 0xff);
            data[3] = (byte)((val >> 16) & 0xff);
            data[4] = (byte)((val >> 8) & 0xff);
            data[5] = (byte)(val & 0xff);
            data[6] = 147;
            length = 7;
            hwInterface.WriteCAN(id, data, length, false);
            wait(200);

            // ------------ Stall parameters
            data[0] = 2;
            data[1] = 137;
            data[2] = (byte)(SGThreshold / 256);
            data[3] = (byte)(SGThreshold % 256);
            data[4] = 153;
            length = 5;
            hwInterface.WriteCAN(id, data, length, false);
            wait(200);
            UnlockEEPROM(joint);

            data[0] = 2;
            data[1] = 129;
            sval = (short)refSpeed;
            data[2] = (byte)((sval >> 8) & 0xff);
            data[3] = (byte)(sval & 0xff);
            data[4] = 145;
            length = 5;
            hwInterface.WriteCAN(id, data, length, false);
            wait(200);

            data[0] = 2;
            data[1] = 130;
            val = refOffset;
            data[2] = (byte)((val >> 24) & 0xff);
            data[3] = (byte)((val >> 16) & 0xff);
            data[4] = (byte)((val >> 8) & 0xff);
            data[5] = (byte)(val & 0xff);
            data[6] = 146;
            length = 7;
            hwInterface.WriteCAN(id, data, length, false);
            wait(200);
            UnlockEEPROM(joint);

            data[0] = 2;
            data[1] = 141;
            sval = (short)velStartArea;
            data[2] = (byte)((sval >> 8) & 0xff);
            data[3] = (byte)(sval & 0xff);
            data[4] = 157;
            length = 5;
            hwInterface.WriteCAN(id, data, length, false);
            wait(200);

            // ------------ Limits
            data[0] = 2;
            data[1] = 52;
            sval = (short)minSupply;
            data[2] = (byte)((sval >> 8) & 0xff);
            data[3] = (byte)(sval & 0xff);
            length = 4;
            hwInterface.WriteCAN(id, data, length, false);
            wait(200);
            UnlockEEPROM(joint);

            data[0] = 2;
            data[1] = 53;
            sval = (short)maxTemp;
            data[2] = (byte)((sval >> 8) & 0xff);
            data[3] = (byte)(sval & 0xff);
            length = 4;
            hwInterface.WriteCAN(id, data, length, false);

            // -------- Calibration
            UnlockEEPROM(joint);
            data[0] = 2;
            data[1] = 158;
            sval = (short)flagRefSensor;
            data[2] = (byte)((sval >> 8) & 0xff);
            data[3] = (byte)(sval & 0xff);
            data[4] = 174;
            length = 5;
            hwInterface.WriteCAN(id, data, length, false);
            wait(200);
            UnlockEEPROM(joint);
            data[0] = 2;
            data[1] = 159;
            sval = (short)flagRefIniUndIndex;
            data[2] = (byte)((sval >> 8) & 0xff);
            data[3] = (byte)(sval & 0xff);
            data[4] = 74;
            length = 5;
            hwInterface.WriteCAN(id, data, length, false);
            wait(200);
            log.InfoFormat("StepperMotor J{0} set: Flags {1}, Threshold {2}, CurrentScale {3} FlagRefSensor {4} FlagRefIniAndIndex", id, flags, SGThreshold, CurrentScale, flagRefSensor, flagRefIniUndIndex);
        }

        /// <summary>
        /// Writes the torque-motor settings with the same unlock-then-write pattern, no more than
        /// two writes per unlock and wait(50) after most frames. maxTemp goes to register 53, as in
        /// SetStepperConfig.
        /// </summary>
        public override void SetTorqueConfig(int joint, int dc, int torqueP, int phaseAdvance, int flags, int rotorScale, int maxTemp, int maxPhaseDiff, int alignDC)
        {
            if (!this.GetConnectionStatus())
                return;

            UnlockEEPROM(joint);

            id = joints[joint].messageID;
            data[0] = 2;

            data[1] = 72;
            data[2] = (byte)(torqueP / 256);
            data[3] = (byte)(torqueP % 256);
            length = 4;
            hwInterface.WriteCAN(id, data, length, false);
            wait(50);

            data[0] = 2;
            data[1] = 133;
            data[2] = (byte)(flags / 256);
            data[3] = (byte)(flags % 256);
            data[4] = 135;
            length = 5;
            hwInterface.WriteCAN(id, data, length, false);
            wait(50);

            UnlockEEPROM(joint);

            data[0] = 2;
            data[1] = 163;
            data[2] = (byte)(dc / 256);
            data[3] = (byte)(dc % 256);
            data[4] = 180;
            length = 5;
            hwInterface.WriteCAN(id, data, length, false);
            wait(50);

            data[0] = 2;
            data[1] = 144;
            data[2] = (byte)(phaseAdvance / 256);
            data[3] = (byte)(phaseAdvance % 256);
            data[4] = 161;
            length = 5;
            hwInterface.WriteCAN(id, data, length, false);
            wait(50);

            UnlockEEPROM(joint);

            data[0] = 2;
            data[1] = 145;
            data[2] = (byte)(maxPhaseDiff / 256);
            data[3] = (byte)(maxPhaseDiff % 256);
            data[4] = 162;
            length = 5;
            hwInterface.WriteCAN(id, data, length, false);
            wait(50);

            data[0] = 2;
            data[1] = 146;
            data[2] = (byte)(rotorScale / 256);
            data[3] = (byte)(rotorScale % 256);
            data[4] = 163;
            length = 5;
            hwInterface.WriteCAN(id, data, length, false);
            wait(50);

            UnlockEEPROM(joint);

            data[0] = 2;
            data[1] = 53;
            short val = (short)maxTemp;
            data[2] = (byte)((val >> 8) & 0xff);
            data[3] = (byte)(val & 0xff);
            length = 4;
            hwInterface.WriteCAN(id, data, length, false);
            wait(0);

            data[0] = 2;
            data[1] = 164;
            data[2] = (byte)(alignDC / 256);
            data[3] = (byte)(alignDC % 256);
            data[4] = 181;
            length = 5;
            hwInterface.WriteCAN(id, data, length, false);
            wait(50);

            log.InfoFormat("TorqueMotor J{0} set: {1}, {2}, {3}, {4}, {5}, {6}, {7}", id, dc, torqueP, phaseAdvance, maxTemp, rotorScale, maxPhaseDiff, alignDC);

        }

        public override bool GetConfigurationPosCtrl(int joint, ref double P, ref double I, ref double D, ref double AntiWindUp)
        {
            if (!this.GetConnectionStatus())
                return false;

            hwInterface.Flush();

            id = joints[joint].messageID;
            data[0] = 3;
            data[1] = 81;
            length = 3;
            hwInterface.WriteCAN(id, data, length, true);
            wait(20);
            hwInterface.GetLastMessage(++id, ref data, ref length, ref time);
            if (id == joints[joint].messageID + 1 && data[0] == 81)
            {
                P = 0.001 * (data[1] * 256 + data[2]);
                I = 0.0001 * (data[3] * 256 + data[4]);
                D = 0.001 * (data[5] * 256 + data[6]);
                AntiWindUp = data[7];
                log.DebugFormat("GetConfig PosCtrl: P {0}, I {1}, D {2}, AntiWindUp {3}", P, I, D, AntiWindUp);
                return true;
            }
            else
            {
                log.Error("GetConfig PosCtrl: wrong message ID or content in answer");
                return false;
            }
        }

        /// <summary>
        /// Same as GetConfigurationPosCtrl, for register 82.
        /// </summary>
        public override bool GetConfigurationVelCtrl(int joint, ref double P, ref double I, ref double D, ref double AntiWindUp)
        {
            if (!this.GetConnectionStatus())
                return false;

            hwInterface.Flush();

            id = joints[joint].messageID;
            data[0] = 3;
            data[1] = 82;
            length = 3;
            hwInterface.WriteCAN(id, data, length, true);
            wait(20);
            hwInterface.GetLastMessage(++id, ref data, ref length, ref time);
            if (id == joints[joint].messageID + 1 && data[0] == 82)
            {
                P = 0.001 * (data[1] * 256 + data[2]);
                I = 0.0001 * (data[3] * 256 + data[4]);
                D = 0.001 * (data[5] * 256 + data[6]);
                AntiWindUp = data[7];
                log.DebugFormat("GetConfig VelCtrl: P {0}, I {1}, D {2}, AntiWindUp {3}", P, I, D, AntiWindUp);
                return true;
            }
            else
            {
                log.Error("GetConfig VelCtrl: wrong message ID or content in answer");
                return false;
            }
        }

        /// <summary>
        /// Requests register 80 and decodes the missed-comm, lag and encoder-error limits as 16-bit
        /// values and the current as byte 5 × 4; maxLagVel is left unchanged.
        /// </summary>
        public override bool GetConfiguration(int joint, ref int maxCom, ref int maxLag, ref int maxLagVel, ref int maxCurrent, ref int encErrorDetection)
        {
            if (!this.GetConnectionStatus())
                return false;

            hwInterface.Flush();

            id = joints[joint].messageID;
            data[0] = 3;
            data[1] = 80;
            length = 2;
            hwInterface.WriteCAN(id, data, length, true);
            wait(20);
            hwInterface.GetLastMessage(++id, ref data, ref length, ref time);
            if (id == joints[joint].messageID + 1 && data[0] == 80)
            {
                maxCom = data[1] * 256 + data[2];
                maxLag = data[3] * 256 + data[4];
                maxCurrent = data[5] * 4;
                encErrorDetection = data[6] * 256 + data[7];

                log.DebugFormat("GetConfig: Com {0} Lag {1} (LagVel) Current{2} EncErrorDet {3}", maxCom, maxLag, maxCurrent, encErrorDetection);
                return true;
            }
            else
            {
                log.Error("GetConfiguration: wrong message ID or content in answer");
                return false;
            }
        }

        /// <summary>
        /// Requests registers 83, 100 and 101 and checks only the echoed byte 0 of each reply;
        /// register 85 then uses the ++id pattern. torqueP is raw / 1000, so 1500 gives 1.5.
        /// Returns true whenever connected.
        /// </summary>
        public override bool GetConfigurationTorqueMotor(int joint, ref int dc, ref float torqueP, ref int phaseAdvance, ref int flags, ref int maxTemp, ref int rotorScale, ref int maxPhaseDiff, ref int alignDC)
        {
            if (!this.GetConnectionStatus())
                return false;

            hwInterface.Flush();

            id = joints[joint].messageID;
            data[0] = 3;
            data[1] = 83;
            length = 2;
            hwInterface.WriteCAN(id, data, length, true);
            wait(20);
            // Reading id + 1 without incrementing leaves the shared id at messageID, so the next
            // two requests go to the same joint.
            hwInterface.GetLastMessage(id + 1, ref data, ref length, ref time);
            int val;
            if (data[0] == 83)
            {
                val = data[1] * 256 + data[2];
                torqueP = val / 1000.0f;
                log.DebugFormat("GetConfigTorque: torqueP {0}", torqueP);
            }
            else
            {
                log.Error("GetConfigurationTorque: wrong message ID or content in answer");
            }

            data[0] = 3;
            data[1] = 100;
            length = 2;
            hwInterface.WriteCAN(id, data, length, true);
            wait(20);
            hwInterface.GetLastMessage(id + 1, ref data, ref length, ref time);
            if (data[0] == 100)
            {
                flags = data[1] * 256 + data[2];
                rotorScale = data[3] * 256 + data[4];
                alignDC = data[5] * 256 + data[6];
                log.DebugFormat("GetConfigTorque: flags {0}, rotorScale {1}, alignDC {2}", flags, rotorScale, alignDC);
            }
            else
            {
                log.Error("GetConfigurationTorque: wrong message ID or content in answer");
            }


            data[0] = 3;
            data[1] = 101;
            length = 2;
            hwInterface.WriteCAN(id, data, length, true);
            wait(20);
            hwInterface.GetLastMessage(id + 1, ref data, ref length, ref time);
            if (data[0] == 101)
            {
                dc = data[2] * 256 + data[3];
                phaseAdvance = data[4] * 256 + data[5];
                maxPhaseDiff = data[6] * 256 + data[7];
                log.DebugFormat("GetConfigTorque: dc {0} phaseAdvance {1} maxPhaseDiff {2}", dc, phaseAdvance, maxPhaseDiff);
            }
            else
            {
                log.Error("GetConfigurationTorque: wrong message ID or content in answer");
            }


            wait(100);
            id = joints[joint].messageID;
            data[0] = 3;
            data[1] = 85;
            length = 2;
            hwInterface.WriteCAN(id, data, length, true);
            wait(100);
            hwInterface.GetLastMessage(++id, ref data, ref length, ref time);
            if (id == joints[joint].messageID + 1 && data[0] == 85)
            {
                maxTemp = 256 * data[3] + data[4];
                log.DebugFormat("GetConfigTorque 0x55: maxTemp {0}", maxTemp);
            }
            else
            {
                log.Error("GetConfigTorque 0x55: wrong message ID or content in answer");
            }
            return true;
        }

        /// <summary>
        /// Pauses the cyclic senders, flushes, requests register 84, and decodes hours (16-bit),
        /// minutes, seconds and a two-part firmware version; the pause flag is cleared on both
        /// outcomes. The cyclic status frames are read from the same messageID+1 slot as this
        /// reply.
        /// </summary>
        public override bool GetWorkingHours(int joint, ref int hours, ref int minutes, ref int seconds, ref int version1, ref int version2)
        {
            if (!this.GetConnectionStatus())
                return false;

            if (joint > nrOfJoints - 1)
                return false;

            // Set before the flush and request, so the cyclic senders return early while the reply
            // is pending.
            flagStopTransmission = true;

            wait(10);

            hwInterface.Flush();

            id = joints[joint].messageID;
            data[0] = 3;
            data[1] = 84;
            length = 2;
            hwInterface.WriteCAN(id, data, length, true);
            wait(10);
            hwInterface.GetLastMessage(++id, ref data, ref length, ref time);
            if (id == joints[joint].messageID + 1 && data[0] == 84)
            {
                hours = data[1] * 256 + data[2];
                minutes = data[3];
                seconds = data[4];
                version1 = data[5]; version2 = data[6];
                log.DebugFormat("GetWorkingHours: {0} h, {1} m and {2} s", hours, minutes, seconds);
                log.DebugFormat("Firmware Version: {0}.{1}", version1, version2);
                flagStopTransmission = false;
                return true;
            }
            else
            {
                log.Error("GetWorkingHours: wrong message ID or content in answer");
                flagStopTransmission = false;
                return false;
            }

        }

        /// <summary>
        /// Same pause-request-decode pattern for register 88: the flag comes from byte 1 and a
        /// big-endian 32-bit offset from bytes 3–6.
        /// </summary>
        public override bool GetCalibData(int joint, ref int flag, ref int offset)
        {
            if (!this.GetConnectionStatus())
                return false;

            if (joint > nrOfJoints - 1)
                return false;

            flagStopTransmission = true;

            wait(10);

            hwInterface.Flush();

            id = joints[joint].messageID;
            data[0] = 3;
            data[1] = 88;
            length = 2;
            hwInterface.WriteCAN(id, data, length, false);
            wait(20);
            hwInterface.GetLastMessage(++id, ref data, ref length, ref time);
            if (id == joints[joint].messageID + 1 && data[0] == 88)
            {
                offset = data[3] * 256 * 65536 + data[4] * 65536 + data[5] * 256 + data[6];
                flag = data[1];
                log.DebugFormat("GetCalibData: Flag {0}, Offset {1}", flag, offset);
                flagStopTransmission = false;
                return true;
            }
            else
            {
                log.Error("GetCalibData: wrong message ID or content in answer");
                flagStopTransmission = false;
                return false;
            }

        }

        /// <summary>
        /// Requests registers 96–99 in turn, with a flush and wait(100) around each. It fills
        /// values[3], [5] and [6] from 96, [4] from 97, [0] and [2] from 98, and [1] from 99.
        /// values must hold at least seven entries, and entries whose reply failed keep their old
        /// content. Returns true whenever connected and the joint is in range.
        /// </summary>
        public override bool GetAbsoluteEncoderConfig(int joint, ref int[] values)
        {
            if (!this.GetConnectionStatus())
                return false;

            if (joint > nrOfJoints - 1)
                return false;

            flagStopTransmission = true;

            int status = -1;
            int posValue1 = -1;
            int posValue2 = -1;

            int flagEnable = -1;
            int scale = -1;
            int flagLog = -1;
            int offset = -1;

            // -------------------------- GET CONFIG ABS DATA
            wait(10);
            hwInterface.Flush();
            id = joints[joint].messageID;
            data[0] = 3;
            data[1] = 96;
            length = 2;
            hwInterface.WriteCAN(id, data, length, false);
            wait(100);
            hwInterface.GetLastMessage(++id, ref data, ref length, ref time);
            if (id == joints[joint].messageID + 1 && data[0] == 96)
            {
                flagEnable = data[1];
                flagLog = data[2];
                offset = data[4] * 256 * 65536 + data[5] * 65536 + data[6] * 256 + data[7];
                log.DebugFormat("Get AbsEnc Parameter: FlagEnable {0},FlagLog {1} Offset {2}, ", flagEnable, flagLog, offset);

                values[3] = flagEnable;
                values[5] = offset;
                values[6] = flagLog;
            }
            else
            {
                log.Error("Get AbsEnc Parameter: wrong message ID or content in answer");
            }

            hwInterface.Flush();
            wait(100);
            id = joints[joint].messageID;
            data[0] = 3;
            data[1] = 97;
            length = 2;
            hwInterface.WriteCAN(id, data, length, false);
            wait(100);
            hwInterface.GetLastMessage(++id, ref data, ref length, ref time);
            if (id == joints[joint].messageID + 1 && data[0] == 97)
            {
                scale = data[4] * 256 * 65536 + data[5] * 65536 + data[6] * 256 + data[7];
                log.DebugFormat("Get AbsEnc Parameter: Scale {0}, ", scale);

                values[4] = scale;
            }
            else
            {
                log.Error("Get AbsEnc Parameter: wrong message ID or content in answer");
            }

            hwInterface.Flush();
            wait(100);
            id = joints[joint].messageID;
            data[0] = 3;
            data[1] = 98;
            length = 2;
            hwInterface.WriteCAN(id, data, length, false);
            wait(100);
            hwInterface.GetLastMessage(++id, ref data, ref length, ref time);
            if (id == joints[joint].messageID + 1 && data[0] == 98)
            {
                status = data[1];
                posValue1 = data[4] * 256 * 65536 + data[5] * 65536 + data[6] * 256 + data[7];
                log.DebugFormat("Get AbsEnc Parameter: Status {0} PosAbsEnc {1}, ", status, posValue1);

                values[2] = posValue1;
                values[0] = status;
            }
            else
            {
                log.Error("Get AbsEnc Parameter: wrong message ID or content in answer");
            }
            hwInterface.Flush();
            wait(100);
            id = joints[joint].messageID;
            data[0] = 3;
            data[1] = 99;
            length = 2;
            hwInterface.WriteCAN(id, data, length, false);
            wait(100);
            hwInterface.GetLastMessage(++id, ref data, ref length, ref time);
            if (id == joints[joint].messageID + 1 && data[0] == 99)
            {
                posValue2 = data[4] * 256 * 65536 + data[5] * 65536 + data[6] * 256 + data[7];
                log.DebugFormat("Get AbsEnc Parameter: PosAbsEncRaw {0}, ", posValue2);

                values[1] = posValue2;
            }
            else
            {
                log.Error("Get AbsEnc Parameter: wrong message ID or content in answer");
            }

            // The pause ends only after all four requests, so the cyclic senders stay silent for
            // roughly a second.
            flagStopTransmission = false;
            return true;
        }

        /// <summary>
        /// Changes only the stored messageID, and only while connected; the parameter shadows the
        /// shared id field. Later frames for that joint, and the replies expected at its offsets,
        /// use the new value.
        /// </summary>
        public override void ChangeCANID(int joint, byte id)
        {
            if (hwInterface.connected)
            {
                // just change it, no EEPROM
                joints[joint].messageID = id;
            }
        }

        /// <summary>
        /// Returns the cached input byte of the given joint; only an empty joint list is guarded.
        /// </summary>
        public override void GetDigitalIO(int module, ref int DInBase)
        {
            if (nrOfJoints > 0)
            {
                DInBase = joints[module].DIn;
            }
        }

        /// <summary>
        /// False for numbers outside 0..nrOfJoints-1; otherwise the flag set from bit 7 of the last
        /// fresh input byte.
        /// </summary>
        public override bool GetCalibFlag(int nr)
        {
            if ((nr >= 0) && (nr < nrOfJoints))
            {
                return joints[nr].flagCalibRequest;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Sends register 99 with the selector byte and a fixed last byte to joint 0 through the
        /// shared buffer.
        /// </summary>
        public void SetDebugData(int nr)
        {
            id = joints[0].messageID;
            data[0] = 2;
            data[1] = 99;
            data[2] = (byte)nr;
            data[3] = 152;
            length = 4;
            hwInterface.WriteCAN(id, data, length, false);
        }

        /// <summary>
        /// Sends two three-byte frames to id 0xFF, 200 ms apart: 0x01 0x0C 0x71, then 0x01 0x29
        /// 0x71, since byte 2 is kept from the first frame. The configured joints play no part in
        /// the addressing.
        /// </summary>
        public void ShutdownTinyCtrl()
        {
            id = 0xFF;

            data[0] = 0x01;
            data[1] = 0x0C;
            data[2] = 0x71;
            length = 3;

            hwInterface.WriteCAN(id, data, length, false);


            System.Threading.Thread.Sleep(200);
            data[1] = 0x29;

            hwInterface.WriteCAN(id, data, length, false);
            log.Info("Shutdown signal has been sent");
        }

    }
}
