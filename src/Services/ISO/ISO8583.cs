/*
 * Holds the per-field length table for ISO 8583 data elements, filled once when the type is first
 * used, plus a lookup from descriptive names to element numbers. One shared instance is handed out
 * by getInstance. Parse and Build keep no state of their own and create a new Parser or Builder on
 * each call.
 */
using System.Collections.Generic;

namespace zenvaLix.Services.ISO
{
    // ISO 8583:1987 messages as text: MTI in ASCII, primary and secondary bitmap as 16 hex characters each,
    // LLVAR/LLLVAR lengths in ASCII, binary fields (52, 64, 96, 128) as hex, so no message holds a NUL.
    // Parse returns string[130]: [n] = DE n, [129] = MTI. Build works the bitmaps out from the fields present.
    class ISO8583
    {
        /// <summary>
        /// Created during type initialization, so every getInstance call returns this same object.
        /// </summary>
        private static readonly ISO8583 instance = new ISO8583();

        // Length of each data element: a fixed length (binary fields in hex characters), or LLVAR / LLLVAR with its maximum
        internal const int LLVAR = -2;
        /// <summary>
        /// Both markers are negative, so they never equal a real fixed length.
        /// </summary>
        internal const int LLLVAR = -3;
        /// <summary>
        /// Sized 129 so that the index is the DE number itself; index 0 stays unused.
        /// </summary>
        internal static readonly int[] FieldLength = new int[129];
        internal static readonly int[] MaxLength = new int[129];

        /// <summary>
        /// Lookups use the default case-sensitive comparer, so a key must match these strings
        /// exactly. Only some DE numbers are listed.
        /// </summary>
        public Dictionary<string, int> HashMapDENbr { get; } = new Dictionary<string, int>
        {
            { "Primary Account Number (PAN)", 2 },
            { "Processing Code", 3 },
            { "Amount, Transaction", 4 },
            { "Amount, Settlement", 5 },
            { "Transmission Date and Time", 7 },
            { "Conversion Rate, Settlement", 9 },
            { "System Trace Audit Number", 11 },
            { "Time, Local Transaction", 12 },
            { "Date, Local Transaction", 13 },
            { "Date, Expiration", 14 },
            { "Date, Settlement", 15 },
            { "Merchant, Type", 18 },
            { "Acquiring Institution Country Code", 19 },
            { "Point-of-Service Entry Mode", 22 },
            { "Card Sequence Number", 23 },
            { "Point-of-Service Condition Code", 25 },
            { "Acquirer Institution Identification Code", 32 },
            { "Forwarding Institution Identification Code", 33 },
            { "Track 2 Data", 35 },
            { "Retrieval Reference Number", 37 },
            { "Authorization Identification Response", 38 },
            { "Response Code", 39 },
            { "Card Acceptor Terminal Identification", 41 },
            { "Card Acceptor Identification Code", 42 },
            { "Card Acceptor Name/Loc", 43 },
            { "Currency Code, Transaction", 49 },
            { "Currency Code, Settlement", 50 },
            { "Additional Amounts", 54 },
            { "Authorization Life Cycle (ANSI-defined)", 57 },
            { "National Point-Of-Service Condition Code (ANSI-defined)", 58 },
            { "Network Management Information Code", 70 },
            { "Original Data Elements", 90 },
            { "Replacement Amounts", 95 },
            { "Message Security Code", 96 },
            { "Account Identification 1", 102 },
            { "Institution/Merchant Name/Consumer Name (FIS-Defined", 120 },
            { "AVS/Check Auth Data/New PIN (FIS-Defined)", 123 },
            { "Additional Data, Private Issuer (FIS-Defined)", 124 }
        };

        static ISO8583()
        {
            // n: fixed length from DE 1 on; "L" + max: LLVAR, "LLL" + max: LLLVAR
            string formats =
                "16 L19 6 12 12 12 10 8 8 8 6 6 4 4 4 4 4 4 3 3 3 3 3 3 2 2 1 9 9 9 9 L11 L11 L28 L37 LLL104 12 6 2 3 8 15 40 L25 L76 " +
                "LLL999 LLL999 LLL999 3 3 3 16 16 LLL120 LLL999 LLL999 LLL999 LLL999 LLL999 LLL999 LLL999 LLL999 LLL999 16 " +
                "16 1 2 3 3 3 4 4 6 10 10 10 10 10 10 10 10 12 12 12 12 16 16 16 16 42 1 2 5 7 42 16 17 25 L11 L11 L17 L28 L28 LLL100 " +
                "LLL999 LLL999 LLL999 LLL999 LLL999 LLL999 LLL999 LLL999 LLL999 LLL999 LLL999 LLL999 LLL999 LLL999 LLL999 LLL999 " +
                "LLL999 LLL999 LLL999 LLL999 LLL999 LLL999 LLL999 16";
            // The string must split into at least 128 tokens, or the loop throws and the type
            // fails to initialize.
            string[] format = formats.Split(' ');
            for (int n = 1; n <= 128; n++)
            {
                string f = format[n - 1];
                // "LLL" is tested before "L" because an LLLVAR token also starts with "L". For
                // example, "L19" gives LLVAR with max 19, "LLL104" gives LLLVAR with max 104, and
                // "16" gives 16 for both.
                FieldLength[n] = f.StartsWith("LLL") ? LLLVAR : f.StartsWith("L") ? LLVAR : int.Parse(f);
                // A malformed token makes int.Parse throw, which leaves the class unusable.
                MaxLength[n] = int.Parse(f.TrimStart('L'));
            }
        }

        public static ISO8583 getInstance()
        {
            return instance;
        }

        /// <summary>
        /// Returns what the new Parser produces for this message.
        /// </summary>
        public string[] Parse(string message)
        {
            return new Parser().Parse(message);
        }

        /// <summary>
        /// DE holds the field values and mti the message type; both go unchanged to a new Builder.
        /// </summary>
        public string Build(string[] DE, string mti)
        {
            return new Builder().Build(DE, mti);
        }
    }
}
