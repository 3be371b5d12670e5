/*
 * Frames the P13 commands and file blocks. A frame is 0x5A 0xA5, a type byte (0x01 command,
 * 0x02 file block), the payload length (2 bytes, little-endian), the payload, then one checksum
 * byte: the sum of the payload's bytes modulo 256. A file block's payload is id (1 byte),
 * file_size (4 bytes, little-endian), file_block_id (4 bytes, little-endian), then the data.
 */
using System;

namespace FenmeNia
{
    internal static class ProtocolFormat
    {
        const byte Head1 = 0x5A;
        const byte Head2 = 0xA5;
        const byte TypeCommand = 0x01;
        const byte TypeFileBlock = 0x02;
        const int HeadLength = 5;

        public struct ProtocolBuffer
        {
            public byte[] buf;
            public ushort buf_len;
        }

        public struct ProtocolTransport
        {
            public ProtocolBuffer buffer;
            public byte id;
            public uint file_size;
            public uint file_block_id;
        }

        /// <summary>
        /// Writes request.buf[0..buf_len) as one command frame; returns its length, 0 when it does
        /// not fit.
        /// </summary>
        public static uint protocol_format(ref ProtocolBuffer request, byte[] output, uint outputLength)
        {
            return format(TypeCommand, request.buf, request.buf_len, output, outputLength);
        }

        /// <summary>
        /// Reads one command frame from the start of input into response; false, with response left
        /// as it was, for a wrong header or type, a length past the input or response.buf, or a
        /// wrong checksum.
        /// </summary>
        public static bool protocol_deformat(ref ProtocolBuffer response, byte[] input, uint inputLength)
        {
            if (inputLength < HeadLength + 1 || input[0] != Head1 || input[1] != Head2 || input[2] != TypeCommand)
            {
                return false;
            }

            int length = input[3] | (input[4] << 8);
            if (HeadLength + length + 1 > inputLength || length > response.buf.Length)
            {
                return false;
            }

            if (checksum(input, HeadLength, length) != input[HeadLength + length])
            {
                return false;
            }

            Array.Copy(input, HeadLength, response.buf, 0, length);
            response.buf_len = (ushort)length;
            return true;
        }

        /// <summary>
        /// Writes one file-block frame; returns its length, 0 when it does not fit.
        /// </summary>
        public static uint transport_format(ref ProtocolTransport block, byte[] output, uint outputLength)
        {
            int length = block.buffer.buf_len;
            byte[] payload = new byte[9 + length];
            payload[0] = block.id;
            Array.Copy(BitConverter.GetBytes(block.file_size), 0, payload, 1, 4);
            Array.Copy(BitConverter.GetBytes(block.file_block_id), 0, payload, 5, 4);
            Array.Copy(block.buffer.buf, 0, payload, 9, length);

            return format(TypeFileBlock, payload, payload.Length, output, outputLength);
        }

        private static uint format(byte type, byte[] payload, int length, byte[] output, uint outputLength)
        {
            int frameLength = HeadLength + length + 1;
            if (length > ushort.MaxValue || frameLength > outputLength || frameLength > output.Length)
            {
                return 0;
            }

            output[0] = Head1;
            output[1] = Head2;
            output[2] = type;
            output[3] = (byte)(length & 0xFF);
            output[4] = (byte)(length >> 8);
            Array.Copy(payload, 0, output, HeadLength, length);
            output[HeadLength + length] = checksum(payload, 0, length);
            return (uint)frameLength;
        }

        private static byte checksum(byte[] data, int offset, int length)
        {
            int sum = 0;
            for (int i = 0; i < length; i++)
            {
                sum += data[offset + i];
            }
            return (byte)sum;
        }
    }
}
