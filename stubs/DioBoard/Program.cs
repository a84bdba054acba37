// Starts the stand-in for the digital I/O board (see Board.cs):
//   dotnet run --project stubs/DioBoard -- TCPPORT [PORT0 [PORT1]]
// PORT0 and PORT1 are the input ports' byte values (decimal, default 0).
using System;
using System.Threading;
using DioBoard;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: DioBoard TCPPORT [PORT0 [PORT1]]");
    return 2;
}
Board board = new Board(args.Length > 1 ? byte.Parse(args[1]) : (byte)0, args.Length > 2 ? byte.Parse(args[2]) : (byte)0);
board.Start(int.Parse(args[0]));
Console.WriteLine("TCP 127.0.0.1:" + board.TcpPort);
Console.WriteLine("Serial " + board.SerialPath);
Thread.Sleep(Timeout.Infinite);
return 0;
