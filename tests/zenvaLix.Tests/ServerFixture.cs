/*
 * ServerFixture clears pending cvc_validation rows, starts the Python wallet stub and waits for it
 * to listen, then runs TestProgram.Main on a background thread. Peer acts as the card network's
 * host: it connects to the service's port, sends built ISO8583 messages behind a two-byte
 * big-endian length and parses the replies. Sql and WaitFor let tests read database rows and poll
 * for effects that happen asynchronously. Disposing the fixture kills the wallet process.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Npgsql;
using Xunit;
using zenvaLix.Services.ISO;

namespace zenvaLix.Tests
{
    // Starts the program as TestProgram does and the wallet / SMS stand-in of stubs/, once for the tests of the "Server" collection
    public class ServerFixture : IDisposable
    {
        public const int Port = 15000;
        private Process wallet;
        private readonly List<string> walletLines = new List<string>();

        public ServerFixture()
        {
            // Requests left pending by earlier runs would reach the test peers
            Sql("DELETE FROM cvc_validation WHERE status = 'Pending'");
            StartWallet();
            // Main is non-public and static, so it is found by reflection. A background thread
            // keeps the constructor from blocking and does not keep the test process alive.
            MethodInfo main = typeof(TestProgram).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            new Thread(() => main.Invoke(null, null)) { IsBackground = true }.Start();
        }

        public void StartWallet()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "stubs", "wallet.py")))
            {
                root = Path.GetDirectoryName(root);
            }
            wallet = new Process
            {
                StartInfo = new ProcessStartInfo("python3", "-u " + Path.Combine(root, "stubs", "wallet.py") + " 18081")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                }
            };
            // The handler runs on another thread, hence the lock. A null Data marks the end of the
            // output.
            wallet.OutputDataReceived += (sender, e) => { lock (walletLines) { if (e.Data != null) walletLines.Add(e.Data); } };
            wallet.Start();
            wallet.BeginOutputReadLine();
            Assert.True(WaitFor(() => WalletLines().Any(l => l.Contains("listening")), 10000));
        }

        public void StopWallet()
        {
            wallet.Kill();
            wallet.WaitForExit();
        }

        public string[] WalletLines()
        {
            lock (walletLines) { return walletLines.ToArray(); }
        }

        /// <summary>
        /// Polls every 50 ms and returns false once more than ms milliseconds have passed. The
        /// condition is always checked at least once.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int ms)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > ms) return false;
                Thread.Sleep(50);
            }
            return true;
        }

        public static object Sql(string sql, params object[] values)
        {
            using (NpgsqlConnection conn = new NpgsqlConnection(ConfigurationManager.ConnectionStrings["CardsService"].ConnectionString))
            using (NpgsqlCommand cmd = new NpgsqlCommand(sql, conn))
            {
                conn.Open();
                for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("p" + i, values[i]);
                return cmd.ExecuteScalar();
            }
        }

        public void Dispose()
        {
            StopWallet();
        }
    }

    [CollectionDefinition("Server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }

    // The card network's host: one connection to the service, messages behind a 2-byte length
    public class Peer : IDisposable
    {
        private static readonly Encoding Latin1 = Encoding.GetEncoding("iso-8859-1");
        private readonly TcpClient client;

        public Peer()
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    // Retries for up to 20 seconds while the service is still starting. After that
                    // the exception filter is false and the SocketException reaches the test.
                    client = new TcpClient("127.0.0.1", ServerFixture.Port);
                    break;
                }
                catch (SocketException) when (watch.ElapsedMilliseconds < 20000)
                {
                    Thread.Sleep(200);
                }
            }
            Thread.Sleep(300);
        }

        public static string[] Message(string mti, params object[] numbersAndValues)
        {
            string[] DE = new string[130];
            DE[129] = mti;
            // Arguments alternate field number and value, so Message("0800", 11, "000001") sets
            // DE[11]. A number that is not an int, or a value that is not a string, throws
            // InvalidCastException.
            for (int i = 0; i < numbersAndValues.Length; i += 2) DE[(int)numbersAndValues[i]] = (string)numbersAndValues[i + 1];
            return DE;
        }

        public static byte[] Framed(string[] DE)
        {
            string message = ISO8583.getInstance().Build(DE, DE[129]);
            // Latin1 maps each char from 0 to 255 to one byte, so the two header chars become a
            // big-endian length. A 300-character message gets header bytes 1 and 44.
            return Latin1.GetBytes("" + (char)(message.Length >> 8) + (char)(message.Length & 0xFF) + message);
        }

        public void Write(byte[] bytes)
        {
            client.GetStream().Write(bytes, 0, bytes.Length);
        }

        public void Send(string[] DE)
        {
            Write(Framed(DE));
        }

        // The next message, or null when none comes in time
        public string[] Receive(int ms = 10000)
        {
            client.ReceiveTimeout = ms;
            try
            {
                byte[] header = Read(2);
                // A null header means the service closed the connection before sending. A receive
                // timeout surfaces as an IOException and also gives null.
                return header == null ? null : ISO8583.getInstance().Parse(Latin1.GetString(Read(header[0] << 8 | header[1])));
            }
            catch (IOException)
            {
                return null;
            }
        }

        // True when the service closed the connection
        public bool Closed(int ms = 10000)
        {
            client.ReceiveTimeout = ms;
            try
            {
                // A zero-byte read means an orderly close. For an IOException, only a connection
                // reset counts as closed, and a timeout gives false.
                return client.GetStream().Read(new byte[1], 0, 1) == 0;
            }
            catch (IOException e)
            {
                return (e.InnerException as SocketException)?.SocketErrorCode == SocketError.ConnectionReset;
            }
        }

        private byte[] Read(int length)
        {
            byte[] bytes = new byte[length];
            // Loops because one Read may return fewer bytes than requested. Returns null if the
            // stream ends partway through.
            for (int read = 0, n; read < length; read += n)
            {
                n = client.GetStream().Read(bytes, read, length - read);
                if (n == 0) return null;
            }
            return bytes;
        }

        public string[] Exchange(string[] request)
        {
            Send(request);
            return Receive();
        }

        // The service notices the close and waits for the next connection: the next peer comes after that
        public void Dispose()
        {
            client.Close();
            Thread.Sleep(300);
        }
    }
}
