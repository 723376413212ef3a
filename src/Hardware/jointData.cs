/*
 * The state of one joint module as the protocol classes keep it: its bus id and gear scaling from
 * the robot ini file, the set points sent last and the values read back from the module.
 */
namespace Hardware
{
    public struct jointData
    {
        public byte messageID;          // CAN id of the module; answers come on the following ids
        public double Min;
        public double Max;
        public double MomentumScale;
        public double MomentumZero;
        public double GearScale;        // encoder tics per degree
        public double GearZero;         // encoder tics at zero degrees
        public double velMax;
        public int Mode;                // control mode of the last set point sent
        public double SetPointPosition;
        public double SetPointVelocity;
        public double Position;         // degrees
        public double Velocity;
        public double Current;
        public double GearPlayCurrent;
        public bool GearPlayDirection;
        public int motorEnabled;        // 1 when the module reports no error
        public int errorCode;           // status bits as the module sends them
        public string status;           // errorCode in short form
        public int divValue;
        public int DIn;                 // digital inputs
        public bool zeroContact;
        public bool flagCalibRequest;
        public double tempMotor;
        public double tempPCB;
        public int value1;              // special values from the NTC frames
        public int value2;
    }
}
