/*
 * Holds the bus, joint and demo-motion settings as one shared object. The first construction,
 * usually through Instance, reads the XML file at filename once and registers itself, and later
 * callers get that same object. ReadFile overwrites the public fields from matching elements and
 * keeps the field defaults for anything absent. WriteFile rebuilds the whole file from the current
 * fields in the layout ReadFile expects. Read errors are shown to the user and logged; write
 * errors are only logged.
 */
using System;
using System.Xml;
using System.Windows.Forms;
using System.IO;
using System.Globalization;

namespace ModuleControl
{
    class IniFileSingleton
    {
        /// <summary>
        /// Logger named after this class; used for the startup directory, errors and write
        /// confirmations.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Captured when the object is built and only logged, which helps explain where the
        /// relative filename resolves to.
        /// </summary>
        private string currentDir = System.Environment.CurrentDirectory;

        // Adjust relative path to XML-File!
        public string filename = @"..\..\..\BELBEFENSingleModuleInitialization.xml";

        /// <summary>
        /// Written to the file as CycleTimeMS, but ReadFile does not read it back, so its value
        /// comes from this initializer or from code that sets it.
        /// </summary>
        public int cycleTime = 50;
        /// <summary>
        /// Filled from the ID attribute of Joint0.
        /// </summary>
        public int canid = 16;
        public double gearScale = 100.0;
        public double gearZero;
        /// <summary>
        /// Overwritten by the Protocol attribute of BusConfiguration; a missing attribute makes
        /// this null, since GetAttribute returns null.
        /// </summary>
        public string protocol = "CPRCANV2";
        /// <summary>
        /// Chooses the branch in both ReadFile and WriteFile: "RS232" makes ComPort and BaudRate
        /// relevant, and any other value is written back as PCANUSB.
        /// </summary>
        public string adapterType = "PCANUSB";
        /// <summary>
        /// Only read from the file when Type is RS232, otherwise it keeps this default.
        /// </summary>
        public string comPort = "COM2";
        public int baudRate = 460800;

        // sinus parameters
        public double sinusSpeed = 1.0;
        /// <summary>
        /// Sinus values are parsed and written with the current culture, so the file must use that
        /// culture's decimal separator.
        /// </summary>
        public double sinusScale = 9.0;

        // Lagrange parameters
        public double lagrangeRadius = 1.0;
        /// <summary>
        /// Lagrange values use the invariant culture on both read and write, so they always use a
        /// dot as decimal separator.
        /// </summary>
        public double lagrangeMass = 1.0;


        /// <summary>
        /// The shared object; it is set by the first constructor call and returned by Instance from
        /// then on.
        /// </summary>
        private static IniFileSingleton instance = null;
        public IniFileSingleton()
        {
            // Only the first construction reads the file and registers itself; a later new object
            // just keeps the field defaults and does not replace the shared one.
            if (instance == null)
            {

                // A missing file or a bad attribute ends the read early, and fields set before the
                // failing element keep their new values.
                try
                {
                    log.DebugFormat("current directory: {0}", currentDir);
                    ReadFile(filename);

                }
                catch (Exception ex)
                {
                    // Blocks with a dialog, so a failed read is visible at startup while the
                    // program still continues with defaults.
                    MessageBox.Show("Could not open .ini-File " + filename + ": " + ex.Message);
                    log.Error(ex.Message);
                }

                // Runs even after a failed read, so later Instance calls reuse this object and do
                // not retry the file.
                instance = this;
            }
         }

        /// <summary>
        /// Lazily creates the object on first use; the constructor itself sets instance, and this
        /// assignment stores the same reference again.
        /// </summary>
        public static IniFileSingleton Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new IniFileSingleton();
                }

                return instance;
            }
        }

        /// <summary>
        /// Streams through every element in document order regardless of nesting, so Joint0 is
        /// found even inside BusConfiguration, and a later element with the same name overwrites
        /// earlier values.
        /// </summary>
        public void ReadFile(string path)
        {
            XmlTextReader xmlrdr = new XmlTextReader(path);
            // With no resolver, external DTDs and entities are not fetched while reading.
            xmlrdr.XmlResolver = null;
            // Skips the XML declaration and leading whitespace so the loop starts at the root
            // element.
            xmlrdr.MoveToContent();
            while (xmlrdr.Read())
            {
                // XML comments such as the commented-out BusConfiguration lines written by
                // WriteFile are not elements and are ignored.
                if ((xmlrdr.NodeType == XmlNodeType.Element))
                {
                    if (xmlrdr.Name == "BusConfiguration")
                    {
                        this.protocol = xmlrdr.GetAttribute("Protocol");
                        this.adapterType = xmlrdr.GetAttribute("Type");
                        // The comparison is case-sensitive; any other value leaves comPort and
                        // baudRate untouched.
                        if (this.adapterType == "RS232")
                        {
                            this.comPort = xmlrdr.GetAttribute("ComPort");
                            // Int32.Parse throws when BaudRate is missing or not a number, which
                            // ends the read and reaches the constructor's catch.
                            this.baudRate = Int32.Parse(xmlrdr.GetAttribute("BaudRate"));
                        }
                    }

                    if (xmlrdr.Name == "Joint0")
                    {
                        // A missing attribute makes Parse throw on null; all three Joint0
                        // attributes are required.
                        this.canid = Int32.Parse(xmlrdr.GetAttribute("ID"));
                        this.gearScale = double.Parse(xmlrdr.GetAttribute("GearScale"));
                        this.gearZero = double.Parse(xmlrdr.GetAttribute("GearZero"));
                    }

                    if (xmlrdr.Name == "Sinus")
                    {
                        this.sinusScale = double.Parse(xmlrdr.GetAttribute("Scale"));
                        this.sinusSpeed = double.Parse(xmlrdr.GetAttribute("Speed"));
                    }

                    if (xmlrdr.Name == "Lagrange")
                    {
                        // Mass and Radius must both be present; e.g. Mass="2.5" yields 2.5 in any
                        // culture.
                        this.lagrangeMass = Double.Parse(xmlrdr.GetAttribute("Mass"), CultureInfo.InvariantCulture);
                        this.lagrangeRadius = Double.Parse(xmlrdr.GetAttribute("Radius"), CultureInfo.InvariantCulture);
                    }
                }
            }
            // Closes the file only after the loop ends; an exception thrown inside the loop skips
            // this call.
            xmlrdr.Close();
        }

        /// <summary>
        /// Replaces the file at filename completely; nothing from the old file is kept.
        /// </summary>
        public void WriteFile()
        {
            try
            {

                // The local copy shadows the field so the log message below names the same path
                // that was opened.
                string filename = this.filename;
                System.IO.StreamWriter file = new StreamWriter(filename);
                string line;

                line = "<IniFile>";
                file.WriteLine(line);

                // These two lines are XML comments that show alternative bus setups; ReadFile
                // ignores them.
                line = "<!--BusConfiguration Protocol=\"CPRCAN\" CycleTimeMS=\"50\" Type=\"RS232\" ComPort=\"COM15\" BaudRate=\"460800\"-->";
                file.WriteLine(line);
                line = "<!--BusConfiguration Protocol=\"CPRCANV2\" Type=\"PCANUSB\" CycleTime=\"50\"-->";
                file.WriteLine(line);
                // Only "PCANUSB" writes the adapter-only form; every other adapterType is written
                // as RS232 with port and baud, e.g. COM2 at 460800.
                if (this.adapterType == "PCANUSB")
                {
                    line = "<BusConfiguration Protocol=\"" + this.protocol + "\" CycleTimeMS=\"" + this.cycleTime + "\" Type=\"PCANUSB\">";
                }
                else
                {
                    line = "<BusConfiguration Protocol=\"" + this.protocol + "\" CycleTimeMS=\"" + this.cycleTime + "\" Type=\"RS232\" ComPort=\"" + this.comPort + "\" BaudRate=\"" + this.baudRate + "\">";
                }
                file.WriteLine(line);

                // Fixed at one joint; ReadFile does not read this element.
                line = "   <Joints NrOfJoints=\"1\"/>";
                file.WriteLine(line);
                // Default double formatting uses the current culture, matching the
                // culture-dependent Parse in ReadFile.
                line = "   <Joint0 ID=\"" + canid + "\" GearScale=\"" + gearScale + "\" GearZero=\"" + gearZero.ToString() + "\"/>";
                file.WriteLine(line);

                line = "</BusConfiguration>";
                file.WriteLine(line);

                line = "<Sinus Speed=\"" + this.sinusSpeed + "\" Scale=\"" + sinusScale + "\"/>";
                file.WriteLine(line);
                // Invariant formatting keeps the dot separator that ReadFile expects for Lagrange
                // values.
                line = "<Lagrange Mass=\"" + lagrangeMass.ToString(CultureInfo.InvariantCulture) + "\" Radius=\"" + lagrangeRadius.ToString(CultureInfo.InvariantCulture) + "\"/>";
                file.WriteLine(line);
                line = "</IniFile>";
                file.WriteLine(line);
                // Flush and Close must run before the log line, otherwise a later ReadFile may see
                // a truncated file.
                file.Flush();
                file.Close();

                log.InfoFormat("Ini file written: {0}", filename);
            }
            catch (Exception ex)
            {
                // Failures are only logged; the caller gets no exception or return value.
                log.ErrorFormat("Could not write ini file: {0}", ex.Message);
            }
        }
    }
}
