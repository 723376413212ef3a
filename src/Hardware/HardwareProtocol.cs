/*
 * Base of the protocols that drive the joint modules of a robot. A program creates one protocol,
 * calls Init with the robot ini file, connects, and then sends a set point every cycle and reads
 * the joints back. Members that only some protocols support do nothing here, or answer false or 0.
 */
using System.Threading;
using DataTypes;

namespace Hardware
{
    /// <summary>
    /// Subclasses must implement the abstract members. The virtual members here do nothing, or
    /// return false or 0, so a program can call any of them on any protocol without checking its
    /// type.
    /// </summary>
    public abstract class HardwareProtocol
    {
        /// <summary>
        /// Called with the two encoder values that a module sends while its encoder is calibrated;
        /// the flag tells which of the two frames they came in. A program hands it in.
        /// </summary>
        public delegate void EncCalibCallback(bool flag, int enc1, int enc2);
        /// <summary>
        /// Stays null until a program assigns a handler. This base class never calls it.
        /// </summary>
        public EncCalibCallback myEncCalibCallback;

        public int nrOfJoints;
        public float[] gearRatio;
        /// <summary>
        /// Nothing here allocates gearRatio or gearZero, so they stay null unless a subclass fills
        /// them.
        /// </summary>
        public int[] gearZero;
        /// <summary>
        /// Volts, as the first module reports it.
        /// </summary>
        public double supplyVoltage;

        /// <summary>
        /// Blocks the calling thread. Calling it on a thread that receives frames or runs a timer
        /// stalls that thread for the whole time.
        /// </summary>
        protected void wait(int milliseconds)
        {
            Thread.Sleep(milliseconds);
        }

        public abstract void Init(string name, string type, string filename);
        public abstract void Connect();
        public abstract void Disconnect();
        public abstract bool GetConnectionStatus();
        public abstract double GetFrequency();

        public abstract string GetError();
        public abstract string GetErrorShort();
        public abstract void GetError(ref string ec, ref string ecs);
        /// <summary>
        /// The array overload fills one error text per joint in protocols that support it. Here it
        /// leaves the array as the caller passed it.
        /// </summary>
        public virtual void GetError(ref string[] jointErrors)
        {
        }

        public abstract void ResetError();
        public abstract void EnableMotor(bool enable);
        public abstract bool GetMotorEnabled();

        public abstract void SetJoints(RobotState rs);
        /// <summary>
        /// The default does nothing, so a set point with feed forward is silently dropped by a
        /// protocol that does not override it.
        /// </summary>
        public virtual void SetJointsFF(RobotState rs)
        {
        }

        public abstract void SetVelocity(double[] jointVelocities);
        /// <summary>
        /// SetTorque, SetPWM and SetForce take one value per joint. The defaults send nothing and
        /// report nothing.
        /// </summary>
        public virtual void SetTorque(double[] jointTorques)
        {
        }

        public virtual void SetPWM(double[] jointPWM)
        {
        }

        public virtual void SetForce(double[] force)
        {
        }

        public abstract void SetToZeroPos(int joint);
        public abstract void SetIO(int joint, int which, bool state);

        /// <summary>
        /// The ref arrays are filled in place by the subclass. The virtual getters below leave them
        /// untouched, so a caller then reads back whatever the arrays already held.
        /// </summary>
        public abstract void GetJoints(ref double[] jointValues);
        public abstract void GetVelocity(ref double[] velocityValues);
        public abstract void GetCurrent(ref double[] currentValues);
        public virtual void GetMomentum(ref double[] momentumValues)
        {
        }

        public virtual void GetForces(ref double[] forces, ref double[] offsets)
        {
        }

        public virtual void GetTempMotor(ref double[] temp)
        {
        }

        public virtual void GetTempPCB(ref double[] temp)
        {
        }

        public virtual void GetSpecialValues(ref int[] specialValue1, ref int[] specialValue2)
        {
        }

        public abstract void GetDigitalIO(int module, ref int DInBase);
        /// <summary>
        /// These return false by default, which cannot be told apart from a module that really
        /// reports false.
        /// </summary>
        public virtual bool GetZeroContact(int j)
        {
            return false;
        }

        public virtual bool GetCalibFlag(int nr)
        {
            return false;
        }


        /// <summary>
        /// These per-joint commands to the module are no-ops here. Calling one on a protocol that
        /// does not override it gives no sign that nothing was sent.
        /// </summary>
        public virtual void StartReferencing(int joint)
        {
        }

        public virtual void AlignRotor(int joint)
        {
        }

        public virtual void CalibrateStator(int joint)
        {
        }

        public virtual void CalibrateEncoder(int joint)
        {
        }

        public virtual void RequestMemoryUpdate(int joint)
        {
        }

        public virtual void RestartMotorController(int joint)
        {
        }

        public virtual void SetCalibrationFlag(int joint)
        {
        }

        public virtual void StartStandAloneMotion(double pos1, double pos2, double speed, double acc)
        {
        }

        public virtual void StopStandAloneMotion()
        {
        }

        public virtual void SetTransmitValue(int val)
        {
        }

        public abstract void ChangeCANID(int joint, byte id);

        public abstract void SetAllData(string file);
        public abstract void SetConfiguration(int joint, int which, int value);
        /// <summary>
        /// The int overload is abstract, but this double overload does nothing by default. A double
        /// argument selects this one, so it is lost unless the subclass overrides it too.
        /// </summary>
        public virtual void SetConfiguration(int joint, int which, double value)
        {
        }

        public virtual void SetAbsEncConfig(int joint, int flagEnable, int scale, int offset, int flagLog)
        {
        }

        /// <summary>
        /// Every value is passed by ref, and this default leaves them all as the caller passed
        /// them.
        /// </summary>
        public virtual void SetStepperConfig(int joint, ref int flags, ref int refSpeed, ref int refOffset, ref int SGThreshold, ref int CurrentScale, ref int CurrentScaleStart, ref int currentScaleRest, ref int currentScaleSinus, ref int velStartArea, ref int minSupply, ref int maxTemp, ref int sinusRefMaxCycles, ref int sinusRefTics, ref int refSearchDistance, ref int refSpeedLow, ref int flagRefSensor, ref int flagRefIniUndIndex)
        {
        }

        public virtual void SetTorqueConfig(int joint, int dc, int torqueP, int phaseAdvance, int flags, int rotorScale, int maxTemp, int maxPhaseDiff, int alignDC)
        {
        }

        public virtual void WriteFWParameter(int joint, int address, int size, long value)
        {
        }

        /// <summary>
        /// Two ways to address a firmware parameter: address and size, or index and subindex as
        /// uint. Plain int arguments select the first overload.
        /// </summary>
        public virtual void WriteFWParameter(int joint, uint Index, uint SubIndex, long value)
        {
        }


        public abstract bool GetConfiguration(int joint, ref int maxCom, ref int maxLag, ref int maxLagVel, ref int maxCurrent, ref int encErrorDetection);
        public abstract bool GetConfigurationPosCtrl(int joint, ref double P, ref double I, ref double D, ref double AntiWindUp);
        public abstract bool GetConfigurationVelCtrl(int joint, ref double P, ref double I, ref double D, ref double AntiWindUp);
        /// <summary>
        /// These defaults return false and do not touch the ref values, so the caller's own values
        /// stay in place.
        /// </summary>
        public virtual bool GetConfigurationStepper(int joint, ref int flags, ref int refSpeed, ref int refOffset, ref int SGThreshold, ref int CurrentScale, ref int CurrentScaleStart, ref int currentScaleRest, ref int currentScaleSinus, ref int velStartArea, ref int minSupply, ref int maxTemp, ref int refSinusTics, ref int refSinusMaxCycles, ref int refSearchDist, ref int refSpeedSlow, ref int flagRefSensor, ref int flagRefIniUndIndex)
        {
            return false;
        }

        public virtual bool GetConfigurationTorqueMotor(int joint, ref int dc, ref float torqueP, ref int phaseAdvance, ref int flags, ref int maxTemp, ref int rotorScale, ref int maxPhaseDiff, ref int alignDC)
        {
            return false;
        }

        public abstract bool GetWorkingHours(int joint, ref int hours, ref int minutes, ref int seconds, ref int version1, ref int version2);
        public virtual bool GetCalibData(int joint, ref int flag, ref int offset)
        {
            return false;
        }

        public virtual bool GetAbsoluteEncoderConfig(int joint, ref int[] values)
        {
            return false;
        }

        /// <summary>
        /// Both defaults return 0, which looks the same as a parameter that really holds 0.
        /// </summary>
        public virtual long ReadFWParameter(int joint, int address, int size)
        {
            return 0;
        }

        public virtual long ReadFWParameter(int joint, uint Index, uint SubIndex)
        {
            return 0;
        }

    }
}
