/*
 * Stand-in for the robot control that HardwareInterfaceCRI talks to: listens on a TCP port of this
 * machine (the first argument, 3921 by default) and serves one simulated joint module to each
 * client in turn, as frames of 11 bytes both ways: id high byte, id low byte, length, 8 data bytes.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Stubs;

namespace CriBridge
{
    public static class Program
    {
        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 3921;
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("CRI bridge stand-in listening on 127.0.0.1:{0}", port);
            Serve(listener);
        }

        public static void Serve(TcpListener listener)
        {
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    client.NoDelay = true;
                    NetworkStream stream = client.GetStream();
                    SimulatedJointModule module = new SimulatedJointModule(delegate (int id, byte[] data)
                    {
                        byte[] answer = new byte[11];
                        answer[0] = (byte)(id >> 8);
                        answer[1] = (byte)id;
                        answer[2] = 8;
                        Array.Copy(data, 0, answer, 3, 8);
                        stream.Write(answer, 0, 11);
                    });
                    byte[] frame = new byte[11];
                    try
                    {
                        while (true)
                        {
                            for (int read = 0; read < 11; )
                            {
                                int n = stream.Read(frame, read, 11 - read);
                                if (n == 0)
                                    throw new IOException("client closed the connection");
                                read += n;
                            }
                            byte[] data = new byte[8];
                            Array.Copy(frame, 3, data, 0, 8);
                            module.Receive(frame[0] * 256 + frame[1], data);
                        }
                    }
                    catch (IOException)
                    {
                    }
                }
            }
        }
    }
}
