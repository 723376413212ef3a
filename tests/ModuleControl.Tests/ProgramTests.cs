/*
 * Drives the SingleModule window and IniFileSingleton end to end against a temporary copy of the
 * shipped settings file. Each test points the current directory at a throwaway folder, builds the
 * window and steers it by clicking buttons and calling timer_Tick directly, so each call stands
 * for exactly one control cycle. The settings tests check the written file as text, then read it
 * back through a fresh IniFileSingleton so the values come from disk. IniFileSingleton.Instance is
 * shared, so every test first reloads it from a freshly copied file.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using Hardware;
using Xunit;

namespace ModuleControl.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Lays a copy of the shipped settings file where IniFileSingleton looks for it, three
        /// folders above the current directory, in a temporary folder, and reads it into the
        /// settings: no test reaches the failed-read dialog or writes the shipped file.
        /// </summary>
        private static void PrepareSettings(string folder = "ModuleControlTestsProgram")
        {
            string root = Path.Combine(Path.GetTempPath(), folder);
            string work = Path.Combine(root, "bin", "Debug", "net48");
            string file = Path.Combine(root, "BELBEFENSingleModuleInitialization.xml");
            Directory.CreateDirectory(work);
            // Five steps up from the test output folder, such as
            // tests/ModuleControl.Tests/bin/Debug/net48, reach the repository root. Overwriting
            // restores the shipped contents that earlier Save or HerkuleX runs changed.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "src", "ModuleControl", "BELBEFENSingleModuleInitialization.xml"), file, true);
            // Must come before ReadFile, because the settings path is found from the current
            // directory.
            Environment.CurrentDirectory = work;
            IniFileSingleton.Instance.ReadFile(IniFileSingleton.Instance.filename);
        }

        private static SingleModule Start()
        {
            PrepareSettings();
            SingleModule form = new SingleModule();
            form.Show();
            return form;
        }

        /// <summary>
        /// Calls the tick handler itself instead of waiting on the form timer, so the test chooses
        /// how many cycles run. The short sleep lets real time pass between cycles.
        /// </summary>
        private static void Cycle(SingleModule form, int cycles)
        {
            for (int i = 0; i < cycles; i++)
            {
                form.timer_Tick(null, EventArgs.Empty);
                Thread.Sleep(10);
            }
        }

        [Fact]
        public void WindowConnectsEnablesAndMovesTheJoint()
        {
            SingleModule form = Start();
            Assert.IsType<HardwareProtocolCANV2>(form.robot);
            Assert.Equal(9m, form.numericUpDownSinusScale.Value);
            Assert.Equal(50, form.timer.Interval);

            form.buttonConnect.PerformClick();
            Cycle(form, 2);
            // Connected but neither reset nor enabled yet, so the status shows the motor as not
            // enabled.
            Assert.Equal("Status:  - motor not enabled", form.labelStatus.Text);
            form.buttonReset.PerformClick();
            form.buttonEnable.PerformClick();
            form.numericUpDownSetPoint.Value = 10;
            // 110 cycles give the joint time to reach the set point of 10 degrees before the
            // labels are read.
            Cycle(form, 110);
            Assert.Equal("Position: 10.00 deg", form.labelPosition.Text);
            Assert.Equal("Status: no error", form.labelStatus.Text);
            Assert.Equal("Motor temperature: 30.0 C", form.labelTempMotor.Text);
            Assert.Equal("PCB temperature: 30.0 C", form.labelTempPCB.Text);
            Assert.Equal("Supply voltage: 24.0 V", form.labelSupplyVoltage.Text);
            Assert.NotEqual("Frequency: 0.0 Hz", form.labelFrequency.Text);

            form.buttonDisable.PerformClick();
            // Zero is pressed while disabled, and two cycles later the position reads 0.
            form.buttonZero.PerformClick();
            Cycle(form, 2);
            Assert.Equal("Position: 0.00 deg", form.labelPosition.Text);
            Assert.Equal("Status:  - motor not enabled", form.labelStatus.Text);

            form.buttonDisconnect.PerformClick();
            Cycle(form, 1);
            Assert.Equal("Status: not connected", form.labelStatus.Text);
            // Connecting again right before Close shows that closing the window itself leaves the
            // robot disconnected.
            form.buttonConnect.PerformClick();
            form.Close();
            Assert.False(form.robot.GetConnectionStatus());
        }

        [Fact]
        public void SinusAndPendulumFromTheSettings()
        {
            SingleModule form = Start();
            form.buttonConnect.PerformClick();
            DateTime beforeChosen = DateTime.Now;
            form.radioButtonSinus.Checked = true;
            DateTime afterChosen = DateTime.Now;
            Thread.Sleep(300);
            DateTime beforeTick = DateTime.Now;
            form.timer_Tick(null, EventArgs.Empty);
            // scale 9 and speed 1 from the settings
            double earliest = (beforeTick - afterChosen).TotalSeconds;
            double latest = (DateTime.Now - beforeChosen).TotalSeconds;
            Assert.InRange(form.setPoint, 9 * Math.Sin(earliest), 9 * Math.Sin(latest));

            // the pendulum starts at rest from 30 degrees, on radius 1
            form.radioButtonManual.Checked = true;
            form.numericUpDownSetPoint.Value = 30;
            // In manual mode this tick takes the 30 degree start angle before Lagrange mode
            // begins.
            form.timer_Tick(null, EventArgs.Empty);
            form.radioButtonLagrange.Checked = true;
            form.timer_Tick(null, EventArgs.Empty);
            // One 0.05 s step with g = 9.81 and radius 1 from rest at π/6. The velocity becomes
            // -9.81·0.5·0.05 = -0.24525, and the angle moves by velocity·0.05, giving 0.5113 rad ≈
            // 29.30 degrees.
            double velocity = -9.81 * Math.Sin(Math.PI / 6) * 0.05;
            Assert.Equal((Math.PI / 6 + velocity * 0.05) * 180 / Math.PI, form.setPoint, 6);
            form.timer_Tick(null, EventArgs.Empty);
            // On the second step the velocity keeps growing, so the angle drops to about 27.9
            // degrees.
            Assert.True(form.setPoint < 29);
            form.Close();
        }

        [Fact]
        public void SaveWritesTheDemoValuesBack()
        {
            SingleModule form = Start();
            form.numericUpDownSinusSpeed.Value = 2.5m;
            form.numericUpDownLagrangeMass.Value = 3.25m;
            form.buttonSave.PerformClick();
            form.Close();

            // A new instance rather than Instance, so the values come from the saved file and not
            // from memory.
            IniFileSingleton read = new IniFileSingleton();
            read.ReadFile(read.filename);
            Assert.Equal(2.5, read.sinusSpeed);
            // The values not touched by the test must survive the save unchanged.
            Assert.Equal(9.0, read.sinusScale);
            Assert.Equal(3.25, read.lagrangeMass);
            Assert.Equal(16, read.canid);
            Assert.Equal(1000.0, read.gearScale);
            Assert.Equal("CPRCANV2", read.protocol);
            Assert.Equal("PCANUSB", read.adapterType);
        }

        [Fact]
        public void SettingsFileBranchesAndCultureRules()
        {
            PrepareSettings();
            string file = Path.Combine(Path.GetTempPath(), "ModuleControlTestsRS232.xml");
            IniFileSingleton settings = new IniFileSingleton();
            settings.filename = file;
            settings.adapterType = "RS232";
            settings.comPort = "COM7";
            settings.baudRate = 115200;
            settings.sinusScale = 4.5;
            settings.lagrangeRadius = 0.75;
            CultureInfo culture = CultureInfo.CurrentCulture;
            try
            {
                // sinus values follow the current culture, Lagrange values always use a dot
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                settings.WriteFile();
                string text = File.ReadAllText(file);
                // Under de-DE the decimal separator is a comma.
                Assert.Contains("Scale=\"4,5\"", text);
                Assert.Contains("Radius=\"0.75\"", text);
                Assert.Contains("Type=\"RS232\" ComPort=\"COM7\" BaudRate=\"115200\"", text);
                IniFileSingleton read = new IniFileSingleton();
                read.ReadFile(file);
                Assert.Equal(4.5, read.sinusScale);
                Assert.Equal(0.75, read.lagrangeRadius);
                Assert.Equal("COM7", read.comPort);
                Assert.Equal(115200, read.baudRate);
            }
            finally
            {
                // Restores the culture so later tests parse and format as before.
                CultureInfo.CurrentCulture = culture;
            }

            // PCANUSB leaves the port alone; a missing attribute ends the read where it stands
            File.WriteAllText(file, "<IniFile><BusConfiguration Type=\"PCANUSB\" ComPort=\"COM9\"><Joint0 ID=\"20\" GearScale=\"5\"/></BusConfiguration><Sinus Speed=\"3\" Scale=\"1\"/></IniFile>");
            IniFileSingleton partial = new IniFileSingleton();
            // The BusConfiguration element has no Protocol attribute, so the read throws there.
            Assert.Throws<ArgumentNullException>(() => partial.ReadFile(file));
            Assert.Null(partial.protocol);
            // COM2 is the default, because PCANUSB ignores ComPort="COM9".
            Assert.Equal("COM2", partial.comPort);
            Assert.Equal(20, partial.canid);
            Assert.Equal(5.0, partial.gearScale);
            // The file says Speed="3", but the read stopped before Sinus, so the default 1.0
            // remains.
            Assert.Equal(1.0, partial.sinusSpeed);
        }

        [Fact]
        public void HerkuleXChosenBySettingsStaysDisconnectedWithoutItsPort()
        {
            PrepareSettings("ModuleControlTestsHerkuleX");
            IniFileSingleton.Instance.protocol = "HerkuleX";
            // the port the settings name is the one opened: /dev/null is no serial port
            string file = IniFileSingleton.Instance.filename;
            // Adds a port and baud rate to the copied bus element, so the HerkuleX protocol has a
            // port to try.
            File.WriteAllText(file, File.ReadAllText(file).Replace("Type=\"PCANUSB\">", "Type=\"PCANUSB\" ComPort=\"/dev/null\" BaudRate=\"57600\">"));
            // Clears the log first, so the check below only sees messages from this test.
            TestFiles.Log.Clear();
            SingleModule form = new SingleModule();
            form.Show();
            Assert.IsType<HardwareProtocolHerkuleX>(form.robot);
            form.buttonConnect.PerformClick();
            Assert.False(form.robot.GetConnectionStatus());
            Assert.True(TestFiles.Logged("Inappropriate ioctl for device"));
            form.buttonReset.PerformClick();
            // Reset and a tick without a connection still report not connected.
            form.timer_Tick(null, EventArgs.Empty);
            Assert.Equal("Status: not connected", form.labelStatus.Text);
            form.Close();
        }
    }
}
