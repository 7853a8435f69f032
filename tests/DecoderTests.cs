/*
 * Checks orderflow_proto.Orderflow.ParseFrom on hand-built protobuf bytes: timestamp and ticker in
 * fields 1 and 2, and six readings as zigzag varints in hundredths in fields 32 to 37. Unknown
 * fields and wrong wire types are skipped, and truncated, oversized or group-typed input is
 * rejected with the exception each case names.
 */
using System;
using System.IO;
using Xunit;

namespace CalvoriaOrderflow.Tests
{
    public class DecoderTests
    {
        /// <summary>
        /// Turns spaced hex pairs into bytes; an odd trailing digit is dropped because the length
        /// is halved.
        /// </summary>
        private static byte[] Hex(string hex)
        {
            hex = hex.Replace(" ", "");
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return bytes;
        }

        [Fact]
        public void ReadsFieldsInHundredthsWithZigzagNegativesAndTheLastRepeat()
        {
            // Keys for fields above 15 take two bytes: 80 02 is 256, which is field 32 with wire
            // type 0. F2 C0 01 is 24690, which zigzags back to 12345 and reads as 123.45.
            orderflow_proto.Orderflow message = orderflow_proto.Orderflow.ParseFrom(Hex(
                "08 2A" +          // 1: timestamp 42
                "12 02 45 53" +    // 2: ticker "ES"
                "80 02 F2 C0 01" + // 32: 12345 hundredths
                "88 02 03" +       // 33: -2 hundredths
                "90 02 04" +       // 34: 2 hundredths
                "98 02 C7 01" +    // 35: -100 hundredths
                "A0 02 02" +       // 36: 1 hundredth
                "A0 02 06" +       // 36 again: 3 hundredths
                "A8 02 01"));      // 37: -1 hundredth
            Assert.Equal(42, message.Timestamp);
            Assert.Equal("ES", message.Ticker);
            Assert.Equal(123.45, message.DexOrderflowValue);
            Assert.Equal(-0.02, message.GexOrderflowValue);
            Assert.Equal(0.02, message.ConvexityOrderflowValue);
            Assert.Equal(-1.0, message.OneDexOrderflowValue);
            // Field 36 comes twice, so the later value 3 replaces the earlier 1.
            Assert.Equal(0.03, message.OneGexOrderflowValue);
            Assert.Equal(-0.01, message.OneConvexityOrderflowValue);
        }

        [Fact]
        public void SkipsUnknownFieldsAndKnownFieldsOfAnotherWireType()
        {
            // Fields 1, 2 and 32 first arrive with a wire type they don't use, so they are skipped
            // like fields 3 to 6, and only the last varint for 32 sets a value.
            orderflow_proto.Orderflow message = orderflow_proto.Orderflow.ParseFrom(Hex(
                "18 05" +                      // 3, varint
                "21 01 02 03 04 05 06 07 08" + // 4, 64-bit
                "2A 02 FF FF" +                // 5, length-delimited
                "35 01 02 03 04" +             // 6, 32-bit
                "0A 01 07" +                   // 1 as length-delimited
                "10 09" +                      // 2 as varint
                "82 02 01 05" +                // 32 as length-delimited
                "80 02 04"));                  // 32: 2 hundredths
            Assert.Equal(0, message.Timestamp);
            Assert.Equal("", message.Ticker);
            Assert.Equal(0.02, message.DexOrderflowValue);
        }

        /// <summary>
        /// 1B and 1C are field 3 with wire types 3 and 4. FF nine times and then 02 puts bits past
        /// 64 in the tenth byte. 12 05 promises five bytes but only two follow.
        /// </summary>
        [Theory]
        [InlineData("00 01", typeof(InvalidDataException))]                            // zero key
        [InlineData("08 80", typeof(EndOfStreamException))]                            // incomplete varint
        [InlineData("08 FF FF FF FF FF FF FF FF FF 02", typeof(InvalidDataException))] // over 64 bits
        [InlineData("12 05 45 53", typeof(EndOfStreamException))]                      // incomplete field
        [InlineData("21 01 02", typeof(EndOfStreamException))]                         // incomplete 64-bit field
        [InlineData("1B", typeof(InvalidDataException))]                               // start group
        [InlineData("1C", typeof(InvalidDataException))]                               // end group
        public void RejectsMalformedInput(string hex, Type exception)
        {
            Assert.Throws(exception, () => orderflow_proto.Orderflow.ParseFrom(Hex(hex)));
        }
    }
}
