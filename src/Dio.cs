/*
 * Drives a digital I/O board over either a serial port or a TCP connection, with one static set of
 * buffers, flags and a timer shared by every call. Each public method first wins the processing
 * gate; the command methods then build an 8-byte request frame (start byte 0x02, length, command
 * code, three argument bytes, checksum, end byte 0x03), send it through WriteToPort and spin until
 * responseReady turns true. The serial DataReceived handler or the TCP polling thread raises
 * responseReady once 8 bytes have collected in rxBuf, and a 100 ms timer raises it with the buffer
 * emptied, which the caller reports as a communication failure. A reply that passes the frame and
 * checksum check is unpacked into bools and returned in a Perameter with a numeric code and text.
 * The timer handler that ends the reply wait is attached only by OpenSerialPort or PortOpen, so
 * one of them must run before any command.
 */
using System;
using System.Text;
using System.IO.Ports;
using System.Threading;
using System.Timers;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace PRILEVIK.DIO.NETCORE
{
    public class Dio
    {
        #region Initializations
        /// <summary>
        /// The one serial port object used by every call; OpenSerialPort configures and opens it,
        /// and WriteToPort falls back to it when no TCP stream is set.
        /// </summary>
        private static SerialPort Port = new SerialPort();
        /// <summary>
        /// Outgoing frame buffer; commands fill only its first 8 bytes and send txLength bytes of
        /// it.
        /// </summary>
        private static byte[] txBuf = new byte[64];
        /// <summary>
        /// Reply accumulator shared by the serial handler, the TCP reader thread and the timer.
        /// Incoming chunks are appended at rxLength, and the commands that wait for a reply clear
        /// it in finally so the next reply starts at index 0.
        /// </summary>
        private static byte[] rxBuf = new byte[64];
        /// <summary>
        /// Completion flag for the spin-wait in each command. Volatile so the waiting thread sees
        /// writes made on the receive, reader or timer threads. Set true at 8 received bytes or on
        /// timer expiry; every public call clears it at the start and again in finally.
        /// </summary>
        private static volatile Boolean responseReady = false;
        /// <summary>
        /// Loop condition of the TCP reader thread; clearing it makes the thread leave its loop
        /// after the current 20 ms sleep.
        /// </summary>
        private static volatile Boolean keeprunning = true;
        /// <summary>
        /// Count of bytes collected in rxBuf for the current reply; both receivers compare it with
        /// 8 to decide when a reply is complete.
        /// </summary>
        private static Int32 rxLength = 0;
        /// <summary>
        /// Send count copied from the frame's own length byte txBuf[1], so 8 for every command.
        /// </summary>
        private static Int32 txLength = 0;
        /// <summary>
        /// Set to "Serial" or "Ethernet" in the open methods' finally blocks, whether or not the
        /// open succeeded.
        /// </summary>
        private static string communication = "";
        /// <summary>
        /// Address and port from the last PortOpen call, stored before the connection is attempted.
        /// </summary>
        private static string IPAddress = "";
        private static Int32 IPPort = 0;
        /// <summary>
        /// Gate for the public calls. Each one spins until it sets it from false to true in one
        /// atomic step, and clears it in finally.
        /// </summary>
        private static volatile Boolean processing = false;
        /// <summary>
        /// Reply timeout of 100 ms. Each command starts it after the send and stops it once the
        /// wait ends; its Elapsed handler, attached in BoardInitialize, ends the wait with an empty
        /// buffer.
        /// </summary>
        private static System.Timers.Timer myTimer = new System.Timers.Timer(100.0);
        /// <summary>
        /// Connection made by PortOpen; a new client is created on each successful ping.
        /// </summary>
        private static TcpClient tcpClient;
        /// <summary>
        /// While this is non-null, WriteToPort sends over it instead of the serial port.
        /// </summary>
        private static NetworkStream networkStream;
        /// <summary>
        /// Background thread running IPPortreadingThreadFunction; PortOpen joins the old one before
        /// starting a replacement.
        /// </summary>
        private static Thread DataReceivingThread;
        #endregion Initializations
        /// <summary>
        /// processing status flag
        /// </summary>
        public static bool Processing
        {
            // True from the moment a public call wins the gate until its finally block clears it,
            // so callers can poll it to see whether a command is in progress.
            get { return Dio.processing; }
        }
        #region Initilization
        /// <summary>
        /// Initialize Board Defult Configuration
        /// </summary>
        static Int32 BoardInitialize()
        {
            // Prepares the shared reply machinery for a new link: the timer handler is attached
            // once, the timer is left stopped, both buffers are zeroed and responseReady is
            // cleared. Exceptions are swallowed and it returns 1 on every path, so callers get no
            // failure signal from it.
            try
            {
                // Removed before it is added, so repeated opens keep one Elapsed subscription.
                myTimer.Elapsed -= new System.Timers.ElapsedEventHandler(MyTimerElapsed);
                myTimer.Elapsed += new System.Timers.ElapsedEventHandler(MyTimerElapsed);
                // Enabled = true starts the timer and the Stop() that follows halts it at once, so
                // it ends stopped; commands call Start only after their send.
                myTimer.Enabled = true;
                myTimer.Stop();
                Array.Clear(rxBuf, 0, rxBuf.Length);
                Array.Clear(txBuf, 0, txBuf.Length);
            }
            catch { }
            finally { responseReady = false; }
            return 1;
        }
        /// <summary>
        /// Runs on a timer thread when 100 ms pass without a completed reply. Zeroing rxLength
        /// before raising responseReady sends the waiting command into its rxLength == 0 branch,
        /// reporting communication failure. With the timer's default AutoReset it repeats every 100
        /// ms until the command calls Stop.
        /// </summary>
        static void MyTimerElapsed(Object sender, EventArgs e)
        {
            try
            {
                Array.Clear(rxBuf, 0, rxBuf.Length);
                rxLength = 0;
                responseReady = true;
            }
            catch { }
        }
        #endregion Initilization
        #region validation
        /// <summary>
        /// Accepts a reply when it starts with 0x02, has 0x03 at buf[len - 1], and its
        /// second-to-last byte equals the checksum of bytes 1 through 5. For an 8-byte reply
        /// buf[len - 2] is buf[6], the same position the request frames use. Callers reach it only
        /// with rxLength of 8 or more.
        /// </summary>
        static Boolean Datavalidate(byte[] buf, Int32 len)
        {
            Boolean isValid = false;
            if ((buf[0] == 0x02) && (buf[len - 1] == 0x03))
            {
                byte receivedChecksum = buf[len - 2];
                byte checksum = Checksum(buf, 1, 5);
                if (receivedChecksum == checksum)
                {
                    isValid = true;
                }
            }
            return isValid;
        }
        /// <summary>
        /// Adds the bytes from startofset through endofset inclusive in an Int32 and keeps the low
        /// 8 bits. Example, the ReadAll request: 0x08 + 0x01 + 0xff + 0xff + 0xff = 774 = 0x306,
        /// giving 0x06. An index past the buffer throws inside the try and yields 0.
        /// </summary>
        static byte Checksum(byte[] buf, Int32 startofset, Int32 endofset)
        {
            byte result = 0;
            Int32 sum = 0;
            try
            {
                for (int index = startofset; index <= endofset; index++)
                {
                    sum += buf[index];
                }
                result = (byte)(sum & 0xff);
            }
            catch { result = 0; }
            finally { }
            return result;
        }
        #endregion validation
        #region CheckSubFunctions
        /// <summary>
        /// Unpacks port bytes from buf[3] onward into bits, least significant bit first. Type
        /// readPort unpacks one byte into 8 bits; every other type unpacks three bytes into 24
        /// bits. If buf[4]=0x05, entries 8 and 10 are true. On any exception it returns 24 false
        /// values.
        /// </summary>
        static bool[] CheckRecivedData(byte[] buf, Int32 buf_length, TypeOfData type)
        {
            bool[] boolarray;
            Int32 portCount = 0;
            try
            {
                // readAll and the final else produce the same 24-entry layout; only readPort
                // differs.
                if (type == TypeOfData.readAll)
                {
                    boolarray = new bool[24];
                    portCount = 3;
                }
                else if (type == TypeOfData.readPort)
                {
                    boolarray = new bool[8];
                    portCount = 1;
                }
                else
                {
                    boolarray = new bool[24];
                    portCount = 3;
                }
                bool bitValue;
                // Bytes buf[3], buf[4] and buf[5] fill entries 0-7, 8-15 and 16-23. Example:
                // buf[3] = 0x81 sets entries 0 and 7.
                for (int port = 3; port < (portCount + 3); port++)
                {
                    for (int bit_number = 0; bit_number < 8; bit_number++)
                    {
                        bitValue = Convert.ToBoolean((buf[port] >> bit_number) & 1);
                        boolarray[(port - 3) * 8 + bit_number] = bitValue;
                    }
                }
            }
            catch
            {
                // A fresh array replaces any partly filled one, so a failure midway returns all
                // false rather than a mix.
                boolarray = new bool[24];
            }
            return (boolarray);
        }

        /// <summary>
        /// Returns bit 0 of buf[3], the first data byte of a reply; the single-bit read and both
        /// write commands take their result from here. False if buf is null or shorter than 4
        /// bytes.
        /// </summary>
        static bool CheckRecivedData(byte[] buf, Int32 bufLength)
        {
            bool bitValue;
            try
            {
                bitValue = Convert.ToBoolean((buf[3] >> 0) & 1);
            }
            catch { bitValue = false; }
            return bitValue;
        }

        /// <summary>
        /// Returns bit 0 of buf[0]; false if buf is null or empty.
        /// </summary>
        static bool CheckRecivedData(byte[] buf)
        {
            bool bitValues = false;
            try
            {
                bitValues = Convert.ToBoolean((buf[0] >> 0) & 1);
            }
            catch { bitValues = false; }
            return bitValues;
        }
        #endregion CheckSubFunctions
        #region ModuleSubfunctions
        /// <summary>
        /// Packs up to 8 bools so the last element lands in bit 0 and earlier ones in higher bits:
        /// index starts at 8 - length and each true element sets bit 7 - index. Example {true,
        /// false, true}: index starts at 5, setting bits 2 and 0 for 0x05. With 8 elements
        /// source[0] becomes bit 7, the reverse of CheckRecivedData, which maps bit 0 to entry 0.
        /// An empty array gives 0.
        /// </summary>
        static byte ConvertBoolArrayToByte(bool[] source)
        {
            byte result = 0;
            Int32 index = 8 - source.Length;
            try
            {
                foreach (bool b in source)
                {
                    if (b)
                        result |= (byte)(1 << (7 - index));
                    index++;
                }
            }
            catch { result = 0; }
            return result;
        }
        #endregion ModuleSubfunctions
        #region Communiations
        #region SerialPortComunication
        /// <summary>
        /// Sends over TCP when networkStream is set, otherwise over the serial port only if it is
        /// open; with neither, nothing goes out and the caller's wait is ended by the timer.
        /// Exceptions are swallowed and it returns 0 on every path, so a failed send also shows up
        /// as a timeout. The serial branch clears responseReady just before writing so an earlier
        /// flag cannot end the wait.
        /// </summary>
        static int WriteToPort(byte[] buf, int length)
        {
            try
            {
                if (networkStream != null)
                {
                    networkStream.Write(buf, 0, length);
                }
                else if (Port != null)
                {
                    if (Port.IsOpen)
                    {
                        responseReady = false;
                        Port.Write(buf, 0, length);
                    }
                }
            }
            catch { }
            finally { }
            return 0;
        }
        /// <summary>
        /// Open Serial port
        /// 
        /// error code
        /// 0   - return not updated, check the reason
        /// 1   - success
        /// 6   - exception error
        /// </summary>
        public static Perameter OpenSerialPort(string Comport)
        {
            // Spin-wait until no other call is running. The check and the set are one atomic
            // step.
            while (Interlocked.CompareExchange(ref processing, true, false)) { }
            Perameter cdt;
            // Result starts false with code 0, so any path that sets neither returns the "not
            // updated" code.
            cdt.result = new bool[1];
            cdt.result[0] = false;
            cdt.errorCode = 0;
            cdt.errorDescription = "";
            responseReady = false;
            try
            {
                // Attaches the timer handler and empties the buffers before the port can raise
                // DataReceived.
                BoardInitialize();
                #region assign the serial setting
                // Fixed link settings: 57600 baud, 8 data bits, no parity, one stop bit, 500 ms
                // read and write timeouts.
                Port.BaudRate = 57600;
                Port.Parity = Parity.None;
                Port.StopBits = StopBits.One;
                Port.DataBits = 8;
                // If the port object is already open, assigning PortName throws
                // InvalidOperationException, so the call returns code 6 and the port stays open
                // under its old name.
                Port.PortName = Comport;
                Port.NewLine = "\r\n";
                Port.WriteTimeout = 500;
                Port.ReadTimeout = 500;
                // Removed before it is added, so repeated opens keep one DataReceived subscription.
                Port.DataReceived -= new SerialDataReceivedEventHandler(DataReceivedHandler);
                Port.DataReceived += new SerialDataReceivedEventHandler(DataReceivedHandler);
                // Open throws when the named port cannot be opened; the catch turns that into code
                // 6 with the exception text.
                Port.Open();
                #endregion assign the serial setting
                cdt.result[0] = true;
                cdt.errorCode = (Int32)(ErrorCode.success);
                cdt.errorDescription = "success";

            }
            catch (Exception exp)
            {
                cdt.errorCode = (Int32)(ErrorCode.exception);
                cdt.errorDescription = exp.ToString();
            }
            finally
            {
                processing = false;
                responseReady = false;
                // Runs even if Open threw. Any previous TCP stream is closed and cleared here, whether
                // or not the serial open succeeded, so WriteToPort sends over the serial port.
                communication = "Serial";
                try
                {
                    if (networkStream != null)
                    {
                        networkStream.Close();
                        networkStream.Dispose();
                        networkStream = null;
                    }
                }
                catch { }

            }
            return cdt;
        }
        /// <summary>
        /// Close Serial port
        /// 
        /// error code
        /// 0   - return not updated, check the reason
        /// 1   - success
        /// 6   - exception error
        /// 7   - port name changed
        /// </summary>
        public static Perameter Close_serial_Port(string Comport)
        {
            // Same gate as every public call; a caller blocks here while another command waits for
            // its reply.
            while (Interlocked.CompareExchange(ref processing, true, false)) { }
            Perameter cdt;
            cdt.result = new bool[1];
            cdt.result[0] = false;
            cdt.errorCode = 0;
            cdt.errorDescription = "";
            responseReady = false;
            try
            {
                // Disabling stops any pending expiry; commands restart it with Start.
                myTimer.Enabled = false;
                // A name that differs from the open port's gives code 7 and leaves the port open.
                if (Port.PortName == Comport)
                {
                    if (Port != null)
                    {
                        // When the names match but the port is already closed, the result stays
                        // false with code 0.
                        if (Port.IsOpen)
                        {
                            Port.Close();
                            cdt.result[0] = true;
                            cdt.errorCode = (Int32)(ErrorCode.success);
                            cdt.errorDescription = "success";
                        }
                    }
                }
                else
                {
                    cdt.errorCode = (Int32)(ErrorCode.comPortNameChange);
                    cdt.errorDescription = "Com port name changed Open port is : " + Port.PortName + " and recined port name is : " + Comport;

                }
            }
            catch (Exception exp)
            {
                cdt.errorCode = (Int32)(ErrorCode.exception);
                cdt.errorDescription = exp.ToString();
            }
            finally
            {
                processing = false;
                responseReady = false;
            }
            return cdt;
        }
        /// <summary>
        /// Runs on a serial-port event thread. Reads every byte currently buffered and appends it
        /// at rxLength, so a reply split across several events is reassembled. If the total would
        /// pass 64 bytes, Array.Copy throws, the catch drops that chunk and rxLength is left
        /// unchanged.
        /// </summary>
        private static void DataReceivedHandler(Object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                Int32 bytesToRead = Port.BytesToRead;
                Byte[] temp = new Byte[bytesToRead];
                Port.Read(temp, 0, bytesToRead);
                Array.Copy(temp, 0, rxBuf, rxLength, temp.Length);
                rxLength += bytesToRead;
                // Only the byte count is checked here; frame content is validated later by the
                // waiting command.
                if (rxLength >= 8)
                {
                    responseReady = true;
                }
            }
            catch (Exception) { }
            finally { }
        }
        #endregion SerialPortComunication
        #region EthernetCommunication
        /// <summary>
        /// Open 
        /// 
        /// error code
        /// 0   - return not updated, check the reason
        /// 1   - success
        /// 3 -  Communication failure
        /// 6   - exception error
        /// </summary>
        public static Perameter PortOpen(string ipAddress, Int32 port)
        {
            while (Interlocked.CompareExchange(ref processing, true, false)) { }
            Perameter cdt;
            cdt.result = new bool[1];
            cdt.result[0] = false;
            cdt.errorCode = 0;
            cdt.errorDescription = "";
            responseReady = false;
            // Stored before the try so NetworkMonitoring below reads this address from the static
            // field.
            IPAddress = ipAddress;
            IPPort = port;
            try
            {
                // Before the ping, so a failed ping still leaves the reply timer able to end a
                // later call's wait.
                BoardInitialize();
                // Reachability is checked by ping before any connect; if every ping fails the call
                // returns code 3 and the existing TCP connection and reader thread are left as
                // they were.
                if (Dio.NetworkMonitoring(Dio.IPAddress))
                {
                    // A previous link's reading thread is ended and its client closed, so one
                    // thread reads and no socket is left open.
                    keeprunning = false;
                    // Join waits for the old reader to see keeprunning false, which takes at most
                    // one 20 ms sleep plus any read in progress.
                    if (DataReceivingThread != null) { DataReceivingThread.Join(); }
                    if (tcpClient != null) { tcpClient.Close(); }
                    tcpClient = new TcpClient();
                    // Connect blocks until connected or throws SocketException, which the catch
                    // reports as code 6.
                    tcpClient.Connect(ipAddress, port);
                    networkStream = tcpClient.GetStream();
                    // Set true only after the new stream exists, so the new reader thread has a
                    // stream to poll from its first pass.
                    keeprunning = true;
                    DataReceivingThread = new Thread((Dio.IPPortreadingThreadFunction));
                    // Background so the thread does not keep the process alive on exit.
                    DataReceivingThread.IsBackground = true;
                    DataReceivingThread.Start();
                    cdt.result[0] = true;
                    cdt.errorCode = (Int32)(ErrorCode.success);
                    cdt.errorDescription = "success";
                }
                else
                {
                    cdt.result[0] = false;
                    cdt.errorCode = (Int32)(ErrorCode.communicationfailure);
                    cdt.errorDescription = "Communication failure";
                }
            }
            catch (Exception exp)
            {
                cdt.errorCode = (Int32)(ErrorCode.exception);
                cdt.errorDescription = exp.ToString();
                // After a failed connect the stream is cleared, so WriteToPort no longer chooses
                // TCP, and the reader is told to stop.
                networkStream = null;
                keeprunning = false;
            }
            finally
            {
                processing = false;
                responseReady = false;
                communication = "Ethernet";
                try
                {
                    // If the serial port is open it is closed and disposed here, whether or not
                    // the TCP connect succeeded.
                    if (Port != null)
                    {
                        if (Port.IsOpen)
                        {
                            Port.Close();
                            Port.Dispose();
                        }
                    }
                }
                catch { }

            }
            return cdt;
        }
        /// <summary>
        /// Close IP Port
        /// 
        /// error code
        /// 0   - return not updated, check the reason
        /// 1   - success
        /// 6   - exception error
        /// </summary>
        public static Perameter PortClose(string ipAddress, Int32 Port)
        {
            while (Interlocked.CompareExchange(ref processing, true, false)) { }
            Perameter cdt;
            cdt.result = new bool[1];
            cdt.result[0] = false;
            cdt.errorCode = 0;
            cdt.errorDescription = "";
            responseReady = false;
            try
            {
                myTimer.Enabled = false;
                // The reader thread sees this after its current sleep and leaves its loop; it is
                // not joined here.
                keeprunning = false;
                // Success is reported only when a stream exists; otherwise code 0 is returned.
                if (networkStream != null)
                {
                    networkStream.Close();
                    networkStream.Dispose();
                    cdt.result[0] = true;
                    cdt.errorCode = (Int32)(ErrorCode.success);
                    cdt.errorDescription = "success";
                }
            }
            catch (Exception exp)
            {
                cdt.errorCode = (Int32)(ErrorCode.exception);
                cdt.errorDescription = exp.ToString();
            }
            finally
            {
                processing = false;
                responseReady = false;
            }
            return cdt;
        }
        /// <summary>
        /// Polls every 20 ms. It drains available data in chunks of up to 32 bytes into rxBuf and
        /// raises responseReady at 8 bytes. Any exception inside the loop is caught: NetworkStream
        /// reports a failed read as IOException, and PortClose may close the stream mid-poll.
        /// </summary>
        static void IPPortreadingThreadFunction()
        {
            while (keeprunning)
            {
                try
                {
                    if (networkStream != null)
                    {
                        if (networkStream.CanRead)
                        {
                            Int32 numberOfBytesRead;
                            byte[] temp = new byte[32];
                            numberOfBytesRead = 0;
                            // Keeps reading while data is waiting, so a burst larger than 32 bytes
                            // is drained within one poll.
                            while (networkStream.DataAvailable)
                            {
                                numberOfBytesRead = networkStream.Read(temp, 0, temp.Length);
                                if (numberOfBytesRead != 0)
                                {
                                    // Appended at rxLength like the serial handler; a total past
                                    // 64 bytes makes Array.Copy throw and the outer catch drops
                                    // that read.
                                    Array.Copy(temp, 0, rxBuf, rxLength, numberOfBytesRead);
                                    rxLength += numberOfBytesRead;

                                    if (rxLength >= 8)
                                    {
                                        responseReady = true;
                                    }
                                }

                            }
                        }
                    }
                }
                catch (Exception)
                {

                }
                finally
                {
                    // The sleep sits in finally so it follows every pass, including failed ones,
                    // and an error cannot turn the loop into a busy spin.
                    Thread.Sleep(20);
                }
            }
        }
        /// <summary>
        /// Tries up to 10 pings and stops at the first success; with the 200 ms timeout in
        /// PingFunction a host that never answers costs roughly 10 × 200 ms before this returns
        /// false.
        /// </summary>
        static Boolean NetworkMonitoring(string ipAddress)
        {
            Boolean ethernetPassFlag = false;
            try
            {
                for (int n = 0; n < 10; n++)
                {
                    if (PingFunction(ipAddress) == true) { ethernetPassFlag = true; break; }
                    else { ethernetPassFlag = false; }
                }
            }
            catch { ethernetPassFlag = false; }
            finally { }
            return ethernetPassFlag;
        }
        /// <summary>
        /// Sends one ICMP echo with a 32-byte ASCII payload, the don't-fragment flag and a 200 ms
        /// timeout; only IPStatus.Success counts. Any exception from Send gives false.
        /// </summary>
        static Boolean PingFunction(string ipAddress)
        {
            Boolean ping = false;
            try
            {
                using System.Net.NetworkInformation.Ping pingSender = new System.Net.NetworkInformation.Ping();
                System.Net.NetworkInformation.PingOptions options = new System.Net.NetworkInformation.PingOptions();
                options.DontFragment = true;
                string data = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
                byte[] buffer = System.Text.Encoding.ASCII.GetBytes(data);
                int timeout = 200;
                System.Net.NetworkInformation.PingReply reply = pingSender.Send(ipAddress, timeout, buffer, options);
                if (reply.Status == System.Net.NetworkInformation.IPStatus.Success)
                {
                    ping = true;
                }
                else
                {
                    ping = false;
                }
            }
            catch { ping = false; }
            finally { }
            return ping;
        }

        #endregion EthernetCommunication
        #endregion Communiations

        #region Common Dio Function
        /// <summary>
        /// Read the DIO board   
        /// 
        /// error code
        /// 0   - return not updated, check the reason
        /// 1   - success
        /// 2   - Received data not properly
        /// 3   - Communication failure
        /// 6   - exception error
        /// </summary>
        /// <returns>Return the Digital in put output</returns>
        public static Perameter ReadAll()
        {
            while (Interlocked.CompareExchange(ref processing, true, false)) { }
            Perameter cdt;
            // 24 entries, one per bit of the three ports, all false unless a valid reply arrives.
            cdt.result = new bool[24];
            cdt.errorCode = 0;
            cdt.errorDescription = "";
            responseReady = false;
            try
            {
                // ReadAll frame: start 0x02, length 8, command 1, three 0xff argument bytes,
                // checksum over bytes 1-5 (0x06 here), end 0x03.
                txBuf[0] = 0x02;
                txBuf[1] = 0x08;
                txBuf[2] = (byte)TypeOfData.readAll;
                txBuf[3] = 0xff;
                txBuf[4] = 0xff;
                txBuf[5] = 0xff;
                txBuf[6] = Checksum(txBuf, 1, 5);
                txBuf[7] = 0x03;
                // The length byte doubles as the send count, so changing txBuf[1] changes how many
                // bytes go out.
                txLength = txBuf[1];
                WriteToPort(txBuf, txLength);
                // Started only after the send, so the 100 ms covers the reply. The spin that
                // follows holds this thread until the receive path or the timer sets
                // responseReady; the timer empties rxBuf, so a timeout lands in the rxLength == 0
                // branch.
                myTimer.Start();
                while (responseReady == false) ;
                myTimer.Stop();
                // Three outcomes: 8 or more bytes go to frame validation, none means no reply
                // (code 3), any other count means a short reply (code 2).
                if (rxLength >= 8)
                {
                    if (Datavalidate(rxBuf, rxLength) == true)
                    {
                        // The unpacked array replaces the preallocated one.
                        cdt.result = CheckRecivedData(rxBuf, rxLength, TypeOfData.readAll);
                        cdt.errorCode = (int)(ErrorCode.success);
                        cdt.errorDescription = "success";
                    }
                    else
                    {
                        cdt.errorCode = (Int32)(ErrorCode.dataNotPrpper);
                        cdt.errorDescription = "Received data not properly";
                    }
                }
                else if (rxLength == 0)
                {
                    cdt.errorCode = (Int32)(ErrorCode.communicationfailure);
                    cdt.errorDescription = "Communication failure";
                }
                else
                {
                    cdt.errorCode = (Int32)(ErrorCode.dataNotPrpper);
                    cdt.errorDescription = "Received data not properly";
                }
            }
            catch (Exception exp)
            {
                cdt.errorCode = (Int32)(ErrorCode.exception);
                cdt.errorDescription = exp.ToString();
            }
            finally
            {
                // Emptying the buffer before the gate is released means the next command's reply
                // is appended from index 0.
                rxLength = 0;
                Array.Clear(rxBuf, 0, rxBuf.Length);
                processing = false;
                responseReady = false;
            }
            return cdt;
        }
        /// <summary>
        /// Read the Port of the Dio board
        /// 
        /// error code
        /// 0   - return not updated, check the reason
        /// 1   - success
        /// 2   - Received data not properly
        /// 3   - Communication failure
        /// 4   - Port number out of range
        /// 6   - exception error
        /// </summary>
        /// <param name="portNumber">0,1,2,</param>
        /// <returns>Return the 8 bits of the port</returns>
        public static Perameter Read(Int32 portNumber)
        {
            while (Interlocked.CompareExchange(ref processing, true, false)) { }
            Perameter cdt;
            cdt.result = new bool[8];
            cdt.errorCode = 0;
            cdt.errorDescription = "";
            responseReady = false;
            try
            {
                // Ports above 2 get code 4 and no frame is sent.
                if (portNumber > 2)
                {
                    cdt.errorCode = (Int32)(ErrorCode.portNumberOutOfRange);
                    cdt.errorDescription = "Port number out of range";
                }
                else
                {
                    txBuf[0] = 0x02;
                    txBuf[1] = 0x08;
                    txBuf[2] = (byte)TypeOfData.readPort;
                    // Port number goes in byte 3. With port 0 the checksum is 0x08 + 0x02 + 0x00 +
                    // 0xff + 0xff = 520 = 0x208, giving 0x08.
                    txBuf[3] = (byte)(portNumber);
                    txBuf[4] = 0xff;
                    txBuf[5] = 0xff;
                    txBuf[6] = Checksum(txBuf, 1, 5);
                    txBuf[7] = 0x03;
                    txLength = txBuf[1];
                    WriteToPort(txBuf, txLength);

                    myTimer.Start();
                    while (responseReady == false) ;
                    myTimer.Stop();
                    if (rxLength >= 8)
                    {

                        if (Datavalidate(rxBuf, rxLength) == true)
                        {
                            // Unpacks only buf[3] into 8 entries, bit 0 first.
                            cdt.result = CheckRecivedData(rxBuf, rxLength, TypeOfData.readPort);
                            cdt.errorCode = (Int32)(ErrorCode.success);
                            cdt.errorDescription = "success";
                        }
                        else
                        {
                            cdt.errorCode = (Int32)(ErrorCode.dataNotPrpper);
                            cdt.errorDescription = "Received data not properly";
                        }
                    }
                    else if (rxLength == 0)
                    {
                        cdt.errorCode = (Int32)(ErrorCode.communicationfailure);
                        cdt.errorDescription = "Communication failure";
                    }
                    else
                    {
                        cdt.errorCode = (Int32)(ErrorCode.dataNotPrpper);
                        cdt.errorDescription = "Received data not properly";
                    }
                }
            }
            catch (Exception exp)
            {
                cdt.errorCode = (Int32)(ErrorCode.exception);
                cdt.errorDescription = exp.ToString();
            }
            finally
            {
                rxLength = 0;
                Array.Clear(rxBuf, 0, rxBuf.Length);
                processing = false;
                responseReady = false;
            }
            return cdt;
        }

        /// <summary>
        /// Read the respectful bit of the port
        /// error code
        /// 0   - return not updated, check the reason
        /// 1   - success
        /// 2   - Received data not properly
        /// 3   - Communication failure
        /// 4   - Port number out of range
        /// 5   - Bit number out of range
        /// 6   - exception error 
        /// </summary>
        /// <param name="portNumber">0,1,2</param>
        /// <param name="bit_number">0,1,2,3,4,5,6,7</param>
        public static Perameter Read(Int32 portNumber, Int32 bit_number)
        {
            while (Interlocked.CompareExchange(ref processing, true, false)) { }
            Perameter cdt;
            cdt.result = new bool[1];
            cdt.result[0] = false;
            cdt.errorCode = 0;
            cdt.errorDescription = "";
            responseReady = false;
            try
            {
                // Port is checked before bit, so a request with both out of range reports code 4.
                if (portNumber > 2)
                {
                    cdt.errorCode = (Int32)(ErrorCode.portNumberOutOfRange);
                    cdt.errorDescription = "Port number out of range";
                }
                else if (bit_number > 7)
                {
                    cdt.errorCode = (Int32)(ErrorCode.bitNumberOutOfRange);
                    cdt.errorDescription = "Bit number out of range";
                }
                else
                {
                    txBuf[0] = 0x02;
                    txBuf[1] = 0x08;
                    txBuf[2] = (byte)TypeOfData.readBit;
                    txBuf[3] = (byte)(portNumber);
                    // Bit number goes in byte 4, leaving only byte 5 as 0xff.
                    txBuf[4] = (byte)bit_number;
                    txBuf[5] = 0xff;
                    txBuf[6] = Checksum(txBuf, 1, 5);
                    txBuf[7] = 0x03;
                    txLength = txBuf[1];
                    WriteToPort(txBuf, txLength);

                    myTimer.Start();
                    while (responseReady == false) ;
                    myTimer.Stop();
                    if (rxLength >= 8)
                    {
                        if (Datavalidate(rxBuf, rxLength) == true)
                        {
                            // Taken from bit 0 of buf[3], the same position whatever bit_number
                            // was requested.
                            cdt.result[0] = CheckRecivedData(rxBuf, rxLength);
                            cdt.errorCode = (Int32)(ErrorCode.success);
                            cdt.errorDescription = "success";
                        }
                        else
                        {
                            cdt.errorCode = (Int32)(ErrorCode.dataNotPrpper);
                            cdt.errorDescription = "Received data not properly";
                        }
                    }
                    else if (rxLength == 0)
                    {
                        cdt.errorCode = (Int32)(ErrorCode.communicationfailure);
                        cdt.errorDescription = "Communication failure";
                    }
                    else
                    {
                        cdt.errorCode = (Int32)(ErrorCode.dataNotPrpper);
                        cdt.errorDescription = "Received data not properly";
                    }
                }
            }
            catch (Exception exp)
            {
                cdt.errorCode = (Int32)(ErrorCode.exception);
                cdt.errorDescription = exp.ToString();
            }
            finally
            {
                rxLength = 0;
                Array.Clear(rxBuf, 0, rxBuf.Length);
                processing = false;
                responseReady = false;
            }
            return cdt;
        }

        /// <summary>
        /// Write the values to the respectful bit
        /// error code
        /// 0   - return not updated, check the reason
        /// 1   - success
        /// 2   - Received data not properly
        /// 3   - Communication failure
        /// 4   - Port number out of range
        /// 5   - Bit number out of range
        /// 6   - exception error 
        /// </summary>
        /// <param name="portNumber">0,1,2</param>
        /// <param name="bit_number">0,1,2,3,4,5,6,7</param>
        /// <param name="velue">true,false</param>
        public static Perameter Write(Int32 portNumber, Int32 bit_number, Boolean velue)
        {
            while (Interlocked.CompareExchange(ref processing, true, false)) { }
            Perameter cdt;
            cdt.result = new bool[1];
            cdt.result[0] = false;
            cdt.errorCode = 0;
            cdt.errorDescription = "";
            responseReady = false;
            try
            {
                // Writes accept only port 2; ports 0 and 1 get the same code 4 as out-of-range
                // numbers.
                if (portNumber != 2)
                {
                    cdt.errorCode = (Int32)(ErrorCode.portNumberOutOfRange);
                    cdt.errorDescription = "Port number out of range";
                }
                else if (bit_number > 7)
                {
                    cdt.errorCode = (Int32)(ErrorCode.bitNumberOutOfRange);
                    cdt.errorDescription = "Bit number out of range";
                }
                else
                {
                    txBuf[0] = 0x02;
                    txBuf[1] = 0x08;
                    txBuf[2] = (byte)TypeOfData.writeBit;
                    txBuf[3] = (byte)(portNumber);
                    txBuf[4] = (byte)bit_number;
                    // Convert.ToByte maps true to 1 and false to 0. Example: port 2, bit 3, true
                    // gives checksum 0x08 + 0x05 + 0x02 + 0x03 + 0x01 = 19 = 0x13.
                    txBuf[5] = Convert.ToByte(velue);
                    txBuf[6] = Checksum(txBuf, 1, 5);
                    txBuf[7] = 0x03;
                    txLength = txBuf[1];
                    WriteToPort(txBuf, txLength);

                    myTimer.Start();
                    while (responseReady == false) ;
                    myTimer.Stop();
                    if (rxLength >= 8)
                    {
                        if (Datavalidate(rxBuf, rxLength) == true)
                        {
                            // The result is bit 0 of the reply's buf[3], not a copy of velue.
                            cdt.result[0] = CheckRecivedData(rxBuf, rxLength);
                            cdt.errorCode = (Int32)(ErrorCode.success);
                            cdt.errorDescription = "success";

                        }
                        else
                        {
                            cdt.errorCode = (Int32)(ErrorCode.dataNotPrpper);
                            cdt.errorDescription = "Received data not properly";
                        }
                    }
                    else if (rxLength == 0)
                    {
                        cdt.errorCode = (Int32)(ErrorCode.communicationfailure);
                        cdt.errorDescription = "Communication failure";
                    }
                    else
                    {
                        cdt.errorCode = (Int32)(ErrorCode.dataNotPrpper);
                        cdt.errorDescription = "Received data not properly";
                    }
                }
            }
            catch (Exception exp)
            {
                cdt.errorCode = (Int32)(ErrorCode.exception);
                cdt.errorDescription = exp.ToString();
            }
            finally
            {
                rxLength = 0;
                Array.Clear(rxBuf, 0, rxBuf.Length);
                processing = false;
                responseReady = false;
            }
            return cdt;
        }
        /// <summary>
        /// error code
        /// 0   - return not updated, check the reason
        /// 1   - success
        /// 2   - Received data not properly
        /// 3   - Communication failure
        /// 4   - Port number out of range
        /// 5   - Bit number out of range
        /// 6   - exception error
        /// </summary>
        public static Perameter Write(Int32 portNumber, Boolean[] velue)
        {
            while (Interlocked.CompareExchange(ref processing, true, false)) { }
            Perameter cdt;
            cdt.result = new bool[1];
            cdt.result[0] = false;
            cdt.errorCode = 0;
            cdt.errorDescription = "";
            responseReady = false;
            try
            {
                // Same port rule as the single-bit write; with port 2 an array longer than 8 gets
                // code 5, and a null array throws at Length and returns code 6.
                if (portNumber != 2)
                {
                    cdt.errorCode = (Int32)(ErrorCode.portNumberOutOfRange);
                    cdt.errorDescription = "Port number out of range";
                }
                else if (velue.Length > 8)
                {
                    cdt.errorCode = (Int32)(ErrorCode.bitNumberOutOfRange);
                    cdt.errorDescription = "Bit number out of range";
                }
                else
                {
                    txBuf[0] = 0x02;
                    txBuf[1] = 0x08;
                    txBuf[2] = (byte)TypeOfData.writePort;
                    txBuf[3] = (byte)(portNumber);
                    // The whole port value goes in byte 4, packed with the last array element as
                    // bit 0; byte 5 stays 0xff.
                    txBuf[4] = ConvertBoolArrayToByte(velue);
                    txBuf[5] = 0xff;
                    txBuf[6] = Checksum(txBuf, 1, 5);
                    txBuf[7] = 0x03;
                    txLength = txBuf[1];
                    WriteToPort(txBuf, txLength);

                    myTimer.Start();
                    while (responseReady == false) ;
                    myTimer.Stop();
                    if (rxLength >= 8)
                    {
                        if (Datavalidate(rxBuf, rxLength) == true)
                        {
                            cdt.result[0] = CheckRecivedData(rxBuf, rxLength);
                            cdt.errorCode = (Int32)(ErrorCode.success);
                            cdt.errorDescription = "success";

                        }
                        else
                        {
                            cdt.errorCode = (Int32)(ErrorCode.dataNotPrpper);
                            cdt.errorDescription = "Received data not properly";
                        }
                    }
                    else if (rxLength == 0)
                    {
                        cdt.errorCode = (Int32)(ErrorCode.communicationfailure);
                        cdt.errorDescription = "Communication failure";
                    }
                    else
                    {
                        cdt.errorCode = (Int32)(ErrorCode.dataNotPrpper);
                        cdt.errorDescription = "Received data not properly";
                    }
                }
            }
            catch (Exception exp)
            {
                cdt.errorCode = (Int32)(ErrorCode.exception);
                cdt.errorDescription = exp.ToString();
            }
            finally
            {
                rxLength = 0;
                Array.Clear(rxBuf, 0, rxBuf.Length);
                processing = false;
                responseReady = false;
            }
            return cdt;
        }
        /// <summary>
        /// error code
        /// 0   - return not updated, check the reason
        /// 1   - success
        /// 6   - exception error
        /// </summary>
        public static Perameter SoftReset()
        {
            while (Interlocked.CompareExchange(ref processing, true, false)) { }
            Perameter cdt;
            cdt.result = new bool[1];
            cdt.result[0] = false;
            cdt.errorCode = 0;
            cdt.errorDescription = "";
            responseReady = false;
            try
            {
                txBuf[0] = 0x02;
                txBuf[1] = 0x08;
                txBuf[2] = (byte)TypeOfData.softReset;
                txBuf[3] = 0xff;
                txBuf[4] = 0xff;
                txBuf[5] = 0xff;
                txBuf[6] = Checksum(txBuf, 1, 5);
                txBuf[7] = 0x03;
                txLength = txBuf[1];
                // Success is set right after the send without starting the timer or waiting, and
                // WriteToPort reports no errors, so success means only that the send was
                // attempted.
                WriteToPort(txBuf, txLength);
                cdt.result[0] = true;
                cdt.errorCode = (int)(ErrorCode.success);
                cdt.errorDescription = "success";
            }
            catch (Exception exp)
            {
                cdt.errorCode = (Int32)(ErrorCode.exception);
                cdt.errorDescription = exp.ToString();
            }
            finally
            {
                // Unlike the waiting commands, this finally leaves rxLength and rxBuf as they are.
                processing = false;
                responseReady = false;
            }
            return cdt;
        }
        /// <summary>
        /// error code
        /// 0   - Return not updated, Check the reason
        /// 1   - success
        /// 2   - Received data not properly
        /// 3   - Communication failure
        /// 6   - exception error
        /// </summary>
        public static Perameter CheckVersion(string Comport)
        {
            while (Interlocked.CompareExchange(ref processing, true, false)) { }
            Perameter cdt;
            cdt.result = new bool[1];
            cdt.result[0] = false;
            cdt.errorCode = 0;
            cdt.errorDescription = "";
            responseReady = false;
            try
            {
                txBuf[0] = 0x02;
                txBuf[1] = 0x08;
                txBuf[2] = (byte)TypeOfData.checkVersion;
                txBuf[3] = 0xff;
                txBuf[4] = 0xff;
                txBuf[5] = 0xff;
                txBuf[6] = Checksum(txBuf, 1, 5);
                txBuf[7] = 0x03;
                txLength = txBuf[1];
                WriteToPort(txBuf, txLength);
                // Same wait and outcome branches as ReadAll.
                myTimer.Start();
                while (responseReady == false) ;
                myTimer.Stop();
                if (rxLength >= 8)
                {
                    if (Datavalidate(rxBuf, rxLength) == true)
                    {
                        // Success confirms only a well-formed reply; none of the reply's data
                        // bytes are returned.
                        cdt.result[0] = true;
                        cdt.errorCode = (int)(ErrorCode.success);
                        cdt.errorDescription = "success";
                    }
                    else
                    {
                        cdt.errorCode = (Int32)(ErrorCode.dataNotPrpper);
                        cdt.errorDescription = "Received data not properly";
                    }
                }
                else if (rxLength == 0)
                {
                    cdt.errorCode = (Int32)(ErrorCode.communicationfailure);
                    cdt.errorDescription = "Communication failure";
                }
                else
                {
                    cdt.errorCode = (Int32)(ErrorCode.dataNotPrpper);
                    cdt.errorDescription = "Received data not properly";
                }
            }
            catch (Exception exp)
            {
                cdt.errorCode = (Int32)(ErrorCode.exception);
                cdt.errorDescription = exp.ToString();
            }
            finally
            {
                rxLength = 0;
                Array.Clear(rxBuf, 0, rxBuf.Length);
                processing = false;
                responseReady = false;
            }
            return cdt;
        }
        #endregion Common Dio Function
        #region Enums
        /// <summary>
        /// Command codes placed in txBuf[2] of each request frame; CheckRecivedData also uses them
        /// to pick the unpack width.
        /// </summary>
        enum TypeOfData
        {
            readAll = 1,
            readPort = 2,
            readBit = 3,
            writePort = 4,
            writeBit = 5,
            softReset = 6,
            checkVersion = 7
        }
        /// <summary>
        /// Cast into Perameter.errorCode; the numbers match the lists in the public methods'
        /// comments, with 0 left for "not updated".
        /// </summary>
        enum ErrorCode
        {
            success = 1,
            dataNotPrpper = 2,
            communicationfailure = 3,
            portNumberOutOfRange = 4,
            bitNumberOutOfRange = 5,
            exception = 6,
            comPortNameChange = 7
        }
        #endregion Enums
        /// <summary>
        /// Parameteres to output results
        /// </summary>
        public struct Perameter
        {
            /// <summary>
            /// Length depends on the call: 24 from ReadAll, 8 from Read(port), 1 from the others.
            /// </summary>
            public bool[] result;
            /// <summary>
            /// One of the ErrorCode values, or 0 when no path set it.
            /// </summary>
            public Int32 errorCode;
            /// <summary>
            /// "success", a fixed message, or the full ToString text of the exception for code 6.
            /// </summary>
            public string errorDescription;
        }

    }
}
