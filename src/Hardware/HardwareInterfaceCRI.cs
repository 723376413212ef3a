/*
 * CAN frames over a TCP connection to a robot control that bridges them to its CAN bus. Each frame
 * travels as 11 bytes, both ways: id high byte, id low byte, length, then the 8 data bytes. A
 * background thread reads the frames while connected and hands each to the base class.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace Hardware
{
    /// <summary>
    /// Each frame is written and read as a fixed block of 11 bytes: id high byte, id low byte,
    /// length byte, then 8 data bytes, so both sides stay aligned only as long as every frame is
    /// exactly 11 bytes.
    /// </summary>
    public class HardwareInterfaceCRI : HardwareInterface
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public string host = "127.0.0.1";
        public int port = 3921;

        private TcpClient client;
        private NetworkStream stream;
        private Thread readThread;
        /// <summary>
        /// Holds "ok" after a good Connect and "not connected" after Disconnect; otherwise it holds
        /// the message of the last exception from Connect, WriteCAN or the read loop. GetState
        /// returns it as it is.
        /// </summary>
        private string state = "not connected";

        public override void Connect()
        {
            try
            {
                // The TcpClient constructor connects at once. A refused or unreachable host throws
                // into the catch, which leaves connected false and starts no read thread.
                client = new TcpClient(host, port);
                // Turning off Nagle batching sends each 11-byte frame straight away instead of
                // holding it back to merge with later ones.
                client.NoDelay = true;
                stream = client.GetStream();
                state = "ok";
                // connected must be set before the thread starts, because ReadMessages loops only
                // while it is true.
                connected = true;
                readThread = new Thread(ReadMessages);
                readThread.IsBackground = true;
                readThread.Start();
                log.InfoFormat("Connected to CRI at {0}:{1}", host, port);
            }
            catch (Exception e)
            {
                state = e.Message;
                log.ErrorFormat("Could not connect to CRI at {0}:{1}: {2}", host, port, e.Message);
            }
        }

        public override void Disconnect()
        {
            // Clearing connected before Close makes the read loop treat the exception from the
            // closed stream as a normal stop, so nothing is logged. Close also wakes the blocked
            // Read, which lets Join return.
            connected = false;
            state = "not connected";
            if (client != null)
            {
                client.Close();
                readThread.Join();
            }
        }

        public override void WriteCAN(int id, byte[] data, int length, bool flagLog)
        {
            if (!connected)
                return;

            // The id is split into two bytes, so only its low 16 bits are sent. For example, 0x123
            // becomes 0x01, 0x23.
            byte[] frame = new byte[11];
            frame[0] = (byte)(id >> 8);
            frame[1] = (byte)id;
            frame[2] = (byte)length;
            // length must be between 0 and 8, and data must hold at least length bytes. The unused
            // data bytes stay zero, and all 11 bytes are sent anyway.
            Array.Copy(data, 0, frame, 3, length);
            if (flagLog)
            {
                log.DebugFormat("CRI write {0:X}: {1}", id, BitConverter.ToString(frame, 3, length));
            }
            try
            {
                stream.Write(frame, 0, 11);
            }
            catch (Exception e)
            {
                // A failed write is only stored in state. connected stays true, so later writes
                // are still tried.
                state = e.Message;
            }
        }

        public override string GetState()
        {
            return state;
        }

        private void ReadMessages()
        {
            byte[] frame = new byte[11];
            try
            {
                while (connected)
                {
                    // Read can return fewer bytes than asked for, so the loop collects exactly 11
                    // bytes. A return of 0 means the peer closed the connection.
                    for (int read = 0; read < 11; )
                    {
                        int n = stream.Read(frame, read, 11 - read);
                        if (n == 0)
                            throw new IOException("connection closed by the robot control");
                        read += n;
                    }
                    byte[] data = new byte[8];
                    Array.Copy(frame, 3, data, 0, 8);
                    // The id is rebuilt from its two bytes: 0x01 and 0x23 give 1*256+35 = 291
                    // (0x123). All 8 data bytes are passed on whatever the length byte says,
                    // because GetLastMessage copies 8.
                    ReceiveMessage(frame[0] * 256 + frame[1], frame[2], data);
                }
            }
            catch (Exception e)
            {
                // Errors are reported only while the connection is still meant to be open, not
                // during Disconnect.
                if (connected)
                {
                    state = e.Message;
                    log.Error(e.Message);
                }
            }
        }
    }
}
