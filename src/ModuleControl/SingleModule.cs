/*
 * The main window. On load it reads the settings, creates the protocol they name and starts the
 * cycle timer. Each cycle while connected sends the set point of the chosen mode to the joint and
 * shows what the module reports: the manual value, a sinus, or a pendulum that follows the
 * Lagrange equation. Save writes the demo values back to the settings file.
 */
using System;
using System.Windows.Forms;
using DataTypes;
using Hardware;

namespace ModuleControl
{
    public partial class SingleModule : Form
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private const double g = 9.81;
        private const double deg2rad = Math.PI / 180;

        private IniFileSingleton settings;
        internal HardwareProtocol robot;

        /// <summary>
        /// The set point in degrees, as sent last.
        /// </summary>
        internal double setPoint;
        private DateTime sinusStart;
        // pendulum angle in radians and its angular velocity in radians per second
        private double lagrangeAngle;
        private double lagrangeVelocity;

        public SingleModule()
        {
            InitializeComponent();
        }

        private void SingleModule_Load(object sender, EventArgs e)
        {
            settings = IniFileSingleton.Instance;
            if (settings.protocol == "HerkuleX")
            {
                robot = new HardwareProtocolHerkuleX();
            }
            else
            {
                robot = new HardwareProtocolCANV2();
            }
            robot.Init("SingleModule", settings.protocol, settings.filename);
            robot.myEncCalibCallback = EncCalibReceived;

            numericUpDownSinusSpeed.Value = (decimal)settings.sinusSpeed;
            numericUpDownSinusScale.Value = (decimal)settings.sinusScale;
            numericUpDownLagrangeMass.Value = (decimal)settings.lagrangeMass;
            numericUpDownLagrangeRadius.Value = (decimal)settings.lagrangeRadius;

            timer.Interval = settings.cycleTime;
            timer.Start();
        }

        private void EncCalibReceived(bool flag, int enc1, int enc2)
        {
            log.InfoFormat("Encoder calibration values: {0} {1}", enc1, enc2);
        }

        private void buttonConnect_Click(object sender, EventArgs e)
        {
            // After a failed read of the settings file the CAN protocol has no adapter to connect.
            try
            {
                robot.Connect();
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Could not connect: {0}", ex.Message);
            }
        }

        private void buttonDisconnect_Click(object sender, EventArgs e)
        {
            if (robot.GetConnectionStatus())
                robot.Disconnect();
        }

        private void buttonReset_Click(object sender, EventArgs e)
        {
            if (robot.GetConnectionStatus())
                robot.ResetError();
        }

        private void buttonEnable_Click(object sender, EventArgs e)
        {
            if (robot.GetConnectionStatus())
                robot.EnableMotor(true);
        }

        private void buttonDisable_Click(object sender, EventArgs e)
        {
            if (robot.GetConnectionStatus())
                robot.EnableMotor(false);
        }

        private void buttonZero_Click(object sender, EventArgs e)
        {
            if (robot.GetConnectionStatus())
                robot.SetToZeroPos(0);
        }

        private void buttonSave_Click(object sender, EventArgs e)
        {
            settings.sinusSpeed = (double)numericUpDownSinusSpeed.Value;
            settings.sinusScale = (double)numericUpDownSinusScale.Value;
            settings.lagrangeMass = (double)numericUpDownLagrangeMass.Value;
            settings.lagrangeRadius = (double)numericUpDownLagrangeRadius.Value;
            settings.WriteFile();
        }

        private void radioButtonSinus_CheckedChanged(object sender, EventArgs e)
        {
            sinusStart = DateTime.Now;
        }

        /// <summary>
        /// The pendulum starts at rest from the set point.
        /// </summary>
        private void radioButtonLagrange_CheckedChanged(object sender, EventArgs e)
        {
            lagrangeAngle = setPoint * deg2rad;
            lagrangeVelocity = 0;
        }

        /// <summary>
        /// One step of cycleTime for a point mass m on radius r: m r^2 theta'' = -m g r sin(theta) + r F,
        /// with F the force of the joint.
        /// </summary>
        private void LagrangeStep()
        {
            double m = (double)numericUpDownLagrangeMass.Value;
            double r = (double)numericUpDownLagrangeRadius.Value;
            double dt = settings.cycleTime / 1000.0;
            double[] forces = new double[robot.nrOfJoints];
            double[] offsets = new double[robot.nrOfJoints];
            robot.GetForces(ref forces, ref offsets);

            double acceleration = (-m * g * r * Math.Sin(lagrangeAngle) + r * forces[0]) / (m * r * r);
            lagrangeVelocity += acceleration * dt;
            lagrangeAngle += lagrangeVelocity * dt;
        }

        internal void timer_Tick(object sender, EventArgs e)
        {
            if (!robot.GetConnectionStatus())
            {
                labelStatus.Text = "Status: not connected";
                return;
            }

            if (radioButtonSinus.Checked)
            {
                double t = (DateTime.Now - sinusStart).TotalSeconds;
                setPoint = (double)numericUpDownSinusScale.Value * Math.Sin((double)numericUpDownSinusSpeed.Value * t);
            }
            else if (radioButtonLagrange.Checked)
            {
                LagrangeStep();
                setPoint = lagrangeAngle / deg2rad;
            }
            else
            {
                setPoint = (double)numericUpDownSetPoint.Value;
            }

            RobotState rs = new RobotState();
            rs.axis[0] = setPoint;
            robot.SetJoints(rs);

            double[] values = new double[robot.nrOfJoints];
            robot.GetJoints(ref values);
            labelPosition.Text = string.Format("Position: {0:0.00} deg", values[0]);
            robot.GetCurrent(ref values);
            labelCurrent.Text = string.Format("Current: {0:0.0}", values[0]);
            robot.GetTempMotor(ref values);
            labelTempMotor.Text = string.Format("Motor temperature: {0:0.0} C", values[0]);
            robot.GetTempPCB(ref values);
            labelTempPCB.Text = string.Format("PCB temperature: {0:0.0} C", values[0]);
            labelSupplyVoltage.Text = string.Format("Supply voltage: {0:0.0} V", robot.supplyVoltage);
            labelFrequency.Text = string.Format("Frequency: {0:0.0} Hz", robot.GetFrequency());
            labelStatus.Text = robot.GetError();
        }

        private void SingleModule_FormClosing(object sender, FormClosingEventArgs e)
        {
            timer.Stop();
            if (robot != null && robot.GetConnectionStatus())
                robot.Disconnect();
        }
    }
}
