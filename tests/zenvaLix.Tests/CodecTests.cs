/*
 * Checks the ISO8583 codec without the server. One message with fixed, variable-length and
 * secondary-bitmap fields must build to an exact string and parse back unchanged, and damaged
 * input must throw.
 */
using System;
using Xunit;
using zenvaLix.Services.ISO;

namespace zenvaLix.Tests
{
    public class CodecTests
    {
        private static readonly ISO8583 iso = ISO8583.getInstance();

        [Fact]
        public void RoundTripThroughFixedVariableAndSecondaryBitmapFields()
        {
            string[] DE = Peer.Message("0200", 2, "4000001234567899", 3, "000000", 43, "12 Example Street      Sampletown     CY",
                58, "1001100725", 70, "301", 96, "0123456789ABCDEF", 102, "1001");

            string message = iso.Build(DE, "0200");

            // MTI, primary bitmap (DE 1, 2, 3, 43, 58), secondary bitmap (DE 70, 96, 102), then the fields
            Assert.Equal("0200" + "E000000000200040" + "0400000104000000" + "164000001234567899" + "000000" +
                "12 Example Street      Sampletown     CY" + "0101001100725" + "301" + "0123456789ABCDEF" + "041001", message);
            string[] parsed = iso.Parse(message);
            // Index 129 holds the MTI, so the MTI is compared too. Fields that were never set must
            // come back null.
            for (int n = 2; n <= 129; n++)
            {
                Assert.Equal(DE[n], parsed[n]);
            }
        }

        [Fact]
        public void UnreadableMessagesThrow()
        {
            string message = iso.Build(Peer.Message("0800", 7, "1213190000", 11, "000001", 70, "001"), "0800");

            // A message one character short, one with an extra character, and a bitmap that is too
            // short and not hex each make Parse throw.
            Assert.ThrowsAny<Exception>(() => iso.Parse(message.Substring(0, message.Length - 1)));
            Assert.ThrowsAny<Exception>(() => iso.Parse(message + "0"));
            Assert.ThrowsAny<Exception>(() => iso.Parse("0800XYZ"));
            // A one-character value for field 11, where six characters are used elsewhere, makes
            // Build throw.
            Assert.ThrowsAny<Exception>(() => iso.Build(Peer.Message("0800", 11, "1"), "0800"));
        }
    }
}
