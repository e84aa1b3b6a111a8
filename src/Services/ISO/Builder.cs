/*
 * Turns an array of data elements indexed by field number into one string: the MTI, one or two hex
 * bitmaps, then the present fields in ascending order, each checked against ISO8583.FieldLength
 * and MaxLength.
 */
using System;
using System.Text;

namespace zenvaLix.Services.ISO
{
    class Builder
    {
        // Writes MTI, the bitmaps of the fields present (DE 1 is worked out, not copied) and each field in its format
        public string Build(string[] DE, string mti)
        {
            ulong primary = 0;
            ulong secondary = 0;
            StringBuilder fields = new StringBuilder();

            // DE 1 is skipped because its bit depends only on whether any field from 65 to 128 is
            // present, and DE needs at least 129 slots.
            for (int n = 2; n <= 128; n++)
            {
                string value = DE[n];
                if (value == null)
                {
                    continue;
                }

                if (n <= 64)
                {
                    // Field 2 maps to bit 62, which leaves the top bit for DE 1.
                    primary |= 1UL << (64 - n);
                }
                else
                {
                    secondary |= 1UL << (128 - n);
                }

                int length = ISO8583.FieldLength[n];
                if (length < 0)
                {
                    if (value.Length > ISO8583.MaxLength[n])
                    {
                        throw new ArgumentException("DE " + n + " is longer than " + ISO8583.MaxLength[n]);
                    }
                    // A negative entry marks a variable field whose length prefix has that many
                    // digits: with -2, a 5-character value becomes 05 followed by the value.
                    fields.Append(value.Length.ToString().PadLeft(-length, '0'));
                }
                else if (value.Length != length)
                {
                    throw new ArgumentException("DE " + n + " must have " + length + " characters");
                }
                fields.Append(value);
            }

            if (secondary != 0)
            {
                primary |= 1UL << 63;
            }

            // Each bitmap is 16 uppercase hex digits, and the secondary one appears only when set.
            return mti + primary.ToString("X16") + (secondary != 0 ? secondary.ToString("X16") : "") + fields;
        }
    }
}
