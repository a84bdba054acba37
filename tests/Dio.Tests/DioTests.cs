/*
 * Runs every public Dio call against a Board that the fixture starts once in-process, so each call
 * sends real 8-byte frames over loopback TCP or the pseudo-terminal. Each test opens its own link,
 * then checks errorCode (1 on success) and the result bits. Expected bits come from Bits applied
 * to the fixture's input bytes. Fault tests use a bare TcpListener that answers badly or not at
 * all, or a second load of Dio's assembly whose static state no other test has touched.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading.Tasks;
using DioBoard;
using PRILEVIK.DIO.NETCORE;
using Xunit;

namespace DioTests
{
    /// <summary>
    /// The stand-in board, started once in-process: TCP on a free port and a pseudo-terminal.
    /// </summary>
    public class BoardFixture
    {
        /// <summary>
        /// 0xA5 has bit 5 set and bit 6 clear, which ReadBitReturnsThatInputBit depends on.
        /// </summary>
        public const byte Port0 = 0xA5;
        public const byte Port1 = 0x3C;
        public readonly Board Board = new Board(Port0, Port1);

        public BoardFixture()
        {
            // Port 0 lets the system choose a free port, and tests read it back through
            // board.TcpPort.
            Board.Start(0);
        }
    }

    /// <summary>
    /// Dio's state is static, so every test stands in this one class and xunit runs them one at a
    /// time. Each test's links are closed after it, so a failed one leaves none open.
    /// </summary>
    public class DioTests : IClassFixture<BoardFixture>, IDisposable
    {
        readonly Board board;

        public DioTests(BoardFixture fixture)
        {
            board = fixture.Board;
        }

        /// <summary>
        /// A port byte as Dio returns it: bit 0 first.
        /// </summary>
        static bool[] Bits(byte value)
        {
            // Example: Bits(0x0D) gives {true, false, true, true, false, false, false, false},
            // since bits 0, 2 and 3 are set.
            return Enumerable.Range(0, 8).Select(bit => ((value >> bit) & 1) == 1).ToArray();
        }

        void OpenTcp()
        {
            Assert.Equal(1, Dio.PortOpen("127.0.0.1", board.TcpPort).errorCode);
        }

        public void Dispose()
        {
            // Both links are closed whatever the test opened, and the returned codes are not
            // checked.
            Dio.PortClose("127.0.0.1", board.TcpPort);
            Dio.Close_serial_Port(board.SerialPath);
        }

        #region links
        [Fact]
        public void SerialLinkOpensAndClosesByItsOwnName()
        {
            Assert.Equal(1, Dio.OpenSerialPort(board.SerialPath).errorCode);
            // Closing by a name that is not open gives 7 and leaves the real link open, so the
            // next close still returns 1.
            Assert.Equal(7, Dio.Close_serial_Port("/dev/none").errorCode);
            Dio.Perameter closed = Dio.Close_serial_Port(board.SerialPath);
            Assert.Equal(1, closed.errorCode);
            Assert.True(closed.result[0]);
        }

        [Fact]
        public void TcpLinkOpensAndCloses()
        {
            OpenTcp();
            Dio.Perameter closed = Dio.PortClose("127.0.0.1", board.TcpPort);
            Assert.Equal(1, closed.errorCode);
            Assert.True(closed.result[0]);
        }

        [Fact]
        public void SerialLinkAfterTcpLinkStillAnswers()
        {
            // Only 16 bits are expected, ports 0 and 1 with bit 0 first, because port 2 holds
            // whatever earlier tests wrote.
            bool[] inputs = Bits(BoardFixture.Port0).Concat(Bits(BoardFixture.Port1)).ToArray();
            Assert.Equal(1, Dio.OpenSerialPort(board.SerialPath).errorCode);
            Dio.Perameter serial = Dio.ReadAll();
            OpenTcp();
            Dio.Perameter tcp = Dio.ReadAll();
            Dio.PortClose("127.0.0.1", board.TcpPort);
            // Reopening the serial link after the TCP link was closed checks that the
            // pseudo-terminal still answers.
            Assert.Equal(1, Dio.OpenSerialPort(board.SerialPath).errorCode);
            Dio.Perameter serialAgain = Dio.ReadAll();
            foreach (Dio.Perameter read in new[] { serial, tcp, serialAgain })
            {
                Assert.Equal(1, read.errorCode);
                Assert.Equal(inputs, read.result.Take(16));
            }
        }
        #endregion links

        #region reads and writes
        [Fact]
        public void ReadAllReturnsThePortsInOrder()
        {
            OpenTcp();
            // The first value goes to bit 7, so true at indices 4, 5 and 7 sets bits 3, 2 and 0,
            // which is 0x0D.
            Assert.Equal(1, Dio.Write(2, new bool[] { false, false, false, false, true, true, false, true }).errorCode);
            Dio.Perameter all = Dio.ReadAll();
            Assert.Equal(1, all.errorCode);
            Assert.Equal(Bits(BoardFixture.Port0).Concat(Bits(BoardFixture.Port1)).Concat(Bits(0x0D)), all.result);
        }

        [Fact]
        public void ReadPortReturnsItsEightBits()
        {
            OpenTcp();
            Dio.Perameter port = Dio.Read(1);
            Assert.Equal(1, port.errorCode);
            Assert.Equal(Bits(BoardFixture.Port1), port.result);
            // There is no port 3, so the call gives 4.
            Assert.Equal(4, Dio.Read(3).errorCode);
        }

        [Fact]
        public void ReadBitReturnsThatInputBit()
        {
            OpenTcp();
            Dio.Perameter set = Dio.Read(0, 5);
            Assert.Equal(1, set.errorCode);
            Assert.True(set.result[0]);
            Assert.False(Dio.Read(0, 6).result[0]);
            // Bit 8 is past the port's eight bits, so the call gives 5.
            Assert.Equal(5, Dio.Read(0, 8).errorCode);
        }

        [Fact]
        public void WriteBitSetsAndClearsABitOfPort2()
        {
            OpenTcp();
            Assert.Equal(1, Dio.Write(2, 3, true).errorCode);
            Assert.True(Dio.Read(2, 3).result[0]);
            Assert.Equal(1, Dio.Write(2, 3, false).errorCode);
            Assert.False(Dio.Read(2, 3).result[0]);
            // Port 0 is an input port, so writing to it gives 4.
            Assert.Equal(4, Dio.Write(0, 3, true).errorCode);
        }

        [Fact]
        public void WritePortTakesEightValuesFirstInBit7()
        {
            bool[] values = { true, true, false, false, true, false, true, false };
            OpenTcp();
            Assert.Equal(1, Dio.Write(2, values).errorCode);
            // Read returns bit 0 first, so it equals the written values in reverse order.
            Assert.Equal(values.Reverse(), Dio.Read(2).result);
            // Nine values do not fit one port, so the call gives 5.
            Assert.Equal(5, Dio.Write(2, new bool[9]).errorCode);
        }

        [Fact]
        public void SoftResetClearsPort2()
        {
            OpenTcp();
            Assert.Equal(1, Dio.Write(2, 7, true).errorCode);
            Assert.Equal(1, Dio.SoftReset().errorCode);
            Dio.Perameter port = Dio.Read(2);
            Assert.Equal(1, port.errorCode);
            // All eight bits of port 2 are cleared, including bit 7 set just before.
            Assert.Equal(new bool[8], port.result);
        }

        [Fact]
        public void CheckVersionGetsAnAnswer()
        {
            OpenTcp();
            Dio.Perameter version = Dio.CheckVersion("");
            Assert.Equal(1, version.errorCode);
            // Only result[0] is checked, not which version the board reports.
            Assert.True(version.result[0]);
        }
        #endregion reads and writes

        #region faults
        [Fact]
        public async Task APeerWithABadChecksumGives2AndASilentOne3()
        {
            TcpListener peer = new TcpListener(IPAddress.Loopback, 0);
            peer.Start();
            Int32 port = ((IPEndPoint)peer.LocalEndpoint).Port;
            // The accept is started before PortOpen so that Dio's connection is taken while
            // PortOpen runs.
            Task<TcpClient> accepted = peer.AcceptTcpClientAsync();
            Assert.Equal(1, Dio.PortOpen("127.0.0.1", port).errorCode);
            using TcpClient client = await accepted;
            NetworkStream stream = client.GetStream();
            Task answered = Task.Run(() =>
            {
                stream.ReadExactly(new byte[8]);
                // The bytes 1 to 5 of this reply sum to 9 but its checksum byte is 0, so ReadAll
                // reports 2.
                stream.Write(new byte[] { 0x02, 0x08, 0x01, 0x00, 0x00, 0x00, 0x00, 0x03 });
            });
            Assert.Equal(2, Dio.ReadAll().errorCode);
            await answered;
            // The peer reads no more frames, so CheckVersion gets no answer and returns 3.
            Assert.Equal(3, Dio.CheckVersion("").errorCode);
            peer.Stop();
        }

        [Fact]
        public void PortOpenWhereNothingListensGives6()
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Int32 port = ((IPEndPoint)free.LocalEndpoint).Port;
            // Stopping the listener frees the port, so nothing answers there and PortOpen gives 6.
            free.Stop();
            Assert.Equal(6, Dio.PortOpen("127.0.0.1", port).errorCode);
        }

        [Fact]
        public async Task ACallAfterAFailedPingTimesOutWithCode3()
        {
            // A copy of Dio that no earlier test has opened, as in a new process. With no address
            // given, no ping answers.
            Assembly fresh = new AssemblyLoadContext(null, true).LoadFromAssemblyPath(typeof(Dio).Assembly.Location);
            Type dio = fresh.GetType(typeof(Dio).FullName);
            // Reflection is needed because this Dio type comes from another load context and is
            // not the compiled-in type.
            object opened = dio.GetMethod("PortOpen").Invoke(null, new object[] { "", board.TcpPort });
            // WaitAsync bounds the test at 5 seconds, so ReadAll must return 3 within that time
            // instead of hanging.
            object read = await Task.Run(() => dio.GetMethod("ReadAll").Invoke(null, null)).WaitAsync(TimeSpan.FromSeconds(5));
            foreach (object cdt in new[] { opened, read })
            {
                Assert.Equal(3, cdt.GetType().GetField("errorCode").GetValue(cdt));
            }
        }
        #endregion faults
    }
}
