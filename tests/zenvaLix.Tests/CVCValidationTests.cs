/*
 * End-to-end test of CVC validation. It inserts encrypted requests into cvc_validation, lets the
 * service send them to a Peer, and checks the fields the service decrypted along with the Sent
 * rows and the masked log. It then answers each request and checks the final statuses. The test
 * shares the "Server" collection, so xUnit does not run it in parallel with the other tests in
 * that collection.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace zenvaLix.Tests
{
    [Collection("Server")]
    public class CVCValidationTests
    {
        // As the README's openssl command: Base64 of IV + AES-256-CBC, key = SHA-256 of the key string
        private static string Encrypt(string plain, string key)
        {
            // Mirrors AesDecryptString: the random IV from Aes.Create is written first, followed
            // by the CBC ciphertext with the default PKCS7 padding.
            using (Aes aes = Aes.Create())
            using (SHA256 sha = SHA256.Create())
            {
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
                MemoryStream ms = new MemoryStream();
                ms.Write(aes.IV, 0, 16);
                using (CryptoStream cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(plain);
                    cs.Write(bytes, 0, bytes.Length);
                }
                // Disposing the CryptoStream flushes the final padded block and closes ms. ToArray
                // still works on a closed MemoryStream.
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        private static long AddRequest(string card, string cvc)
        {
            return (long)ServerFixture.Sql("INSERT INTO cvc_validation (card_number, expiry_date, cvc, acct_no) VALUES (@p0, @p1, @p2, 1001) RETURNING id",
                Encrypt(card, "<CARD_NUMBER_KEY>"), Encrypt("202812", "<EXPIRY_DATE_KEY>"), Encrypt(cvc, "<CVV_KEY>"));
        }

        private static string Row(long id, string column)
        {
            return ServerFixture.Sql("SELECT " + column + " FROM cvc_validation WHERE id = @p0", id) as string;
        }

        [Fact]
        public void PendingRequestsAreSentOnceAndTheAnswersSetTheirStatus()
        {
            using (Peer peer = new Peer())
            {
                long[] ids = { AddRequest("4000001234567899", "123"), AddRequest("4000009876543210", "456"), AddRequest("5100000000000008", "789") };
                // Reads one message per inserted row. The comparisons that follow assume the
                // messages arrive in id order.
                string[][] requests = ids.Select(id => peer.Receive()).ToArray();

                string[] first = requests[0];
                Assert.Equal("0100", first[129]);
                Assert.Equal("4000001234567899", first[2]);
                Assert.Equal("2812", first[14]);
                // The decrypted CVC 123 is expected inside field 123. The next check only compares
                // that field's shape for the second request, with its CVC 456 masked out.
                Assert.Equal("CV123X", first[123]);
                Assert.Equal("1001", first[102]);
                Assert.Equal(new[] { first[11], first[37], "Sent" }, new[] { Row(ids[0], "stan"), Row(ids[0], "rrn"), Row(ids[0], "status") });
                Assert.Equal("CV***X", requests[1][123].Replace("456", "***"));
                // No further message within 1.5 s shows that each pending row is sent only once.
                Assert.Null(peer.Receive(1500));

                // The writer's iso_log row must hold the masked CVC and never the clear one.
                string logged = (string)ServerFixture.Sql("SELECT message FROM iso_log WHERE process = 'WRITER' AND stan = @p0 AND rrn = @p1", first[11], first[37]);
                Assert.Contains("CV***X", logged);
                Assert.DoesNotContain("CV123X", logged);

                // One answer a read: messages that arrive together are only logged
                string[] codes = { "00", "SR", "05" };
                for (int i = 0; i < 3; i++)
                {
                    // Each answer is sent alone and followed by a 700 ms pause. Codes 00, SR and
                    // 05 are expected to give Approved, Rejected and Error respectively.
                    peer.Send(Peer.Message("0110", 2, requests[i][2], 11, requests[i][11], 37, requests[i][37], 39, codes[i], 102, "1001"));
                    Assert.Null(peer.Receive(700));
                }
                // This answer carries the first request's STAN but no RRN. The first row must stay
                // Approved, which shows that statuses match on STAN and RRN together.
                peer.Send(Peer.Message("0110", 2, first[2], 11, first[11], 39, "SR", 102, "1001"));
                Assert.Null(peer.Receive(700));

                Assert.Equal(new[] { "Approved", "Rejected", "Error" }, ids.Select(id => Row(id, "status")).ToArray());
            }
        }
    }
}
