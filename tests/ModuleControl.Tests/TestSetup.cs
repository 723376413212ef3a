using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Hardware;
using Xunit;

// HardwareProtocolCANV2.hwInterface, the PCAN stand-in and IniFileSingleton are shared by the whole
// process, so the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ModuleControl.Tests
{
    internal static class TestFiles
    {
        /// <summary>
        /// A robot ini file in the layout IniFileSingleton writes, for joints with IDs 16, 32, 48...
        /// </summary>
        public static string Settings(string type, int nrOfJoints = 1)
        {
            string path = Path.Combine(Path.GetTempPath(), "ModuleControlTests" + type + nrOfJoints + ".xml");
            string joints = "";
            for (int i = 0; i < nrOfJoints; i++)
                joints += "   <Joint" + i + " ID=\"" + (16 * (i + 1)) + "\" GearScale=\"1000\" GearZero=\"0\"/>\n";
            File.WriteAllText(path, "<IniFile>\n<BusConfiguration Protocol=\"CPRCANV2\" CycleTimeMS=\"50\" Type=\"" + type + "\">\n"
                + "   <Joints NrOfJoints=\"" + nrOfJoints + "\"/>\n" + joints + "</BusConfiguration>\n</IniFile>\n");
            return path;
        }

        /// <summary>
        /// Log lines of all loggers, captured from the first call on.
        /// </summary>
        public static log4net.Appender.MemoryAppender Log
        {
            get
            {
                if (log == null)
                {
                    log = new log4net.Appender.MemoryAppender();
                    log4net.Config.BasicConfigurator.Configure(log);
                }
                return log;
            }
        }
        private static log4net.Appender.MemoryAppender log;

        public static bool Logged(string text)
        {
            foreach (log4net.Core.LoggingEvent e in Log.GetEvents())
            {
                if (e.RenderedMessage.Contains(text))
                    return true;
            }
            return false;
        }
    }

    /// <summary>
    /// The robot control end of a CRI connection, played by the test: a HardwareProtocolCANV2
    /// connected through HardwareInterfaceCRI to this listener, whose frames the test reads and
    /// answers itself.
    /// </summary>
    internal class CriPeer : IDisposable
    {
        public HardwareProtocolCANV2 protocol = new HardwareProtocolCANV2();
        public int enc1, enc2;
        private TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private TcpClient client;
        private NetworkStream stream;

        public CriPeer(bool flagAbsEncLog = false, int nrOfJoints = 1)
        {
            listener.Start();
            protocol.flagAbsEncLog = flagAbsEncLog;
            protocol.myEncCalibCallback = delegate (bool flag, int e1, int e2) { enc1 = e1; enc2 = e2; };
            ConnectCri(protocol, listener, nrOfJoints);
            client = listener.AcceptTcpClient();
            client.ReceiveTimeout = 3000;
            stream = client.GetStream();
        }

        /// <summary>
        /// Connects the protocol through HardwareInterfaceCRI to the listener's port, as a program
        /// that uses the CRI interface would.
        /// </summary>
        public static void ConnectCri(HardwareProtocolCANV2 protocol, TcpListener listener, int nrOfJoints = 1)
        {
            protocol.Init("test", "CPRCANV2", TestFiles.Settings("CRI", nrOfJoints));
            protocol.SetInterfaceCRI();
            ((HardwareInterfaceCRI)HardwareProtocolCANV2.hwInterface).port = ((IPEndPoint)listener.LocalEndpoint).Port;
            protocol.Connect();
        }

        /// <summary>
        /// The next frame the protocol sent: id high, id low, length, 8 data bytes.
        /// </summary>
        public byte[] Read()
        {
            byte[] frame = new byte[11];
            for (int read = 0; read < 11; )
            {
                int n = stream.Read(frame, read, 11 - read);
                if (n == 0)
                    throw new IOException("connection closed");
                read += n;
            }
            return frame;
        }

        /// <summary>
        /// Sends a frame from the module and gives the reading thread time to take it.
        /// </summary>
        public void Send(int id, params byte[] data)
        {
            byte[] frame = new byte[11];
            frame[0] = (byte)(id >> 8);
            frame[1] = (byte)id;
            frame[2] = 8;
            Array.Copy(data, 0, frame, 3, data.Length);
            stream.Write(frame, 0, 11);
            System.Threading.Thread.Sleep(50);
        }

        /// <summary>
        /// Answers the next frame on its id + 1 from a thread of its own, while the protocol waits.
        /// </summary>
        public void AnswerNext(params byte[] answer)
        {
            new System.Threading.Thread(delegate ()
            {
                byte[] request = Read();
                Send(request[0] * 256 + request[1] + 1, answer);
            }).Start();
        }

        public void CloseConnection()
        {
            client.Close();
            System.Threading.Thread.Sleep(100);
        }

        public void Dispose()
        {
            protocol.Disconnect();
            client.Close();
            listener.Stop();
        }
    }
}
