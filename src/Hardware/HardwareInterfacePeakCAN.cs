/*
 * The PCAN-USB adapter through PEAK's PCAN-Basic API, on its first USB channel at 500 kbit/s. A
 * background thread reads the frames while connected and hands each to the base class.
 */
using System;
using System.Threading;
using Peak.Can.Basic;

namespace Hardware
{
    public class HardwareInterfacePeakCAN : HardwareInterface
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private Thread readThread;

        public override void Connect()
        {
            // If the channel fails to open, the status is logged and the method returns early.
            // connected stays false and no read thread starts.
            TPCANStatus status = PCANBasic.Initialize(PCANBasic.PCAN_USBBUS1, TPCANBaudrate.PCAN_BAUD_500K);
            if (status != TPCANStatus.PCAN_ERROR_OK)
            {
                log.ErrorFormat("Could not connect to PCAN-USB: {0}", status);
                return;
            }
            connected = true;
            readThread = new Thread(ReadMessages);
            readThread.IsBackground = true;
            readThread.Start();
            log.Info("Connected to PCAN-USB");
        }

        public override void Disconnect()
        {
            // connected is cleared first so the read loop ends. Join then waits for it, so
            // PCANBasic.Read is not running while Uninitialize releases the channel.
            connected = false;
            // readThread is null if Connect never succeeded. Uninitialize is still called in that
            // case.
            if (readThread != null)
            {
                readThread.Join();
            }
            PCANBasic.Uninitialize(PCANBasic.PCAN_USBBUS1);
            log.Info("Disconnected from PCAN-USB");
        }

        public override void WriteCAN(int id, byte[] data, int length, bool flagLog)
        {
            // The frame is sent as a standard 11-bit id. DATA always has 8 bytes, zero past
            // length, so length must be at most 8.
            TPCANMsg msg = new TPCANMsg();
            msg.ID = (uint)id;
            msg.MSGTYPE = TPCANMessageType.PCAN_MESSAGE_STANDARD;
            msg.LEN = (byte)length;
            msg.DATA = new byte[8];
            Array.Copy(data, msg.DATA, length);
            if (flagLog)
            {
                log.DebugFormat("CAN write {0:X}: {1}", id, BitConverter.ToString(msg.DATA, 0, length));
            }
            TPCANStatus status = PCANBasic.Write(PCANBasic.PCAN_USBBUS1, ref msg);
            // A failed write is only logged at debug level and is not raised to the caller.
            // GetState is where a bus fault shows up.
            if (status != TPCANStatus.PCAN_ERROR_OK)
            {
                log.DebugFormat("CAN write {0:X} failed: {1}", id, status);
            }
        }

        public override string GetState()
        {
            TPCANStatus status = PCANBasic.GetStatus(PCANBasic.PCAN_USBBUS1);
            // Any status other than OK is returned as the enum name, so a caller can compare
            // against "ok".
            return status == TPCANStatus.PCAN_ERROR_OK ? "ok" : status.ToString();
        }

        private void ReadMessages()
        {
            TPCANMsg msg;
            TPCANTimestamp timestamp;
            while (connected)
            {
                // Read takes one queued frame or returns a non-OK status when the queue is empty.
                // The 1 ms sleep keeps the loop from spinning while the bus is idle. The adapter
                // timestamp is ignored, since the base class stamps each frame with DateTime.Now.
                if (PCANBasic.Read(PCANBasic.PCAN_USBBUS1, out msg, out timestamp) == TPCANStatus.PCAN_ERROR_OK)
                {
                    ReceiveMessage((int)msg.ID, msg.LEN, msg.DATA);
                }
                else
                {
                    Thread.Sleep(1);
                }
            }
        }
    }
}
