/*
 * Drives the running service over TCP with 0800 network-management requests. The tests check the
 * replies, whether the connection stays open, and what the service writes to its tables and its
 * daily hex-dump file. Both tests belong to the "Server" collection, so they share the one service
 * started by ServerFixture and run one after another.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace zenvaLix.Tests
{
    [Collection("Server")]
    public class NetworkManagementTests
    {
        private static string[] NetworkManagement(string stan, string nmic)
        {
            return Peer.Message("0800", 7, "1213190000", 11, stan, 70, nmic, 96, "0123456789ABCDEF");
        }

        [Fact]
        public void SignOnEchoUnknownAndSignOffThenANewConnection()
        {
            using (Peer peer = new Peer())
            {
                peer.Send(NetworkManagement("900001", "001"));
                string[] reply = peer.Receive();
                Assert.Equal("0810", reply[129]);
                Assert.Equal("00", reply[39]);
                Assert.Equal("900001", reply[11]);
                Assert.Null(reply[96]);

                peer.Send(NetworkManagement("900002", "301"));
                reply = peer.Receive();
                Assert.Equal(new[] { "0810", "00" }, new[] { reply[129], reply[39] });

                peer.Send(NetworkManagement("900003", "999"));
                // An unknown code gets no reply within 1.5 seconds. The test then polls the event
                // log for an "Unexpected NMIC" entry from the last minute.
                Assert.Null(peer.Receive(1500));
                Assert.True(ServerFixture.WaitFor(() => ServerFixture.Sql("SELECT count(*) FROM event_log WHERE description LIKE '%Unexpected NMIC%' AND logged_at > now() - interval '1 minute'").ToString() != "0", 5000));

                peer.Send(NetworkManagement("900004", "002"));
                reply = peer.Receive();
                Assert.Equal(new[] { "0810", "00" }, new[] { reply[129], reply[39] });
                // After the sign-off reply the service closes the connection.
                Assert.True(peer.Closed());
            }

            using (Peer peer = new Peer())
            {
                peer.Send(NetworkManagement("900005", "301"));
                Assert.Equal("0810", peer.Receive()[129]);
            }
            // The second peer shows that the service accepts a new connection after the first one
            // closed, and that its echo reply is recorded in iso_log.
            Assert.Equal("0810", ServerFixture.Sql("SELECT mti FROM iso_log WHERE stan = '900005' ORDER BY id DESC LIMIT 1"));
        }

        [Fact]
        public void EchoIsInTheEventLogTheMessageLogAndTheHexDumps()
        {
            // A random STAN picks out this test's rows from rows left by other tests and runs.
            string stan = new Random().Next(100000, 999999).ToString();
            using (Peer peer = new Peer())
            {
                Assert.Equal("0810", peer.Exchange(NetworkManagement(stan, "301"))[129]);
            }

            // The request row comes first and the reply row second, because rows are ordered by
            // id.
            Assert.Equal("0800 0047,0810 0049", ServerFixture.Sql("SELECT string_agg(mti || ' ' || length_header, ',' ORDER BY id) FROM iso_log WHERE stan = @p0", stan));
            Assert.Equal(1L, ServerFixture.Sql("SELECT count(*) FROM event_log WHERE description LIKE @p0", "Content:%" + stan + "%"));
            Assert.Equal("ON", ServerFixture.Sql("SELECT value FROM service_status WHERE field = 'srv_status'"));
            string folder = Path.Combine(Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath), "CardsService", "ISO", DateTime.Now.ToString("yyyy/MM/dd"));
            string dumps = File.ReadAllText(Path.Combine(folder, DateTime.Now.ToString("dd") + ".txt"));
            Assert.Contains("ReadContent", dumps);
            // Only the text after the last SentContent is searched, which holds the framed reply:
            // two length bytes, then the MTI.
            Assert.Contains("00 49 30 38 31 30", dumps.Substring(dumps.LastIndexOf("SentContent")));
        }
    }
}
