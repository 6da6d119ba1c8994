/*
 * Runs a TCP point-of-sale link as a Windows service or from the command line, where Main takes
 * one switch to install, uninstall, start, stop, check or run the server in the console. The
 * server thread listens on a configured port and hands each accepted client to its own background
 * thread. Each handler sends a link-start record and then reads messages. For each message it
 * reloads the guest account file under a lock, splits the text into two-letter-keyed command
 * blocks, and answers room or name lookups or acknowledges charge postings. A further thread
 * writes each posting as one text file per sale. All threads share the static helper, account
 * list, listener and stop flag.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Collections.Generic;
using System.Configuration.Install;

namespace pos_interface
{
    /// <summary>
    /// Acts as the ServiceBase that the service control manager starts and also holds all server
    /// state. That state is static, so the listener thread and the connection threads see the same
    /// objects.
    /// </summary>
    class Program : ServiceBase
    {
        /// <summary>
        /// Thread running TCPServer in service mode. It is created in OnStart and aborted in
        /// OnStop, so OnStop depends on OnStart having run first.
        /// </summary>
        private Thread run = null;
        /// <summary>
        /// Name that getService, IsServiceInstalled and IsServiceRunning use when looking the
        /// service up through the service control manager.
        /// </summary>
        static string serviceName = "Satin Pos";
        /// <summary>
        /// Guest accounts, one dictionary per line of the account file, keyed by names such as
        /// room, account number and guest name. The whole list is replaced on every received
        /// message.
        /// </summary>
        static List<Dictionary<string, string>> accounts = new List<Dictionary<string, string>>();
        /// <summary>
        /// The TCPServer loop reads this only after an accept returns, so setting it alone does not
        /// end a blocked AcceptTcpClient.
        /// </summary>
        static bool pleaseStop = false;
        /// <summary>
        /// Logging, configuration, ID and path helper used by all threads. It is built in Main so
        /// the command-line branches can log, and built again at the start of TCPServer.
        /// </summary>
        static Library.G g = null;
        /// <summary>
        /// Set by TCPServer and closed by OnStop, which throws a NullReferenceException if
        /// TCPServer has not created it yet.
        /// </summary>
        static TcpListener listener = null;
        /// <summary>
        /// Serializes the copy-and-load of the account file so that two connections never copy onto
        /// the same temporary file at the same time.
        /// </summary>
        static object accountsLock = new object();

        public Program()
        {
            ServiceName = "Satin Senpos Pos";
        }

        static int Main(string[] args)
        {
            // Created first so that every command-line branch below can write to the log.
            g = new Library.G("pos", "pos.txt", Library.G.getExecutablePath());

            ServiceController serviceCtl = null;

            // Registers the event source in the Application log on first run. Creating a source
            // needs administrative rights, so the first launch must be elevated.
            if (!EventLog.SourceExists("Satin")) EventLog.CreateEventSource("Satin", "Application");
            // An exception escaping any thread is reported on the console by its message only,
            // with no stack trace.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomainUnhandledException;

            // Check if we are running in command line mode
            if (!(Environment.UserInteractive || args.Length > 0)) // running as service
            {
                // Write log
                EventLog.WriteEntry("Satin", "Satin Interface Starting", EventLogEntryType.Information, 0);
                // Fire up the service
                Run(new Program());
                // This branch is reached when the process is not interactive and has no arguments,
                // which is how the service control manager launches it. Run blocks until the
                // service stops, so 0 is returned only after shutdown.
                return 0;
            }                

            // Interactive use needs exactly one switch. No switch or several switches print the
            // usage text and return 0.
            if (args.Length != 1)
            {
                PrintUsage();
                return 0;
            }

            switch (args[0])
            {
                // Runs the installer classes of this executable through InstallHelper, then stops
                // any running instance and starts the service again.
                case "-i":
                case "--install":
                    // First install the service
                    ManagedInstallerClass.InstallHelper(new string[] { Assembly.GetExecutingAssembly().Location });
                    g.WriteLog("Service Installed");
                    // Get its service controler reference
                    serviceCtl = getService();
                    // If it is running stop it and wait for it to stop
                    if (serviceCtl != null)
                    {
                        // Stopping first is required because ServiceController.Start throws
                        // InvalidOperationException on a service that is already running.
                        if (serviceCtl.Status == ServiceControllerStatus.Running)
                        {
                            serviceCtl.Stop();
                            g.WriteLog("Service Stopping");
                            try
                            {
                                // WaitForStatus throws a timeout exception if Stopped is not
                                // reached within 5 seconds. The catch then returns -1, and the
                                // restart below never happens.
                                serviceCtl.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 5));
                            }
                            catch
                            {
                                return -1;
                            }
                        }

                        // and fire it up
                        serviceCtl.Start(args);
                        g.WriteLog("Service Starting");
                    }
                   break;
                case "-u":
                case "--uninstall":
                    // The /u switch makes InstallHelper run the same installers in uninstall mode,
                    // which removes the service registration.
                    ManagedInstallerClass.InstallHelper(new string[] { "/u", Assembly.GetExecutingAssembly().Location });
                    g.WriteLog("Service Uninstalled");
                    break;
                case "-r":
                case "--run":
                    // Asks the service control manager to start the installed service. The switch
                    // array is forwarded as start arguments, but OnStart does not read them.
                    serviceCtl = getService();                    
                    if (serviceCtl != null)
                    {
                        serviceCtl.Start(args);
                        g.WriteLog("Service Starting");
                       
                    }
                    else
                    {
                        g.WriteLog("Service does not exist");
                    }
                    break;
                case "-s":
                case "--stop":
                    // Stop the service
                    serviceCtl = getService();
                    if (serviceCtl != null)
                    {                       
                        if (serviceCtl.Status == ServiceControllerStatus.Running)
                        {
                            serviceCtl.Stop();
                            g.WriteLog("Service Stopping");
                            try
                            {
                                serviceCtl.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 5));
                            }
                            catch
                            {
                                return -1;
                            }
                        }
                    }
                    else
                    {
                        g.WriteLog("Service does not exist");
                    }
                    return 0;                    
                case "-c":
                case "--console":
                    // Runs the server on this thread, so Main stays inside TCPServer while it
                    // listens.
                    ConsoleMode();
                    break;
                case "-t":
                case "--task":
                    // The result goes to the log through the helper, not to the console.
                    g.WriteLog(IsServiceRunning() ? "Service is running" : "Service is not running");
                    break;
                default:
                    PrintUsage();
                    break;
            }     
            return 0;
        }

        /// <summary>
        /// Reading Status queries the service control manager and throws InvalidOperationException
        /// when no service has that name. That exception and any other one count as not installed.
        /// </summary>
        private static bool IsServiceInstalled()
        {
            using (ServiceController controller = new ServiceController(serviceName))
            {
                try
                {
                    ServiceControllerStatus status = controller.Status;
                }
                catch (InvalidOperationException)
                {
                    return false;
                }
                catch (Exception)
                {
                    return false;
                }
                return true;
            }
        }

        private static bool IsServiceRunning()
        {
            using (ServiceController controller = new ServiceController(serviceName))
            {
                // Checked first so the Status read below is never made on a missing service, which
                // would throw.
                if (!IsServiceInstalled())
                    return false;

                return controller.Status == ServiceControllerStatus.Running;
            }
        }

        /// <summary>
        /// Polls every 500 ms for at most 60 rounds, about 30 seconds, printing a dot each round.
        /// Refresh is needed because Status is cached after the first read. Throws
        /// InvalidOperationException if the target status is never reached.
        /// </summary>
        private static void WaitForStatusChange(ServiceController serviceController, ServiceControllerStatus newStatus)
        {
            int counter = 0;
            while (serviceController.Status != newStatus && counter < 60)
            {
                Thread.Sleep(500);                
                serviceController.Refresh();
                counter++;
                Console.Write(".");
            }
            Console.WriteLine("");

            if (serviceController.Status != newStatus)
            {
                throw new InvalidOperationException("Failed to change status of service");
            }
        }

        
        /// <summary>
        /// Scans every installed service for an exact, case-sensitive name match and returns null
        /// when none matches. Callers can therefore test for absence without catching exceptions.
        /// </summary>
        static ServiceController getService()
        {
            ServiceController[] services = ServiceController.GetServices();
            foreach (ServiceController s in services)
            {
                if (s.ServiceName == serviceName)
                {
                    return s;
                }
            }
            return null;
        }

        /// <summary>
        /// Service initialization
        /// </summary>
        private void InitializeComponent()
        {
            ServiceName = serviceName;
        }

        /// <summary>
        /// Starts from console
        /// </summary>
        static void ConsoleMode()
        {
            TCPServer();
        }

        /// <summary>
        /// Prints command line options
        /// </summary>
        static void PrintUsage()
        {
            Console.WriteLine("Available command line arguments:");
            Console.WriteLine("     -i, --install   : installs the service");
            Console.WriteLine("     -u, --uninstall : uninstalls the service");
            Console.WriteLine("     -r, --run       : runs the service");
            Console.WriteLine("     -s, --stop      : stops the service");
            Console.WriteLine("     -c, --console   : runs the server in console mode");
            Console.WriteLine("     -t, --task      : checks if service is running");
        }

        /// <summary>
        /// Prints header
        /// </summary>
        static void PrintHeader()
        {
            Console.WriteLine("==========================================");
            Console.WriteLine("   Satin Interface Service");        
            Console.WriteLine("==========================================");
            Console.WriteLine("");
        }

        /// <summary>
        /// Unhandled exception logger
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        static void CurrentDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Only the message reaches the console; nothing is written to the log.
            Console.WriteLine(((Exception)e.ExceptionObject).Message);
        }

        /// <summary>
        /// These public wrappers let code outside the class drive the protected service callbacks
        /// directly.
        /// </summary>
        public void Start()
        {
            OnStart(new string[] { });
        }

        public void End()
        {
            OnStop();
        }


        // Service onSTART
        protected override void OnStart(string[] args)
        {
            // The server runs on its own thread because OnStart must return promptly, or the
            // service control manager reports the start as failed.
            run = new Thread(new ThreadStart(TCPServer));
            run.Start();                     
        }

        // Service onSTOP
        protected override void OnStop()
        {
            // The flag is set first, then the server thread is aborted and the listener closed.
            // Client threads are background threads and do not hold the process open.
            pleaseStop = true;
            run.Abort();
            listener.Stop();
        }

        private static void write(string message)
        {
            g.WriteLog(message);
        }


        static void TCPServer()
        {
            g = new Library.G("pos", "pos.txt", Library.G.getExecutablePath());
            // The port comes from the config key port, with 5100 as the default. A non-numeric
            // value makes int.Parse throw before anything listens.
            int port = int.Parse(g.getConfig("port", "5100"));
            write(Library.G.getAssemblyVersion());

            // IPAddress.Any binds the listener on every local interface.
            listener = new TcpListener(IPAddress.Any, port);
            listener.Start();

            while (!pleaseStop)
            {
                write("Waiting for a connection on port [" + port.ToString() + "]");                    
                // Blocks until a client connects. pleaseStop is checked again only after this call
                // returns.
                TcpClient client = listener.AcceptTcpClient();
                write("Connected!");

                // Create thread to handle communication 
                Thread t = new Thread(new ParameterizedThreadStart(BePozConnection));
                // Background threads do not keep the process alive, so open connections end when
                // the process does.
                t.IsBackground = true;
                t.Start(client);
            }
            listener.Stop();                
        }


        /// <summary>
        /// Handles one client for the life of its connection. It sends a link-start record, then
        /// repeatedly reads a message and answers each command block in it. It closes the socket
        /// when a read times out, fails or yields no text.
        /// </summary>
        static void BePozConnection(Object oClient)
        {
            
            TcpClient tcpClient = null;

            try
            {
                tcpClient = (TcpClient)oClient;
                // Receive throws after 5000 ms of silence. The inner catch then closes the client,
                // which ends an idle connection.
                tcpClient.Client.ReceiveTimeout = 5000;

                Socket socket = tcpClient.Client;
                // A read that fills all 256 bytes may be partial, so another read follows. For
                // example, 300 bytes arriving together come back as 256 then 44 and are joined
                // before the shorter read ends the loop.
                byte[] data = new byte[256];

                // Send LS command                
                string message = "LS|DA" + FidelioDate() + "|TI" + FidelioTime() + "|";
                // Every outgoing record is ASCII, framed between character codes 2 and 3. At
                // 14:05:09 local time the TI field reads TI140509.
                byte[] msg = System.Text.Encoding.ASCII.GetBytes((char)2 + message + (char)3);
                socket.Send(msg);
                write("Sent:" + message);

                // Listen for commands
                while (true)
                {
                    // Fetch data 
                    message = "";
                    int bytes = 0;
                    bool asking = true;
                    while (asking)
                    {
                        try
                        {
                            bytes = socket.Receive(data, data.Length, 0);
                            message = message + System.Text.Encoding.ASCII.GetString(data, 0, bytes);
                                      
                            // A one-byte read discards everything gathered so far and reading
                            // continues. A zero-byte read, meaning the peer closed, is shorter
                            // than the buffer and ends the read loop.
                            if (bytes == 1) message = "";
                            else if ((bytes < data.Length) || (bytes == 0))
                            {
                                asking = false;
                            }
                        }
                        catch (Exception ex)
                        {                            
                            write("Exception:" + ex.Message);
                            tcpClient.Close();
                            asking = false;
                            return;
                        }                        
                    }

                    // Any data
                    if (message.Trim().Length > 0)
                    {
                     
                        // Only text containing something besides whitespace reaches this point. An
                        // empty or whitespace-only read, such as the zero-byte read after the peer
                        // closes, breaks the outer loop.
                        write("received: " + message);
                        // The trailing backslash is added so the account paths below join
                        // correctly in whichever form the home directory is returned.
                        string satinHome = Library.G.getSatinHome(".\\");
                        if (!satinHome.EndsWith("\\"))
                            satinHome = satinHome + "\\";
                        bool allowed = true;

                        string reply = "";

                        try
                        {
                            lock (accountsLock)
                            {
                                // The live file is copied over a temporary file and parsed from
                                // that copy, inside accountsLock so two connections never write
                                // the temporary file together. Because the list is reloaded on
                                // every message, account changes take effect without a restart.
                                File.Copy(satinHome + "external\\satin-accounts.txt", satinHome + "external\\satin-accounts.tmp", true);
                                accounts = loadAccounts(satinHome + "external\\satin-accounts.tmp");
                            }
                        }
                        catch (Exception ex)
                        {
                            write("Error reading pos accounts file: " + ex.Message);
                            // Any failure here, such as a missing file or a line with a repeated
                            // key, sends a server-error record and closes the connection. The
                            // return then ends the handler.
                            reply = "PA|ASUR|CTSERVER ERROR|";
                            socket.Send(System.Text.Encoding.ASCII.GetBytes((char)2 + reply + (char)3));
                            tcpClient.Close();
                            allowed = false;
                            return;
                        }


                        if (allowed)
                        {
                            // Each two-letter record in the message becomes one block. The blocks
                            // are answered in order, with at most one reply each.
                            List<Dictionary<string, string>> blocks = processMessage(message);
                            foreach (Dictionary<string, string> command in blocks)
                            {
                                if (command.ContainsKey("XX"))
                                {
                                    // LS, LA, LR and LD produce an empty reply, which is logged
                                    // but not sent.
                                    if (command["XX"] == "LS")
                                    {
                                        reply = ""; // Capability check
                                    }
                                    else if (command["XX"] == "LA")  // Login
                                    {
                                        reply = ""; // logged OK
                                    }
                                    else if (command["XX"] == "LR" || command["XX"] == "LD")  // Session
                                    {
                                        reply = "";
                                    }
                                    else if (command["XX"] == "PR")  // Price Request 
                                    {

                                        // With a PI field, the PR record is a lookup by room or
                                        // name. Without one, it is a charge posting.
                                        if (command.ContainsKey("PI"))
                                        {
                                            string room = command["PI"];
                                            bool found = false;
                                            int intRoom = -1;
                                            // A numeric PI is compared as an integer, so PI0101
                                            // finds room 101. An account line whose room is
                                            // missing or not numeric makes this lookup throw, and
                                            // the outer catch then closes the connection.
                                            if (int.TryParse(room, out intRoom))
                                            {
                                                write("search for room " + intRoom.ToString());
                                                // The loop does not stop at a match, so with several
                                                // matches the last matching account in the file
                                                // supplies the reply.
                                                foreach (Dictionary<string, string> dict in accounts)
                                                {
                                                   
                                                    if (int.Parse(dict["room"]) == intRoom)
                                                    {                                                        
                                                        found = true;
                                                        reply = "RN" + dict["room"] + "|G#" + dict["account number"] + "|GN" + dict["guest name"] + "|";
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                foreach (Dictionary<string, string> dict in accounts)
                                                {                                                    
                                                    // Otherwise PI is matched as a case-insensitive
                                                    // substring of the guest name, so PIsmi matches a
                                                    // guest named Smith. The last match wins here too.
                                                    if (dict["guest name"].ToLower().Contains(room.ToLower()))
                                                    {
                                                        found = true;
                                                        reply = "RN" + dict["room"] + "|G#" + dict["account number"] + "|GN" + dict["guest name"] + "|";
                                                    }
                                                }
                                            }

                                            if (found)
                                            {
                                                // Each field is prepended, so the fields end up in
                                                // reverse order of these lines. With ID7, WS2 and
                                                // SO3, the reply is PL|ID7|WS2|SO3|RN…|G#…|GN…|.
                                                if (command.ContainsKey("SO")) reply = "SO" + command["SO"] + "|" + reply;
                                                if (command.ContainsKey("WS")) reply = "WS" + command["WS"] + "|" + reply;
                                                if (command.ContainsKey("ID")) reply = "ID" + command["ID"] + "|" + reply;

                                                reply = "PL|" + reply;
                                            }
                                            else
                                            {
                                                if (command.ContainsKey("SO")) reply = "SO" + command["SO"] + "|" + reply;
                                                if (command.ContainsKey("WS")) reply = "WS" + command["WS"] + "|" + reply;
                                                if (command.ContainsKey("ID")) reply = "ID" + command["ID"] + "|" + reply;

                                                // With no match, reply is still empty here. The
                                                // record therefore becomes PA|, then the echoed ID,
                                                // WS and SO, then the fixed not-found status and
                                                // text.
                                                reply = "PA|" + reply +"ASNG|CTINVALID ROOM|";
                                            }
                                        }
                                        else
                                        {
                                            // Post transaction:
                                            Thread t = new Thread(new ParameterizedThreadStart(WriteBill));
                                            t.Start(command);

                                            reply = "PA|ASOK|";

                                            if (command.ContainsKey("RN")) reply = reply + "RN" + command["RN"] + "|";
                                            if (command.ContainsKey("G#")) reply = reply + "G#" + command["G#"] + "|";
                                            if (command.ContainsKey("SO")) reply = reply + "SO" + command["SO"] + "|";
                                            if (command.ContainsKey("DA")) reply = reply + "DA" + command["DA"] + "|";
                                            if (command.ContainsKey("TI")) reply = reply + "TI" + command["TI"] + "|";
                                        }                                            
                                    }
                                    else
                                    {
                                        // Unknown
                                        reply = "PA|ASUR|CTUNKNOWN COMMAND|";
                                    }
                                    write("Sent:" + reply);
                                    if (reply != "")
                                    {
                                        msg = System.Text.Encoding.ASCII.GetBytes((char)2 + reply + (char)3);
                                        socket.Send(msg, msg.Length, 0);
                                    }
                                    
                                }
                                else
                                {
                                    // Unknown
                                    reply = "PA|ASUR|CTUNKNOWN COMMAND|";
                                    write("Sent:" + reply);
                                    msg = System.Text.Encoding.ASCII.GetBytes((char)2 + reply + (char)3);
                                    socket.Send(msg, msg.Length, 0);
                                }
                            }                                                        
                        }
                    }
                    else
                    {
                        // Did not receive anything thread should terminate
                        break;
                    }
                }
                // Reached when a read produced no text. The client is closed and the thread ends.
                tcpClient.Close();

            }
            catch (Exception ex)
            {
                // Catches anything thrown outside the read catch and the account-file catch, such
                // as a send on a closed socket or a lookup on an account line lacking a key. The
                // client is closed only if it is still connected.
                write("Error with Connection: " + ex.Message);
                if (tcpClient != null)
                    if (tcpClient.Connected)
                        tcpClient.Close();
            }  
                    
        }



        /// <summary>
        /// Runs on its own thread for each posting record. For each of S1 to S9 present, the amount
        /// is the S value in cents plus the matching T tax in cents. S1=1250 with T1=125 gives
        /// 12.50 + 1.25, written as amount=13.75. Values that fail to parse count as 0.
        /// </summary>
        static void WriteBill(Object oCommand)
        {
            Dictionary<string, string> command = (Dictionary<string, string>)oCommand;

            for (int counter = 1; counter < 10; counter++) // Up to nine sales per message
            {
                if (command.ContainsKey("S" + counter.ToString()))
                {
                    double total = 0;
                    if (!double.TryParse(command["S" + counter.ToString()], out total)) total = 0;
                    total = total / 100;

                    double tax = 0;

                    if (command.ContainsKey("T" + counter.ToString()))
                    {
                        if (!double.TryParse(command["T" + counter.ToString()], out tax)) tax = 0;
                        total = total + tax / 100;
                    }

                    string message = "type=posting|";
                    // Each sale line gets a fresh ID from the helper, and that ID also names its
                    // output file, so the lines of one message land in separate files.
                    string trans = g.GetID(true);
                    message = message + "serial number=" + trans + "|";
                    if (command.ContainsKey("RN")) message = message + "room=" + command["RN"] + "|";
                    if (command.ContainsKey("G#")) message = message + "account number=" + command["G#"] + "|";
                    if (command.ContainsKey("SO")) message = message + "sales outlet=" + command["SO"] + "|";
                    message = message + "item code=S" + counter.ToString() +"|";
                    if (command.ContainsKey("S" + counter.ToString())) message = message + "amount=" + total.ToString("F2") + "|";
                    if (command.ContainsKey("C#")) message = message + "check number=" + command["C#"] + "|";
                    // A DA value of at least six characters in yyMMdd form becomes
                    // date=20yy-MM-dd, and shorter values are left out. TI is converted the same
                    // way, so TI143005 gives time=14:30:05.
                    if (command.ContainsKey("DA") && command["DA"].Length >= 6) message = message + "date=20" + command["DA"].Substring(0, 2) + "-" + command["DA"].Substring(2, 2) +"-" + command["DA"].Substring(4, 2) + "|";
                    if (command.ContainsKey("TI") && command["TI"].Length >= 6) message = message + "time=" + command["TI"].Substring(0, 2) + ":" + command["TI"].Substring(2, 2) +":" + command["TI"].Substring(4, 2) + "|";

                    write(message);
                    // FileMode.Create overwrites any file already named with the same ID in the
                    // external folder under the helper's file path.
                    StreamWriter sw = new StreamWriter(File.Open(g.filepath + "external\\POS" + trans + ".txt", FileMode.Create));                    
                    sw.WriteLine(message);
                    sw.Close();
                }
            }            
        }


        /// <summary>
        /// Reads the whole file into one dictionary per line, so room=101|guest name=Smith yields
        /// the keys room and guest name. Fields without exactly one = are dropped. An empty line
        /// adds an empty dictionary. A key repeated on one line, or a missing file, throws to the
        /// caller.
        /// </summary>
        static List<Dictionary<string, string>> loadAccounts(string path)
        {
            List<Dictionary<string, string>> result = new List<Dictionary<string, string>>();
            StreamReader sr = new StreamReader(File.Open(path, FileMode.Open));
            while (!sr.EndOfStream)
            {
                string line = sr.ReadLine();
                string[] fields = line.Split(new char[] { '|' });

                Dictionary<string, string> account = new Dictionary<string, string>();

                foreach (string field in fields)
                {
                    string[] pair = field.Split(new char[] { '=' });
                    if (pair.Length == 2) account.Add(pair[0], pair[1]);

                }

                result.Add(account);
            }
            sr.Close();
            return result;
        }


        /// <summary>
        /// Splits on | and on character codes 1, 2 and 3, so framing characters also act as
        /// separators. A field of exactly two characters starts a new block stored under XX. A
        /// longer field adds its first two characters as key and the rest as value, and shorter
        /// fields are skipped. PR|PI101|SO3 gives one block {XX=PR, PI=101, SO=3}. A two-letter key
        /// with an empty value therefore starts a new block.
        /// </summary>
        static List<Dictionary<string, string>> processMessage(string data)
        {          
            List<Dictionary<string, string>> result = new List<Dictionary<string, string>>();
            try
            {
                char[] delimiters = new char[] { '|', (char)1, (char)2, (char)3 };
                string[] fields = data.Split(delimiters);
                Dictionary<string, string> block = new Dictionary<string, string>();

                for (int counter = 0; counter < fields.Length; counter++)
                {
                    if (fields[counter].Length > 2)
                        block.Add(fields[counter].Substring(0, 2), fields[counter].Substring(2));
                    else if (fields[counter].Length == 2)
                    {
                        // A leading block is kept only if it has fields, while the last block is
                        // always added, even when it is empty.
                        if (block.Count > 0) result.Add(block);
                        block = new Dictionary<string, string>();
                        block.Add("XX", fields[counter]);
                    }
                }
                result.Add(block);

            }
            catch (Exception ex)
            {
                // A repeated key inside one block makes Add throw. The blocks finished before it
                // are returned, and the block being built is dropped.
                write("Error processing message (" + data + ") :" + ex.Message);
            }

            return result;
        }


        /// <summary>
        /// Local date as two-digit year, month and day, the form used in the DA field.
        /// </summary>
        private static string FidelioDate()
        {
            return DateTime.Now.ToString("yyMMdd");
        }

        /// <summary>
        /// Local time as 24-hour HHmmss for the TI field.
        /// </summary>
        private static string FidelioTime()
        {
            return DateTime.Now.ToString("HHmmss");
        }



        /// <summary>
        /// Rebuilds a PR record from the known fields, renaming CT to BD. It writes the record to a
        /// POS file named by a persisted counter in the external folder and returns a fixed
        /// PA|ASOK| acknowledgement.
        /// </summary>
        static string decodeMessage(Dictionary<string, string> command)
        {
            string message = "PR|";
            if (command.ContainsKey("RN")) message = message + "RN" + command["RN"] + "|";
            if (command.ContainsKey("P#")) message = message + "P#" + command["P#"] + "|";
            if (command.ContainsKey("G#")) message = message + "G#" + command["G#"] + "|";
            if (command.ContainsKey("SO")) message = message + "SO" + command["SO"] + "|";
            if (command.ContainsKey("CT")) message = message + "BD" + command["CT"] + "|";
            if (command.ContainsKey("TA")) message = message + "TA" + command["TA"] + "|";
            if (command.ContainsKey("C#")) message = message + "C#" + command["C#"] + "|";
            if (command.ContainsKey("DA")) message = message + "DA" + command["DA"] + "|";
            if (command.ContainsKey("TI")) message = message + "TI" + command["TI"] + "|";


            // The counter is stored in the config as six zero-padded digits. For example, 000041
            // is read, becomes 42, and is stored and used as 000042. A non-numeric config value
            // makes int.Parse throw.
            int counter = int.Parse(g.getConfig("counter", "000000"));
            counter++;
            g.setConfigValue("counter", counter.ToString("000000"));

            // Write ticket to POS folder
            StreamWriter sw = new StreamWriter(File.Open(g.filepath + "external\\POS" + counter.ToString("000000") + ".txt", FileMode.Create));                    
            sw.WriteLine(message);
            sw.Close();

            message = "PA|ASOK|";            
            return message;
        }
    }
}
