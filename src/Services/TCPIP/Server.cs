/*
 * Runs a single-client TCP endpoint that exchanges length-prefixed ISO 8583 messages. It answers
 * sign-on, authorization, balance, mini-statement and reversal requests by calling a REST service,
 * and it sends card verification requests of its own. StartListening binds, accepts the first
 * client, starts three background loops (reconnect acceptor, link monitor, verification sender)
 * and then lets Process post one asynchronous receive at a time. ReadCallback reassembles and
 * parses frames, builds the reply and passes it to Reply, whose SendCallback completes a sign-off.
 * All threads share the static handler socket, session, flags and manualResetEvent, which gates
 * the next receive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using zenvaLix.Models;
using zenvaLix.Services.ISO;
using ReconciliationService.Model;
using System.Threading.Tasks;
using System.Diagnostics;

namespace zenvaLix.Services.TCPIP
{
    /// <summary>
    /// Holds no per-instance state beyond Port and BackLog. The sockets, flags, session and gate
    /// event are all static, so every thread started here and every socket callback reads and
    /// replaces the same values.
    /// </summary>
    class Server
    {
        /// <summary>
        /// Gate between Process and the other threads. Process resets it before each receive and
        /// waits on it. ReadCallback sets it once a read is accepted for processing, and
        /// AcceptConnections sets it after a new client is accepted. DisconnectCallback also waits
        /// on it, so the link monitor stays paused until one of those sets it.
        /// </summary>
        public static ManualResetEvent manualResetEvent = new ManualResetEvent(false);

        /// <summary>
        /// TCP port bound by StartListening; apart from that it only appears in log text.
        /// </summary>
        private int Port;
        /// <summary>
        /// Queue length handed to Socket.Listen: how many connecting clients the listener holds
        /// before refusing more.
        /// </summary>
        private int BackLog;
        /// <summary>
        /// Raised by ReadCallback when a sign-off (0800 with network code 002) is answered.
        /// SendCallback checks it after each completed send to trigger the disconnect. It is
        /// cleared on every accepted connection.
        /// </summary>
        static bool isSignOff = false;
        /// <summary>
        /// Set by SendCallback once the sign-off reply has been sent. IsConnected treats it like a
        /// dropped peer and calls DisconnectCallback. It is reset before the event is set for a new
        /// client, so the monitor does not close the fresh link.
        /// </summary>
        static bool isSignOffSocket = false;
        /// <summary>
        /// Text form of the client address, written into every ISO log entry; assigned only in
        /// StartListening, from the first accepted client.
        /// </summary>
        static string remoteEndpoint = "";
        /// <summary>
        /// Cleared by AcceptConnections on every new link, so a fragment from an old link is never
        /// joined to new data. ReadCallback prepends it to the next read and refills it whenever a
        /// frame is cut short.
        /// </summary>
        static string pendingContent = ""; // the start of a message whose rest comes in a later read

        /// <summary>
        /// Null until the first sign-on (0800 with code 001) replaces it with eight random
        /// characters. It is sent as the Session header on every REST call and attached to log
        /// lines.
        /// </summary>
        private static string session;
        /// <summary>
        /// The connected client socket shared by every loop: AcceptConnections replaces it,
        /// IsConnected polls it, DisconnectCallback closes it, Process receives on it, and
        /// VerifyCVCs and Reply send on it.
        /// </summary>
        public static Socket handler;
        /// <summary>
        /// The listening socket. StartListening and AcceptConnections accept on it, and
        /// ReadCallback polls it to see whether another client is queued.
        /// </summary>
        public static Socket socket;
        /// <summary>
        /// Remote endpoint of the latest accepted client, refreshed on every accept and used in
        /// connection log lines.
        /// </summary>
        public static IPEndPoint rEP;
        /// <summary>
        /// True from an accept until IsConnected finds the peer gone or signed off; ReadCallback
        /// ignores reads that complete while it is false.
        /// </summary>
        public static bool isSocketConnected = false;

        // constructor
        public Server(Int32 Port, Int32 BackLog)
        {
            // Only records the settings; nothing is bound or opened until StartListening is
            // called.
            this.Port = Port;
            this.BackLog = BackLog;
        }

        /// <summary>
        /// Appends one line per call to a per-day text file under CardsService/Logs next to the
        /// executable, laid out as yyyy/MM/dd/dd.txt, and creates the folders when needed. It is
        /// used where the main logger raised InstanceException, and by SendCallback for any error.
        /// Every failure, from the path lookup to the write, is swallowed, so logging never throws
        /// into the caller.
        /// </summary>
        private static void LogFile(string EventName, string EventType, string Description, string session)
        {
            FileStream fs = null;
            StreamWriter tw = null;
            try
            {
                try
                {
                    string path = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
                    // Year, month and day become nested folders; CreateDirectory builds any
                    // missing level and does nothing when all of them exist.
                    string filename = path + "/CardsService/Logs/" + DateTime.Now.ToString("yyyy") + "/" + DateTime.Now.ToString("MM") + "/" + DateTime.Now.ToString("dd");
                    Directory.CreateDirectory(filename);

                    filename = filename + "/" + DateTime.Now.ToString("dd") + ".txt";
                    fs = new FileStream(filename, FileMode.Append, FileAccess.Write);
                    StringBuilder sb = new StringBuilder();

                    // Each line reads eventName : X, EventType : Y, Description : "Z", date : and
                    // then the current local time in the culture's default format.
                    sb.Append("eventName : ").Append(EventName).Append(", EventType : ").Append(EventType).Append(", Description : \"").Append(Description).Append("\", date : ").Append(DateTime.Now);

                    tw = new StreamWriter(fs);
                    tw.WriteLine(sb.ToString());
                    // Closing the writer flushes it and closes the FileStream under it. The
                    // finally block closes both again to cover a throw before this line, and a
                    // second Close on a closed stream does nothing.
                    tw.Close();
                }
                catch (Exception)
                {
                }
            }
            finally
            {
                if (fs != null)
                {
                    try
                    {
                        fs.Close();
                    }
                    catch (Exception)
                    {
                    }
                }
                if (tw != null)
                {
                    try
                    {
                        tw.Close();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Same file logic as LogFile, but under CardsService/ISO, so the hex dumps from
        /// ReadCallback and SendCallback are kept apart from the error lines. Failures are
        /// swallowed in the same way.
        /// </summary>
        private static void ISOLogFile(string EventName, string EventType, string Description, string session)
        {
            FileStream fs = null;
            StreamWriter tw = null;
            try
            {
                try
                {
                    string path = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
                    string filename = path + "/CardsService/ISO/" + DateTime.Now.ToString("yyyy") + "/" + DateTime.Now.ToString("MM") + "/" + DateTime.Now.ToString("dd");
                    Directory.CreateDirectory(filename);

                    filename = filename + "/" + DateTime.Now.ToString("dd") + ".txt";
                    fs = new FileStream(filename, FileMode.Append, FileAccess.Write);
                    StringBuilder sb = new StringBuilder();

                    sb.Append("eventName : ").Append(EventName).Append(", EventType : ").Append(EventType).Append(", Description : \"").Append(Description).Append("\", date : ").Append(DateTime.Now);

                    tw = new StreamWriter(fs);
                    tw.WriteLine(sb.ToString());
                    tw.Close();
                }
                catch (Exception)
                {
                }
            }
            finally
            {
                if (fs != null)
                {
                    try
                    {
                        fs.Close();
                    }
                    catch (Exception)
                    {
                    }
                }
                if (tw != null)
                {
                    try
                    {
                        tw.Close();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Entry point, and the thread that owns the receive loop. It resolves the configured
        /// address, binds, listens and blocks in Accept until the first client arrives. Only after
        /// that does it start the three background loops and enter Process, which loops without end
        /// on this thread. An exception from setup or from Process ends the method after a single
        /// log line, and nothing is listening afterwards.
        /// </summary>
        public void StartListening()
        {
            try
            {
                Global.getInstance().Log("LISTENER", "StartListening", "Start", "PORT :" + Port + ", BACKLOG :" + BackLog, session);

                // lookup host by IP address
                IPHostEntry hostEntry = Dns.GetHostByAddress(Global.getInstance().EPIPAddress);
                // Takes the first address the DNS lookup returns for the configured IP. The
                // listener binds to that one address only, and its family (IPv4 or IPv6) decides
                // the socket family below.
                IPAddress ipAddress = hostEntry.AddressList[0];
                IPEndPoint localEndPoint = new IPEndPoint(ipAddress, Port);

                // Create a TCP/IP  socket.
                socket = new Socket(ipAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

                // Bind the socket to the local endpoint and listen for incoming connections.
                socket.Bind(localEndPoint);
                // Up to BackLog clients can wait in the queue; AcceptConnections takes them one at
                // a time.
                socket.Listen(BackLog);

                Global.getInstance().Log("LISTENER", "StartListening", "Start Loop", "SignON true", session);

                Global.getInstance().Log("LISTENER", "StartListening", "Listening", "Waiting for connection", null);
                // Blocks this thread until the first client connects; later reconnections are
                // handled by AcceptConnections, not here.
                handler = socket.Accept();

                rEP = handler.RemoteEndPoint as IPEndPoint;
                // The flags are reset here the same way AcceptConnections resets them, so the
                // loops start from a clean connected state.
                isSocketConnected = true;
                isSignOff = false;
                isSignOffSocket = false;

                Global.getInstance().Log("LISTENER", "StartListening", "Listening", "First Connection Established on " + rEP.Address + ":" + rEP.Port, null);

                // The only place remoteEndpoint is assigned, so ISO log entries keep showing the
                // first client's address.
                remoteEndpoint = rEP.Address.ToString();

                // AcceptConnections, IsConnected and VerifyCVCs each return at their first await
                // and leave an endless loop running on a dedicated thread. This sequence therefore
                // starts three loops and then hands the thread to Process. They must start after
                // handler is set, because IsConnected and VerifyCVCs use it straight away.
                AcceptConnections();
                IsConnected();
                VerifyCVCs();
                Process();

                Global.getInstance().Log("LISTENER", "StartListening", "End Loop", "Should never happen", session);

                Global.getInstance().updateService("srv_status", "OFF", "");

                handler.Shutdown(SocketShutdown.Both);
                handler.Close();

                socket.Close();

                Global.getInstance().Log("LISTENER", "StartListening", "End", "Stopped Listening on PORT :" + Port, session);
            }
            catch (InstanceException ie)
            {
                // InstanceException is written with LogFile instead of the Global logger; every
                // other exception goes through Global.Log.
                LogFile("StartListening", "InstanceException", ie.Message, session);
            }
            catch (Exception e)
            {
                Global.getInstance().Log("LISTENER", "StartListening", "Error", e.Message, session);
            }
        }

        /// <summary>
        /// Posts one asynchronous receive at a time on the current handler, then sleeps on
        /// manualResetEvent. The next receive is posted only after the event is set, either by
        /// ReadCallback accepting data or by AcceptConnections after a new client, so receives do
        /// not pile up on a dead socket. Each round gets a fresh StateObject, and the loop never
        /// exits.
        /// </summary>
        public void Process()
        {
            StateObject state = null;

            while (true)
            {
                // Set the event to nonsignaled state.
                manualResetEvent.Reset();

                // A new state per receive keeps each callback's buffer and StringBuilder to
                // itself, because the previous callback may still be running when this receive is
                // posted.
                state = new StateObject();
                state.workSocket = handler;

                Global.getInstance().Log("LISTENER", "StartListening", "Listening", "Waiting for data", null);

                // Read in all available data
                SocketError errorCode;
                try
                {
                    // This BeginReceive overload reports immediate failures through errorCode
                    // instead of throwing SocketException, so a closed or reset link falls to the
                    // branch below. ReadCallback runs on a thread-pool thread when data arrives.
                    handler.BeginReceive(state.buffer, 0, StateObject.BufferSize, 0, out errorCode,
                        new AsyncCallback(ReadCallback), state);
                }
                catch (ObjectDisposedException)
                {
                    // DisconnectCallback closed the handler since the last read: wait for the next connection
                    errorCode = SocketError.NotConnected;
                }

                // After a failed start no callback will run, so only AcceptConnections can set the
                // event, and the loop waits here for the next client. After a successful start the
                // wait ends when ReadCallback sets the event or a new client is accepted.
                if (errorCode != SocketError.Success)
                {
                    // Logged with the raw SocketError value, for example NotConnected when the
                    // handler was disposed.
                    Global.getInstance().Log("LISTENER", "StartListening", "BeginReceive", "errorCode : " + errorCode, null);
                    // Wait until a connection is made before continuing.
                    if (Global.getInstance().isTrace) Global.getInstance().Log("LISTENER", "StartListening", "manualResetEvent", "Thread : WaitOne", null);
                    manualResetEvent.WaitOne();
                    if (Global.getInstance().isTrace) Global.getInstance().Log("LISTENER", "StartListening", "manualResetEvent", "Thread : Released", null);
                }
                else
                {
                    // Wait until a connection is made before continuing.
                    if (Global.getInstance().isTrace) Global.getInstance().Log("LISTENER", "StartListening", "manualResetEvent", "Thread : WaitOne", null);
                    manualResetEvent.WaitOne();
                    if (Global.getInstance().isTrace) Global.getInstance().Log("LISTENER", "StartListening", "manualResetEvent", "Thread : Released", null);
                }
            } // End of while
        }

        // The endless loops below run on threads of their own: under Mono the reads' callbacks share the thread pool
        public async static void AcceptConnections()
        {
            // Reconnect loop on a dedicated thread. Whenever the current handler has no unread
            // bytes, it calls Accept, which blocks until another client connects. This thread
            // therefore mostly waits there, even while a client is connected, and whichever client
            // connects next becomes the shared handler. After an accept it resets the link state
            // and sets the event, so Process posts a receive on the new socket. Errors inside the
            // loop are logged and the loop continues.
            try
            {
                await Task.Factory.StartNew(() =>
                {
                    while (true)
                    {
                        try
                        {
                            // Available is read on the shared handler. On a disposed handler it
                            // throws, and the catch below logs the error and loops again.
                            if (handler.Available == 0)
                            {
                                Global.getInstance().Log("LISTENER", "AcceptConnections", "Listening", "Waiting for connection", null);
                                try
                                {
                                    handler = socket.Accept();
                                }
                                catch (SocketException se)
                                {
                                    // Accept throws SocketException when the listener is closed by
                                    // another thread; the message is logged and the loop goes on.
                                    Global.getInstance().Log("LISTENER", "AcceptConnections", "Socket was closed from another thread", "Exception Message : " + se.Message, null);
                                }
                                rEP = handler.RemoteEndPoint as IPEndPoint;
                                Global.getInstance().Log("LISTENER", "AcceptConnections", "Listening", "New Connection Established on " + rEP.Address + ":" + rEP.Port, null);
                                // Order matters here. The flags and pendingContent are reset
                                // before Set, because the set event releases both Process and a
                                // DisconnectCallback waiting on the monitor thread, and both must
                                // see the new link as connected and not signed off.
                                isSocketConnected = true;
                                isSignOff = false;
                                isSignOffSocket = false;
                                pendingContent = "";
                                manualResetEvent.Set();
                                if (Global.getInstance().isTrace) Global.getInstance().Log("LISTENER", "AcceptConnections", "manualResetEvent", "Thread : Set", null);
                            }
                        }
                        catch (Exception e)
                        {
                            Global.getInstance().Log("LISTENER", "AcceptConnections", "ERROR Loop", "Exception Message : " + e.Message, null);
                        }
                    }
                }, TaskCreationOptions.LongRunning);
            }
            catch (Exception e)
            {
                Global.getInstance().Log("LISTENER", "AcceptConnections", "ERROR", "Exception Message : " + e.Message, null);
            }
        }

        /// <summary>
        /// Link monitor on a dedicated thread. A peer that closed or reset shows as readable with
        /// zero bytes available, and a pending sign-off shows as isSignOffSocket. Either one marks
        /// the link down and calls DisconnectCallback, which blocks this thread until
        /// AcceptConnections signals the next client, so the monitor watches one connection at a
        /// time.
        /// </summary>
        public async static void IsConnected()
        {
            try
            {
                await Task.Factory.StartNew(() =>
                {
                    while (true)
                    {
                        try
                        {
                            // The first poll waits up to 100 ms rather than spin a core. Under Mono a pending receive takes
                            // the data only after the socket polls readable: a second look tells a closed peer from data just taken
                            if ((handler.Poll(100000, SelectMode.SelectRead) && handler.Available == 0 && handler.Poll(1, SelectMode.SelectRead) && handler.Available == 0) || isSignOffSocket)
                            {
                                // Clearing this first makes any ReadCallback that completes from
                                // now on skip its data instead of answering on a closing socket.
                                isSocketConnected = false;
                                // The log polls again only to record the state; these values can
                                // differ from the ones that triggered the disconnect.
                                Global.getInstance().Log("LISTENER", "IsConnected", "Found disconnection", "handler.Poll(1, SelectMode.SelectRead:" + handler.Poll(1, SelectMode.SelectRead) +
                                    "handler.Available:" + handler.Available, null);
                                DisconnectCallback();
                            }
                        }
                        catch (Exception e)
                        {
                            Global.getInstance().Log("LISTENER", "AcceptConnections", "ERROR Loop", "Exception Message : " + e.Message, null);
                        }
                    }
                }, TaskCreationOptions.LongRunning);
            }
            catch (Exception e)
            {
                Global.getInstance().Log("LISTENER", "IsConnected", "ERROR", "Exception Message : " + e.Message, null);
            }
        }

        /// <summary>
        /// Card verification sender on a dedicated thread. On each pass it fetches pending
        /// validations and, for each one, builds and sends a zero-amount 0100 request carrying the
        /// decrypted card number, expiry and verification value. It then records the request's
        /// trace number and reference on the validation. The matching 0110 answer is handled in
        /// ReadCallback, which stores the result by calling updateCVCValidationRequest with
        /// "response".
        /// </summary>
        public async static void VerifyCVCs()
        {
            try
            {
                Global.getInstance().Log("WRITER", "VerifyCVCs", "Start", "", null);
                // The encryption helper and the encoding are created once and reused for every
                // request the loop builds.
                AESEncDecryption encDec = new AESEncDecryption();
                Encoding enc = Encoding.GetEncoding("iso-8859-1");

                await Task.Factory.StartNew(() =>
                {
                    while (true)
                    {
                        try
                        {
                            // Returns the pending validations; null or an empty list means there
                            // is nothing to send this pass.
                            var cvcValidations = Global.getInstance().getCVCValidations();

                            if (cvcValidations != null && cvcValidations.Count > 0)
                            {
                                foreach (CVCValidation cvcVal in cvcValidations)
                                {
                                    // A trace number is drawn for each request. Zero or less means
                                    // none was issued, and that validation is skipped with a log
                                    // line for this pass.
                                    int stan = Global.getInstance().getSTAN(session);

                                    if (stan > 0)
                                    {
                                        // Data elements are indexed by number, looked up from
                                        // their names in HashMapDENbr. Slot 129 carries the
                                        // message type, which Build also receives as a separate
                                        // argument.
                                        String[] DEOut = new string[130];
                                        // The retrieval reference is the send time to the second,
                                        // twelve digits. Two requests sent within the same second
                                        // share it and differ only by trace number.
                                        string retrievalRefNo = DateTime.Now.ToString("yyMMddHHmmss");

                                        // 0100 is the request type; the peer's 0110 answer comes
                                        // back on the same link and is handled in ReadCallback.
                                        DEOut[129] = "0100";
                                        DEOut[ISO8583.getInstance().HashMapDENbr["Primary Account Number (PAN)"]] = encDec.AesDecryptString(cvcVal.CardNumber, "<CARD_NUMBER_KEY>");
                                        DEOut[ISO8583.getInstance().HashMapDENbr["Processing Code"]] = "000000";
                                        DEOut[ISO8583.getInstance().HashMapDENbr["Amount, Transaction"]] = "000000000000";
                                        DEOut[ISO8583.getInstance().HashMapDENbr["Transmission Date and Time"]] = DateTime.Now.ToString("MMddHHmmss");
                                        // The trace number is left-padded to six digits: 42
                                        // becomes "000042".
                                        DEOut[ISO8583.getInstance().HashMapDENbr["System Trace Audit Number"]] = stan.ToString().PadLeft(6, '0');
                                        DEOut[ISO8583.getInstance().HashMapDENbr["Time, Local Transaction"]] = DateTime.Now.ToString("HHmmss");
                                        DEOut[ISO8583.getInstance().HashMapDENbr["Date, Local Transaction"]] = DateTime.Now.ToString("MMdd");
                                        // Keeps four characters starting at index 2 of the
                                        // decrypted expiry. A decrypted value shorter than six
                                        // characters throws, and the loop's catch logs it and
                                        // abandons the rest of this batch.
                                        DEOut[ISO8583.getInstance().HashMapDENbr["Date, Expiration"]] = encDec.AesDecryptString(cvcVal.ExpiryDate, "<EXPIRY_DATE_KEY>").Substring(2, 4);
                                        DEOut[ISO8583.getInstance().HashMapDENbr["Date, Settlement"]] = DateTime.Now.ToString("MMdd");
                                        DEOut[ISO8583.getInstance().HashMapDENbr["Merchant, Type"]] = "7399";
                                        DEOut[ISO8583.getInstance().HashMapDENbr["Acquiring Institution Country Code"]] = "196";
                                        DEOut[ISO8583.getInstance().HashMapDENbr["Point-of-Service Entry Mode"]] = "060";
                                        DEOut[ISO8583.getInstance().HashMapDENbr["Card Sequence Number"]] = "   ";
                                        DEOut[ISO8583.getInstance().HashMapDENbr["Point-of-Service Condition Code"]] = "57";
                                        DEOut[ISO8583.getInstance().HashMapDENbr["Acquirer Institution Identification Code"]] = "1234567";
                                        DEOut[ISO8583.getInstance().HashMapDENbr["Retrieval Reference Number"]] = retrievalRefNo;
                                        DEOut[ISO8583.getInstance().HashMapDENbr["Card Acceptor Terminal Identification"]] = "99999999";
                                        DEOut[ISO8583.getInstance().HashMapDENbr["Card Acceptor Name/Loc"]] = "12 Example Street      Sampletown     CY";
                                        DEOut[ISO8583.getInstance().HashMapDENbr["Currency Code, Transaction"]] = "978";
                                        DEOut[ISO8583.getInstance().HashMapDENbr["National Point-Of-Service Condition Code (ANSI-defined)"]] = "1001100725";
                                        DEOut[ISO8583.getInstance().HashMapDENbr["Account Identification 1"]] = cvcVal.AcctNo.ToString();
                                        string cvv = encDec.AesDecryptString(cvcVal.CVC, "<CVV_KEY>");
                                        // The verification value is wrapped between the prefix and
                                        // suffix strings configured in Global.
                                        DEOut[ISO8583.getInstance().HashMapDENbr["AVS/Check Auth Data/New PIN (FIS-Defined)"]] = Global.getInstance().DE123BeforeCVV + cvv + Global.getInstance().DE123AfterCVV;

                                        string message = ISO8583.getInstance().Build(DEOut, DEOut[129]);

                                        // Two-byte big-endian length prefix: a 300-character
                                        // message gives bytes 0x01 and 0x2C. Lengths above 65535
                                        // keep only their low 16 bits.
                                        int length = message.Length;
                                        byte[] bytes = new byte[2];
                                        bytes[0] = (byte)(length >> 8);
                                        bytes[1] = (byte)length;

                                        // ISO-8859-1 maps every byte from 0 to 255 to the
                                        // character with the same code and back. The header
                                        // therefore survives the round trip through a string, and
                                        // the message's character count equals its byte count.
                                        string lengthHeader = enc.GetString(bytes);

                                        byte[] byteData = enc.GetBytes(lengthHeader + message);

                                        // The WRITER tag only labels SendCallback's log lines for
                                        // this send.
                                        SendCallBackStateObject sendState = new SendCallBackStateObject
                                        {
                                            handler = handler,
                                            Process = "WRITER"
                                        };

                                        // BeginSend returns before the data is on the wire, and
                                        // the validation is marked as requested right after,
                                        // whether or not the send later completes.
                                        handler.BeginSend(byteData, 0, byteData.Length, 0,
                                            new AsyncCallback(SendCallback), sendState);

                                        // The padded trace number and the reference are stored on
                                        // the record before updateCVCValidationRequest saves it
                                        // with "request".
                                        cvcVal.SystemTraceAuditNumber = stan.ToString().PadLeft(6, '0');
                                        cvcVal.RetrievalReferenceNumber = retrievalRefNo;
                                        Global.getInstance().updateCVCValidationRequest(cvcVal,"request");

                                        // The card verification value is never written to the ISO log
                                        int cvvIndex = ISO8583.getInstance().HashMapDENbr["AVS/Check Auth Data/New PIN (FIS-Defined)"];
                                        // The logged copy is a clone, so DEOut, already built into
                                        // the sent message, is not altered. The value is replaced
                                        // by one asterisk per character: prefix X, value 123 and
                                        // suffix Y are logged as X***Y.
                                        string[] DEOutLog = (string[])DEOut.Clone();
                                        DEOutLog[cvvIndex] = Global.getInstance().DE123BeforeCVV + new string('*', (cvv ?? "").Length) + Global.getInstance().DE123AfterCVV;
                                        // The raw message text is masked by replacing the whole
                                        // element string. When the value or element is empty there
                                        // is nothing to find, so the message is logged unchanged.
                                        string messageLog = string.IsNullOrEmpty(cvv) || string.IsNullOrEmpty(DEOut[cvvIndex]) ? message : message.Replace(DEOut[cvvIndex], DEOutLog[cvvIndex]);

                                        Global.getInstance().pushISOLog("CVCValidation", DEOutLog, lengthHeader, length, messageLog, remoteEndpoint, session, false);
                                    }
                                    else
                                    {
                                        Global.getInstance().Log("WRITER", "VerifyCVCs", "ERROR", "Couldnt get STAN", null);
                                    }
                                }
                            }

                            // Pause between passes; the configured TimeOut sets the polling
                            // interval in milliseconds.
                            Thread.Sleep(Global.getInstance().TimeOut);
                        }
                        catch (Exception e)
                        {
                            Global.getInstance().Log("WRITER", "VerifyCVCs", "Exception", "Exception Message : " + e.Message, null);
                        }
                    }
                }, TaskCreationOptions.LongRunning);
            }
            catch (Exception e)
            {
                Global.getInstance().Log("LISTENER", "VerifyCVCs", "ERROR", "Exception Message : " + e.Message, null);
            }
        }

        /// <summary>
        /// Closes the current client, then waits on manualResetEvent, so the calling IsConnected
        /// thread stays parked until AcceptConnections has a new client and sets the event. A
        /// receive posted on the closed handler fails, and Process handles that as
        /// ObjectDisposedException or a failed errorCode before waiting on the same event.
        /// </summary>
        public static void DisconnectCallback()
        {
            try
            {
                Global.getInstance().Log("LISTENER", "DisconnectCallback", "Disconnecting ", "Closing old connection over port " + rEP.Port, null);

                handler.Shutdown(SocketShutdown.Both);
                handler.Close();

                if (Global.getInstance().isTrace) Global.getInstance().Log("LISTENER", "DisconnectCallback", "manualResetEvent", "Thread : WaitOne", null);
                manualResetEvent.WaitOne();
                if (Global.getInstance().isTrace) Global.getInstance().Log("LISTENER", "DisconnectCallback", "manualResetEvent", "Thread : Released", null);

                Global.getInstance().Log("LISTENER", "DisconnectCallback", "End", "New Connection established", null);
            }
            catch (Exception e)
            {
                Global.getInstance().Log("LISTENER", "DisconnectCallback", "Exception", e.Message, null);
            }
        }

        /// <summary>
        /// Turns a string into uppercase hex of its ISO-8859-1 bytes: the two characters 0x01 and
        /// 0x2C become "012C". ReadCallback passes the two-byte length header through it and parses
        /// the result in base 16, which gives 300.
        /// </summary>
        public static string AsciiToHex(string asciiString)
        {
            Encoding enc = Encoding.GetEncoding("iso-8859-1");

            // ISO-8859-1 gives one byte per character, so n characters always produce 2n hex
            // digits once the dashes are removed.
            byte[] bytes = enc.GetBytes(asciiString);
            string buff_message = BitConverter.ToString(bytes);
            buff_message = buff_message.Replace("-", "");

            return buff_message;
        }

        /// <summary>
        /// Handles one completed receive. After checking that the link is still wanted, it sets the
        /// event so Process can post the next receive, prepends any stored fragment and checks the
        /// two-byte length prefix. A complete single frame is parsed and routed by message type:
        /// sign-on handling, a REST call for requests and reversals, or storing a verification
        /// result. A short frame is kept for the next read, and several frames arriving together
        /// are only logged. Only a frame that keeps sendReply true is answered through Reply.
        /// </summary>
        public static void ReadCallback(IAsyncResult ar)
        {
            // Captured at entry and sent as TimeStamp on a 0420 reversal.
            string timestamp = DateTime.Now.ToString("yyyyMMddHHmmssfff");
            // Measures time from the start of the callback, including every REST call; the
            // authorization branch compares it with the configured limit for the transaction type.
            Stopwatch myTimer = new Stopwatch();
            myTimer.Start();

            try
            {
                Global.getInstance().Log("LISTENER", "ReadCallback", "Start", "Begin Reading Content", session);

                // Checked on the listening socket, where Poll with SelectRead is true when a
                // client is waiting to be accepted. Data is processed only when no client is
                // queued (or Available reports bytes) and the monitor still counts the link as up.
                // Otherwise the event stays unset, and Process remains blocked until
                // AcceptConnections accepts the next client.
                if ((!socket.Poll(1, SelectMode.SelectRead) || socket.Available != 0) && isSocketConnected)
                {
                    // Signal the main thread to continue.
                    manualResetEvent.Set();
                    if (Global.getInstance().isTrace) Global.getInstance().Log("LISTENER", "StartListening", "manualResetEvent", "Thread : Set", null);

                    // Setting the event before processing lets Process post the next receive while
                    // this callback is still working. A later read can therefore run alongside
                    // this one, and both touch pendingContent and session.
                    string content = "";

                    // Retrieve the state object and the handler socket
                    // from the asynchronous state object.
                    StateObject state = (StateObject)ar.AsyncState;
                    // This local hides the static handler, so the reply goes to the socket this
                    // data came from even if AcceptConnections has since replaced the shared one.
                    Socket handler = state.workSocket;

                    // Read data from the client socket. 
                    SocketError errorCode;
                    // A failed EndReceive is treated as zero bytes, so it falls to the same
                    // log-only branch as a closed connection.
                    int bytesRead = handler.EndReceive(ar, out errorCode);
                    if (errorCode != SocketError.Success)
                    {
                        Global.getInstance().Log("LISTENER", "ReadCallback", "EndReceive", "errorCode: " + errorCode, null);
                        bytesRead = 0;
                    }

                    if (bytesRead > 0)
                    {
                        Encoding enc = Encoding.GetEncoding("iso-8859-1");

                        // There  might be more data, so store the data received so far.
                        state.sb.Append(enc.GetString(state.buffer, 0, bytesRead));
                        // state.sb is new for each receive, so content holds exactly this read's
                        // bytes as ISO-8859-1 characters, one per byte.
                        content = state.sb.ToString();

                        // Trim buffer
                        int n = state.buffer.Length - 1;
                        // Trailing zero bytes are dropped from the dump by scanning back from the
                        // end of the whole buffer; an all-zero buffer gives an empty dump.
                        while (n >= 0 && state.buffer[n] == 0)
                        {
                            --n;
                        }

                        byte[] buff = new byte[n + 1];
                        Array.Copy(state.buffer, buff, n + 1);

                        // Hex dump in rows of 16 bytes, each row showing the spaced hex and then
                        // the same bytes as text; a 40-byte read gives rows of 16, 16 and 8.
                        int currentIndex = 0;
                        var chunkSizeContent = 16;
                        string contentRaw = "";
                        while (currentIndex <= buff.Length - 1)
                        {
                            byte[] part = new byte[buff.Length - currentIndex >= chunkSizeContent ? chunkSizeContent : buff.Length - currentIndex];
                            Array.Copy(state.buffer, currentIndex, part, 0, buff.Length - currentIndex >= chunkSizeContent ? chunkSizeContent : buff.Length - currentIndex);
                            contentRaw += BitConverter.ToString(part).Replace("-", " ") + "     " + content.Substring(currentIndex, buff.Length - currentIndex >= chunkSizeContent ? chunkSizeContent : buff.Length - currentIndex) + Environment.NewLine;
                            currentIndex += chunkSizeContent;
                        }
                        // The dump goes to the ISO file log. The plain and dumped content are also
                        // queued as bulk log lines, which are written when ExecuteLogBulk runs.
                        ISOLogFile("ReadCallback", "ReadContent", "Content Full Log:" + Environment.NewLine + contentRaw, session);
                        Global.getInstance().LogBulk("LISTENER", "ReadCallback", "ReadContent", "Content:" + content, DateTime.Now, session);
                        Global.getInstance().LogBulk("LISTENER", "ReadCallback", "ReadContent", "Content Full Log:" + contentRaw, DateTime.Now, session);

                        // A fragment left by an earlier read goes in front, so its length prefix
                        // lines up again. It is then cleared, and set again below only if this
                        // data still ends in the middle of a frame.
                        content = pendingContent + content;
                        pendingContent = "";
                        // Fewer than two characters make Substring throw, which the outer catch
                        // logs without a reply.
                        string lengthHeader = content.Substring(0, 2);
                        int totalBytes = Convert.ToInt32(AsciiToHex(lengthHeader), 16);
                        bool sendReply = true;
                        string errorDescription = "";
                        string TranSimID = "";

                        string[] DEIn = null;

                        // The prefix counts the bytes after itself. Equal means exactly one whole
                        // frame, larger means the frame continues in a later read, and smaller
                        // means several frames arrived together.
                        if (totalBytes == content.Length - 2)
                        {
                            string message = content.Substring(2, totalBytes);

                            Global.getInstance().LogBulk("LISTENER", "ReadCallback", "ReadContent", "Content Length Ascii :" + lengthHeader + "," +
                                "Msg Length Dec : " + totalBytes, DateTime.Now, session);

                            try
                            {
                                //Parse ISO Message
                                DEIn = ISO8583.getInstance().Parse(message);
                            }
                            catch (Exception)
                            {
                                // A frame that cannot be parsed gets no reply; an SMS alert goes
                                // to the configured numbers instead.
                                sendReply = false;
                                errorDescription = "Error while parsing ISO Message";
                                Global.getInstance().SendDirectSMS(Global.getInstance().mobileNbrsToAlert, "Couldn't parse ISOMessage, Timestamp=" + DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                            }

                            if (sendReply)
                            {
                                // The log gets its own copy because DEIn is edited in place below
                                // to become the reply.
                                string[] DEInCopy = new string[DEIn.Length];
                                Array.Copy(DEIn, DEInCopy, DEIn.Length);

                                //Push an ISO Log
                                Global.getInstance().pushISOLog(null, DEInCopy, lengthHeader, totalBytes, message, remoteEndpoint, session, true);

                                string messageType = DEIn[129];

                                // The message type decides the path: 0800 network messages, 0100,
                                // 0200 and 0420 requests, and 0110 verification answers; anything
                                // else is dropped.
                                if (messageType != null && messageType.Equals("0800")) // Sign On/Sign Off
                                {
                                    // Writes the queued bulk log lines out immediately for network
                                    // messages.
                                    Global.getInstance().ExecuteLogBulk();

                                    // Network code 301 is answered with 0810 and response code 00,
                                    // with every other element echoed from the request.
                                    if (DEIn[ISO8583.getInstance().HashMapDENbr["Network Management Information Code"]] == "301")
                                    {
                                        DEIn[ISO8583.getInstance().HashMapDENbr["Response Code"]] = "00";
                                        DEIn[129] = "0810";
                                    }
                                    else if (DEIn[ISO8583.getInstance().HashMapDENbr["Network Management Information Code"]] == "001") // Sign ON
                                    {
                                        // Sign-on is answered with 0810 and 00, removes the
                                        // security element from the echoed reply, and starts a new
                                        // random session that every later request uses until the
                                        // next sign-on.
                                        DEIn[ISO8583.getInstance().HashMapDENbr["Response Code"]] = "00";
                                        DEIn[ISO8583.getInstance().HashMapDENbr["Message Security Code"]] = null; //Needs to be removed, as we don't deal with Encryption.
                                        DEIn[129] = "0810";
                                        //New session on each sign on
                                        session = Global.getInstance().RandomString(8);
                                    }
                                    else if (DEIn[ISO8583.getInstance().HashMapDENbr["Network Management Information Code"]] == "002") // Sign Off
                                    {
                                        // Sign-off is answered the same way and raises isSignOff;
                                        // the link is closed only after SendCallback confirms the
                                        // reply was sent.
                                        DEIn[ISO8583.getInstance().HashMapDENbr["Response Code"]] = "00";
                                        DEIn[ISO8583.getInstance().HashMapDENbr["Message Security Code"]] = null; //Needs to be removed, as we don't deal with Encryption.
                                        DEIn[129] = "0810";
                                        isSignOff = true;
                                    }
                                    else
                                    {
                                        // Any other network code is logged and left unanswered.
                                        sendReply = false;
                                        errorDescription = "Unexpected NMIC =/ 001,002,301";
                                    }
                                }
                                else if (messageType != null && (messageType.Equals("0100") || messageType.Equals("0200") || messageType.Equals("0420"))) //Request
                                {
                                    // Requests need a card number from either the PAN element or
                                    // Track 2; a request with neither is dropped without a reply.
                                    if (!string.IsNullOrEmpty(DEIn[ISO8583.getInstance().HashMapDENbr["Primary Account Number (PAN)"]]) || !string.IsNullOrEmpty(DEIn[ISO8583.getInstance().HashMapDENbr["Track 2 Data"]]))
                                    {
                                        string[] Track2DataSplitted = null;
                                        string cardNoFromTrack2 = "";
                                        string cardExpDateFromTrack2 = "";
                                        if (!string.IsNullOrEmpty(DEIn[ISO8583.getInstance().HashMapDENbr["Track 2 Data"]]))
                                        {
                                            // Track 2 is split on '='; if that yields one piece,
                                            // it is upper-cased and split on 'D'. For
                                            // "1234567890123456=2512101" the card is
                                            // "1234567890123456" and the expiry "2512".
                                            Track2DataSplitted = DEIn[ISO8583.getInstance().HashMapDENbr["Track 2 Data"]].Split('=');
                                            if (Track2DataSplitted == null || Track2DataSplitted.Length == 1)
                                            {
                                                Track2DataSplitted = DEIn[ISO8583.getInstance().HashMapDENbr["Track 2 Data"]].ToUpper().Split('D');
                                            }

                                            if (Track2DataSplitted != null)
                                            {
                                                cardNoFromTrack2 = Track2DataSplitted[0];
                                                // Both parts must exist. A Track 2 value with
                                                // neither separator throws here, and the outer catch
                                                // logs it without replying.
                                                cardExpDateFromTrack2 = Track2DataSplitted[1].Substring(0, 4);
                                            }
                                        }

                                        // The PAN element wins when present; Track 2 is only the
                                        // fallback.
                                        string cardNoFinal = string.IsNullOrEmpty(DEIn[ISO8583.getInstance().HashMapDENbr["Primary Account Number (PAN)"]]) ? cardNoFromTrack2 : DEIn[ISO8583.getInstance().HashMapDENbr["Primary Account Number (PAN)"]];

                                        if (!string.IsNullOrEmpty(cardNoFinal))
                                        {
                                            if (messageType.Equals("0100") || messageType.Equals("0200"))
                                            {
                                                // A missing processing code becomes empty, matches
                                                // none of the prefixes and ends in the no-reply
                                                // branch.
                                                string procCode = DEIn[ISO8583.getInstance().HashMapDENbr["Processing Code"]] == null ? "" : DEIn[ISO8583.getInstance().HashMapDENbr["Processing Code"]];
                                                // Codes starting 00 or 01 are pushed as financial
                                                // transactions; codes starting 31, 91 and 92 take
                                                // the other paths below.
                                                if (procCode.StartsWith("01") || procCode.StartsWith("00"))
                                                {
                                                    // All ten elements must be present, or the request
                                                    // is dropped without a reply.
                                                    if (!string.IsNullOrEmpty(DEIn[ISO8583.getInstance().HashMapDENbr["Amount, Transaction"]]) && !string.IsNullOrEmpty(DEIn[ISO8583.getInstance().HashMapDENbr["Currency Code, Transaction"]])
                                                        && !string.IsNullOrEmpty(DEIn[ISO8583.getInstance().HashMapDENbr["Amount, Settlement"]]) && !string.IsNullOrEmpty(DEIn[ISO8583.getInstance().HashMapDENbr["Currency Code, Settlement"]])
                                                        && !string.IsNullOrEmpty(DEIn[ISO8583.getInstance().HashMapDENbr["Conversion Rate, Settlement"]]) && !string.IsNullOrEmpty(DEIn[ISO8583.getInstance().HashMapDENbr["National Point-Of-Service Condition Code (ANSI-defined)"]])
                                                        && !string.IsNullOrEmpty(DEIn[ISO8583.getInstance().HashMapDENbr["Merchant, Type"]]) && !string.IsNullOrEmpty(DEIn[ISO8583.getInstance().HashMapDENbr["Transmission Date and Time"]])
                                                         && !string.IsNullOrEmpty(DEIn[ISO8583.getInstance().HashMapDENbr["Retrieval Reference Number"]]) && !string.IsNullOrEmpty(DEIn[ISO8583.getInstance().HashMapDENbr["Card Acceptor Name/Loc"]]))
                                                    {
                                                        // The card acceptor name/location is cut at fixed
                                                        // offsets below: 23 characters of address, 13 of
                                                        // city, 2 of state and 2 of country. It must be at
                                                        // least 40 characters long, or Substring throws and
                                                        // no reply is sent.
                                                        string MerchType = DEIn[ISO8583.getInstance().HashMapDENbr["Merchant, Type"]];
                                                        string NatPointSerCCode = DEIn[ISO8583.getInstance().HashMapDENbr["National Point-Of-Service Condition Code (ANSI-defined)"]];
                                                        string POSEntry = DEIn[ISO8583.getInstance().HashMapDENbr["Point-of-Service Entry Mode"]];
                                                        string AcquirerIdentificationCode = DEIn[ISO8583.getInstance().HashMapDENbr["Acquirer Institution Identification Code"]];
                                                        string ForwardingInstitutionIdentificationCode = DEIn[ISO8583.getInstance().HashMapDENbr["Forwarding Institution Identification Code"]];
                                                        // Local date followed by local time, later joined
                                                        // with type, trace number and institution codes into
                                                        // OriginalDataElements.
                                                        string OriginalDateTime = DEIn[ISO8583.getInstance().HashMapDENbr["Date, Local Transaction"]] + DEIn[ISO8583.getInstance().HashMapDENbr["Time, Local Transaction"]];
                                                        string SystemTraceAuditNumber = DEIn[ISO8583.getInstance().HashMapDENbr["System Trace Audit Number"]];

                                                        // TransactionType is chosen in order. Code 01 with
                                                        // merchant type 6010 is a cash advance, and 01 with
                                                        // 6011 is ATM. Code 00 is online when character 4 of
                                                        // the national POS condition code is 1 and either
                                                        // characters 8-9 are 24, 25 or 05 or the entry mode
                                                        // starts 06, 09 or 81. Everything else is POS,
                                                        // including 01 with another merchant type. Example:
                                                        // code 000000 with condition code 0000100024 is
                                                        // online.
                                                        TransactionData transactionData = new TransactionData()
                                                        {
                                                            TransactionAmount = DEIn[ISO8583.getInstance().HashMapDENbr["Amount, Transaction"]],
                                                            TransactionCurrency = DEIn[ISO8583.getInstance().HashMapDENbr["Currency Code, Transaction"]],
                                                            SettlementAmount = DEIn[ISO8583.getInstance().HashMapDENbr["Amount, Settlement"]],
                                                            SettlementCurrency = DEIn[ISO8583.getInstance().HashMapDENbr["Currency Code, Settlement"]],
                                                            CardNumber = cardNoFinal,
                                                            ConversionRate = DEIn[ISO8583.getInstance().HashMapDENbr["Conversion Rate, Settlement"]],
                                                            RetrievalReferenceNo = DEIn[ISO8583.getInstance().HashMapDENbr["Retrieval Reference Number"]],
                                                            TransactionDate = DEIn[ISO8583.getInstance().HashMapDENbr["Date, Local Transaction"]],
                                                            TransactionTime = DEIn[ISO8583.getInstance().HashMapDENbr["Time, Local Transaction"]],
                                                            MessageType = DEIn[129],
                                                            SystemTraceAuditNumber = DEIn[ISO8583.getInstance().HashMapDENbr["System Trace Audit Number"]],
                                                            AccountIdentification1 = DEIn[ISO8583.getInstance().HashMapDENbr["Account Identification 1"]],
                                                            TransactionType = (procCode.StartsWith("01") && MerchType.Equals("6010")) ? "C_WalletToCashAdvance" :
                                                                (procCode.StartsWith("01") && MerchType.Equals("6011")) ? "C_WalletToCashATM" :
                                                                (procCode.StartsWith("00") && NatPointSerCCode.Substring(4, 1).Equals("1")
                                                                && (NatPointSerCCode.Substring(8, 2).Equals("24") || NatPointSerCCode.Substring(8, 2).Equals("25")
                                                                || NatPointSerCCode.Substring(8, 2).Equals("05") || (!string.IsNullOrEmpty(POSEntry) && (POSEntry.Substring(0, 2).Equals("06") ||
                                                                POSEntry.Substring(0, 2).Equals("09") || POSEntry.Substring(0, 2).Equals("81"))))) ? "C_WalletToMerchantOnline" : "C_WalletToMerchantPOS",
                                                            MerchantDetails = new MerchantDetails()
                                                            {
                                                                MerchantType = DEIn[ISO8583.getInstance().HashMapDENbr["Merchant, Type"]],
                                                                CardAcceptorIdentificationCode = DEIn[ISO8583.getInstance().HashMapDENbr["Card Acceptor Identification Code"]],
                                                                CardAcceptorTerminalIdentification = DEIn[ISO8583.getInstance().HashMapDENbr["Card Acceptor Terminal Identification"]],
                                                                CardAcceptorNameAndLocation = new CardAcceptorNameAndLocation()
                                                                {
                                                                    Address = DEIn[ISO8583.getInstance().HashMapDENbr["Card Acceptor Name/Loc"]].Substring(0, 23),
                                                                    City = DEIn[ISO8583.getInstance().HashMapDENbr["Card Acceptor Name/Loc"]].Substring(23, 13),
                                                                    State = DEIn[ISO8583.getInstance().HashMapDENbr["Card Acceptor Name/Loc"]].Substring(36, 2),
                                                                    Country = DEIn[ISO8583.getInstance().HashMapDENbr["Card Acceptor Name/Loc"]].Substring(38, 2),
                                                                    InstitutionMerchantNameConsumerName = DEIn[ISO8583.getInstance().HashMapDENbr["Institution/Merchant Name/Consumer Name (FIS-Defined"]]
                                                                }
                                                            },
                                                            AuthorizationLifeCycle = DEIn[ISO8583.getInstance().HashMapDENbr["Authorization Life Cycle (ANSI-defined)"]],
                                                            isHoldTransaction = DEIn[ISO8583.getInstance().HashMapDENbr["Authorization Life Cycle (ANSI-defined)"]] != null,
                                                            POSEntry = POSEntry,
                                                            OriginalDataElements = DEIn[129] + SystemTraceAuditNumber + OriginalDateTime + AcquirerIdentificationCode + ForwardingInstitutionIdentificationCode
                                                        };

                                                        // The session header ties each REST call to the
                                                        // current sign-on.
                                                        var headers = new Dictionary<string, string>
                                                        {
                                                            {"Session", session}
                                                        };

                                                        RestAPIRequest api = new RestAPIRequest
                                                        {
                                                            methodType = "POST",
                                                            headers = headers,
                                                            URL = Global.getInstance().ixriRioWSUrl + "PushTransaction",
                                                            body = Global.getInstance().serializeToJSON(transactionData),
                                                            contentType = "application/JSON"
                                                        };

                                                        // A blocking call; callWebService fills
                                                        // api.response, which is read below.
                                                        Global.getInstance().callWebService(ref api, session);

                                                        //Convert response string to Object
                                                        Response response = null;
                                                        try
                                                        {
                                                            // A response that fails to parse leaves response
                                                            // null and takes the decline branch.
                                                            response = Global.getInstance().deserializeJSON<Response>(api.response);
                                                        }
                                                        catch (Exception)
                                                        {
                                                            Global.getInstance().Log("LISTENER", "ReadCallback", "Exception", "Could not parse response", session);
                                                        }

                                                        // Only the message "pushed" (in any case) with
                                                        // GlobalCode 0 counts as accepted; anything else is
                                                        // answered with response code 06 in the same reply
                                                        // type.
                                                        if (response != null && response.Message.ToLower().Equals("pushed") && response.GlobalCode == 0)
                                                        {
                                                            // The service's notifyUserObj entry is a JSON string
                                                            // inside Data. It is parsed into the object that
                                                            // both NotifyUser and ReverseTransaction receive.
                                                            NotifyUser notifyUser = Global.getInstance().deserializeJSON<NotifyUser>(response.Data["notifyUserObj"]);

                                                            //Check ProcessingTime
                                                            myTimer.Stop();
                                                            double TotalEllapsedTime = myTimer.ElapsedMilliseconds;

                                                            // The limit is chosen from cardConfig by the type
                                                            // decided above; cash advance, ATM and online each
                                                            // have their own, and POS is the fallback.
                                                            double MaxProcessingTime = transactionData.TransactionType.Equals("C_WalletToCashAdvance") ? Global.getInstance().cardConfig.CashAdvance_MaxProcessingTime :
                                                                transactionData.TransactionType.Equals("C_WalletToCashATM") ? Global.getInstance().cardConfig.ATMWithdrawal_MaxProcessingTime :
                                                                transactionData.TransactionType.Equals("C_WalletToMerchantOnline") ? Global.getInstance().cardConfig.Online_MaxProcessingTime : Global.getInstance().cardConfig.POS_MaxProcessingTime;

                                                            // Example: accepted after 2500 ms against a 2000 ms
                                                            // limit gives response 06, and the pushed
                                                            // transaction is reversed; at 2000 ms or less it is
                                                            // approved.
                                                            if (TotalEllapsedTime > MaxProcessingTime)
                                                            {
                                                                //Timeout => error response code
                                                                DEIn[ISO8583.getInstance().HashMapDENbr["Response Code"]] = "06";
                                                                // The reply type is 0110 for a 0100 and 0210
                                                                // otherwise, which here means a 0200.
                                                                DEIn[129] = messageType.Equals("0100") ? "0110" : "0210";

                                                                // On timeout the full ID is still logged when the
                                                                // service returned one.
                                                                if (response != null && response.Data != null && response.Data.ContainsKey("TranSimIDFull"))
                                                                    TranSimID = response.Data["TranSimIDFull"];

                                                                //Timeout => Reverse transaction
                                                                Global.getInstance().ReverseTransaction(session, transactionData, notifyUser);
                                                            }
                                                            else
                                                            {
                                                                //All good : approve
                                                                DEIn[ISO8583.getInstance().HashMapDENbr["Response Code"]] = "00";
                                                                // Approval copies the short TranSimID into the
                                                                // authorization element, keeps the full ID for the
                                                                // ISO log, and notifies the user with the object the
                                                                // service returned.
                                                                DEIn[ISO8583.getInstance().HashMapDENbr["Authorization Identification Response"]] = response.Data["TranSimID"];
                                                                DEIn[129] = messageType.Equals("0100") ? "0110" : "0210";
                                                                TranSimID = response.Data["TranSimIDFull"];
                                                                Global.getInstance().NotifyUser(session, notifyUser.Form, notifyUser.functionName, notifyUser.user, notifyUser.transaction, notifyUser.flag, notifyUser.isCard, notifyUser.isDebit, notifyUser.isPayment, notifyUser.notificationType, transactionData, "", null, true);
                                                            }
                                                        }
                                                        else
                                                        {
                                                            //Error : error response code
                                                            DEIn[ISO8583.getInstance().HashMapDENbr["Response Code"]] = "06";
                                                            // A declined push logs the short TranSimID, if one
                                                            // came back, instead of the full one.
                                                            DEIn[129] = messageType.Equals("0100") ? "0110" : "0210";
                                                            if (response != null && response.Data != null && response.Data.ContainsKey("TranSimID"))
                                                                TranSimID = response.Data["TranSimID"];
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // Any missing element from the list above drops the
                                                        // request without a reply.
                                                        sendReply = false;
                                                        errorDescription = "Missing DE : Proc Code, Amount Transaction, Currency Code Transaction/Settlement , Amount Settlement, PAN, Conversion Rate, National Point Of Service,Transmission Date And Time , Retrieval ref no";
                                                    }
                                                }
                                                else if (procCode.StartsWith("31")) //Balance
                                                {
                                                    {
                                                        // Balance enquiry: the PAN and the account
                                                        // identification (empty when absent) go into the
                                                        // query string of a GET, and the returned Balance
                                                        // becomes the additional amounts element.
                                                        var headers = new Dictionary<string, string>
                                                        {
                                                            {"Session", session}
                                                        };

                                                        RestAPIRequest api = new RestAPIRequest
                                                        {
                                                            methodType = "GET",
                                                            headers = headers,
                                                            URL = Global.getInstance().ixriRioWSUrl + "GetUserBalance?PAN=" + cardNoFinal + "&" +
                                                                "AcctNo=" + (string.IsNullOrEmpty(DEIn[ISO8583.getInstance().HashMapDENbr["Account Identification 1"]]) ? "" : DEIn[ISO8583.getInstance().HashMapDENbr["Account Identification 1"]])
                                                        };

                                                        Global.getInstance().callWebService(ref api, session);

                                                        //Convert response string to Object
                                                        Response response = null;
                                                        try
                                                        {
                                                            response = Global.getInstance().deserializeJSON<Response>(api.response);
                                                        }
                                                        catch (Exception)
                                                        {
                                                            Global.getInstance().Log("LISTENER", "ReadCallback", "Exception", "Could not parse response", session);
                                                        }

                                                        // Here success means the message "success" with
                                                        // GlobalCode 0; anything else, including an
                                                        // unparsable response, replies 06.
                                                        if (response != null && response.Message.ToLower().Equals("success") && response.GlobalCode == 0)
                                                        {
                                                            DEIn[ISO8583.getInstance().HashMapDENbr["Response Code"]] = "00";
                                                            DEIn[ISO8583.getInstance().HashMapDENbr["Additional Amounts"]] = response.Data["Balance"];
                                                            DEIn[129] = messageType.Equals("0100") ? "0110" : "0210";
                                                        }
                                                        else
                                                        {
                                                            DEIn[ISO8583.getInstance().HashMapDENbr["Response Code"]] = "06";
                                                            DEIn[129] = messageType.Equals("0100") ? "0110" : "0210";
                                                        }
                                                    }
                                                }
                                                else if (procCode.StartsWith("91")) //MiniStatement
                                                {
                                                    {
                                                        // The mini statement works like the balance branch,
                                                        // but the returned AdditionalData is copied into the
                                                        // issuer additional data element.
                                                        var headers = new Dictionary<string, string>
                                                        {
                                                            {"Session", session}
                                                        };

                                                        RestAPIRequest api = new RestAPIRequest
                                                        {
                                                            methodType = "GET",
                                                            headers = headers,
                                                            URL = Global.getInstance().ixriRioWSUrl + "GetMiniStatement?PAN=" + cardNoFinal + "&" +
                                                                 "AcctNo=" + (string.IsNullOrEmpty(DEIn[ISO8583.getInstance().HashMapDENbr["Account Identification 1"]]) ? "" : DEIn[ISO8583.getInstance().HashMapDENbr["Account Identification 1"]])
                                                        };

                                                        Global.getInstance().callWebService(ref api, session);

                                                        //Convert response string to Object
                                                        Response response = null;
                                                        try
                                                        {
                                                            response = Global.getInstance().deserializeJSON<Response>(api.response);
                                                        }
                                                        catch (Exception)
                                                        {
                                                            Global.getInstance().Log("LISTENER", "ReadCallback", "Exception", "Could not parse response", session);
                                                        }

                                                        if (response != null && response.Message.ToLower().Equals("success") && response.GlobalCode == 0)
                                                        {
                                                            DEIn[ISO8583.getInstance().HashMapDENbr["Response Code"]] = "00";
                                                            DEIn[ISO8583.getInstance().HashMapDENbr["Additional Data, Private Issuer (FIS-Defined)"]] = response.Data["AdditionalData"];
                                                            DEIn[129] = messageType.Equals("0100") ? "0110" : "0210";
                                                        }
                                                        else
                                                        {
                                                            DEIn[ISO8583.getInstance().HashMapDENbr["Response Code"]] = "06";
                                                            DEIn[129] = messageType.Equals("0100") ? "0110" : "0210";
                                                        }
                                                    }
                                                }
                                                else if (procCode.StartsWith("92")) //TranSim
                                                {
                                                    // Requests with a code starting 92 are accepted only
                                                    // with an entry mode starting 07, and are always
                                                    // declined with response TD after being recorded.
                                                    string POSEntry = DEIn[ISO8583.getInstance().HashMapDENbr["Point-of-Service Entry Mode"]] == null ? "" : DEIn[ISO8583.getInstance().HashMapDENbr["Point-of-Service Entry Mode"]];
                                                    if (!string.IsNullOrEmpty(POSEntry) && POSEntry.Substring(0, 2).Equals("07"))
                                                    {
                                                        // A stricter list than the purchase branch: trace
                                                        // number, terminal identification and account
                                                        // identification are also required.
                                                        if (!string.IsNullOrEmpty(DEIn[ISO8583.getInstance().HashMapDENbr["Amount, Transaction"]]) && !string.IsNullOrEmpty(DEIn[ISO8583.getInstance().HashMapDENbr["Currency Code, Transaction"]])
                                                        && !string.IsNullOrEmpty(DEIn[ISO8583.getInstance().HashMapDENbr["Amount, Settlement"]]) && !string.IsNullOrEmpty(DEIn[ISO8583.getInstance().HashMapDENbr["Currency Code, Settlement"]])
                                                        && !string.IsNullOrEmpty(DEIn[ISO8583.getInstance().HashMapDENbr["Conversion Rate, Settlement"]]) && !string.IsNullOrEmpty(DEIn[ISO8583.getInstance().HashMapDENbr["National Point-Of-Service Condition Code (ANSI-defined)"]])
                                                        && !string.IsNullOrEmpty(DEIn[ISO8583.getInstance().HashMapDENbr["Merchant, Type"]]) && !string.IsNullOrEmpty(DEIn[ISO8583.getInstance().HashMapDENbr["Transmission Date and Time"]])
                                                         && !string.IsNullOrEmpty(DEIn[ISO8583.getInstance().HashMapDENbr["Retrieval Reference Number"]]) && !string.IsNullOrEmpty(DEIn[ISO8583.getInstance().HashMapDENbr["System Trace Audit Number"]])
                                                         && !string.IsNullOrEmpty(DEIn[ISO8583.getInstance().HashMapDENbr["Card Acceptor Terminal Identification"]]) && !string.IsNullOrEmpty(DEIn[ISO8583.getInstance().HashMapDENbr["Account Identification 1"]])
                                                         && !string.IsNullOrEmpty(DEIn[ISO8583.getInstance().HashMapDENbr["Card Acceptor Name/Loc"]]))
                                                        {
                                                            string MerchType = DEIn[ISO8583.getInstance().HashMapDENbr["Merchant, Type"]];

                                                            string NatPointSerCCode = DEIn[ISO8583.getInstance().HashMapDENbr["National Point-Of-Service Condition Code (ANSI-defined)"]];
                                                            // Built like the purchase payload but marked
                                                            // REJECTED with reason A57. Because this branch is
                                                            // reached only with a code starting 92, the type
                                                            // test always ends in POS.
                                                            TransactionData transactionData = new TransactionData()
                                                            {
                                                                TransactionAmount = DEIn[ISO8583.getInstance().HashMapDENbr["Amount, Transaction"]],
                                                                TransactionCurrency = DEIn[ISO8583.getInstance().HashMapDENbr["Currency Code, Transaction"]],
                                                                SettlementAmount = DEIn[ISO8583.getInstance().HashMapDENbr["Amount, Settlement"]],
                                                                SettlementCurrency = DEIn[ISO8583.getInstance().HashMapDENbr["Currency Code, Settlement"]],
                                                                CardNumber = cardNoFinal,
                                                                ConversionRate = DEIn[ISO8583.getInstance().HashMapDENbr["Conversion Rate, Settlement"]],
                                                                RetrievalReferenceNo = DEIn[ISO8583.getInstance().HashMapDENbr["Retrieval Reference Number"]],
                                                                TransactionDate = DEIn[ISO8583.getInstance().HashMapDENbr["Date, Local Transaction"]],
                                                                TransactionTime = DEIn[ISO8583.getInstance().HashMapDENbr["Time, Local Transaction"]],
                                                                MessageType = DEIn[129],
                                                                SystemTraceAuditNumber = DEIn[ISO8583.getInstance().HashMapDENbr["System Trace Audit Number"]],
                                                                AccountIdentification1 = DEIn[ISO8583.getInstance().HashMapDENbr["Account Identification 1"]],
                                                                TransactionType = (procCode.StartsWith("01") && MerchType.Equals("6010")) ? "C_WalletToCashAdvance" :
                                                                (procCode.StartsWith("01") && MerchType.Equals("6011")) ? "C_WalletToCashATM" :
                                                                (procCode.StartsWith("00") && NatPointSerCCode.Substring(4, 1).Equals("1")
                                                                && (NatPointSerCCode.Substring(8, 2).Equals("24") || NatPointSerCCode.Substring(8, 2).Equals("25")
                                                                || NatPointSerCCode.Substring(8, 2).Equals("05") || (!string.IsNullOrEmpty(POSEntry) && (POSEntry.Substring(0, 2).Equals("06") ||
                                                                POSEntry.Substring(0, 2).Equals("09") || POSEntry.Substring(0, 2).Equals("81"))))) ? "C_WalletToMerchantOnline" : "C_WalletToMerchantPOS",
                                                                MerchantDetails = new MerchantDetails()
                                                                {
                                                                    MerchantType = DEIn[ISO8583.getInstance().HashMapDENbr["Merchant, Type"]],
                                                                    CardAcceptorIdentificationCode = DEIn[ISO8583.getInstance().HashMapDENbr["Card Acceptor Identification Code"]],
                                                                    CardAcceptorTerminalIdentification = DEIn[ISO8583.getInstance().HashMapDENbr["Card Acceptor Terminal Identification"]],
                                                                    CardAcceptorNameAndLocation = new CardAcceptorNameAndLocation()
                                                                    {
                                                                        Address = DEIn[ISO8583.getInstance().HashMapDENbr["Card Acceptor Name/Loc"]].Substring(0, 23),
                                                                        City = DEIn[ISO8583.getInstance().HashMapDENbr["Card Acceptor Name/Loc"]].Substring(23, 13),
                                                                        State = DEIn[ISO8583.getInstance().HashMapDENbr["Card Acceptor Name/Loc"]].Substring(36, 2),
                                                                        Country = DEIn[ISO8583.getInstance().HashMapDENbr["Card Acceptor Name/Loc"]].Substring(38, 2),
                                                                        InstitutionMerchantNameConsumerName = DEIn[ISO8583.getInstance().HashMapDENbr["Institution/Merchant Name/Consumer Name (FIS-Defined"]]
                                                                    }
                                                                },
                                                                AuthorizationLifeCycle = DEIn[ISO8583.getInstance().HashMapDENbr["Authorization Life Cycle (ANSI-defined)"]],
                                                                isHoldTransaction = DEIn[ISO8583.getInstance().HashMapDENbr["Authorization Life Cycle (ANSI-defined)"]] != null,
                                                                POSEntry = POSEntry,
                                                                TransactionStatus = "REJECTED",
                                                                ActionReason = "A57"
                                                            };

                                                            //Push a transaction with status REJECTED, then reply declined
                                                            var headers = new Dictionary<string, string>
                                                            {
                                                                {"Session", session}
                                                            };

                                                            RestAPIRequest api = new RestAPIRequest
                                                            {
                                                                methodType = "POST",
                                                                headers = headers,
                                                                URL = Global.getInstance().ixriRioWSUrl + "PushTransaction",
                                                                body = Global.getInstance().serializeToJSON(transactionData),
                                                                contentType = "application/JSON"
                                                            };

                                                            Global.getInstance().callWebService(ref api, session);

                                                            //Convert response string to Object
                                                            Response response = null;
                                                            try
                                                            {
                                                                response = Global.getInstance().deserializeJSON<Response>(api.response);
                                                            }
                                                            catch (Exception)
                                                            {
                                                                Global.getInstance().Log("LISTENER", "ReadCallback", "Exception", "Could not parse response", session);
                                                            }

                                                            // The reply is TD whether or not the push succeeded;
                                                            // success only adds the full TranSimID to the ISO
                                                            // log.
                                                            if (response != null && response.Message.ToLower().Equals("success") && response.GlobalCode == 0)
                                                            {
                                                                //Reply with the appropriate ISO8583 field
                                                                DEIn[ISO8583.getInstance().HashMapDENbr["Response Code"]] = "TD";
                                                                DEIn[129] = messageType.Equals("0100") ? "0110" : "0210";
                                                                TranSimID = response.Data["TranSimIDFull"];
                                                            }
                                                            else
                                                            {
                                                                //Reply with the appropriate ISO8583 field
                                                                DEIn[ISO8583.getInstance().HashMapDENbr["Response Code"]] = "TD";
                                                                DEIn[129] = messageType.Equals("0100") ? "0110" : "0210";
                                                            }
                                                        }
                                                        else
                                                        {
                                                            sendReply = false;
                                                            errorDescription = "Missing DE : Track 2 Data , Amount Transaction, Currency Code Transaction/Settlement , Amount Settlement, PAN, Conversion Rate, National Point Of Service,Transmission Date And Time , Retrieval ref no, System trace audit number, Card acceptor terminal identification, Card Acceptor Name/Loc, Account Identification 1";
                                                        }
                                                    }
                                                    else
                                                    {
                                                        sendReply = false;
                                                        errorDescription = "Unexpected POSEntry /= 07";
                                                    }
                                                }
                                                else
                                                {
                                                    // Any other processing code is dropped without an
                                                    // answer.
                                                    sendReply = false;
                                                    errorDescription = "Unexpected Proc Code /= 01,00,31,91";
                                                }
                                            }
                                            else if (messageType.Equals("0420"))//Repeat Request
                                            {
                                                // Replacement amounts count as present unless empty
                                                // or 42 zeros. When present, the first 12 characters
                                                // become the transaction amount and the next 12 the
                                                // settlement amount: "000000001000000000000900"
                                                // followed by zeros gives "000000001000" and
                                                // "000000000900".
                                                bool isAmountPresent = false;
                                                string replacementAmount = DEIn[ISO8583.getInstance().HashMapDENbr["Replacement Amounts"]];
                                                if (!string.IsNullOrEmpty(replacementAmount) && !replacementAmount.Equals("000000000000000000000000000000000000000000"))
                                                {
                                                    isAmountPresent = true;
                                                }

                                                // These seven elements, including the original data
                                                // elements and the processing code, must be present,
                                                // or the reversal is dropped without a reply.
                                                if (!string.IsNullOrEmpty(DEIn[ISO8583.getInstance().HashMapDENbr["Transmission Date and Time"]])
                                                 && !string.IsNullOrEmpty(DEIn[ISO8583.getInstance().HashMapDENbr["Retrieval Reference Number"]])
                                                 &&  !string.IsNullOrEmpty(DEIn[ISO8583.getInstance().HashMapDENbr["Currency Code, Settlement"]])
                                                 && !string.IsNullOrEmpty(DEIn[ISO8583.getInstance().HashMapDENbr["National Point-Of-Service Condition Code (ANSI-defined)"]])
                                                 && !string.IsNullOrEmpty(DEIn[ISO8583.getInstance().HashMapDENbr["Original Data Elements"]]) && !string.IsNullOrEmpty(DEIn[ISO8583.getInstance().HashMapDENbr["Processing Code"]])
                                                 && !string.IsNullOrEmpty(DEIn[ISO8583.getInstance().HashMapDENbr["Card Acceptor Name/Loc"]]))
                                                {
                                                    string procCode = DEIn[ISO8583.getInstance().HashMapDENbr["Processing Code"]] == null ? "" : DEIn[ISO8583.getInstance().HashMapDENbr["Processing Code"]];
                                                    string MerchType = DEIn[ISO8583.getInstance().HashMapDENbr["Merchant, Type"]];
                                                    string NatPointSerCCode = DEIn[ISO8583.getInstance().HashMapDENbr["National Point-Of-Service Condition Code (ANSI-defined)"]];
                                                    string POSEntry = DEIn[ISO8583.getInstance().HashMapDENbr["Point-of-Service Entry Mode"]];

                                                    // Unlike the purchase payload, amounts come only
                                                    // from the replacement field, and
                                                    // OriginalDataElements is passed through from the
                                                    // request. TimeStamp and the two flags go to the
                                                    // ReverseTransaction endpoint.
                                                    TransactionData transactionData = new TransactionData
                                                    {
                                                        TransactionCurrency = DEIn[ISO8583.getInstance().HashMapDENbr["Currency Code, Transaction"]],
                                                        SettlementCurrency = DEIn[ISO8583.getInstance().HashMapDENbr["Currency Code, Settlement"]],
                                                        CardNumber = cardNoFinal,
                                                        RetrievalReferenceNo = DEIn[ISO8583.getInstance().HashMapDENbr["Retrieval Reference Number"]],
                                                        ReplacementAmountSettlement = isAmountPresent ? replacementAmount.Substring(12, 12) : "",
                                                        ReplacementAmountTransaction = isAmountPresent ? replacementAmount.Substring(0, 12) : "",
                                                        OriginalDataElements = DEIn[ISO8583.getInstance().HashMapDENbr["Original Data Elements"]],
                                                        AccountIdentification1 = DEIn[ISO8583.getInstance().HashMapDENbr["Account Identification 1"]],
                                                        TransactionType = (procCode.StartsWith("01") && MerchType.Equals("6010")) ? "C_WalletToCashAdvance" :
                                                                (procCode.StartsWith("01") && MerchType.Equals("6011")) ? "C_WalletToCashATM" :
                                                                (procCode.StartsWith("00") && NatPointSerCCode.Substring(4, 1).Equals("1")
                                                                && (NatPointSerCCode.Substring(8, 2).Equals("24") || NatPointSerCCode.Substring(8, 2).Equals("25")
                                                                || NatPointSerCCode.Substring(8, 2).Equals("05") || (!string.IsNullOrEmpty(POSEntry) && (POSEntry.Substring(0, 2).Equals("06") ||
                                                                POSEntry.Substring(0, 2).Equals("09") || POSEntry.Substring(0, 2).Equals("81"))))) ? "C_WalletToMerchantOnline" : "C_WalletToMerchantPOS",
                                                        MerchantDetails = new MerchantDetails()
                                                        {
                                                            MerchantType = DEIn[ISO8583.getInstance().HashMapDENbr["Merchant, Type"]],
                                                            CardAcceptorIdentificationCode = DEIn[ISO8583.getInstance().HashMapDENbr["Card Acceptor Identification Code"]],
                                                            CardAcceptorTerminalIdentification = DEIn[ISO8583.getInstance().HashMapDENbr["Card Acceptor Terminal Identification"]],
                                                            CardAcceptorNameAndLocation = new CardAcceptorNameAndLocation()
                                                            {
                                                                Address = DEIn[ISO8583.getInstance().HashMapDENbr["Card Acceptor Name/Loc"]].Substring(0, 23),
                                                                City = DEIn[ISO8583.getInstance().HashMapDENbr["Card Acceptor Name/Loc"]].Substring(23, 13),
                                                                State = DEIn[ISO8583.getInstance().HashMapDENbr["Card Acceptor Name/Loc"]].Substring(36, 2),
                                                                Country = DEIn[ISO8583.getInstance().HashMapDENbr["Card Acceptor Name/Loc"]].Substring(38, 2),
                                                                InstitutionMerchantNameConsumerName = DEIn[ISO8583.getInstance().HashMapDENbr["Institution/Merchant Name/Consumer Name (FIS-Defined"]]
                                                            }
                                                        },
                                                        AuthorizationLifeCycle = DEIn[ISO8583.getInstance().HashMapDENbr["Authorization Life Cycle (ANSI-defined)"]],
                                                        isHoldTransaction = DEIn[ISO8583.getInstance().HashMapDENbr["Authorization Life Cycle (ANSI-defined)"]] != null,
                                                        POSEntry = POSEntry,
                                                        TimeStamp = timestamp,
                                                        isSentTimeStamp = true,
                                                        isNotify = true

                                                    };

                                                    var headers = new Dictionary<string, string>
                                                    {
                                                        {"Session", session}
                                                    };

                                                    // Reversals are posted to ReverseTransaction with
                                                    // the same session header as the other calls.
                                                    RestAPIRequest api = new RestAPIRequest
                                                    {
                                                        methodType = "POST",
                                                        headers = headers,
                                                        URL = Global.getInstance().ixriRioWSUrl + "ReverseTransaction",
                                                        body = Global.getInstance().serializeToJSON(transactionData),
                                                        contentType = "application/JSON"
                                                    };

                                                    Global.getInstance().callWebService(ref api, session);

                                                    //Convert response string to Object
                                                    Response response = null;
                                                    try
                                                    {
                                                        response = Global.getInstance().deserializeJSON<Response>(api.response);
                                                    }
                                                    catch (Exception)
                                                    {
                                                        Global.getInstance().Log("LISTENER", "ReadCallback", "Exception", "Could not parse response", session);
                                                    }

                                                    // Both "reversed" and "no reversal" with GlobalCode
                                                    // 0 are approved with 00, and the transmission time
                                                    // is restamped to now. Any other outcome replies 06,
                                                    // and the reply type is 0430 in both cases.
                                                    if (response != null && (response.Message.ToLower().Equals("reversed") || response.Message.ToLower().Equals("no reversal")) && response.GlobalCode == 0)
                                                    {
                                                        DEIn[ISO8583.getInstance().HashMapDENbr["Transmission Date and Time"]] = DateTime.Now.ToString("MMddHHmmss");
                                                        DEIn[ISO8583.getInstance().HashMapDENbr["Response Code"]] = "00";
                                                        DEIn[129] = "0430";
                                                        TranSimID = response.Data["TranSimIDFull"];
                                                    }
                                                    else
                                                    {
                                                        //Timeout => error response code
                                                        DEIn[ISO8583.getInstance().HashMapDENbr["Response Code"]] = "06";
                                                        DEIn[129] = "0430";
                                                    }
                                                }
                                                else
                                                {
                                                    sendReply = false;
                                                    errorDescription = "Missing DE :   Currency Code Settlement , PAN, Transmission Date And Time , Retrieval ref no";
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Reached when the PAN is absent and Track 2 yields an
                                            // empty card part.
                                            sendReply = false;
                                            errorDescription = "Missing Card Number";
                                        }
                                    }
                                    else
                                    {
                                        // Reached when both the PAN and Track 2 are absent or
                                        // empty.
                                        sendReply = false;
                                        errorDescription = "Missing Card Number";
                                    }
                                }
                                else if (messageType != null && messageType.Equals("0110")) //Response to a CVC validation request
                                {
                                    // Messages of type 0110 are answers to VerifyCVCs requests.
                                    // PAN, account identification, reference, trace number and
                                    // response code must all be present, and each missing one has
                                    // its own log text. None of these messages is ever answered.
                                    Global.getInstance().ExecuteLogBulk();

                                    if (!string.IsNullOrEmpty(DEIn[ISO8583.getInstance().HashMapDENbr["Primary Account Number (PAN)"]]))
                                    {
                                        if (!string.IsNullOrEmpty(DEIn[ISO8583.getInstance().HashMapDENbr["Account Identification 1"]]))
                                        {
                                            if (!string.IsNullOrEmpty(DEIn[ISO8583.getInstance().HashMapDENbr["Retrieval Reference Number"]]))
                                            {
                                                if (!string.IsNullOrEmpty(DEIn[ISO8583.getInstance().HashMapDENbr["System Trace Audit Number"]]))
                                                {
                                                    if (!string.IsNullOrEmpty(DEIn[ISO8583.getInstance().HashMapDENbr["Response Code"]]))
                                                    {
                                                        // Response code 00 or 13 records Approved, SR
                                                        // records Rejected, and anything else records Error.
                                                        // The account identification must parse as a long,
                                                        // or the outer catch logs the error and the result
                                                        // is not stored.
                                                        CVCValidation cvcValidation = new CVCValidation()
                                                        {
                                                            CardNumber = DEIn[ISO8583.getInstance().HashMapDENbr["Primary Account Number (PAN)"]],
                                                            AcctNo = long.Parse(DEIn[ISO8583.getInstance().HashMapDENbr["Account Identification 1"]]),
                                                            RetrievalReferenceNumber = DEIn[ISO8583.getInstance().HashMapDENbr["Retrieval Reference Number"]],
                                                            SystemTraceAuditNumber = DEIn[ISO8583.getInstance().HashMapDENbr["System Trace Audit Number"]],
                                                            Status = string.IsNullOrEmpty(DEIn[ISO8583.getInstance().HashMapDENbr["Response Code"]]) ? "Error" :
                                                            ((DEIn[ISO8583.getInstance().HashMapDENbr["Response Code"]].Equals("00") || DEIn[ISO8583.getInstance().HashMapDENbr["Response Code"]].Equals("13")) ? "Approved" :
                                                            (DEIn[ISO8583.getInstance().HashMapDENbr["Response Code"]].Equals("SR") ? "Rejected" : "Error"))
                                                        };

                                                        // Stored with "response"; the record built here
                                                        // carries the answer's PAN, trace number and
                                                        // reference as received.
                                                        Global.getInstance().updateCVCValidationRequest(cvcValidation, "response");

                                                        sendReply = false;
                                                        errorDescription = "This is a response to a request";
                                                    }
                                                    else
                                                    {
                                                        sendReply = false;
                                                        errorDescription = "This is a response to a request but CVC Validation failed because Response Code is empty";
                                                    }
                                                }
                                                else
                                                {
                                                    sendReply = false;
                                                    errorDescription = "This is a response to a request but CVC Validation failed because System Trace Audit Number is empty";
                                                }
                                            }
                                            else
                                            {
                                                sendReply = false;
                                                errorDescription = "This is a response to a request but CVC Validation failed because Retrieval Reference Number is empty";
                                            }
                                        }
                                        else
                                        {
                                            sendReply = false;
                                            errorDescription = "This is a response to a request but CVC Validation failed because Account Identification 1 is empty";
                                        }
                                    }
                                    else
                                    {
                                        sendReply = false;
                                        errorDescription = "This is a response to a request but CVC Validation failed because Primary Account Number (PAN) is empty";
                                    }
                                }
                                else
                                {
                                    // Every other message type is logged and dropped.
                                    Global.getInstance().ExecuteLogBulk();
                                    sendReply = false;
                                    errorDescription = "Unexpected MTI /= 0800";
                                }
                            }
                        }
                        else if (totalBytes > content.Length - 2)
                        {
                            // The whole text, header included, is kept so the next read can
                            // complete it; a header saying 300 with 120 bytes after it waits for
                            // 180 more.
                            pendingContent = content;
                            sendReply = false;
                            errorDescription = "Waiting for the rest of the message";
                        }
                        else //Messages comming up : 0800/0810/0100/0200
                        {
                            try
                            {
                                string[] DEInTmp = null;

                                // Walks the frames one by one. For 2+10+2+5 = 19 characters: the
                                // first header says 10, so the frame is characters 2-11 and c
                                // becomes 0+1+10 = 11, which the loop's c++ turns into 12, the
                                // next header. That header says 5, so the frame is 14-18, c ends
                                // at 19 and the loop stops.
                                for (int c = 0; c < content.Length; c++)
                                {
                                    string lengthHeaderTmp = content.Substring(c, 2);
                                    int totalBytesTmp = Convert.ToInt32(AsciiToHex(lengthHeaderTmp), 16);
                                    // A frame that runs past the end is kept whole in
                                    // pendingContent for the next read.
                                    if (c + 2 + totalBytesTmp > content.Length)
                                    {
                                        pendingContent = content.Substring(c);
                                        break;
                                    }
                                    string messageTmp = content.Substring(c + 2, totalBytesTmp);

                                    // Adds one less than header plus frame, because the loop's c++
                                    // adds the last one.
                                    c = c + 1 + totalBytesTmp;

                                    DEInTmp = ISO8583.getInstance().Parse(messageTmp);
                                    Global.getInstance().pushISOLog(null, DEInTmp, lengthHeaderTmp, totalBytesTmp, messageTmp, remoteEndpoint, session, true);
                                }

                                // These frames are parsed and logged only, never answered.
                                sendReply = false;
                                errorDescription = "Messages when communication was lost";
                            }
                            catch (Exception)
                            {
                                // A parse failure or bad header anywhere in the walk ends here
                                // with an SMS alert; frames before it have already been logged.
                                sendReply = false;
                                errorDescription = "Length (" + totalBytes + ") not equal to bytes read (" + (content.Length - 2) + ")";
                                Global.getInstance().SendDirectSMS(Global.getInstance().mobileNbrsToAlert, "Invalid Length Parsing, Timestamp=" + DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                            }
                        }

                        if (sendReply)
                        {
                            // Reply uses the local handler, the socket the data arrived on.
                            Reply(handler, DEIn, TranSimID);
                            Global.getInstance().LogBulk("LISTENER", "ReadCallback", "End", "Read Content and replied to client", DateTime.Now, session);
                            Thread.Sleep(100);
                            Global.getInstance().ExecuteLogBulk();
                        }
                        else
                        {
                            Global.getInstance().Log("LISTENER", "ReadCallback", "End", "Read Content and didn't reply to client because : " + errorDescription, session);
                        }
                    }
                    else
                    {
                        // Zero bytes after a successful receive means the peer closed its side. It
                        // is only logged here; IsConnected performs the disconnect.
                        Global.getInstance().Log("LISTENER", "ReadCallback", "End", "0 Bytes received, session was shutdown by provider. Should disconnect and accept new connection", session);
                    }

                }
                else
                {
                    // Reached when a client is queued on the listener or the link has already been
                    // marked down; the read is not processed and the event stays unset.
                    Global.getInstance().Log("LISTENER", "ReadCallback", "End", "0 Bytes received, session was shutdown by provider. Should disconnect and accept new connection", session);
                }

            }
            catch (InstanceException ie)
            {
                LogFile("ReadCallback", "InstanceException", ie.Message, session);
            }
            catch (Exception e)
            {
                Global.getInstance().Log("LISTENER", "ReadCallback", "Error", e.Message, session);
            }
        }

        /// <summary>
        /// Builds the reply from the edited element array, adds the two-byte length prefix and
        /// starts an asynchronous send; completion and sign-off follow in SendCallback. DE[129]
        /// must already hold the reply type, since Build takes it as its own argument.
        /// </summary>
        private static void Reply(Socket handler, string[] DE, string TranSimID)
        {
            try
            {
                Encoding enc = Encoding.GetEncoding("iso-8859-1");

                string message = ISO8583.getInstance().Build(DE, DE[129]);

                // Same two-byte big-endian prefix as in VerifyCVCs: a 300-character reply starts
                // with bytes 0x01 and 0x2C.
                int length = message.Length;
                byte[] bytes = new byte[2];
                bytes[0] = (byte)(length >> 8);
                bytes[1] = (byte)length;

                string lengthHeader = enc.GetString(bytes);

                Global.getInstance().LogBulk("LISTENER", "Reply", "Start", "Sending reply : " + lengthHeader + message, DateTime.Now, session);

                byte[] byteData = enc.GetBytes(lengthHeader + message);

                // The buffer is attached so SendCallback can dump exactly what was sent.
                SendCallBackStateObject sendState = new SendCallBackStateObject
                {
                    Process = "LISTENER",
                    handler = handler,
                    buffer = byteData
                };

                handler.BeginSend(byteData, 0, byteData.Length, 0,
                    new AsyncCallback(SendCallback), sendState);

                // Logged as sent as soon as the send has started. TranSimID links the ISO log
                // entry to the transaction and stays empty when no ID was returned.
                Global.getInstance().pushISOLog(TranSimID, DE, lengthHeader, length, message, remoteEndpoint, session, true);
                Global.getInstance().LogBulk("LISTENER", "Reply", "End", "Sent", DateTime.Now, session);

            }
            catch (InstanceException ie)
            {
                LogFile("Reply", "InstanceException", ie.Message, session);
            }
            catch (Exception e)
            {
                Global.getInstance().Log("LISTENER", "Reply", "Error", e.Message, session);
            }
        }

        /// <summary>
        /// Completes a send started by Reply or VerifyCVCs and writes a hex dump of the sent bytes
        /// to the ISO file log. If a sign-off reply was pending, it raises isSignOffSocket so
        /// IsConnected closes the link. Every error, not only InstanceException, goes to the file
        /// log.
        /// </summary>
        private static void SendCallback(IAsyncResult ar)
        {
            try
            {
                // Retrieve the socket from the state object.
                SendCallBackStateObject sendState = (SendCallBackStateObject)ar.AsyncState;
                Global.getInstance().LogBulk(sendState.Process, "SendCallback", "Start", "Sending server data", DateTime.Now, session);

                Socket handler = sendState.handler;

                // Complete sending the data to the remote device.
                int byteSent = handler.EndSend(ar);

                // There  might be more data, so store the data received so far.

                Encoding enc = Encoding.GetEncoding("iso-8859-1");
                // Only the first byteSent bytes are decoded, but the dump below walks the buffer
                // up to its last non-zero byte.
                sendState.sb.Append(enc.GetString(sendState.buffer, 0, byteSent));

                String content = sendState.sb.ToString();

                // Trim buffer
                int n = sendState.buffer.Length - 1;
                while (n >= 0 && sendState.buffer[n] == 0)
                {
                    --n;
                }

                byte[] buff = new byte[n + 1];
                Array.Copy(sendState.buffer, buff, n + 1);

                int currentIndex = 0;
                var chunkSizeContent = 16;
                string contentRaw = "";
                while (currentIndex <= buff.Length - 1)
                {
                    byte[] part = new byte[buff.Length - currentIndex >= chunkSizeContent ? chunkSizeContent : buff.Length - currentIndex];
                    Array.Copy(sendState.buffer, currentIndex, part, 0, buff.Length - currentIndex >= chunkSizeContent ? chunkSizeContent : buff.Length - currentIndex);
                    contentRaw += BitConverter.ToString(part).Replace("-", " ") + "     " + content.Substring(currentIndex, buff.Length - currentIndex >= chunkSizeContent ? chunkSizeContent : buff.Length - currentIndex) + Environment.NewLine;
                    currentIndex += chunkSizeContent;
                }
                // The sent bytes go to the same ISO file log as the received dumps, so one day's
                // file holds both directions in order of completion.
                ISOLogFile("SendCallback", "SentContent", "Content Full Log:" + Environment.NewLine + contentRaw, session);

                if (isSignOff)
                {
                    Global.getInstance().Log(sendState.Process, "SendCallback", "SignOFF", "Should Disconnect", session);
                    // The disconnect waits until this point so the 0810 sign-off reply has been
                    // handed to the socket before IsConnected closes it.
                    isSignOffSocket = true;
                }
                Global.getInstance().LogBulk(sendState.Process, "SendCallback", "End", " Sent", DateTime.Now, session);
            }
            catch (InstanceException ie)
            {
                LogFile("SendCallback", "InstanceException", ie.Message, session);
            }
            catch (Exception e)
            {
                LogFile("SendCallback", "InstanceException", e.Message, session);
            }
        }
    }
}
