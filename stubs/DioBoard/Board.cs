// Stand-in for the three-port digital I/O board that src/Dio.cs drives; it is not the board. It
// answers Dio's 8-byte frames over TCP on 127.0.0.1 and over a pseudo-terminal, so that every call
// of Dio runs for real. Ports 0 and 1 are inputs fixed at start, port 2 is the output port.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace DioBoard
{
    public class Board
    {
        static readonly byte[] version = { 1, 0, 0 };
        readonly byte[] ports = new byte[3];
        readonly object gate = new object();
        TcpListener listener;
        // The slave side stays open here, so the line keeps its settings between Dio's opens.
        int slave;

        public Board(byte port0, byte port1)
        {
            ports[0] = port0;
            ports[1] = port1;
        }

        public int TcpPort { get; private set; }
        public string SerialPath { get; private set; }

        /// <summary>
        /// Listens on 127.0.0.1:tcpPort (0 picks a free port) and opens a pseudo-terminal, then
        /// serves both on background threads.
        /// </summary>
        public void Start(int tcpPort)
        {
            listener = new TcpListener(IPAddress.Loopback, tcpPort);
            listener.Start();
            TcpPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            if (openpty(out int master, out slave, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) != 0)
                throw new IOException("openpty failed");
            SerialPath = Marshal.PtrToStringAnsi(ttyname(slave));
            FileStream line = new FileStream(new SafeFileHandle((IntPtr)master, true), FileAccess.ReadWrite, 1);
            new Thread(ServeTcp) { IsBackground = true }.Start();
            new Thread(() => Serve(line)) { IsBackground = true }.Start();
        }

        void ServeTcp()
        {
            while (true)
            {
                using TcpClient client = listener.AcceptTcpClient();
                try { Serve(client.GetStream()); }
                catch (IOException) { }
            }
        }

        /// <summary>
        /// Reads 8-byte frames until the stream ends, and writes a reply where the command has one.
        /// </summary>
        void Serve(Stream stream)
        {
            byte[] frame = new byte[8];
            while (true)
            {
                stream.ReadExactly(frame);
                byte[] reply = Answer(frame);
                if (reply != null)
                {
                    stream.Write(reply);
                    stream.Flush();
                }
            }
        }

        byte[] Answer(byte[] frame)
        {
            if (frame[0] != 0x02 || frame[7] != 0x03 || frame[6] != Checksum(frame))
                return null;
            byte[] data = { 0xff, 0xff, 0xff };
            lock (gate)
            {
                int port = frame[3];
                switch (frame[2])
                {
                    case 1:
                        Array.Copy(ports, data, 3);
                        break;
                    case 2 when port <= 2:
                        data[0] = ports[port];
                        break;
                    case 3 when port <= 2:
                        data[0] = (byte)((ports[port] >> frame[4]) & 1);
                        break;
                    case 4 when port == 2:
                        ports[2] = frame[4];
                        data[0] = 1;
                        break;
                    case 5 when port == 2:
                        if (frame[5] != 0)
                            ports[2] |= (byte)(1 << frame[4]);
                        else
                            ports[2] &= (byte)~(1 << frame[4]);
                        data[0] = 1;
                        break;
                    case 6:
                        ports[2] = 0;
                        return null;
                    case 7:
                        Array.Copy(version, data, 3);
                        break;
                    default:
                        return null;
                }
            }
            byte[] reply = { 0x02, 0x08, frame[2], data[0], data[1], data[2], 0, 0x03 };
            reply[6] = Checksum(reply);
            return reply;
        }

        /// <summary>
        /// Low 8 bits of the sum of bytes 1..5.
        /// </summary>
        static byte Checksum(byte[] frame)
        {
            int sum = 0;
            for (int index = 1; index <= 5; index++)
                sum += frame[index];
            return (byte)sum;
        }

        [DllImport("libc", SetLastError = true)]
        static extern int openpty(out int master, out int slave, IntPtr name, IntPtr termios, IntPtr winsize);

        [DllImport("libc")]
        static extern IntPtr ttyname(int fd);
    }
}
