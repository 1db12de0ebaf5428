// Stand-in for NmeaParser.Messages.NmeaMessage (NmeaParser package): splits an NMEA 0183 sentence
// into its address and fields, checks its checksum, and hands GGA sentences to Gga. Every other
// sentence type becomes a plain message that keeps its text.
using System;
using System.Globalization;

namespace NmeaParser.Messages
{
    public class NmeaMessage
    {
        private readonly string _sentence;

        /// <summary>The address after '$' (talker and sentence type), e.g. "GNGGA".</summary>
        protected string Address { get; }

        /// <summary>The comma-separated fields after the address, without the checksum.</summary>
        protected string[] Fields { get; }

        protected NmeaMessage(string sentence, string address, string[] fields)
        {
            _sentence = sentence;
            Address = address;
            Fields = fields;
        }

        /// <summary>
        /// Parses one sentence such as "$GNGGA,...*5C". A wrong checksum or a line that is not a
        /// sentence throws an ArgumentException.
        /// </summary>
        public static NmeaMessage Parse(string sentence)
        {
            if (sentence == null)
                throw new ArgumentNullException(nameof(sentence));
            var text = sentence.Trim();
            if (text.Length < 2 || (text[0] != '$' && text[0] != '!'))
                throw new ArgumentException("Not an NMEA sentence: " + sentence, nameof(sentence));

            var body = text.Substring(1);
            var star = body.IndexOf('*');
            if (star >= 0)
            {
                var given = body.Substring(star + 1);
                body = body.Substring(0, star);
                int expected;
                if (!int.TryParse(given, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out expected)
                    || expected != Checksum(body))
                    throw new ArgumentException("Invalid NMEA checksum: " + sentence, nameof(sentence));
            }

            var parts = body.Split(',');
            var address = parts[0];
            var fields = new string[parts.Length - 1];
            Array.Copy(parts, 1, fields, 0, fields.Length);

            // Standard addresses are a two-letter talker (GP, GN, GL, ...) and a three-letter type;
            // proprietary ones start with 'P' and are kept as plain messages.
            var type = address.Length == 5 && address[0] != 'P' ? address.Substring(2) : address;
            if (type == "GGA")
                return new Gga(text, address, fields);
            return new NmeaMessage(text, address, fields);
        }

        /// <summary>XOR of every character between '$' and '*'.</summary>
        private static int Checksum(string body)
        {
            var sum = 0;
            foreach (var c in body)
                sum ^= c;
            return sum;
        }

        /// <summary>The sentence as it was parsed, without surrounding white space.</summary>
        public override string ToString()
        {
            return _sentence;
        }
    }
}
