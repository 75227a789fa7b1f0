// Replaces the GrpcDotNetNamedPipes library: a stand-in written for this project from its callers.

using Grpc.Core;
using System;
using System.IO;
using System.Text;

namespace GrpcDotNetNamedPipes
{
    /// <summary>
    /// The wire format, in byte mode. A block is a 4-byte little-endian length followed by that many bytes.
    /// Request: block(UTF-8 method full name), block(payload).
    /// Response: 4-byte little-endian status code, block(payload when OK, else UTF-8 status detail).
    /// </summary>
    internal static class PipeFraming
    {
        private const int MaxBlockLength = 256 * 1024 * 1024;

        public static void WriteRequest(Stream stream, string method, byte[] payload)
        {
            var buffer = new MemoryStream();
            WriteBlock(buffer, Encoding.UTF8.GetBytes(method));
            WriteBlock(buffer, payload);
            Send(stream, buffer);
        }

        /// <summary>
        /// Reads one request; returns false when the peer closed the connection before a new request.
        /// </summary>
        public static bool TryReadRequest(Stream stream, out string method, out byte[] payload)
        {
            method = null;
            payload = null;
            var header = new byte[4];
            if (!ReadExactly(stream, header, allowEnd: true))
            {
                return false;
            }

            method = Encoding.UTF8.GetString(ReadBody(stream, ToLength(header)));
            payload = ReadBlock(stream);
            return true;
        }

        public static void WriteResponse(Stream stream, StatusCode code, byte[] body)
        {
            var buffer = new MemoryStream();
            buffer.Write(BitConverter.GetBytes((int)code), 0, 4);
            WriteBlock(buffer, body);
            Send(stream, buffer);
        }

        public static StatusCode ReadResponse(Stream stream, out byte[] body)
        {
            var header = new byte[4];
            ReadExactly(stream, header, allowEnd: false);
            body = ReadBlock(stream);
            return (StatusCode)BitConverter.ToInt32(header, 0);
        }

        private static void Send(Stream stream, MemoryStream buffer)
        {
            stream.Write(buffer.GetBuffer(), 0, (int)buffer.Length);
            stream.Flush();
        }

        private static void WriteBlock(Stream stream, byte[] data)
        {
            data = data ?? new byte[0];
            stream.Write(BitConverter.GetBytes(data.Length), 0, 4);
            stream.Write(data, 0, data.Length);
        }

        private static byte[] ReadBlock(Stream stream)
        {
            var header = new byte[4];
            ReadExactly(stream, header, allowEnd: false);
            return ReadBody(stream, ToLength(header));
        }

        private static byte[] ReadBody(Stream stream, int length)
        {
            var data = new byte[length];
            ReadExactly(stream, data, allowEnd: false);
            return data;
        }

        private static int ToLength(byte[] header)
        {
            var length = BitConverter.ToInt32(header, 0);
            if (length < 0 || length > MaxBlockLength)
            {
                throw new InvalidDataException($"Invalid block length {length}.");
            }

            return length;
        }

        /// <summary>
        /// Fills the buffer; returns false only if allowEnd and the stream ended before the first byte.
        /// </summary>
        private static bool ReadExactly(Stream stream, byte[] buffer, bool allowEnd)
        {
            var offset = 0;
            while (offset < buffer.Length)
            {
                var read = stream.Read(buffer, offset, buffer.Length - offset);
                if (read <= 0)
                {
                    if (offset == 0 && allowEnd)
                    {
                        return false;
                    }

                    throw new EndOfStreamException("The pipe was closed in the middle of a message.");
                }

                offset += read;
            }

            return true;
        }
    }
}
