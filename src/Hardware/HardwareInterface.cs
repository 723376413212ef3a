/*
 * Base of the adapters that carry CAN frames to and from the joint modules. An adapter sends with
 * WriteCAN and hands each frame it receives to ReceiveMessage, which keeps the last frame of each
 * id for GetLastMessage and passes the frame on to myReceiveCallback.
 */
using System;
using System.Collections.Generic;

namespace Hardware
{
    public abstract class HardwareInterface
    {
        public delegate void ReceiveCallback(int id, int length, byte[] data, long time);

        /// <summary>
        /// Called on the adapter's reading thread for every frame received.
        /// </summary>
        public ReceiveCallback myReceiveCallback;

        public bool connected;

        private class ReceivedMessage
        {
            public int length;
            public byte[] data;
            public long time;
        }

        private Dictionary<int, ReceivedMessage> lastMessages = new Dictionary<int, ReceivedMessage>();

        public abstract void Connect();

        public abstract void Disconnect();

        /// <summary>
        /// Sends the first length bytes of data under id; flagLog logs the frame at debug level.
        /// </summary>
        public abstract void WriteCAN(int id, byte[] data, int length, bool flagLog);

        /// <summary>
        /// "ok" while the bus is fine, else the adapter's error text.
        /// </summary>
        public abstract string GetState();

        /// <summary>
        /// Copies the 8 data bytes of the last frame received under id into data, with its length
        /// and its receive time in DateTime ticks; time is 0 when no frame came under that id.
        /// </summary>
        public void GetLastMessage(int id, ref byte[] data, ref int length, ref long time)
        {
            lock (lastMessages)
            {
                ReceivedMessage message;
                if (lastMessages.TryGetValue(id, out message))
                {
                    Array.Copy(message.data, data, 8);
                    length = message.length;
                    time = message.time;
                }
                else
                {
                    time = 0;
                }
            }
        }

        /// <summary>
        /// Forgets the frames received so far, so that GetLastMessage sees only later answers.
        /// </summary>
        public void Flush()
        {
            lock (lastMessages)
            {
                lastMessages.Clear();
            }
        }

        /// <summary>
        /// Keeps a received frame of 8 data bytes and hands it to myReceiveCallback.
        /// </summary>
        protected void ReceiveMessage(int id, int length, byte[] data)
        {
            ReceivedMessage message = new ReceivedMessage();
            message.length = length;
            message.data = (byte[])data.Clone();
            message.time = DateTime.Now.Ticks;
            lock (lastMessages)
            {
                lastMessages[id] = message;
            }
            if (myReceiveCallback != null)
            {
                myReceiveCallback(id, length, message.data, message.time);
            }
        }
    }
}
