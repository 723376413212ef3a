/*
 * Stand-in for PEAK's PCAN-Basic .NET API, with only the members that HardwareInterfacePeakCAN
 * calls; with a real PCAN-USB adapter, PEAK's own PCANBasic.cs takes its place. Its one channel
 * carries frames both ways between the caller and a simulated joint module: Initialize powers up
 * a fresh module, Write hands it a frame, and Read returns its answers in the order it sent them.
 */
using System.Collections.Concurrent;
using Stubs;

namespace Peak.Can.Basic
{
    public enum TPCANStatus
    {
        PCAN_ERROR_OK = 0,
        PCAN_ERROR_QRCVEMPTY,
        PCAN_ERROR_INITIALIZE,
    }

    public enum TPCANBaudrate
    {
        PCAN_BAUD_500K,
    }

    public enum TPCANMessageType
    {
        PCAN_MESSAGE_STANDARD,
    }

    public struct TPCANMsg
    {
        public uint ID;
        public TPCANMessageType MSGTYPE;
        public byte LEN;
        public byte[] DATA;
    }

    public struct TPCANTimestamp
    {
    }

    public static class PCANBasic
    {
        public const ushort PCAN_USBBUS1 = 0x51;

        private static SimulatedJointModule module;
        private static ConcurrentQueue<TPCANMsg> received = new ConcurrentQueue<TPCANMsg>();

        public static TPCANStatus Initialize(ushort Channel, TPCANBaudrate Btr0Btr1)
        {
            received = new ConcurrentQueue<TPCANMsg>();
            module = new SimulatedJointModule(Answer);
            return TPCANStatus.PCAN_ERROR_OK;
        }

        public static TPCANStatus Uninitialize(ushort Channel)
        {
            module = null;
            return TPCANStatus.PCAN_ERROR_OK;
        }

        public static TPCANStatus GetStatus(ushort Channel)
        {
            return module == null ? TPCANStatus.PCAN_ERROR_INITIALIZE : TPCANStatus.PCAN_ERROR_OK;
        }

        public static TPCANStatus Write(ushort Channel, ref TPCANMsg MessageBuffer)
        {
            if (module == null)
                return TPCANStatus.PCAN_ERROR_INITIALIZE;
            module.Receive((int)MessageBuffer.ID, MessageBuffer.DATA);
            return TPCANStatus.PCAN_ERROR_OK;
        }

        public static TPCANStatus Read(ushort Channel, out TPCANMsg MessageBuffer, out TPCANTimestamp TimestampBuffer)
        {
            TimestampBuffer = new TPCANTimestamp();
            MessageBuffer = new TPCANMsg();
            if (module == null)
                return TPCANStatus.PCAN_ERROR_INITIALIZE;
            return received.TryDequeue(out MessageBuffer) ? TPCANStatus.PCAN_ERROR_OK : TPCANStatus.PCAN_ERROR_QRCVEMPTY;
        }

        private static void Answer(int id, byte[] data)
        {
            TPCANMsg msg = new TPCANMsg();
            msg.ID = (uint)id;
            msg.MSGTYPE = TPCANMessageType.PCAN_MESSAGE_STANDARD;
            msg.LEN = 8;
            msg.DATA = data;
            received.Enqueue(msg);
        }
    }
}
