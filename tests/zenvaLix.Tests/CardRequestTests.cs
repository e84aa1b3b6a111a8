/*
 * Drives the listener end to end: builds 0200 requests, reversal advices and echo messages with
 * Peer, then checks the reply's MTI (field 129) and response code (field 39). It also checks the
 * balance before and after, the lines found in fixture.WalletLines(), and rows in event_log and
 * iso_log. A random starting STAN keeps each run's STANs and RRNs apart from rows left by earlier
 * runs.
 */
using System;
using System.Linq;
using Xunit;

namespace zenvaLix.Tests
{
    [Collection("Server")]
    public class CardRequestTests
    {
        private const string Card = "4000001234567899";
        private const string Address = "12 Example Street      Sampletown     CY";
        /// <summary>
        /// Starts somewhere in 100000–799999 and is shared by every test in the class, so STANs
        /// stay six digits.
        /// </summary>
        private static int stan = new Random().Next(100000, 800000);
        private readonly ServerFixture fixture;

        public CardRequestTests(ServerFixture fixture)
        {
            this.fixture = fixture;
        }

        private static string NextStan()
        {
            // Pre-increments, so the first STAN is one above the random start.
            return (++stan).ToString();
        }

        private static string[] Request(string stan, string procCode, string card, string amount, string merchantType = "5411",
            string natPos = "1000000000", string posEntry = "051")
        {
            // Field numbers and values alternate. The amount is used for both fields 4 and 5, and
            // the RRN is "000000" plus the STAN, so STAN 123456 gives RRN 000000123456.
            return Peer.Message("0200", 2, card, 3, procCode, 4, amount, 5, amount, 7, "1213190000", 9, "61000000", 11, stan,
                12, "190000", 13, "1213", 18, merchantType, 22, posEntry, 32, "123456", 33, "654321", 37, "000000" + stan,
                41, "TERM0001", 42, "MERCHANT0000001", 43, Address, 49, "978", 50, "978", 58, natPos);
        }

        private static string[] Exchange(string[] request)
        {
            using (Peer peer = new Peer())
            {
                return peer.Exchange(request);
            }
        }

        private static long Balance(Peer peer)
        {
            // A 310000 request with a zero amount. The balance is read as the number after the
            // first eight characters of field 54, so a field 54 of "0002978C000000010000" gives
            // 10000.
            string[] reply = peer.Exchange(Request(NextStan(), "310000", Card, "000000000000"));
            Assert.Equal(new[] { "0210", "00" }, new[] { reply[129], reply[39] });
            Assert.Equal("0002978C", reply[54].Substring(0, 8));
            return long.Parse(reply[54].Substring(8));
        }

        private string WalletLine(string text)
        {
            string line = null;
            // Polls through ServerFixture.WaitFor for up to 5000 ms and keeps the last line
            // containing the text.
            ServerFixture.WaitFor(() => (line = fixture.WalletLines().LastOrDefault(l => l.Contains(text))) != null, 5000);
            return line;
        }

        private static void AssertNoReplyAndLogged(string[] request, string reason)
        {
            // The start time comes from the database clock, so it compares with logged_at without
            // any offset between the test machine's clock and the database's.
            DateTime start = (DateTime)ServerFixture.Sql("SELECT now()::timestamp");
            using (Peer peer = new Peer())
            {
                peer.Send(request);
                Assert.Null(peer.Receive(1500));
            }
            // Exactly one event_log row written since start may mention both "didn't reply" and
            // the reason.
            Assert.Equal(1L, ServerFixture.Sql("SELECT count(*) FROM event_log WHERE logged_at >= @p0 AND description LIKE @p1", start, "%didn't reply%" + reason + "%"));
        }

        [Fact]
        public void PurchaseIsApprovedAndTheBalanceShowsTheDebit()
        {
            using (Peer peer = new Peer())
            {
                long before = Balance(peer);
                // A purchase of 1234 must be approved with a six-character alphanumeric field 38.
                // That value must show up in the wallet lines as the TranSimID, and the balance
                // must drop by exactly 1234.
                string[] reply = peer.Exchange(Request(NextStan(), "000000", Card, "000000001234"));

                Assert.Equal(new[] { "0210", "00" }, new[] { reply[129], reply[39] });
                Assert.Matches("^[A-Z0-9]{6}$", reply[38]);
                Assert.Contains("C_WalletToMerchantPOS", WalletLine("\"TranSimID\": \"" + reply[38] + "\""));
                Assert.StartsWith("NotifyUser", WalletLine(reply[38] + "\", \"flag\""));
                Assert.Equal(before - 1234, Balance(peer));
            }
        }

        [Fact]
        public void MiniStatementListsTheLastTransactions()
        {
            using (Peer peer = new Peer())
            {
                peer.Exchange(Request(NextStan(), "000000", Card, "000000000321"));
                // A 910000 request made right after a 321 purchase must list it in field 124 as D
                // followed by the 12-digit amount.
                string[] reply = peer.Exchange(Request(NextStan(), "910000", Card, "000000000000"));

                Assert.Equal(new[] { "0210", "00" }, new[] { reply[129], reply[39] });
                Assert.Contains("D000000000321", reply[124]);
            }
        }

        [Fact]
        public void TranSimRequestIsPushedRejectedAndAnsweredTD()
        {
            // A 920000 request is answered TD only with POS entry 071 and field 102 set. With the
            // default 051 it gets no reply, as checked further down.
            string[] request = Request(NextStan(), "920000", Card, "000000000555", posEntry: "071");
            request[102] = "1001";
            string[] reply = Exchange(request);

            Assert.Equal(new[] { "0210", "TD" }, new[] { reply[129], reply[39] });
            Assert.Contains("-> success", WalletLine("000000000555 REJECTED"));
        }

        [Fact]
        public void ReversalAdviceCreditsThePurchaseBackOnce()
        {
            using (Peer peer = new Peer())
            {
                long before = Balance(peer);
                string purchaseStan = NextStan();
                Assert.Equal("00", peer.Exchange(Request(purchaseStan, "000000", Card, "000000002000"))[39]);
                // Field 90 is built as "0200" + STAN + "1213190000" + "00000123456" +
                // "00000654321". Those are the original MTI, the STAN, field 7, and fields 32 and
                // 33 padded to 11, giving 4+6+10+11+11 = 42 characters that point back to the
                // purchase.
                string[] advice = Peer.Message("0420", 2, Card, 3, "000000", 7, "1213190500", 11, NextStan(), 37, "000000" + purchaseStan,
                    43, Address, 50, "978", 58, "1000000000", 90, "0200" + purchaseStan + "1213190000" + "00000123456" + "00000654321");

                string[] reply = peer.Exchange(advice);
                Assert.Equal(new[] { "0430", "00" }, new[] { reply[129], reply[39] });
                Assert.Equal(before, Balance(peer));

                // A second advice for the same purchase under a new STAN is still answered 00 but
                // must not credit the balance again.
                advice[11] = NextStan();
                Assert.Equal("00", peer.Exchange(advice)[39]);
                Assert.NotNull(WalletLine("-> no reversal"));
                Assert.Equal(before, Balance(peer));
            }
        }

        [Fact]
        public void RequestsThatFailTheChecksGetNoReply()
        {
            // Each request below fails one check. The test expects no reply within 1.5 s and
            // exactly one logged reason.
            string[] noCard = Request(NextStan(), "000000", null, "000000000100");
            AssertNoReplyAndLogged(noCard, "Missing Card Number");

            string[] missingDE = Request(NextStan(), "000000", Card, "000000000100");
            missingDE[58] = null;
            AssertNoReplyAndLogged(missingDE, "Missing DE");

            AssertNoReplyAndLogged(Request(NextStan(), "500000", Card, "000000000100"), "Unexpected Proc Code");
            AssertNoReplyAndLogged(Request(NextStan(), "920000", Card, "000000000100"), "Unexpected POSEntry");

            string[] otherMTI = Request(NextStan(), "000000", Card, "000000000100");
            otherMTI[129] = "0300";
            AssertNoReplyAndLogged(otherMTI, "Unexpected MTI");
        }

        [Fact]
        public void SeveralMessagesInOneReadAreLoggedAndUnreadableReadsAlert()
        {
            // A framed 0800 with field 70 set to 301. The listener answers each one with the STAN
            // echoed in field 11.
            byte[] Echo(string stan) => Peer.Framed(Peer.Message("0800", 7, "1213190000", 11, stan, 70, "301"));
            string first = NextStan(), second = NextStan(), third = NextStan(), fourth = NextStan();
            byte[] thirdEcho = Echo(third), fourthEcho = Echo(fourth);
            using (Peer peer = new Peer())
            {
                // Two whole echoes plus the first 10 bytes of a third arrive in one write. Nothing
                // is answered, but both whole echoes are logged, as the iso_log count at the end
                // confirms.
                peer.Write(Echo(first).Concat(Echo(second)).Concat(thirdEcho.Take(10)).ToArray());
                Assert.Null(peer.Receive(1500));

                // A message split across reads is answered once its rest has come
                peer.Write(thirdEcho.Skip(10).ToArray());
                Assert.Equal(third, peer.Receive()[11]);
                peer.Write(fourthEcho.Take(10).ToArray());
                Assert.Null(peer.Receive(500));
                peer.Write(fourthEcho.Skip(10).ToArray());
                Assert.Equal(fourth, peer.Receive()[11]);

                // A length of 0, 7 followed by exactly seven bytes whose content is not a valid
                // message. No reply is sent, and the parse failure appears in the wallet lines.
                peer.Write(new byte[] { 0, 7, (byte)'0', (byte)'8', (byte)'0', (byte)'0', (byte)'X', (byte)'Y', (byte)'Z' });
                Assert.Null(peer.Receive(1500));
                Assert.NotNull(WalletLine("35799000002\", \"text\": \"Couldn't parse ISOMessage"));

                // A length of 0, 4 followed by five bytes. The length mismatch appears in the
                // wallet lines instead of a reply.
                peer.Write(new byte[] { 0, 4, (byte)'0', (byte)'8', (byte)'0', (byte)'0', 0 });
                Assert.Null(peer.Receive(1500));
                Assert.NotNull(WalletLine("35799000002\", \"text\": \"Invalid Length Parsing"));
            }
            Assert.Equal(2L, ServerFixture.Sql("SELECT count(*) FROM iso_log WHERE stan IN (@p0, @p1) AND mti = '0800'", first, second));
        }

        /// <summary>
        /// Processing code 010000 with merchant type 6011 gives ATM cash. Field 58 "0000100024" or
        /// POS entry 812 gives online. Plain 000000 with 051 gives POS.
        /// </summary>
        [Theory]
        [InlineData("010000", "6011", "1000000000", "051", "C_WalletToCashATM")]
        [InlineData("000000", "5411", "0000100024", "051", "C_WalletToMerchantOnline")]
        [InlineData("000000", "5411", "0000100000", "812", "C_WalletToMerchantOnline")]
        [InlineData("000000", "5411", "0000100000", "051", "C_WalletToMerchantPOS")]
        public void TransactionTypeFollowsProcessingCodeMerchantTypeAndPointOfService(string procCode, string merchantType, string natPos, string posEntry, string type)
        {
            string[] reply = Exchange(Request(NextStan(), procCode, Card, "000000000010", merchantType, natPos, posEntry));

            Assert.Equal("00", reply[39]);
            Assert.Contains(type, WalletLine(reply[38]));
        }

        [Fact]
        public void RefusalsAnswer06()
        {
            const string unknownCard = "4999999999999999";
            using (Peer peer = new Peer())
            {
                // Purchase, balance and mini-statement requests on an unknown card are all refused
                // with 06, and so is a 99999 purchase on the second card.
                Assert.Equal("06", peer.Exchange(Request(NextStan(), "000000", unknownCard, "000000000100"))[39]);
                Assert.Equal("06", peer.Exchange(Request(NextStan(), "000000", "4000009876543210", "000000099999"))[39]);
                Assert.Equal("06", peer.Exchange(Request(NextStan(), "310000", unknownCard, "000000000000"))[39]);
                Assert.Equal("06", peer.Exchange(Request(NextStan(), "910000", unknownCard, "000000000000"))[39]);
            }
        }

        [Fact]
        public void WebServiceNotAnsweringGives06()
        {
            // The wallet is restarted in the finally block, so later tests in the collection have
            // it back even if the assertion fails.
            fixture.StopWallet();
            try
            {
                string[] reply = Exchange(Request(NextStan(), "000000", Card, "000000000100"));
                Assert.Equal(new[] { "0210", "06" }, new[] { reply[129], reply[39] });
            }
            finally
            {
                fixture.StartWallet();
            }
        }

        [Fact]
        public void OverTheMaxProcessingTimeGives06AndIsReversed()
        {
            using (Peer peer = new Peer())
            {
                long before = Balance(peer);
                // A 010000 request with merchant type 6010 is routed as a cash advance. The test
                // expects it to run past the maximum processing time, be answered 06, be reversed
                // on the web service, and leave the balance unchanged.
                string[] reply = peer.Exchange(Request(NextStan(), "010000", Card, "000000000777", "6010"));

                Assert.Equal(new[] { "0210", "06" }, new[] { reply[129], reply[39] });
                Assert.Contains("C_WalletToCashAdvance", WalletLine("000000000777 None"));
                Assert.NotNull(WalletLine("-> reversed"));
                Assert.Equal(before, Balance(peer));
            }
        }
    }
}
