// A caller of Dio: opens the link given on the command line, runs each public call once, prints
// what it returns, and closes the link.
//   dotnet run --project examples/DioExample -- tcp HOST PORT
//   dotnet run --project examples/DioExample -- serial DEVICE
using System;
using System.Linq;
using PRILEVIK.DIO.NETCORE;

static void Print(string call, Dio.Perameter cdt)
{
    Console.WriteLine(call + ": " + cdt.errorCode + " " + cdt.errorDescription + " ["
        + string.Concat(cdt.result.Select(bit => bit ? "1" : "0")) + "]");
}

bool tcp = args.Length == 3 && args[0] == "tcp";
if (!tcp && !(args.Length == 2 && args[0] == "serial"))
{
    Console.Error.WriteLine("usage: DioExample tcp HOST PORT | serial DEVICE");
    return 2;
}
Print("Open", tcp ? Dio.PortOpen(args[1], int.Parse(args[2])) : Dio.OpenSerialPort(args[1]));
Print("ReadAll", Dio.ReadAll());
Print("Read(1, 0)", Dio.Read(1, 0));
Print("Write(2, {1,0,1,0,0,1,0,0})", Dio.Write(2, new bool[] { true, false, true, false, false, true, false, false }));
Print("Write(2, 0, true)", Dio.Write(2, 0, true));
Print("Read(2)", Dio.Read(2));
Print("SoftReset", Dio.SoftReset());
Print("CheckVersion", Dio.CheckVersion(tcp ? "" : args[1]));
Print("Close", tcp ? Dio.PortClose(args[1], int.Parse(args[2])) : Dio.Close_serial_Port(args[1]));
return 0;
