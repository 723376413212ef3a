/*
 * Stand-in for one robot joint module on the CAN bus, for running the program and the tests
 * without hardware; the PCAN-Basic stand-in and the CRI bridge stand-in both serve it. It answers
 * a frame sent to any id X on X+1. It keeps an error code (0x04, motor not enabled, at start), an
 * enabled flag and a position in encoder tics:
 * - 0x01 0x06 (reset) clears the error code, but for 0x04 while disabled; 0x01 0x09 enables,
 *   0x01 0x0A disables, 0x01 0x08 sets the position to 0.
 * - 0x14 and 0x18 move the position to the set point in bytes 2..5 while enabled. After each
 *   motion command (0x14 to 0x18) it sends the status frame on X+1 (error code, position in bytes
 *   1..4) and on X+3 a supply voltage of 24 V and temperatures of 30 degrees C.
 * - A request 0x03 is answered on X+1 with the requested code in byte 0 and zeros; 0x90 and 0x96
 *   with zeros.
 * Nothing else is answered.
 */
namespace Stubs
{
    internal class SimulatedJointModule
    {
        public delegate void SendFrame(int id, byte[] data);

        private SendFrame send;
        private int errorCode = 0x04;
        private bool enabled;
        private int position;

        public SimulatedJointModule(SendFrame send)
        {
            this.send = send;
        }

        public void Receive(int id, byte[] data)
        {
            byte[] answer = new byte[8];
            if (data[0] == 0x01)
            {
                if (data[1] == 0x06)
                    errorCode = enabled ? 0 : 0x04;
                if (data[1] == 0x09)
                {
                    enabled = true;
                    errorCode = 0;
                }
                if (data[1] == 0x0A)
                {
                    enabled = false;
                    errorCode = 0x04;
                }
                if (data[1] == 0x08)
                    position = 0;
            }
            else if (data[0] >= 0x14 && data[0] <= 0x18)
            {
                if (enabled && (data[0] == 0x14 || data[0] == 0x18))
                    position = (data[2] << 24) | (data[3] << 16) | (data[4] << 8) | data[5];

                answer[0] = (byte)errorCode;
                answer[1] = (byte)(position >> 24);
                answer[2] = (byte)(position >> 16);
                answer[3] = (byte)(position >> 8);
                answer[4] = (byte)position;
                send(id + 1, answer);

                // 765 is 24 V and 178 is 30 degrees C in the module's scaling
                byte[] supply = { 0, 0, 765 >> 8, 765 & 0xff, 0, 178, 0, 178 };
                send(id + 3, supply);
            }
            else if (data[0] == 0x03)
            {
                answer[0] = data[1];
                send(id + 1, answer);
            }
            else if (data[0] == 0x90 || data[0] == 0x96)
            {
                send(id + 1, answer);
            }
        }
    }
}
