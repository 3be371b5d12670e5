/*
 * Checks ProtocolFormat end to end. A text payload is framed by protocol_format and read back by
 * protocol_deformat. The tests then cover refusals for a short input, a bad checksum and an
 * oversized request, and the exact byte layout of a file-block frame. Frame builds every command
 * frame in a 1024-byte buffer and asserts its length as it goes, so a formatting fault fails the
 * calling test right there.
 */
using System;
using System.Linq;
using System.Text;
using Xunit;

namespace FenmeNia.Tests
{
    public class ProtocolFormatTests
    {
        private static byte[] Frame(string text)
        {
            byte[] payload = Encoding.UTF8.GetBytes(text);
            var request = new ProtocolFormat.ProtocolBuffer { buf = new byte[1024], buf_len = (ushort)payload.Length };
            Array.Copy(payload, request.buf, payload.Length);
            byte[] output = new byte[1024];
            // The expected length is the payload plus 6: five header bytes and one checksum byte.
            // The rest of the 1024-byte output stays zero, which is why callers may pass 1024 as
            // the input length.
            Assert.Equal((uint)(payload.Length + 6), ProtocolFormat.protocol_format(ref request, output, (uint)output.Length));
            return output;
        }

        private static ProtocolFormat.ProtocolBuffer Response()
        {
            // buf_len starts at 1024 so that a refused deformat, which leaves response untouched,
            // can be told apart from one that wrote a payload.
            return new ProtocolFormat.ProtocolBuffer { buf = new byte[1024], buf_len = 1024 };
        }

        [Fact]
        public void FramedRequest_ComesBackWhole()
        {
            const string text = "POST conn 1\r\nSeqNumber=100\r\nContentType=json";
            var response = Response();

            // Passing 1024 for a shorter frame works because deformat takes the payload length
            // from header bytes 3 and 4, not from inputLength.
            Assert.True(ProtocolFormat.protocol_deformat(ref response, Frame(text), 1024));
            Assert.Equal(text, Encoding.UTF8.GetString(response.buf, 0, response.buf_len));
        }

        [Fact]
        public void Deformat_RefusesAWrongChecksum_AndALengthPastTheInput()
        {
            byte[] frame = Frame("POST conn 1");
            var response = Response();

            // "POST conn 1" is 11 bytes, so the whole frame needs 5 + 11 + 1 = 17 bytes; an
            // inputLength of 10 fails the length check.
            Assert.False(ProtocolFormat.protocol_deformat(ref response, frame, 10));
            // Offset 16 (5 + 11) is the checksum byte, and bumping it makes it differ from the
            // payload's byte sum.
            frame[5 + 11]++;
            Assert.False(ProtocolFormat.protocol_deformat(ref response, frame, 1024));
            // buf_len is still 1024, so neither refusal wrote to the response.
            Assert.Equal(1024, response.buf_len);
        }

        [Fact]
        public void Format_RefusesAFrameThatDoesNotFit()
        {
            // 1019 payload bytes need a 1019 + 6 = 1025 byte frame, one byte more than the output
            // holds, so format returns 0.
            var request = new ProtocolFormat.ProtocolBuffer { buf = new byte[1024], buf_len = 1019 };
            Assert.Equal(0u, ProtocolFormat.protocol_format(ref request, new byte[1024], 1024));
        }

        [Fact]
        public void TransportFormat_PutsIdSizeNumberAndData_WhereTheFormatSays()
        {
            var block = new ProtocolFormat.ProtocolTransport
            {
                buffer = new ProtocolFormat.ProtocolBuffer { buf = new byte[] { 0x10, 0x20, 0x30 }, buf_len = 3 },
                id = 7,
                file_size = 0x01020304,
                file_block_id = 0x0A0B,
            };
            byte[] output = new byte[1024];

            // The payload is 9 header bytes plus 3 data bytes = 12, so the frame is 5 + 12 + 1 =
            // 18 bytes.
            Assert.Equal(18u, ProtocolFormat.transport_format(ref block, output, (uint)output.Length));
            // Sizes are little-endian (0x01020304 becomes 04 03 02 01). The checksum is 7 + 10 +
            // 0x0B + 0x0A + 0x10 + 0x20 + 0x30 = 134 = 0x86.
            Assert.Equal(new byte[] { 0x5A, 0xA5, 0x02, 12, 0, 7, 0x04, 0x03, 0x02, 0x01, 0x0B, 0x0A, 0, 0, 0x10, 0x20, 0x30, 0x86 },
                output.Take(18).ToArray());
        }
    }
}
