/*
 * Each test gets a fresh temp folder holding a copy of pos_interface.exe, an empty external
 * subfolder and a pos.txt naming a free port. The test then starts the exe as a console server or
 * under mono-service and connects over loopback TCP. Messages are framed as byte 2, text, byte 3.
 * Replies are checked, along with the POS files and counter the server writes. Dispose kills
 * whichever process was started and removes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace pos_interface.Tests
{
    /// <summary>
    /// Runs the built exe under mono in a folder of its own and talks to it as the POS does
    /// </summary>
    public class PosInterfaceTests : IDisposable
    {
        /// <summary>
        /// Accounts file rows: pipe-separated fields, one row per room.
        /// </summary>
        const string Accounts = "room=101|account number=5001|guest name=John Smith|\nroom=102|account number=5002|guest name=Mary Jones|\n";
        string folder = Path.Combine(Path.GetTempPath(), "pos-" + Guid.NewGuid().ToString("N"));
        string external;
        int port;
        Process server = null;

        public PosInterfaceTests()
        {
            external = Path.Combine(folder, "external");
            Directory.CreateDirectory(external);
            File.Copy(Path.Combine(AppContext.BaseDirectory, "pos_interface.exe"), Path.Combine(folder, "pos_interface.exe"));
            // Binding port 0 lets the OS choose a free port; the listener is stopped again so the
            // server can bind it.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            File.WriteAllText(Path.Combine(folder, "pos.txt"), "port=" + port + "\n");
        }

        public void Dispose()
        {
            if (server != null && !server.HasExited) server.Kill();
            // mono-service writes its process id into the lock file, so it is killed from there.
            if (File.Exists(Path.Combine(folder, "service.lock"))) Process.Start("kill", File.ReadAllText(Path.Combine(folder, "service.lock")).Trim()).WaitForExit();
            // A failed delete is ignored so cleanup cannot fail the test.
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }

        Process Start(string program, string arguments, string satinHome = null)
        {
            ProcessStartInfo info = new ProcessStartInfo(program, arguments) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true };
            info.Environment["MONO_IOMAP"] = "all";
            // Cleared so the child never inherits SATIN_HOME from the test runner; only tests that
            // pass satinHome set it.
            info.Environment.Remove("SATIN_HOME");
            if (satinHome != null) info.Environment["SATIN_HOME"] = satinHome;
            return Process.Start(info);
        }

        string Run(string argument)
        {
            using (Process p = Start("mono", "pos_interface.exe " + argument))
            {
                // Output is read to the end before WaitForExit, so a full pipe cannot block the
                // child.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        Socket StartConsole(string satinHome = null)
        {
            server = Start("mono", "pos_interface.exe -c", satinHome);
            // Drains the redirected output in the background so the long-running server never
            // blocks writing to it.
            server.BeginOutputReadLine();
            return Connect();
        }

        Socket Connect()
        {
            // The server may still be starting, so refused connections are retried every 200 ms.
            // On the 101st failure the filter is false and the SocketException escapes.
            for (int tries = 0; ; tries++)
            {
                // The 10 s receive timeout makes a missing reply throw instead of hanging the
                // test.
                Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { ReceiveTimeout = 10000 };
                try
                {
                    socket.Connect(IPAddress.Loopback, port);
                    return socket;
                }
                catch (SocketException) when (tries < 100)
                {
                    socket.Dispose();
                    Thread.Sleep(200);
                }
            }
        }

        static void WaitFor(Func<bool> condition)
        {
            // Gives up silently after about 20 s; the asserts that follow report the failure.
            for (int tries = 0; tries < 100 && !condition(); tries++) Thread.Sleep(200);
        }

        // One STX...ETX frame, or null once the server closes the connection
        static string Read(Socket socket)
        {
            StringBuilder frame = new StringBuilder();
            byte[] b = new byte[1];
            // Receive returns 0 when the peer closes, which ends the loop with null. Bytes become
            // chars one to one, and a stray 2 is skipped.
            while (socket.Receive(b) == 1)
            {
                if (b[0] == 3) return frame.ToString();
                if (b[0] != 2) frame.Append((char)b[0]);
            }
            return null;
        }

        static string Ask(Socket socket, string message)
        {
            socket.Send(Encoding.ASCII.GetBytes("\x02" + message + "\x03"));
            return Read(socket);
        }

        [Fact]
        public void ConsoleModeSendsLinkStartOnConnect()
        {
            File.WriteAllText(Path.Combine(external, "satin-accounts.txt"), Accounts);
            Socket pos = StartConsole();
            // The greeting carries today's date as yyMMdd and a six-digit time.
            Assert.Matches("^LS\\|DA" + DateTime.Now.ToString("yyMMdd") + "\\|TI\\d{6}\\|$", Read(pos));
        }

        [Fact]
        public void LooksUpRoomsAndGuestsInSatinHome()
        {
            // Only the home folder has an accounts file, so the lookups succeed only if SATIN_HOME
            // is used.
            Directory.CreateDirectory(Path.Combine(folder, "home", "external"));
            File.WriteAllText(Path.Combine(folder, "home", "external", "satin-accounts.txt"), Accounts);
            Socket pos = StartConsole(Path.Combine(folder, "home"));
            Read(pos);
            Assert.Equal("PL|ID7|WS2|SO3|RN101|G#5001|GNJohn Smith|", Ask(pos, "PR|PI101|ID7|WS2|SO3|"));
            // A mixed-case part of the guest name still finds room 102.
            Assert.Equal("PL|RN102|G#5002|GNMary Jones|", Ask(pos, "PR|PIjOnEs|"));
            Assert.Equal("PA|ID8|ASNG|CTINVALID ROOM|", Ask(pos, "PR|PI999|ID8|"));

            // Tills asking at the same time all find the guest
            string[] replies = new string[200];
            // Four tills on their own connections split the 200 slots: till 1 fills 1, 5, 9 and so
            // on. A closed connection leaves the rest null, which fails the check below.
            Thread[] tills = Enumerable.Range(0, 4).Select(till => new Thread(() =>
            {
                Socket other = Connect();
                Read(other);
                for (int i = till; i < replies.Length; i += 4)
                    if ((replies[i] = Ask(other, "PR|PI101|")) == null) break;
            })).ToArray();
            foreach (Thread t in tills) t.Start();
            foreach (Thread t in tills) t.Join();
            Assert.All(replies, r => Assert.Equal("PL|RN101|G#5001|GNJohn Smith|", r));
        }

        [Fact]
        public void PostingsWriteOneFilePerSaleWithDistinctSerials()
        {
            File.WriteAllText(Path.Combine(external, "satin-accounts.txt"), Accounts);
            Socket pos = StartConsole();
            Read(pos);
            Assert.Equal("PA|ASOK|RN101|G#5001|SO3|DA261213|TI101500|",
                Ask(pos, "PR|RN101|G#5001|SO3|C#12|S11000|T1100|S2500|DA261213|TI101500|PR|RN102|G#5002|SO4|C#13|S1250|DA261214|TI231600|"));
            Assert.Equal("PA|ASOK|RN102|G#5002|SO4|DA261214|TI231600|", Read(pos));

            WaitFor(() => Directory.GetFiles(external, "POS*.txt").Length >= 3 && File.ReadAllText(Path.Combine(folder, "pos.txt")).Contains("counter=000003"));
            // Lets the last write finish after the file and counter first appear.
            Thread.Sleep(500);
            string[] files = Directory.GetFiles(external, "POS*.txt").OrderBy(f => f).ToArray();
            Assert.Equal(new[] { "POS000001.txt", "POS000002.txt", "POS000003.txt" }, files.Select(Path.GetFileName));
            foreach (string f in files) Assert.Contains("|serial number=" + Path.GetFileNameWithoutExtension(f).Substring(3) + "|", File.ReadAllText(f));
            // Bodies are compared without serials and sorted, since which item got which serial is
            // not fixed.
            Assert.Equal(new[] {
                "type=posting|room=101|account number=5001|sales outlet=3|item code=S1|amount=11.00|check number=12|date=2026-12-13|time=10:15:00|",
                "type=posting|room=101|account number=5001|sales outlet=3|item code=S2|amount=5.00|check number=12|date=2026-12-13|time=10:15:00|",
                "type=posting|room=102|account number=5002|sales outlet=4|item code=S1|amount=2.50|check number=13|date=2026-12-14|time=23:16:00|" },
                files.Select(f => Regex.Replace(File.ReadAllText(f).Trim(), "serial number=\\d+\\|", "")).OrderBy(b => b));
            // Writing the counter kept the port line in the same file.
            Assert.Contains("port=" + port, File.ReadAllLines(Path.Combine(folder, "pos.txt")));

            // A short date or time is left out, the sale is still written and the server goes on
            Assert.Equal("PA|ASOK|RN103|DA2612|TI1015|", Ask(pos, "PR|RN103|S1100|DA2612|TI1015|"));
            // The serial goes on from 000003.
            WaitFor(() => File.Exists(Path.Combine(external, "POS000004.txt")));
            Assert.Equal("type=posting|serial number=000004|room=103|item code=S1|amount=1.00|", File.ReadAllText(Path.Combine(external, "POS000004.txt")).Trim());
        }

        [Fact]
        public void LinkCommandsGetNoReplyAndUnknownCommandsAreRefused()
        {
            File.WriteAllText(Path.Combine(external, "satin-accounts.txt"), Accounts);
            Socket pos = StartConsole();
            Read(pos);
            // LA, LS, LR and LD produce no reply, so the first frame back answers XY.
            Assert.Equal("PA|ASUR|CTUNKNOWN COMMAND|", Ask(pos, "LA|DA261213|TI101500|LS|LR|LD|XY|"));
        }

        [Fact]
        public void ConnectionClosesWithoutAccountsFile()
        {
            Socket pos = StartConsole();
            Read(pos);
            Assert.Equal("PA|ASUR|CTSERVER ERROR|", Ask(pos, "PR|PI101|"));
            // After the error reply the server closes the connection.
            Assert.Null(Read(pos));
        }

        [Fact]
        public void ServerClosesConnectionsThePosEndsOrLeavesIdle()
        {
            Socket pos = StartConsole();
            Read(pos);
            // Ending the send side makes the server close its side.
            pos.Shutdown(SocketShutdown.Send);
            Assert.Null(Read(pos));
            Socket idle = Connect();
            Read(idle);
            // Nothing is sent on this connection; a null within the 10 s timeout shows the server
            // closes idle ones.
            Assert.Null(Read(idle));
        }

        [Fact]
        public void ServiceModeStartsAndStopsUnderMonoService()
        {
            File.WriteAllText(Path.Combine(external, "satin-accounts.txt"), Accounts);
            // The launcher returns once the service is started; Connect retries until it listens.
            Start("mono-service", "-l:service.lock pos_interface.exe").WaitForExit();
            Socket pos = Connect();
            Assert.StartsWith("LS|", Read(pos));

            // A POS still connected does not keep the stopped service alive
            Process service = Process.GetProcessById(int.Parse(File.ReadAllText(Path.Combine(folder, "service.lock"))));
            Process.Start("kill", service.Id.ToString()).WaitForExit();
            // The kill must stop the service within 4 s although pos is still connected;
            // afterwards nothing listens on the port.
            Assert.True(service.WaitForExit(4000));
            Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, port));
        }

        [Fact]
        public void CommandLineSwitches()
        {
            // An unknown switch prints the usage text.
            Assert.Contains("-c, --console   : runs the server in console mode", Run("--wrong"));
            Assert.Equal("Service is not running", Run("-t").Trim());
        }
    }
}
