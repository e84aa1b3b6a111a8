/*
 * Reads a message in the layout the builder writes: a 4-character MTI, a 16-digit hex primary
 * bitmap, then fields 1 to 128 in order, each fixed or length-prefixed per ISO8583.FieldLength.
 * Read advances one shared position, and overruns or trailing characters throw FormatException.
 */
using System;

namespace zenvaLix.Services.ISO
{
    class Parser
    {
        // Reads MTI, bitmaps and every field the bitmaps name; a message cut short or with data left over throws
        public string[] Parse(string message)
        {
            // Slots 1 to 128 hold fields, slot 129 holds the MTI, and slot 0 stays null.
            string[] DE = new string[130];
            int pos = 0;

            DE[129] = Read(message, ref pos, 4);
            ulong primary = Convert.ToUInt64(Read(message, ref pos, 16), 16);
            ulong secondary = 0;

            for (int n = 1; n <= 128; n++)
            {
                // Fields 65 and up test secondary, which is already filled because DE 1 is read
                // earlier in this same loop.
                bool present = n <= 64 ? (primary & (1UL << (64 - n))) != 0 : (secondary & (1UL << (128 - n))) != 0;
                if (!present)
                {
                    continue;
                }

                int length = ISO8583.FieldLength[n];
                if (length < 0)
                {
                    length = int.Parse(Read(message, ref pos, -length));
                    if (length > ISO8583.MaxLength[n])
                    {
                        throw new FormatException("DE " + n + " is longer than " + ISO8583.MaxLength[n]);
                    }
                }
                DE[n] = Read(message, ref pos, length);

                if (n == 1)
                {
                    secondary = Convert.ToUInt64(DE[1], 16);
                }
            }

            if (pos != message.Length)
            {
                throw new FormatException("Message has " + (message.Length - pos) + " characters past its last field");
            }

            return DE;
        }

        private static string Read(string message, ref int pos, int length)
        {
            // Checking bounds first gives a FormatException with the position instead of a
            // Substring range error.
            if (pos + length > message.Length)
            {
                throw new FormatException("Message cut short at " + pos);
            }
            string value = message.Substring(pos, length);
            pos += length;
            return value;
        }
    }
}
