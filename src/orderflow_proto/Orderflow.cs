/*
 * Decodes a Protocol Buffers wire-format byte array into a read-only record of a timestamp, a
 * ticker and six signed fixed-point values, and can also copy out one raw length-delimited field
 * from an enclosing message. Both entry points walk the buffer key by key. One offset is passed by
 * reference through ReadVarint, ReadLength, SkipField and Advance; each of these moves it forward
 * and throws on truncated or malformed input. Fields with an unknown number, or a known number
 * with another wire type, are skipped rather than rejected, and a repeated field overwrites the
 * earlier value.
 */
using System;
using System.IO;
using System.Text;
using NinjaTrader.NinjaScript.Indicators;

namespace orderflow_proto
{
    public sealed class Orderflow
    {
        public long Timestamp
        {
            get;
            private set;
        }

        public string Ticker
        {
            get;
            private set;
        }

        /// <summary>
        /// Each raw value is kept in hundredths, and its getter divides by 100.0, so a raw 12345
        /// reads as 123.45 and a raw -7 as -0.07.
        /// </summary>
        private int dexOrderflow;
        public double DexOrderflowValue
        {
            get { return dexOrderflow / 100.0; }
        }

        private int gexOrderflow;
        public double GexOrderflowValue
        {
            get { return gexOrderflow / 100.0; }
        }

        private int convexityOrderflow;
        public double ConvexityOrderflowValue
        {
            get { return convexityOrderflow / 100.0; }
        }

        private int oneDexOrderflow;
        public double OneDexOrderflowValue
        {
            get { return oneDexOrderflow / 100.0; }
        }

        private int oneGexOrderflow;
        public double OneGexOrderflowValue
        {
            get { return oneGexOrderflow / 100.0; }
        }

        private int oneConvexityOrderflow;
        public double OneConvexityOrderflowValue
        {
            get { return oneConvexityOrderflow / 100.0; }
        }


        /// <summary>
        /// ParseFrom is the only way to create an instance; if field 2 is absent, Ticker stays
        /// empty rather than null, and Timestamp stays 0.
        /// </summary>
        private Orderflow()
        {
            Ticker = string.Empty;
        }

        public static Orderflow ParseFrom(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            Orderflow message = new Orderflow();
            int offset = 0;
            // An empty array skips the loop and returns a message with all defaults.
            while (offset < data.Length)
            {
                ulong key = ReadVarint(data, ref offset);
                if (key == 0)
                {
                    throw new InvalidDataException("The Protocol Buffers field key is zero.");
                }

                // The key's low three bits hold the wire type and the rest hold the field number:
                // key 0x08 gives field 1 with wire type 0, and field 32 as a varint has key 256,
                // sent as bytes 0x80 0x02.
                int fieldNumber = (int)(key >> 3);
                int wireType = (int)(key & 0x07);

                if (fieldNumber == 1 && wireType == 0)
                {
                    // A ten-byte negative int64 reinterprets back to a negative long through this
                    // cast.
                    message.Timestamp = (long)ReadVarint(data, ref offset);
                }
                else if (fieldNumber == 2 && wireType == 2)
                {
                    // ReadLength has already checked that the length fits in the remaining bytes,
                    // so GetString cannot read past the array.
                    int length = ReadLength(data, ref offset);
                    message.Ticker = Encoding.UTF8.GetString(data, offset, length);
                    offset += length;
                }
                else if (fieldNumber >= 32 && fieldNumber <= 37 && wireType == 0)
                {
                    // These six fields use zigzag encoding, so small negative numbers stay short
                    // on the wire.
                    int value = DecodeZigZag32(ReadVarint(data, ref offset));
                    switch (fieldNumber)
                    {
                        case 32: message.dexOrderflow = value; break;
                        case 33: message.gexOrderflow = value; break;
                        case 34: message.convexityOrderflow = value; break;
                        case 35: message.oneDexOrderflow = value; break;
                        case 36: message.oneGexOrderflow = value; break;
                        case 37: message.oneConvexityOrderflow = value; break;
                    }
                }
                else
                {
                    SkipField(data, ref offset, wireType);
                }
            }

            return message;
        }

        /// <summary>
        /// Reads one singular length-delimited field directly from a serialized stream-level message.
        /// </summary>
        internal static byte[] ReadLengthDelimitedField(byte[] data, int targetFieldNumber)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            if (targetFieldNumber <= 0)
            {
                throw new ArgumentOutOfRangeException("targetFieldNumber");
            }

            // The first field with the target number and wire type 2 is returned as a copy; null
            // means no such field, while a zero-length field gives an empty array.
            int offset = 0;
            while (offset < data.Length)
            {
                ulong key = ReadVarint(data, ref offset);
                if (key == 0)
                {
                    throw new InvalidDataException("The Protocol Buffers field key is zero.");
                }

                int fieldNumber = (int)(key >> 3);
                int wireType = (int)(key & 0x07);
                if (fieldNumber == targetFieldNumber && wireType == 2)
                {
                    int length = ReadLength(data, ref offset);
                    byte[] result = new byte[length];
                    Buffer.BlockCopy(data, offset, result, 0, length);
                    return result;
                }

                SkipField(data, ref offset, wireType);
            }

            return null;
        }

        private static ulong ReadVarint(byte[] data, ref int offset)
        {
            ulong value = 0;
            // Each byte adds 7 bits, low group first: bytes 0xAC 0x02 give 0x2C | (2 << 7) = 44 +
            // 256 = 300.
            for (int i = 0; i < 10; i++)
            {
                if (offset >= data.Length)
                {
                    throw new EndOfStreamException("The Protocol Buffers variable-length integer is incomplete.");
                }

                byte b = data[offset++];
                // Nine bytes already supply 63 bits, so the tenth byte may set only its lowest
                // bit, which also rules out a continuation flag.
                if (i == 9 && (b & 0xFE) != 0)
                {
                    throw new InvalidDataException("The Protocol Buffers variable-length integer is too large.");
                }

                value |= ((ulong)(b & 0x7F)) << (i * 7);
                if ((b & 0x80) == 0)
                {
                    return value;
                }
            }

            throw new InvalidDataException("The Protocol Buffers variable-length integer is too long.");
        }

        private static int ReadLength(byte[] data, ref int offset)
        {
            ulong rawLength = ReadVarint(data, ref offset);
            // Lengths are rejected before the cast, so a huge value cannot turn into a negative
            // int.
            if (rawLength > int.MaxValue)
            {
                throw new InvalidDataException("The Protocol Buffers field is too large.");
            }

            int length = (int)rawLength;
            // Comparing against data.Length - offset, rather than adding length to offset, avoids
            // int overflow.
            if (length > data.Length - offset)
            {
                throw new EndOfStreamException("The Protocol Buffers field is incomplete.");
            }

            return length;
        }

        private static int DecodeZigZag32(ulong value)
        {
            // Only the low 32 bits are used; 1 decodes to -1, 2 to 1, and 3 to (1) ^ (-1) = -2.
            uint n = (uint)value;
            return (int)(n >> 1) ^ -(int)(n & 1);
        }

        private static void SkipField(byte[] data, ref int offset, int wireType)
        {
            switch (wireType)
            {
                case 0: // Varint
                    ReadVarint(data, ref offset);
                    return;
                case 1: // 64-bit
                    Advance(data, ref offset, 8);
                    return;
                case 2: // Length-delimited
                    // The length prefix is read first, and Advance then checks that the payload
                    // fits.
                    Advance(data, ref offset, ReadLength(data, ref offset));
                    return;
                case 5: // 32-bit
                    Advance(data, ref offset, 4);
                    return;
                // Group wire types 3 and 4, and the unused values 6 and 7, fall through to here
                // and stop the parse.
                default:
                    throw new InvalidDataException("The Protocol Buffers wire type is not supported: " + wireType + ".");
            }
        }

        private static void Advance(byte[] data, ref int offset, int count)
        {
            // A negative count is rejected, and the subtraction form keeps the bounds check free
            // of overflow.
            if (count < 0 || count > data.Length - offset)
            {
                throw new EndOfStreamException("The Protocol Buffers field is incomplete.");
            }

            offset += count;
        }
    }
}
